using System;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace Spanner2
{
    // Labelling Object to hold into to differentiate between Measure, Calculated Measure, Numeric Labels, Char Labels and potentially shapes
    public class LabellingObj
    {
        /// <summary>
        /// Only the fields that fit the kind of label are expected to be filled; the others stay
        /// null or default.
        /// </summary>
        public string objectType;

        public string memberKind;
        public MemberInfo info;
        public string memberType;

        public int index;

        public MeasureObj labelMeasure;
        public CalculatedMeasureObj labelCalcMeasure;
    }
}
