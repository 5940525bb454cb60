/*
 * Computes space-elasticity indices for shelf positions. A SpaceLawGroupObj picks a numeric
 * PositionObj property by name and a law type. Its SpaceIndexLawObj entries each pair an optional
 * product rule with either formula parameters or a sorted value-to-index table, and the first
 * entry whose rule is absent or accepts the product supplies the index. Property values are read
 * through compiled delegates that PositionPropertyAccessorFactory caches by property name. Both
 * classes write pipe-separated settings strings, with doubles stored as Base64 of their bytes, and
 * SpaceModelObj parses these back in the same order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Spanner2
{
    /// <summary>
    /// Law group: which PositionObj property is read and which law type applies, plus the ordered
    /// entries that hold each law's parameters or table.
    /// </summary>
    public class SpaceLawGroupObj : INotifyPropertyChanged
    {
        /// <summary>
        /// LawType and LawTypeIndex are two views of this one integer field.
        /// </summary>
        private Int32 lawTypeIndex;
        public ObservableCollection<SpaceIndexLawObj> SpaceIndices { get; } = new();
        /// <summary>
        /// Null when no name or an unknown name was set; every entry then returns 1.0 from
        /// PropertyValue and PropertyIndex.
        /// </summary>
        public PropertyInfo property;

        // Define an event to allow custom property change notifications
        public event PropertyChangedEventHandler? PropertyChanged;

        // Method to raise PropertyChanged event
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Public method to manually invoke PropertyChanged
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        public Int32 LawTypeIndex
        {
            get => lawTypeIndex;
            // Also raises LawType, so bindings to the enum view refresh when the integer view
            // changes, and the reverse happens in LawType's setter.
            set
            {
                lawTypeIndex = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged("LawType");
            }
        }

        public SpaceLawType LawType
        {
            get => (SpaceLawType)lawTypeIndex;
            set
            {
                lawTypeIndex = (Int32)value;
                NotifyPropertyChanged();
                NotifyPropertyChanged("LawTypeIndex");
            }
        }

        public string PropertyName
        {
            get => property == null ? string.Empty : property.Name;
            set
            {
                // GetProperty returns null for a name PositionObj does not have, so an unknown
                // name reads back as an empty PropertyName.
                if (string.IsNullOrEmpty(value))
                    property = null;
                else
                    property = typeof(PositionObj).GetProperty(value);
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Writes the property name, law type number and entry count, then each entry's own fields.
        /// SpaceModelObj's string constructor reads them in this order and uses the count to know
        /// how many entries follow.
        /// </summary>
        public string SettingsString()
        {
            var lines = new List<string>()
            {
                PropertyName,
                LawTypeIndex.ToString(),
                SpaceIndices.Count.ToString()
            };
            lines.AddRange(SpaceIndices.Select(sil => sil.SettingsString()));
            return String.Join("|", lines);
        }

        /// <summary>
        /// The first entry in list order whose rule is null or accepts the product wins, so a
        /// rule-less entry placed first shadows every later one. No matching entry gives a neutral
        /// 1.0.
        /// </summary>
        public double SpaceIndex(PositionObj position)
        {
            var index = SpaceIndices.FirstOrDefault(sil =>
                sil.Rule == null || sil.Rule.Evaluate(position.Product));

            return index?.PropertyIndex(position) ?? 1.0;
        }


        /// <summary>
        /// The rule is checked only against the first position's product; callers pass positions
        /// already grouped by product. An empty list, no matching entry or any non-finite value
        /// gives 1.0.
        /// </summary>
        public double SpaceIndex(List<PositionObj> positions)
        {
            if (positions.Count == 0) return 1.0;

            var spaceIndexLaw = SpaceIndices.FirstOrDefault(sil =>
                sil.Rule == null || sil.Rule.Evaluate(positions[0].Product));

            if (spaceIndexLaw == null) return 1.0;

            List<double> pvals = positions.Select(psn => spaceIndexLaw.PropertyValue(psn)).ToList();
            if (pvals.Count == 0 || pvals.Any(v => !Double.IsFinite(v)))
                return 1.0;

            var absolutePropValue = 0.0;
            // Properties whose name contains Facing or Space are summed across positions, and all
            // others are averaged. Example: values 2 and 3 give 5 for a facing property but 2.5
            // for any other property, before the law is applied.
            if (PropertyName.Contains("Facing", StringComparison.OrdinalIgnoreCase) ||
                PropertyName.Contains("Space", StringComparison.OrdinalIgnoreCase))
            {
                absolutePropValue = pvals.Sum();
            }
            else
            {
                absolutePropValue = pvals.Average();
            }
            return spaceIndexLaw.ValueIndex(absolutePropValue);
        }

        /// <summary>
        /// Copies each entry's stored arrays into its editable Indices collection, and only when
        /// the law type is ValueIndexed.
        /// </summary>
        public void GetAllPrarmetersIndices()
        {
            foreach (var spaceIndex in SpaceIndices)
            {
                if (LawType != SpaceLawType.ValueIndexed) continue;
                spaceIndex.GetPropertyValuesIndices();
            }
        }

        /// <summary>
        /// Writes each entry's edited Indices back into its sorted arrays. Run this after editing,
        /// because ValueIndex reads only the arrays.
        /// </summary>
        public void SetAllPrarmetersIndices()
        {
            foreach (var spaceIndex in SpaceIndices)
            {
                if (LawType != SpaceLawType.ValueIndexed) continue;
                spaceIndex.SetPropertyValuesIndices();
            }
        }
    }

    /// <summary>
    /// One entry of a law group: an optional product rule plus either formula parameters or a
    /// value-to-index table for ValueIndexed.
    /// </summary>
    public class SpaceIndexLawObj : INotifyPropertyChanged
    {
        private GroupRule rule;
        /// <summary>
        /// Holds rule text that did not produce a rule, so the text is still shown and written into
        /// settings.
        /// </summary>
        private string unparsedDescription;
        /// <summary>
        /// Sorted ascending by SetPropertyValuesIndices, which the binary search in ValueIndex
        /// requires. propertyIndices holds the matching index at each position.
        /// </summary>
        public double[] propertyValues;
        public double[] propertyIndices;

        public event PropertyChangedEventHandler? PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        /// <summary>
        /// The group's property and law type drive PropertyValue and ValueIndex, so Group must be
        /// set before these are called.
        /// </summary>
        public SpaceLawGroupObj Group { get; set; }
        public ObservableCollection<DoubleDoubleObj> Parameters { get; } = new();
        /// <summary>
        /// Editable rows for ValueIndexed: Double1 is the property value and Double2 is its index.
        /// </summary>
        public ObservableCollection<DoubleDoubleObj> Indices { get; } = new();

        public GroupRule Rule
        {
            get => rule;
            set
            {
                // Clears stored unparsed text so RuleDescription reports the new rule's own
                // description.
                rule = value;
                unparsedDescription = null;
                NotifyPropertyChanged();
            }
        }

        public string RuleDescription
        {
            get => rule != null ? rule.RuleDescription
                : string.IsNullOrEmpty(unparsedDescription) ? string.Empty
                : unparsedDescription;
            set
            {
                // If no rule comes from non-blank text, the trimmed text is kept so it survives a
                // save and reload. A built rule or blank text clears it.
                rule = GroupRuleFunctions.MakeRuleFromDescription(value);
                unparsedDescription = rule == null && !string.IsNullOrWhiteSpace(value)
                    ? value.Trim() : null;
                NotifyPropertyChanged();
                NotifyPropertyChanged("Rule");
            }
        }

        public string ParametersString
        {
            // Only Double1 is saved, as Base64 of its 8 bytes separated by spaces, so coefficients
            // round-trip exactly.
            get => String.Join(" ", Parameters.Select(d => Convert.ToBase64String(BitConverter.GetBytes(d.Double1))));
            set
            {
                Parameters.Clear();
                if (string.IsNullOrEmpty(value)) return;
                foreach (var s in value.Split(" "))
                    Parameters.Add(new DoubleDoubleObj { Double1 = BitConverter.ToDouble(Convert.FromBase64String(s), 0) });
            }
        }

        public string PropertyValuesIndicesString
        {
            get
            {
                // Values and indices are interleaved as value, index, value, index, and only as
                // many pairs as the shorter array holds are written.
                if (propertyValues == null || propertyIndices == null) return string.Empty;
                var lines = new System.Collections.Generic.List<string>();
                int vi = Math.Min(propertyValues.Length, propertyIndices.Length);
                for (int i = 0; i < vi; i++)
                {
                    lines.Add(Convert.ToBase64String(BitConverter.GetBytes(propertyValues[i])));
                    lines.Add(Convert.ToBase64String(BitConverter.GetBytes(propertyIndices[i])));
                }
                return String.Join(" ", lines);
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    propertyValues = new double[0];
                    propertyIndices = new double[0];
                    return;
                }
                var strvalues = value.Split(" ");
                // Tokens are read in pairs, so an odd trailing token is dropped by the integer
                // division. Values keep the order in which they were saved.
                propertyValues = new double[strvalues.Length / 2];
                propertyIndices = new double[strvalues.Length / 2];
                int vi = strvalues.Length / 2;
                for (int i = 0; i < vi; i++)
                {
                    propertyValues[i] = BitConverter.ToDouble(Convert.FromBase64String(strvalues[i * 2]));
                    propertyIndices[i] = BitConverter.ToDouble(Convert.FromBase64String(strvalues[i * 2 + 1]));
                }
            }
        }

        public void SetPropertyValuesIndices()
        {
            // Sorting both arrays by value keeps them aligned row for row and gives ValueIndex the
            // ascending order it searches.
            propertyValues = Indices.OrderBy(dd => dd.Double1).Select(dd => dd.Double1).ToArray();
            propertyIndices = Indices.OrderBy(dd => dd.Double1).Select(dd => dd.Double2).ToArray();
        }

        public void GetPropertyValuesIndices()
        {
            Indices.Clear();
            if (propertyValues != null && propertyIndices != null)
            {
                int vi = Math.Min(propertyValues.Length, propertyIndices.Length);
                for (int i = 0; i < vi; i++)
                    Indices.Add(new DoubleDoubleObj
                    { Double1 = propertyValues[i], Double2 = propertyIndices[i] });
            }
        }

        public string SettingsString()
        {
            // Pipes in the rule text become <pipe> because | separates the fields. SpaceModelObj's
            // constructor reverses this replacement after splitting.
            var lines = new List<string>() { RuleDescription.Replace("|", "<pipe>") };

            // How the second field is parsed depends on the group's law type, so the reader must
            // know the law type first.
            if (Group.LawType == SpaceLawType.ValueIndexed)
                lines.Add(PropertyValuesIndicesString);
            else
                lines.Add(ParametersString);
            return String.Join("|", lines);
        }

        /// <summary>
        /// Returns the raw value with no law applied. The multi-position path aggregates these
        /// values before indexing.
        /// </summary>
        public double PropertyValue(PositionObj position)
        {
            if (position == null || Group.property == null) return 1.0;
            var getter = PositionPropertyAccessorFactory.GetFastAccessor(Group.property);
            return getter(position);
        }
        public double PropertyIndex(PositionObj position)
        {
            if (position == null || Group.property == null) return 1.0;
            var getter = PositionPropertyAccessorFactory.GetFastAccessor(Group.property);
            return ValueIndex(getter(position));
        }

        public double ValueIndex(double val)
        {
            // In every branch, missing parameters or an empty table give 1.0, which is neutral
            // when indices are multiplied.
            switch (Group.LawType)
            {
                case SpaceLawType.Power:
                    if (Parameters.Count < 3) return 1.0;
                    // Power law: a * val^b + c, where a, b and c are the first three parameters.
                    return Parameters[0].Double1 * Math.Pow(val, Parameters[1].Double1) + Parameters[2].Double1;
                case SpaceLawType.Exponential:
                    if (Parameters.Count < 3) return 1.0;
                    return Parameters[0].Double1 * Math.Exp(val * Parameters[1].Double1) + Parameters[2].Double1;
                case SpaceLawType.Log:
                    if (Parameters.Count < 2) return 1.0;
                    // Math.Log is the natural logarithm, so this computes a * ln(val) + b.
                    return Parameters[0].Double1 * Math.Log(val) + Parameters[1].Double1;
                case SpaceLawType.Polynomial:
                    if (Parameters.Count == 0) return 1.0;
                    // Horner's scheme, with the highest power first. Example: parameters 2, 3, 1
                    // at val 4 give 2, then 2*4+3 = 11, then 11*4+1 = 45, which is 2x²+3x+1 at 4.
                    var res = Parameters[0].Double1;
                    for (int i = 1; i < Parameters.Count; i++)
                        res = res * val + Parameters[i].Double1;
                    return res;
                case SpaceLawType.ValueIndexed:
                    if (propertyValues == null || propertyIndices == null) return 1.0;
                    int n = propertyIndices.Length;
                    if (n == 0) return 1.0;
                    if (n == 1) return propertyIndices[0];

                    // An exact hit returns its own index. Otherwise BinarySearch returns the
                    // complement of the insertion point, and values outside the table clamp to the
                    // first or last index.
                    int idx = Array.BinarySearch(propertyValues, val);
                    if (idx >= 0) return propertyIndices[idx];
                    int ins = ~idx;
                    if (ins == 0) return propertyIndices[0];
                    if (ins == n) return propertyIndices[n - 1];
                    // Interpolates linearly between the neighbouring rows. Example: values 1, 3, 5
                    // with indices 0.8, 1.0, 1.4 and val 4 give insertion point 2, lo 1, frac
                    // (4-3)/(5-3) = 0.5, result 1.0 + 0.5*0.4 = 1.2.
                    int lo = ins - 1;
                    double lerpF = propertyIndices[lo];
                    double upperF = propertyIndices[ins];
                    double lowerV = propertyValues[lo];
                    double upperV = propertyValues[ins];
                    double frac = (val - lowerV) / (upperV - lowerV);
                    return lerpF + frac * (upperF - lerpF);
                default:
                    return 1.0;
            }
        }
    }

    // Eliminates reflection overhead inside loops by using a dictionary cache of compiled expressions.
    public static class PositionPropertyAccessorFactory
    {
        // This dictionary caches our high-speed math functions to ensure we only build them once per property per session.
        private static readonly ConcurrentDictionary<string, Func<PositionObj, double>> _cache = new();
        public static Func<PositionObj, double> GetFastAccessor(PropertyInfo propertyInfo)
        {
            if (propertyInfo == null)
                return pos => 1.0;

            // The GetOrAdd method checks the cache first using the propertyInfo.Name as the key.
            // If it isn't there, it runs the creator function CreateCompiledAccessor to build it, stores it, and returns it.
            return _cache.GetOrAdd(propertyInfo.Name, (_) => CreateCompiledAccessor(propertyInfo));
        }
        /// <summary>
        /// Example: a long value of 25000 reads as 2.5. Unsupported property types get a constant
        /// 1.0 delegate, which is cached like any other.
        /// </summary>
        private static Func<PositionObj, double> CreateCompiledAccessor(PropertyInfo propInfo)
        {
            var param = Expression.Parameter(typeof(PositionObj), "pos");
            var propAccess = Expression.Property(param, propInfo);

            Expression expression;

            // Handle the conversion logic efficiently inside the just-in-time compiled method.
            if (propInfo.PropertyType == typeof(long))
            {
                // If it's a 'long', convert to double and divide by 10,000.
                var converted = Expression.Convert(propAccess, typeof(double));
                expression = Expression.Divide(converted, Expression.Constant(10000.0));
            }
            else if (propInfo.PropertyType == typeof(int) || propInfo.PropertyType == typeof(double))
            {
                expression = Expression.Convert(propAccess, typeof(double));
            }
            else
            {
                return _ => 1.0;
            }

            // Lambda() constructs a delegate that accepts the input as types represented by the generic parameter List,
            // and returns the inferred type of Body. It then compiles the expression into code for the underlying Common Language Runtime (CLR).
            return Expression.Lambda<Func<PositionObj, double>>(expression, param).Compile();
        }
    }
}
