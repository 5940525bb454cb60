/*
 * Holds substitution scores between pairs of values in one classification column, with a weight
 * and a decay coefficient. It estimates how sales shift when a value is added or removed. The
 * constructor builds a SubstitutionPairObj for every ordered pair of distinct values among the
 * products in a demand segment's group. Each pair derives its score from transferred demand. The
 * Incremental methods read substitutionLines and substitutionColumns, which this class never
 * assigns. Callers must fill them first, because IncrementalChangeAdd and IncrementalChangeRemove
 * use them without null checks. SettingsString packs name, weight, coefficient and scores into a
 * pipe-delimited string, with doubles written as base64 of their raw bytes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Spanner2
{

	public class SubGroupTransferObj : INotifyPropertyChanged
	{
		private string name;
		private double weight;
		private double coefficient;

		/// <summary>
		/// Column of Name in the document headings, or -1 when Name is not a heading.
		/// </summary>
		public int index;
		public Dictionary<string, List<SubstitutionPairObj>> substitutionLines;
		public Dictionary<string, List<SubstitutionPairObj>> substitutionColumns;

		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public void CallPropertyChanged(string propertyName)
		{
			NotifyPropertyChanged(propertyName);
		}

		public string Name
		{
			get { return string.IsNullOrEmpty(name) ? string.Empty : name; }
			set { name = value; NotifyPropertyChanged(); }
		}

		public double Weight
		{
			get { return weight; }
			set { weight = value; NotifyPropertyChanged(); }
		}

		public double Coefficient
		{
			// Any stored value of 0 or less reads as 2. The setter ignores negative or non-finite
			// input but still raises the notification.
			get { return coefficient <= 0 ? 2 : coefficient; }
			set {
				if (double.IsFinite(value) && value >= 0)
					coefficient = value;
				NotifyPropertyChanged(); 
			}
		}
		
		public void SetIndex(DocumentObj document) { index = document.ClassificationHeadings.IndexOf(Name); }
		public ObservableCollection<SubstitutionPairObj> SubstitutionScores { get; set; }

		/// <summary>
		/// Returns 0 when no column data is set. Otherwise it sums IncrementalSalesTo over each
		/// given value.
		/// </summary>
		public double IncrementalSalesTo(List<string> classifications)
		{
			if (substitutionColumns == null)
				return 0.0;
			return classifications.Sum(s => IncrementalSalesTo(s));
		}

		public double IncrementalChangeAdd(string classificationValue)
		{
			double change = 0;

			// Pairs listed under the value as a line lower the change, while pairs listed under it
			// as a column raise it, with count2 stepped up by one.
			if (substitutionLines.TryGetValue(classificationValue, out var substitutionPairLine))
				change -= IncrementalChangeAdd(substitutionPairLine);

			if (substitutionColumns.TryGetValue(classificationValue, out var substitutionPairColumn)) 
				change += IncrementalSalesTo(substitutionPairColumn, 1);

			return change;
		}

		public double IncrementalChangeRemove(string classificationValue)
		{
			double change = 0;

			if (substitutionLines.TryGetValue(classificationValue, out var substitutionPairLine))
				change -= IncrementalChangeRemove(substitutionPairLine);

			if (substitutionColumns.TryGetValue(classificationValue, out var substitutionPairColumn))
				change += IncrementalSalesTo(substitutionPairColumn, -1);
			
			return change;
		}

		/// <summary>
		/// For each pair with count2 &gt; 0 it adds t·sales1·Substitution·(c^-count1 −
		/// c^-(count1+1)), where t = 1 − e^-count2. For example, with c=2, count1=1, count2=1,
		/// sales1=100 and Substitution 0.4 it adds 0.632·100·0.4·0.25 ≈ 6.32, which is then
		/// multiplied by weight.
		/// </summary>
		public double IncrementalChangeAdd(List<SubstitutionPairObj> substitutionPairs)
		{
			if (substitutionPairs.Count == 0 || weight <= 0.0)
				return 0.0;

			double inc1 = 0.0;
			foreach (var pair in substitutionPairs) {
				if (pair.count2 > 0) {
					double t_i = 1.0 - Math.Exp(-1.0 * pair.count2);
					if (double.IsFinite(pair.sales1) && pair.sales1 > 0.0
							&& double.IsFinite(pair.Substitution) && pair.Substitution > 0.0 && double.IsFinite(pair.count1))  {
						inc1 += t_i * pair.sales1 * pair.Substitution *
							(Math.Pow(Coefficient, -1.0 * pair.count1) - Math.Pow(Coefficient, -1.0 * (pair.count1 + 1)));
					}
				}
			}

			return weight * inc1;
		}

		/// <summary>
		/// Mirrors IncrementalChangeAdd but uses the step from count1−1 to count1. With c=2 and
		/// count1=1 the bracket is 1 − 0.5 = 0.5.
		/// </summary>
		public double IncrementalChangeRemove(List<SubstitutionPairObj> substitutionPairs)
		{
			if (substitutionPairs.Count == 0 || weight <= 0.0)
				return 0.0;

			double inc1 = 0.0;
			foreach (var pair in substitutionPairs) {
				if (pair.count2 > 0) {
					double t_i = 1.0 - Math.Exp(-1.0 * pair.count2);
					if (double.IsFinite(pair.sales1) && pair.sales1 > 0.0
							&& double.IsFinite(pair.Substitution) && pair.Substitution > 0.0 && double.IsFinite(pair.count1)) {
						inc1 += t_i * pair.sales1 * pair.Substitution *
							(Math.Pow(Coefficient, -1.0 * (pair.count1 - 1)) - Math.Pow(Coefficient, -1.0 * pair.count1));
					}
				}
			}
			return weight * inc1;
		}

		public double IncrementalSalesTo(string classificationValue)
		{
			if (substitutionColumns.TryGetValue(classificationValue, out var substitutionPair))
				return IncrementalSalesTo(substitutionPair, 0);
			return 0.0;
		}

		/// <summary>
		/// Multiplies weight by a saturation term from the first pair's count2 and by the sum of
		/// sales1·Substitution·c^-count1 over all pairs. A diff of +1 uses the gain in t from
		/// count2 to count2+1, e.g. 0.632 when count2 is 0. A diff of −1 uses the gain from
		/// count2−1 to count2, and 0 uses t itself.
		/// </summary>
		public double IncrementalSalesTo(List<SubstitutionPairObj> substitutionPairs, int diff = 0)
		{
			// Returns 0 when stepping would take count2 below zero, e.g. count2 0 with diff −1.
			if (substitutionPairs.Count == 0 || (substitutionPairs[0].count2 + diff) < 0 || weight <= 0.0)
				return 0.0;

			double inc1 = 0.0;
			if (substitutionPairs[0].count2 > 0 || diff != 0) {
				if (diff > 0) {
					var t_i_1 = 1.0 - Math.Exp(-1.0 * substitutionPairs[0].count2);
					inc1 = (1.0 - Math.Exp(-1.0 * (substitutionPairs[0].count2 + 1))) - t_i_1;
				}
				else if (diff < 0) {
					var t_i_1 = 1.0 - Math.Exp(-1.0 * (substitutionPairs[0].count2 - 1));
					inc1 = (1.0 - Math.Exp(-1.0 * substitutionPairs[0].count2)) - t_i_1;
				}
				else
					inc1 = 1.0 - Math.Exp(-1.0 * substitutionPairs[0].count2);
			}

			double inc2 = 0.0;
			foreach (var pair in substitutionPairs) {
				if (double.IsFinite(pair.sales1) && pair.sales1 > 0.0
						&& double.IsFinite(pair.Substitution) && pair.Substitution > 0.0)  {
					inc2 += pair.sales1 * pair.Substitution * Math.Pow(Coefficient, -1.0 * pair.count1);
				}
			}

			return weight * inc1 * inc2;
		}
		
		public string SettingsString
		{
			get {
				// Layout is name|weight coefficient|count|pair|pair…, or "0" in place of count and
				// pairs when there are no scores. Pipes in the name are written as "<pipe>".
				return Name.Replace("|", "<pipe>") + "|" + Convert.ToBase64String(BitConverter.GetBytes(Weight)) + " " + Convert.ToBase64String(BitConverter.GetBytes(Coefficient)) + "|"
					+ ((SubstitutionScores == null || SubstitutionScores.Count == 0) ? "0" :
						SubstitutionScores.Count.ToString() + "|" + string.Join("|", SubstitutionScores.Select(ss => ss.SettingsString)));
			}
		}
		
		public SubGroupTransferObj() 
		{ 
			SubstitutionScores = new ObservableCollection<SubstitutionPairObj>(); 
		}
	
		public SubGroupTransferObj(DocumentObj doc, DemandSegmentObj demandSegment, int substitutionIndex, int classificationIndex)
		{
			SubstitutionScores = new ObservableCollection<SubstitutionPairObj>();
			Name = doc.ClassificationHeadings[classificationIndex];
			// A segment without a GroupDefinition or Rule matches no products and so gets no
			// scores.
			var classifications1 = doc.Products.Where(pr => demandSegment.GroupDefinition != null && demandSegment.GroupDefinition.Rule != null && demandSegment.GroupDefinition.Rule.Evaluate(pr)).Select(pr => pr.Classifications[classificationIndex])
				.Distinct().ToList();
			foreach (var class1 in classifications1) {
				// Pairs are ordered, so both directions get a score: 3 distinct values give 6
				// pairs.
				var classifications2 = classifications1.Where(c => c != class1);
				foreach (var class2 in classifications2) {
					var ss = new SubstitutionPairObj(doc, substitutionIndex, classificationIndex, class1, class2);
					SubstitutionScores.Add(ss);
				}
			}
		}

		public double PredictiveValue(DocumentObj doc, int substitutionIndex)
		{
			return 0;
		}

		public class SubstitutionPairObj : INotifyPropertyChanged
		{
			private string classification1, classification2;
			/// <summary>
			/// The sales and count fields are never set by these constructors. They are read by the
			/// Incremental methods of the enclosing class.
			/// </summary>
			public double sales1, sales2;
			public int count1, count2;
			public double Substitution { get; set; }

			public event PropertyChangedEventHandler PropertyChanged;
			private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
			{
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}

			public void CallPropertyChanged(string propertyName)
			{
				NotifyPropertyChanged(propertyName);
			}

			public string Classification1
			{
				get { return string.IsNullOrEmpty(classification1) ? string.Empty : classification1; }
				set { classification1 = value; NotifyPropertyChanged(); }
			}

			public string Classification2
			{
				get { return string.IsNullOrEmpty(classification2) ? string.Empty : classification2; }
				set { classification2 = value; NotifyPropertyChanged(); }
			}

			public SubstitutionPairObj() { }

			public SubstitutionPairObj(string _classification1, string _classification2)
			{
				Classification1 = _classification1;
				Classification2 = _classification2;
			}

			public SubstitutionPairObj(string _classification1, string _classification2, double substitution)
			{
				Classification1 = _classification1;
				Classification2 = _classification2;
				// A score that is outside 0..1 or not finite is ignored, leaving Substitution at
				// 0.
				if(double.IsFinite(substitution) && substitution >= 0 && substitution <= 1)
					Substitution = substitution;
			}

			public SubstitutionPairObj(DocumentObj doc, int substitutionIndex, int classificationIndex, string _classification1, string _classification2)
			{
				Classification1 = _classification1;
				Classification2 = _classification2;
				// Substitution becomes the share of class1 products' total substitute demand that
				// transfers to class2 products, clamped to 0..1. For example, 50 of 200 gives
				// 0.25. It stays 0 when either value has no products or the total is not positive.
				if (classificationIndex > -1) {
					var pr1 = doc.Products.Where(pr => pr.Classifications[classificationIndex] == classification1).ToList();
					if (pr1.Count > 0) {
						var pr2 = doc.Products.Where(pr => pr.Classifications[classificationIndex] == classification2).ToList();
						if (pr2.Count > 0) {
							var totalTransferred = pr1.Where(pr => pr.Substitutes != null && pr.Substitutes.Count > substitutionIndex && double.IsFinite(pr.Substitutes[substitutionIndex].totalDemand)).Sum(pr => pr.Substitutes[substitutionIndex].totalDemand);
							if (totalTransferred > 0) {
								var total12Transferred = pr1.Where(pr => pr.Substitutes != null && pr.Substitutes.Count > substitutionIndex).SelectMany(pr => pr.Substitutes[substitutionIndex].Substitutes.Where(sv => sv.Product != null && sv.Product.Classifications[classificationIndex] == classification2)).Where(sv => double.IsFinite(sv.transferredDemand)).Sum(sv => sv.transferredDemand);
								Substitution = Math.Max(0, Math.Min(1, total12Transferred / totalTransferred));
							}
						}
					}
				}
			}

			public string SettingsString
			{
				get {
					return (string.IsNullOrEmpty(Classification1) ? string.Empty : Classification1.Replace("|", "<pipe>")) + "|"
						+ (string.IsNullOrEmpty(Classification2) ? string.Empty : Classification2.Replace("|", "<pipe>")) + "|"
						+ Convert.ToBase64String(BitConverter.GetBytes(Substitution));
				}
				set {
					if (!string.IsNullOrEmpty(value)) {
						// Fields are classification1|classification2|base64 score. A missing field
						// keeps the current value, and a malformed score is ignored.
						var fields = value.Split("|");
						Classification1 = fields[0].Replace("<pipe>", "|");
						if (fields.Length > 1)
							Classification2 = fields[1].Replace("<pipe>", "|");
						if (fields.Length > 2) {
							try {
								Substitution = BitConverter.ToDouble(Convert.FromBase64String(fields[2]));
							}
							catch { }
						}
					}
				}
			}
		}
	}
}
