namespace Spanner2
{
    public class ClassificationRowObj : StringStringStringObj
    {
        private string calculation = string.Empty;
        private string calculationBackground = "White";

        public string Calculation
        {
            get => calculation;
            set
            {
                // A null value is stored as an empty string, so the getter never returns null. The
                // change call runs on every assignment, even when the value is unchanged, unlike
                // the other two setters.
                calculation = value ?? string.Empty;
                CallPropertyChanged("Calculation");
            }
        }

        public string CalculationBackground
        {
            get => calculationBackground;
            set
            {
                // String equality is compared by value, so assigning the same text again makes no
                // change call.
                if (calculationBackground != value)
                {
                    calculationBackground = value;
                    CallPropertyChanged("CalculationBackground");
                }
            }
        }

        /// <summary>
        /// Unlike the other two fields, this one starts as null.
        /// </summary>
        private string calculationTip;

        public string CalculationTip
        {
            get => calculationTip;
            set
            {
                if (calculationTip != value)
                {
                    calculationTip = value;
                    CallPropertyChanged("CalculationTip");
                }
            }
        }

        public ClassificationRowObj(string name, string nameItHad, string index, string calculation = null)
        {
            String1 = name;
            String2 = nameItHad;
            String3 = index;
            // The field is written directly, so construction makes no change call, and null still
            // becomes an empty string, as in the setter.
            this.calculation = calculation ?? string.Empty;
        }
    }
}
