/// <summary>
/// ChooseLanguage.xaml.cs : user selects which Spanner language to use
/// </summary>


using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Data;
using Win = System.Windows;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for ChooseLanguage.xaml
    /// </summary>
    public partial class ChooseLanguage : Window
    {
        public ObservableCollection<CultureInfo> SpannerLanguages { get; set; }

        private CultureInfo selectedCulture;
        public CultureInfo SelectedCulture
        {
            get { return selectedCulture; }
            set
            {
                selectedCulture = value;
            }
        }

        // Default culture
        private CultureInfo gb;

        /// <summary>
        /// The list starts with en-GB and is then filled with cultures that have their own
        /// SpannerLanguage resource set. The current UI culture is preselected when it is in the
        /// list, and the window is its own binding source.
        /// </summary>
        public ChooseLanguage()
        {
            InitializeComponent();

            SpannerLanguages = new ObservableCollection<CultureInfo>();

            // Every culture known to the system is tested, so any language with a localisation DLL
            // is offered without being named in code.
            CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.AllCultures);
            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] resourceNames = assembly.GetManifestResourceNames();

            // First throws if no culture is named en-GB, so the window cannot open without the
            // default culture.
            gb = cultures.First(ci => ci.Name == "en-GB"); // default language
            SpannerLanguages.Add(gb);

            // Add Spanner languages in localisation DLLs
            ResourceManager rm = new ResourceManager(typeof(SpannerLanguage));
            foreach (CultureInfo cultureInfo in cultures)
            {
                // tryParents is false, so a culture is listed only when a resource set exists for
                // that exact culture, not one borrowed from a parent such as the neutral language.
                ResourceSet resourceSet = rm.GetResourceSet(cultureInfo, true, false);
                if (resourceSet != null)
                {
                    // The invariant culture's lookup yields the neutral resources, so it is
                    // excluded rather than offered as a separate language.
                    if (cultureInfo != CultureInfo.InvariantCulture)
                    {
                        SpannerLanguages.Add(cultureInfo);
                    }
                }
            }

            // Contains compares cultures by equality, so a current UI culture of fr-CA is
            // preselected only if fr-CA itself was listed; otherwise en-GB is used.
            if (SpannerLanguages.Contains(CultureInfo.CurrentUICulture))
                selectedCulture = CultureInfo.CurrentUICulture;
            else
                selectedCulture = gb;

            this.DataContext = this;
        }

        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // CreateSubKey opens the key or creates it, so GetValue below returns null on
                // first run instead of failing.
                Microsoft.Win32.RegistryKey spannerRegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Cat Man Toolkit\Spanner");
                object spannerLanguageKeyValue = spannerRegKey.GetValue("SpannerLanguage");

                // Choosing the language already in use writes nothing and leaves the window open.
                if (SelectedCulture != null && SelectedCulture.Name != CultureInfo.CurrentUICulture.Name)
                {
                    bool bTellOfRestart = false;
                    // en-GB is stored as "Default". A restart notice follows only when another
                    // stored value is being replaced: stored "fr-FR" then choosing en-GB writes
                    // Default and shows the notice; with nothing stored, no notice.
                    if (SelectedCulture.Name == gb.Name)
                    {
                        spannerRegKey.SetValue("SpannerLanguage", "Default");
                        bTellOfRestart = spannerLanguageKeyValue != null && spannerLanguageKeyValue is string && (string)spannerLanguageKeyValue != "Default";
                    }
                    else
                    {
                        // For any other language the notice appears when nothing was stored or a
                        // different name was. If fr-FR is already stored but not yet active,
                        // choosing fr-FR again shows nothing.
                        spannerRegKey.SetValue("SpannerLanguage", SelectedCulture.Name);
                        bTellOfRestart = spannerLanguageKeyValue == null || (spannerLanguageKeyValue is string && (string)spannerLanguageKeyValue != SelectedCulture.Name);
                    }
                    if (bTellOfRestart)
                    {
                        // The text uses the active language's resources plus both the native and
                        // English names of the chosen culture.
                        string announcement = SpannerLanguage.Restart + " Spanner " + SpannerLanguage._for + " " + SelectedCulture.NativeName + "/" + SelectedCulture.EnglishName + " " + SpannerLanguage.Language;
                        // This compares CurrentCulture, not CurrentUICulture, with en-GB before
                        // appending the English copy.
                        if (CultureInfo.CurrentCulture.Name != gb.Name) // current language is not the default
                        {
                            // Also give the message in English
                            announcement += "\r\n\r\nRestart Spanner for " + SelectedCulture.NativeName + "/" + SelectedCulture.EnglishName + " language";
                        }
                        _ = MessageBox.Show(announcement);
                    }
                    this.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Copy manifest strings for SpannerLanguage.resx file to clipboard, to help with
        /// copying missing keys/translations and creating translated pages
        /// </summary>
        private void JellyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Assembly asmCurrent = Assembly.GetExecutingAssembly();
                // Only manifest resources whose names contain SpannerLanguage are candidates.
                string[] ssNames = asmCurrent.GetManifestResourceNames()
                                       .Where(s => !string.IsNullOrEmpty(s) && s.Contains("SpannerLanguage"))
                                       .ToArray();
                string resourceName = null;
                // This compares object references, so it relies on the list item being the same gb
                // instance. en-GB matches the neutral "SpannerLanguage.res" name; another culture
                // must match ".<name>.res", e.g. ".fr-FR.res".
                if (SelectedCulture == gb)
                    resourceName = ssNames.FirstOrDefault(r => r.Contains("SpannerLanguage.res"));
                else
                    resourceName = ssNames.FirstOrDefault(r => r.Contains("." + SelectedCulture?.ToString() + ".res"));
                if (!string.IsNullOrEmpty(resourceName))
                {
                    using (Stream stream = asmCurrent.GetManifestResourceStream(resourceName))
                    {
                        // Each entry becomes "key<TAB>value". Lines are sorted as whole strings,
                        // which orders them by key, and are joined with CRLF.
                        ResourceReader resourceReader = new ResourceReader(stream);
                        List<string> rss = new List<string>();
                        foreach (DictionaryEntry kvp in resourceReader.OfType<DictionaryEntry>())
                            rss.Add(kvp.Key?.ToString() + "\t" + kvp.Value?.ToString());
                        Clipboard.SetText(string.Join("\r\n", rss.OrderBy(kvp => kvp)));                   
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the tick handler, failures here are passed to the shared error handler
                // rather than ignored.
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }

    /// <summary>
    /// Multi-binding converter: values[1] must be a non-negative int row. values[0] is then
    /// compared with == against values[2] when a third StringStringObj is bound. Otherwise it is
    /// compared with the selected match of the first open ClassificationImport window. Every other
    /// case gives false.
    /// </summary>
    public class IsImportKey : IMultiValueConverter
    {
        object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length > 1)
            {
                if (values[0] is StringStringObj sso)
                {
                    if (values[1] is int row)
                    {
                        if (row < 0)
                            return false;

                        if (values.Length > 2 && values[2] is StringStringObj ssoLookFor)
                        {
                            return sso == ssoLookFor;
                        }
                        else
                        {
                            // With no ClassificationImport window open, or no match selected,
                            // execution falls through to false.
                            var classificationPanel = Application.Current.Windows.OfType<ClassificationImport>().FirstOrDefault();
                            if (classificationPanel != null && classificationPanel.SelectedExcelMatch != null)

                                return sso == classificationPanel.SelectedExcelMatch;
                        }

                    }
                }
            }
            return false;
        }

        object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // The binding is one-way only.
            throw new NotSupportedException();
        }
    }
}
