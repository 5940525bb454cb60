/*
 * Models one node of a product-grouping rule tree. A node tests a classification value, a number,
 * text or a higher grouping level, or it combines child rules with All, Any or None. Evaluate
 * picks a private test by TestType. Leaf tests turn the Classification heading into a column of
 * the document's ClassificationHeadings through ResolveIndex, which caches hits and misses in
 * index. When the heading is not a column, they fall back to a product property from
 * GroupRuleFunctions.ProductProperty. Setting Classification clears the cached index, so the next
 * SetIndex or evaluation looks it up again.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace Spanner2
{
	public class GroupRule : INotifyPropertyChanged
	{
		private GroupLogicOp _operator;
		private GroupTestType testType;
		/// <summary>
		/// Holds a heading column (0 or more), -1 for not yet resolved, or -2 for not found in the
		/// recorded headings. For Group rules it is instead the grouping level, used directly.
		/// </summary>
		private int index;
		private string classification;
		private string expectedValue;
		private string comparison;
		private double number;
		/// <summary>
		/// Together with missingCheckedCount, records the headings list instance and size at the
		/// last lookup, so a cached -2 miss is reused only while both still match.
		/// </summary>
		private IList<string> missingCheckedHeadings;
		private int missingCheckedCount = -1;

		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Lets outside code raise PropertyChanged for a property that has no notifying setter of
		/// its own.
		/// </summary>
		public void CallPropertyChanged(string propertyName)
		{
			NotifyPropertyChanged(propertyName);
		}

		public GroupLogicOp Operator
		{
			get { return _operator; }
			set { _operator = value; NotifyPropertyChanged(); }
		}

		public GroupTestType TestType
		{
			get { return testType; }
			set { testType = value; NotifyPropertyChanged(); }
		}

		public int Index
		{
			get { return index; }
			set { index = value; NotifyPropertyChanged(); }
		}

		public string Classification
		{
			get { return string.IsNullOrEmpty(classification) ? string.Empty : classification; }
			// Clears the cached column so a stale index is never used for the new heading.
			set { classification = value; index = -1; NotifyPropertyChanged(); }
		}

		public string ExpectedValue
		{
			get { return string.IsNullOrEmpty(expectedValue) ? string.Empty : expectedValue; }
			set { expectedValue = value; NotifyPropertyChanged(); }
		}

		public string Comparison
		{
			// An unset comparison reads as "<". A Text rule treats that as "contains", since "<"
			// falls to the default branch of EvaluateText.
			get { return string.IsNullOrEmpty(comparison) ? "<" : comparison; }
			set { comparison = value; NotifyPropertyChanged(); }
		}

		public double Number
		{
			get { return number; }
			set { number = value; NotifyPropertyChanged(); }
		}

		private ObservableCollection<GroupRule> rules = new ObservableCollection<GroupRule>();

		public ObservableCollection<GroupRule> Rules => rules;

		public GroupRule() { }

		public GroupRule(string classificationName, string value, int knownIndex)
		{
			TestType = GroupTestType.Classification;
			Classification = classificationName;
			ExpectedValue = value;
			// Assigned after Classification because the Classification setter resets index to -1.
			Index = knownIndex;
		}

		public GroupRule(string classificationName, IEnumerable<string> values, int knownIndex)
		{
			// Null values give an empty list, which leads to an Any group with no children, and
			// Evaluate returns false for that.
			var valueList = values?.ToList() ?? new List<string>();
			if (valueList.Count == 1) {
				TestType = GroupTestType.Classification;
				Classification = classificationName;
				ExpectedValue = valueList[0];
				Index = knownIndex;
				return;
			}

			// Several values become an Any group of single-value rules, e.g. {"Red","Blue"} gives
			// "(X = Red or X = Blue)".
			TestType = GroupTestType.Rules;
			Operator = GroupLogicOp.Any;
			foreach (var value in valueList)
				Rules.Add(new GroupRule(classificationName, value, knownIndex));
		}

		/// <summary>
		/// Returns the column of Classification in document's headings, or -1 when absent or there
		/// is no document. It updates the index cache as a side effect.
		/// </summary>
		private int ResolveIndex(DocumentObj document)
		{
			if (document == null || document.ClassificationHeadings == null)
				return -1;
			var headings = document.ClassificationHeadings;
			string classificationName = Classification;
			// A cached column is trusted only if the heading at that position still equals the
			// name, so reordered headings fall through to a fresh search.
			if (index >= 0 && index < headings.Count && headings[index] == classificationName)
				return index;
			// Skips IndexOf for a known miss as long as the same headings list with the same count
			// is in use.
			if (index == -2 && ReferenceEquals(headings, missingCheckedHeadings) && headings.Count == missingCheckedCount)
				return -1;
			// An empty name is never searched and always counts as missing.
			int found = classificationName.Length == 0 ? -1 : headings.IndexOf(classificationName);
			missingCheckedHeadings = headings;
			missingCheckedCount = headings.Count;
			index = found < 0 ? -2 : found;
			return found;
		}

		public void SetIndex(DocumentObj document)
		{
			// Only column-based tests are re-resolved. Group rules keep their level index and
			// Rules nodes recurse into their children.
			if (testType == GroupTestType.Classification || testType == GroupTestType.Number || testType == GroupTestType.Text) {
				index = -1;
				ResolveIndex(document);
				NotifyPropertyChanged("Index");
			} else if (testType == GroupTestType.Rules) {
				foreach (var rule in rules)
					rule.SetIndex(document);
			}
		}

		public List<string> MissingClassifications(DocumentObj document)
		{
			var missing = new List<string>();
			if (testType == GroupTestType.Classification || testType == GroupTestType.Number || testType == GroupTestType.Text) {
				// A heading is reported only when it is neither a document column nor a known
				// product property.
				if (ResolveIndex(document) < 0 && GroupRuleFunctions.ProductProperty(Classification) == null)
					missing.Add(Classification);
			} else if (testType == GroupTestType.Rules) {
				foreach (var rule in rules)
					missing.AddRange(rule.MissingClassifications(document));
			}

			// Removes duplicates, since nested rules often test the same heading.
			return missing.Distinct().ToList();
		}

		public List<string> Headings()
		{
			var headings = new List<string>();
			if (testType == GroupTestType.Classification || testType == GroupTestType.Number || testType == GroupTestType.Text)
				headings.Add(Classification);
			else if (testType == GroupTestType.Rules) {
				foreach (var rule in rules)
					headings.AddRange(rule.Headings());
			}

			return headings.Distinct().ToList();
		}

		public bool RenameHeading(string oldHeading, string newHeading)
		{
			bool changed = false;
			if (testType == GroupTestType.Classification || testType == GroupTestType.Number || testType == GroupTestType.Text) {
				// Renames through the Classification setter, so the cached index is cleared too.
				if (Classification == oldHeading) {
					Classification = newHeading;
					changed = true;
				}
			} else if (testType == GroupTestType.Rules) {
				foreach (var rule in rules)
					changed |= rule.RenameHeading(oldHeading, newHeading);
			}

			return changed;
		}

		public bool Evaluate(ProductObj product)
		{
			// Unknown test types never match.
			return testType switch
			{
				GroupTestType.Rules => EvaluateRules(product),
				GroupTestType.Classification => EvaluateClassifcation(product),
				GroupTestType.Group => EvaluateHigherGroup(product),
				GroupTestType.Number => EvaluateNumber(product),
				GroupTestType.Text => EvaluateText(product),
				_ => false
			};
		}

		private bool EvaluateText(ProductObj product)
		{
			// An empty expected text never matches, even for a negated rule.
			if (string.IsNullOrEmpty(expectedValue))
				return false;
			string value;
			int resolved = ResolveIndex(product.Doc);
			if (resolved >= 0) {
				// A product with fewer classifications than the document has headings fails
				// instead of throwing.
				if (resolved >= product.Classifications.Count)
					return false;
				value = product.Classifications[resolved] ?? string.Empty;
			} else {
				var property = GroupRuleFunctions.ProductProperty(Classification);
				// Text tests only read string properties. A missing or non-string property is a
				// non-match.
				if (property == null || property.PropertyType != typeof(string))
					return false;
				try { value = (string)property.GetValue(product) ?? string.Empty; }
				catch { return false; }
			}
			bool matches = Comparison switch
			{
				"starts with" => value.StartsWith(expectedValue, System.StringComparison.OrdinalIgnoreCase),
				"ends with" => value.EndsWith(expectedValue, System.StringComparison.OrdinalIgnoreCase),
				_ => value.Contains(expectedValue, System.StringComparison.OrdinalIgnoreCase)
			};
			// Only None negates. Any other operator means a plain match.
			return _operator != GroupLogicOp.None ? matches : !matches;
		}

		private bool TryProductNumber(ProductObj product, out double value)
		{
			value = double.NaN;
			// Yields a finite number from the product's classification column, or else from a
			// numeric or string product property.
			int resolved = ResolveIndex(product.Doc);
			if (resolved >= 0)
				return resolved < product.Classifications.Count
					&& GroupRuleFunctions.TryNumber(product.Classifications[resolved], out value);
			var property = GroupRuleFunctions.ProductProperty(Classification);
			if (property == null)
				return false;
			try {
				var currentValue = property.GetValue(product);
				if (currentValue is double number)
					value = number;
				else if (currentValue is long longNumber)
					value = longNumber / 10000.0;
				else if (currentValue is int intNumber)
					value = intNumber;
				else if (currentValue is string text)
					return GroupRuleFunctions.TryNumber(text, out value);
				else
					return false;
			}
			catch { return false; }
			// Rejects NaN and infinities coming from double properties.
			return double.IsFinite(value);
		}

		private bool EvaluateNumber(ProductObj product)
		{
			if (!TryProductNumber(product, out double actual))
				return false;
			// Compares the product value against the stored number, e.g. Number 10 with "<="
			// matches 10 and below. Operator plays no part, and an unknown comparison fails.
			return Comparison switch
			{
				"<" => actual < number,
				"<=" => actual <= number,
				">" => actual > number,
				">=" => actual >= number,
				_ => false
			};
		}

		private bool EvaluateProperty(ProductObj product)
		{
			var property = GroupRuleFunctions.ProductProperty(Classification);
			if (property == null)
				return false;
			bool matches;
			// String properties are compared to expectedValue with exact, case-sensitive equality.
			// Other types are parsed as numbers and must be exactly equal.
			if (property.PropertyType == typeof(string)) {
				try { matches = ((string)property.GetValue(product) ?? string.Empty) == expectedValue; }
				catch { return false; }
			} else {
				if (!GroupRuleFunctions.TryNumber(expectedValue, out double expectedNumber)
					|| !TryProductNumber(product, out double actual))
					return false;
				matches = actual == expectedNumber;
			}

			return _operator != GroupLogicOp.None ? matches : !matches;
		}

		private bool EvaluateHigherGroup(ProductObj product)
		{
			// Uses index as a position in product.Groupings without any heading lookup.
			if (product.Groupings == null || index < 0 || index >= product.Groupings.Count || expectedValue == null)
				return false;
			return _operator != GroupLogicOp.None
				? product.Groupings[index] == expectedValue
				: product.Groupings[index] != expectedValue;
		}

		private bool EvaluateClassifcation(ProductObj product)
		{
			if (expectedValue == null)
				return false;
			int resolved = ResolveIndex(product.Doc);
			// A heading that is not a column is tested as a product property instead.
			if (resolved < 0)
				return EvaluateProperty(product);
			if (resolved >= product.Classifications.Count)
				return false;
			return _operator != GroupLogicOp.None
				? product.Classifications[resolved] == expectedValue
				: product.Classifications[resolved] != expectedValue;
		}

		private bool EvaluateRules(ProductObj product)
		{
			// An empty group is false for every operator, None included.
			if (rules.Count == 0)
				return false;
			return _operator switch
			{
				GroupLogicOp.All => rules.All(r => r.Evaluate(product)),
				GroupLogicOp.Any => rules.Any(r => r.Evaluate(product)),
				GroupLogicOp.None => !rules.Any(r => r.Evaluate(product)),
				_ => false
			};
		}

		public string Joiner => Operator switch
		{
			GroupLogicOp.All => " and ",
			GroupLogicOp.Any => " or ",
			GroupLogicOp.None => " nor ",
			_ => string.Empty
		};

		public string RuleDescription
		{
			get
			{
				switch (testType)
				{
					case GroupTestType.Rules:
						// None is shown with " or " joins and a "not" prefix, e.g. "not (A = x or
						// B = y)".
						var inner = "(" + string.Join(Operator == GroupLogicOp.All ? " and " : " or ", Rules.Select(r => r.RuleDescription)) + ")";
						return Operator != GroupLogicOp.None ? inner : $"not {inner}";
					case GroupTestType.Classification:
						return $"{GroupRuleFunctions.FormatHeading(Classification)} " 
							+ (Operator == GroupLogicOp.None ? "<>" : "=")
							+ $" {GroupRuleFunctions.FormatValue(ExpectedValue)}";
					case GroupTestType.Group:
						// Levels are shown one-based, so Index 0 displays as "Level 1".
						return $"Level {Index + 1} "
							+ (Operator == GroupLogicOp.None ? "<>" : "=")
							+ $" {GroupRuleFunctions.FormatValue(ExpectedValue)}";
					case GroupTestType.Number:
						return $"{GroupRuleFunctions.FormatHeading(Classification)} {Comparison} "
							+ number.ToString("R", CultureInfo.InvariantCulture);
					case GroupTestType.Text:
						return $"{(Operator == GroupLogicOp.None ? "not " : string.Empty)}"
							+ $"{GroupRuleFunctions.FormatHeading(Classification)} {Comparison} {GroupRuleFunctions.FormatValue(ExpectedValue)}";
					default:
						return string.Empty;
				}
			}
		}
	}
}
