using System;
using System.Collections.Generic;

namespace Spanner2 {
    /// <summary>A custom classification highlight: its name, the classification heading it colours by, and each value's colour
    /// (String1 the value, String2 the colour). It is read by Item1, Item2 and Item3 like the tuples it is listed among.</summary>
    public class CustomClassificationHighlight : Tuple<string, string, List<StringStringObj>> {
        public CustomClassificationHighlight(string name, string classification, List<StringStringObj> colours) : base(name, classification, colours) { }
    }
}
