namespace Spanner2
{
    public partial class AppObj
    {
        /// <summary>The position label options by name: the first field of each label code (fields separated by backslashes).</summary>
        public List<string> LabelOptions => (Properties.Settings.Default.LabelCodes?.OfType<string>() ?? Enumerable.Empty<string>()).Select(code => code.Split('\\')[0]).ToList();

        /// <summary>The names of the saved classification imports (the first field of each, "|" in it written as "&lt;pipe&gt;").</summary>
        public List<string> ClassificationsImports => (Properties.Settings.Default.ClassificationsImport?.OfType<string>() ?? Enumerable.Empty<string>()).Select(s => s.Split('|')[0].Replace("<pipe>", "|")).ToList();
    }
}
