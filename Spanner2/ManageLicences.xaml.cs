/*
 * Lets the user view and edit which installations hold licences read from a licence file, checks
 * those rows against the licence counts and expiry dates carried in a pasted definition code, and
 * writes the file back with an activation value per row. The constructors load the file into
 * LicenceDetails first, then set the definition code, whose handler decodes it into
 * AvailableLicences and refreshes the summary and Check. Rows are string collections indexed 0
 * user, 1 installation code, 2 displayed expiry, 3 ddMMyy date string and 4 level, and every
 * handler that edits a row keeps that layout. Check decides whether the save button is shown, and
 * saving rebuilds every line plus a leading hash line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Spanner2
    {
    /// <summary>
    /// Interaction logic for ManageLicences.xaml
    /// </summary>
    public partial class ManageLicences : Window
        {
        public AppObj App { get; set; }
        /// <summary>
        /// Each tuple holds the displayed expiry, the expiry as DateOnly, the same date as a ddMMyy
        /// string used for grouping and matching rows, and the number of users it covers.
        /// </summary>
        public ObservableCollection<Tuple<string, DateOnly, string, int>> AvailableLicences { get; set; }
        /// <summary>
        /// One row per licence file line or added user; a level of "0" at index 4 marks an
        /// unlicensed row, which Check leaves out of every count.
        /// </summary>
        public ObservableCollection<ObservableCollection<string>> LicenceDetails { get; set; }
        /// <summary>
        /// Installation codes from the file plus the local one; a definition code is accepted only
        /// when its third part equals one of them. It is assigned only when the licence file
        /// exists.
        /// </summary>
        List<string> installationCodes;
        /// <summary>
        /// True once the licence file was found and read, false when it is missing; an exception
        /// while reading leaves it at its previous value.
        /// </summary>
        public bool isOK;

        /// <summary>
        /// Loads the rows before the definition code is applied, because decoding that code checks
        /// its installation part against installationCodes. Here the definition code comes from the
        /// saved settings.
        /// </summary>
        public ManageLicences(AppObj app)
            {
            InitializeComponent();
            try
                {
                App = app;
                DataContext = this;
                AvailableLicences = new ObservableCollection<Tuple<string, DateOnly, string, int>>();
                LicenceDetails = [];
                LoadLicenceDetails();
                TextBox_LicencesDefinitionCode.Text = Properties.Settings.Default.LicencesDefinitionCode;
                LicencesSummary();
                Check();
                // Builds the local installation code with the same expression as
                // LoadLicenceDetails, so it compares equal to the codes stored in the file.
                TextBox_InstallationCode.Text = App.MixString(Convert.ToBase64String(BitConverter.GetBytes(App.installationNo1 * App.installationNo2)).Replace("=", string.Empty));
                }
            catch (Exception er)
                { MainWindow.SharedApp.ProcessError(er); }
            }

        /// <summary>
        /// Follows the same order of steps as the other constructor, but the definition code is
        /// supplied by the caller.
        /// </summary>
        public ManageLicences(AppObj app, string licencesDefinitionCode)
            {
            InitializeComponent();
            try
                {
                App = app;
                DataContext = this;
                AvailableLicences = new ObservableCollection<Tuple<string, DateOnly, string, int>>();
                LicenceDetails = [];
                LoadLicenceDetails();
                TextBox_LicencesDefinitionCode.Text = licencesDefinitionCode;
                LicencesSummary();
                Check();
                TextBox_InstallationCode.Text = App.MixString(Convert.ToBase64String(BitConverter.GetBytes(App.installationNo1 * App.installationNo2)).Replace("=", string.Empty));
                }
            catch (Exception er)
                { MainWindow.SharedApp.ProcessError(er); }
            }

        /// <summary>
        /// Reads one row per line with at least three "|"-separated parts, so the leading hash
        /// line, which holds no "|", is skipped.
        /// </summary>
        private void LoadLicenceDetails()
            {
            try
                {
                string licenceFile = SpannerFunctions.FilePathSubstitutions(Properties.Settings.Default.LicenceFile);
                if (!string.IsNullOrEmpty(licenceFile) && System.IO.File.Exists(licenceFile))
                    {
                    List<string[]> lines = [.. System.IO.File.ReadAllLines(licenceFile).Select(fn => fn.Split("|")).Where(fn => fn.Length > 2)];
                    foreach (string[] parts in lines)
                        {
                        // Saving writes "|" in user names as "<pipe>", so it is turned back here.
                        string user = parts[1].Contains("<pipe>") ? parts[1].Replace("<pipe>", "|") : parts[1];
                        string inst = parts[0];
                        // Exactly three parts, as saved for level-0 rows ("inst|user|" with an
                        // empty third part), means the code is used as it stands. More parts, as
                        // saved for levels 1 and 2 with a trailing "|", means parts[2] is
                        // dot-separated numbers rebuilt into bytes and re-encoded as unpadded
                        // base64.
                        string actCode = parts.Length == 3 ? parts[2] : Convert.ToBase64String(SpannerFunctions.BitBytes(from s in parts[2].Split(".") select Convert.ToInt32(s)).ToArray()).Replace("=", string.Empty);
                        // The date and level are decoded against the row's own installation code;
                        // an empty or undecodable code gives the fallback date string and level 0.
                        string dString = ActivationCodeToDate(actCode, inst);
                        DateOnly expiry = DateStringToDateOnly(dString);
                        int level = ActivationCodeLicenceLevel(actCode, inst);
                        ObservableCollection<string> newLine = [];
                        newLine.Add(user);
                        newLine.Add(inst);
                        newLine.Add(expiry.ToShortDateString());
                        newLine.Add(dString);
                        newLine.Add(level.ToString());
                        LicenceDetails.Add(newLine);
                        }
                    installationCodes = [.. (from fn in lines select fn[0])];
                    string localInstallation = App.MixString(Convert.ToBase64String(BitConverter.GetBytes(App.installationNo1 * App.installationNo2)).Replace("=", string.Empty));
                    // The local installation is added so that a definition code for this machine
                    // is accepted even when no file line names it.
                    if (!installationCodes.Contains(localInstallation)) installationCodes.Add(localInstallation);
                    isOK = true;
                    }
                else
                    {
                    _ = MessageBox.Show(SpannerLanguage.No + " " + SpannerLanguage.Licences + " " + SpannerLanguage.File);
                    isOK = false;
                    }
                }
            catch (System.Exception er)
                { MainWindow.SharedApp.ProcessError(er); }
            }

        /// <summary>
        /// Reads a ddMMyy string with a two-digit year from 01 to 99 and adds 2000; for example
        /// "150327" gives 15 March 2027.
        /// </summary>
        private DateOnly DateStringToDateOnly(string dateString)
            {
            int day = 1;
            int month = 1;
            int year = 2000;
            if (dateString.Length == 6
                && int.TryParse(dateString[..2], out day)
                && int.TryParse(dateString.Substring(2, 2), out month)
                && int.TryParse(dateString.Substring(4, 2), out year)
                && year > 0
                && day > 0
                && month > 0
                && day < 32
                && month < 13
                )
                {
                year = year + 2000;
                return new DateOnly(year, month, day);
                }
            return new DateOnly(year, month, day);
            }

        /// <summary>
        /// Works like the two-argument overload, but decodes without an installation code.
        /// </summary>
        private int ActivationCodeLicenceLevel(string activationCode)
            {
            if (string.IsNullOrEmpty(activationCode)) return 0;
            try
                { return App.LKC(activationCode)[1] + 1; }
            catch
                { return 0; }
            }

        /// <summary>
        /// The level is the second decoded value plus one, and any failure gives 0, which the rest
        /// of the window treats as unlicensed.
        /// </summary>
        private int ActivationCodeLicenceLevel(string activationCode, string installationCode)
            {
            if (string.IsNullOrEmpty(activationCode)) return 0;
            try
                { return App.LKC(activationCode, installationCode)[1] + 1; }
            catch
                { return 0; }
            }

        /// <summary>
        /// Splits the first decoded value into numbers, reverses their order and pads each to two
        /// digits; for example the values 27, 3 and 15 become "150327". An empty code or any
        /// failure returns the same fallback date string that AddUser uses.
        /// </summary>
        private string ActivationCodeToDate(string activationCode, string installationCode)
            {
            if (string.IsNullOrEmpty(activationCode)) return "010124";
            try
                {
                int[] decodedData = App.LKC(activationCode, installationCode);
                List<int> intBytes = [.. App.I32DT(decodedData[0])];
                intBytes.Reverse();
                return string.Concat(intBytes.Select(i => i.ToString()).Select(s => s.Length < 2 ? "0" + s : s));
                }
            catch
                { return "010124"; }
            }

        /// <summary>
        /// AvailableLicences is cleared first, so a code that fails any check leaves no licences
        /// and Check hides the save button.
        /// </summary>
        private void TextBox_LicencesDefinitionCode_TextChanged(object sender, TextChangedEventArgs e)
            {
            try
                {
                if (sender is TextBox)
                    {
                    AvailableLicences.Clear();
                    TextBox textBox = sender as TextBox;
                    // After MixString, "!" is treated the same as "-", and the code must read
                    // "SPNNR-", then a payload, then a known installation code.
                    string licenceCode = App.MixString(textBox.Text).Replace("!", "-");
                    string[] parts = licenceCode.Split("-");
                    if (licenceCode.StartsWith("SPNNR-") && parts.Length == 3 && installationCodes.Any(ic => ic == parts[2]))
                        {
                        // The payload is unpadded base64, so "=" is added back until its length is
                        // a multiple of four before decoding.
                        string escape = parts[1];
                        while (escape.Length % 4 != 0) escape += "=";
                        byte[] escapedBytes = Convert.FromBase64String(escape);
                        // Each full group of four bytes holds users, day, month and years past
                        // 2000; a short trailing group is ignored. For example the bytes 5, 15, 3
                        // and 27 give five users expiring 15 March 2027, with date string
                        // "150327".
                        for (int i = 0; i < escapedBytes.Length - 3; i += 4)
                            {
                            int users = escapedBytes[i];
                            int day = escapedBytes[i + 1];
                            int month = escapedBytes[i + 2];
                            int year = escapedBytes[i + 3] + 2000;
                            // Groups with no users, or with a day, month or year (2021 to 2099)
                            // out of range, are dropped without an error.
                            if (users > 0 && day > 0 && day < 32 && month > 0 && month < 13 && year > 2020 && year < 2100)
                                {
                                DateOnly expiry = new(year, month, day);
                                // The year part needs no padding, because every accepted year
                                // leaves two digits after 2000 is subtracted.
                                string dString = (day < 10 ? "0" + day.ToString() : day.ToString())
                                    + (month < 10 ? "0" + month.ToString() : month.ToString())
                                    + (year - 2000).ToString();
                                AvailableLicences.Add(new Tuple<string, DateOnly, string, int>(expiry.ToShortDateString(), expiry, dString, users));
                                }
                            }
                        }
                    LicencesSummary();
                    Check();
                    }
                }
            catch (Exception er)
                { MainWindow.SharedApp.ProcessError(er); }
            }

        /// <summary>
        /// Lists each licence group by user count and expiry, using the singular word for a count
        /// of one, and joins the groups with " &amp; ".
        /// </summary>
        private void LicencesSummary()
            {
            if (AvailableLicences.Count == 0)
                {
                TextBlock_LicencesSummary.Text = SpannerLanguage.No + " " + SpannerLanguage.Licences;
                return;
                }
            List<string> parts = [];
            foreach (Tuple<string, DateOnly, string, int> av in AvailableLicences)
                if(av.Item4==1)
                    parts.Add("1" + " " + SpannerLanguage.Licence + " " + SpannerLanguage.with + " " + SpannerLanguage.Expiry + " " + av.Item2.ToShortDateString());
                else
                    parts.Add(av.Item4.ToString() + " " + SpannerLanguage.Licences + " " + SpannerLanguage.with + " " + SpannerLanguage.Expiry + " " + av.Item2.ToShortDateString());
            TextBlock_LicencesSummary.Text = string.Join(" & ", parts);
            }

        /// <summary>
        /// Shows red and hides the save button when there are no licences, or when licensed rows
        /// outnumber all licence users together; otherwise it compares the counts per expiry date.
        /// </summary>
        private void Check()
            {
            if (AvailableLicences.Count == 0) // No available licences.
                {
                TextBlock_Message.Text = SpannerLanguage.No + " " + SpannerLanguage.Licences;
                TextBlock_Message.Background = Brushes.Red;
                TextBlock_Message.Foreground = Brushes.White;
                JellyButton_SaveChanges.Visibility = Visibility.Collapsed;
                return;
                }
            // Only rows whose level is not "0" are counted, whatever their date.
            if (LicenceDetails.Where(ld => ld[4] != "0").Count() > AvailableLicences.Sum(av => av.Item4)) // More licences in use than available licences.
                {
                TextBlock_Message.Text = SpannerLanguage.Number + " " + SpannerLanguage.of + " " + SpannerLanguage.Users + " > " + SpannerLanguage.Licences;
                TextBlock_Message.Background = Brushes.Red;
                TextBlock_Message.Foreground = Brushes.White;
                JellyButton_SaveChanges.Visibility = Visibility.Collapsed;
                return;
                }
            TextBlock_Message.Background = Brushes.White;
            TextBlock_Message.Foreground = Brushes.Black;
            JellyButton_SaveChanges.Visibility = Visibility.Visible;
            // Licences with the same date string are summed into one group, and rows are grouped
            // by their date string; level-0 rows stay in a group but are not counted.
            List<(string dateString, int licences)> licenceGroups = [.. AvailableLicences.GroupBy(av => av.Item3).Select(av => (av.Key, av.Sum(fn => fn.Item4)))];
            List<(string dateString, List<ObservableCollection<string>> users)> userGroups = [.. LicenceDetails.GroupBy(ld => ld[3]).Select(fn => (fn.Key, fn.Where(f2 => f2[4] != "0").ToList()))];
            List<string> strings = [];
            // GroupJoin keeps one entry per licence date, so rows whose date matches no licence
            // are not reported here, although the total check above counts them. Example: 3
            // licences dated "150327" against 2 rows with that date reports 1 licence available.
            foreach ((string dateString, int licences, int users) rez in licenceGroups.GroupJoin(userGroups, grp => grp.dateString, usr => usr.dateString, (grp, usr) => (grp.dateString, grp.licences, usr.Count() == 0 ? 0 : usr.Sum(fn => fn.users.Count))).ToList())
                {
                string expiry = DateStringToDateOnly(rez.dateString).ToShortDateString();
                // Equal counts add nothing, so the message can end up empty when every date is
                // fully used.
                if (rez.licences > rez.users)
                    {
                    int difference = rez.licences - rez.users;
                    strings.Add((difference == 1 ? "1 " + SpannerLanguage.Licence : difference.ToString() + " " + SpannerLanguage.Licences) + " " + SpannerLanguage.Available + " " + SpannerLanguage.with + " " + SpannerLanguage.Expiry + " " + expiry);
                    }
                // Any date with more rows than licences turns the message red and hides the save
                // button, even though the colours were reset to normal above.
                if (rez.licences < rez.users)
                    {
                    int difference = rez.users - rez.licences;
                    strings.Add((difference == 1 ? "1 " + SpannerLanguage.Licence : difference.ToString() + " " + SpannerLanguage.Licences) + " " + SpannerLanguage.Excess + " " + SpannerLanguage.with + " " + SpannerLanguage.Expiry + " " + expiry);
                    TextBlock_Message.Background = Brushes.Red;
                    TextBlock_Message.Foreground = Brushes.White;
                    JellyButton_SaveChanges.Visibility = Visibility.Collapsed;
                    }
                }
            TextBlock_Message.Text = string.Join(", ", strings);
            }

        /// <summary>
        /// Appends a level "1" row with a placeholder name and installation code. Its date comes
        /// from the last row, or from the fallback date string when there are no rows. Check is not
        /// run here.
        /// </summary>
        private void JellyButton_AddUser_Click(object sender, RoutedEventArgs e)
            {
            try
                {
                if (sender is JellyButton)
                    {
                    ObservableCollection<string> newUser = [];
                    newUser.Add(SpannerLanguage.User + " " + SpannerLanguage.Name);
                    newUser.Add("?????");
                    string dateString;
                    if (LicenceDetails.Count > 0)
                        dateString = LicenceDetails.Last()[3];
                    else
                        dateString = "010124";
                    newUser.Add(DateStringToDateOnly(dateString).ToShortDateString());
                    newUser.Add(dateString);
                    newUser.Add("1");
                    LicenceDetails.Add(newUser);
                    }
                }
            catch (Exception er)
                { MainWindow.SharedApp.ProcessError(er); }
            }

        /// <summary>
        /// Gives licensed rows new expiry dates, latest licences first. Rows sorted by their
        /// current date, latest first, take each licence's date until its user count is used up.
        /// Rows beyond the total count keep their dates.
        /// </summary>
        private void JellyButton_UpdateUsers_Click(object sender, RoutedEventArgs e)
            {
            try
                {
                if (sender is JellyButton)
                    {
                    List<ObservableCollection<string>> users = [.. LicenceDetails.Where(fn => fn[4] != "0").OrderByDescending(fn => DateStringToDateOnly(fn[3]))];
                    foreach (Tuple<string, DateOnly, string, int> licence in AvailableLicences.OrderByDescending(fn => fn.Item2))
                        {
                        int count = licence.Item4;
                        while (count > 0 && users.Count > 0)
                            {
                            ObservableCollection<string> user = users.First();
                            // The two inserts shift the old date fields to indexes 4 and 5, and
                            // removing 5 before 4 keeps the second index valid. Example: [name,
                            // inst, d, ds, lvl] becomes [name, inst, D, DS, d, ds, lvl], then
                            // [name, inst, D, DS, lvl].
                            user.Insert(2, licence.Item1);
                            user.Insert(3, licence.Item3);
                            user.RemoveAt(5);
                            user.RemoveAt(4);
                            count--;
                            _ = users.Remove(user);
                            }
                        }
                    }
                }
            catch (Exception er)
                { MainWindow.SharedApp.ProcessError(er); }
            }

        /// <summary>
        /// Stores the definition code in settings, then rebuilds every file line from the rows;
        /// rows with a level other than "0", "1" or "2" are left out of the file.
        /// </summary>
        private void JellyButton_SaveChanges_Click(object sender, RoutedEventArgs e)
            {
            try
                {
                Properties.Settings.Default.LicencesDefinitionCode = TextBox_LicencesDefinitionCode.Text;
                List<string> strings = [];
                foreach (ObservableCollection<string> licenceRow in LicenceDetails)
                    {
                    // Level-0 rows are saved without a code, which LoadLicenceDetails reads back
                    // as three parts and level 0.
                    if (licenceRow[4] == "0")
                        strings.Add(licenceRow[1] + "|" + licenceRow[0].Replace("|", "<pipe>") + "|");
                    else if (licenceRow[4] == "1" || licenceRow[4] == "2")
                        {
                        // Beware! UInt64 has a different threshold than signed Int. Excess UInt64 wraps to UInt64.MinValue not signed Int.MinValue. 
                        int level = Convert.ToInt32(licenceRow[4]);
                        // The date string is read as a number, so a leading zero is lost: "050327"
                        // gives 50327.
                        int dateInt = Convert.ToInt32(licenceRow[3]);
                        // The factor 3 * 2^15 is 98304, and the date value is scaled by it before
                        // the level is added.
                        UInt64 dateX3 = Convert.ToUInt64(App.DtI32(dateInt)) * Convert.ToUInt64(3d * Math.Pow(2, 15));
                        string escape = App.MixString(licenceRow[1]);
                        while (escape.Length % 4 == 1) escape += "A";
                        while (escape.Length % 4 != 0) escape += "=";
                        List<byte> escapeBytes = [.. Convert.FromBase64String(escape)];
                        while (escapeBytes.Count % 4 != 0) escapeBytes.Add(0);
                        // Only the first four bytes are used, read as an Int32 in the machine's
                        // byte order. Convert.ToUInt64 throws OverflowException for a negative
                        // value, which the outer catch passes to ProcessError, so nothing is
                        // written.
                        UInt64 escapeBits = Convert.ToUInt64(BitConverter.ToInt32([.. escapeBytes.Take(4)], 0));
                        UInt64 hash = Convert.ToUInt64(App.CfgI32("SPNNR"));
                        // Level 1 adds nothing and level 2 adds 32768.
                        UInt64 isoLevel = Convert.ToUInt64(level - 1) * Convert.ToUInt64(Math.Pow(2, 15));
                        UInt64 escaped = escapeBits * (dateX3 + isoLevel) + hash;
                        // The 64-bit result becomes unpadded base64 for MixString, then is padded
                        // again so it can be decoded into bytes.
                        string escapedString = App.MixString(Convert.ToBase64String(BitConverter.GetBytes(escaped)).Replace("=", string.Empty));
                        if (escapedString.Length % 4 != 0)
                            {
                            List<char> escChars = [.. escapedString];
                            while (escChars.Count % 4 != 0) escChars.Add('=');
                            escapedString = new(escChars.ToArray());
                            }
                        // The bytes are written as dot-separated numbers with a trailing "|",
                        // which gives the four parts that LoadLicenceDetails decodes through its
                        // second branch.
                        List<int> bytesAsInts = SpannerFunctions.ByteBits(Convert.FromBase64String(escapedString));
                        strings.Add(licenceRow[1] + "|" + licenceRow[0].Replace("|", "<pipe>") + "|" + string.Join(".", from b in bytesAsInts select b.ToString()) + "|");
                        }
                    }
                string localInstallation = App.MixString(Convert.ToBase64String(BitConverter.GetBytes(App.installationNo1 * App.installationNo2)).Replace("=", string.Empty));
                string path = SpannerFunctions.FilePathSubstitutions(Properties.Settings.Default.LicenceFile);
                // The first line joins a hash of the file name with a hash of the per-line hashes;
                // the second part is empty when there are no lines. It contains no "|", so loading
                // skips it.
                int x = ToolkitFunctions.GetRepeatableHashCode(System.IO.Path.GetFileName(path));
                string y = strings.Count == 0 ? string.Empty : ToolkitFunctions.GetRepeatableHashCode(string.Join("_", strings.Select(s => ToolkitFunctions.GetRepeatableHashCode(s).ToString()))).ToString();
                string dirPath = System.IO.Path.GetDirectoryName(path);
                strings.Insert(0, x.ToString() + y);
                // Nothing is written when the folder is missing. A write failure shows a message
                // and leaves the window open; only after a successful write is the licence
                // rechecked and the window closed.
                if (System.IO.Directory.Exists(dirPath))
                    {
                    try
                        {
                        System.IO.File.WriteAllLines(path, [.. strings]);
                        _ = App.CheckLicence(file: false);
                        Close();

                        }
                    catch
                        { _ = MessageBox.Show(SpannerLanguage.File + " " + SpannerLanguage.Error); }
                    }
                else
                    { _ = MessageBox.Show(SpannerLanguage.File + " " + SpannerLanguage.Error); }
                }
            catch (Exception er)
                { MainWindow.SharedApp.ProcessError(er); }
            }

        /// <summary>
        /// Removes the row bound to the clicked button; Check is not run, so the message stays as
        /// it was until the next check.
        /// </summary>
        private void Button_DeleteUser_Click(object sender, RoutedEventArgs e)
            {
            try
                {
                if (sender is Button)
                    {
                    Button button = (Button)sender;
                    if (button.DataContext is ObservableCollection<string>)
                        {
                        ObservableCollection<string> row = button.DataContext as ObservableCollection<string>;
                        _ = LicenceDetails.Remove(row);
                        }
                    }
                }
            catch (Exception er)
                { MainWindow.SharedApp.ProcessError(er); }
            }

        /// <summary>
        /// Applies the licence date bound to the clicked button to the row bound to the StackPanel
        /// two levels up, through its ContentPresenter, using the same insert-and-remove steps as
        /// UpdateUsers.
        /// </summary>
        private void JellyButton_SetDate_Click(object sender, RoutedEventArgs e)
            {
            try
                {
                if (sender is JellyButton)
                    {
                    JellyButton button = (JellyButton)sender;
                    if (button.DataContext is Tuple<string, DateOnly, string, int>)
                        {
                        Tuple<string, DateOnly, string, int> row = button.DataContext as Tuple<string, DateOnly, string, int>;
                        DependencyObject parent = VisualTreeHelper.GetParent(button);
                        if (parent != null && parent is ContentPresenter)
                            {
                            parent = VisualTreeHelper.GetParent((ContentPresenter)parent);
                            if (parent != null && parent is StackPanel)
                                {
                                StackPanel parentStack = (StackPanel)parent;
                                if (parentStack.DataContext is ObservableCollection<string>)
                                    {
                                    ObservableCollection<string> user = parentStack.DataContext as ObservableCollection<string>;
                                    user.Insert(2, row.Item1);
                                    user.Insert(3, row.Item3);
                                    user.RemoveAt(5);
                                    user.RemoveAt(4);
                                    // A level-0 row that is given a date becomes level "1", so
                                    // Check counts it as licensed.
                                    if (user[4] == "0")
                                        {
                                        user.Insert(4, "1");
                                        user.RemoveAt(5);
                                        }
                                    }
                                }
                            }
                        }
                    // Check runs even when the visual tree did not lead to a row.
                    Check();
                    }
                }
            catch (Exception er)
                { MainWindow.SharedApp.ProcessError(er); }
            }

        /// <summary>
        /// Re-runs Check on a level change, so the counts and the save button follow the new level.
        /// </summary>
        private void ComboBox_LicenceLevel_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
            try
                {
                if (sender is ComboBox)
                    {
                    Check();
                    }
                }
            catch (Exception er)
                { MainWindow.SharedApp.ProcessError(er); }
            }

        /// <summary>
        /// Moves the row bound to the button one place up or down, as its Tag says. Row order sets
        /// the file order and decides which row AddUser copies its date from.
        /// </summary>
        private void Button_MoveLicenceUpDown_Click(object sender, RoutedEventArgs e)
            {
            try
                {
                if (sender is Button)
                    {
                    Button button = (Button)sender;
                    if (button.Tag != null && button.Tag is string && button.DataContext is ObservableCollection<string>)
                        {
                        ObservableCollection<string> user = button.DataContext as ObservableCollection<string>;
                        int indx = LicenceDetails.IndexOf(user);

                        switch ((string)button.Tag)
                            {
                            case "Up":
                                {
                                if (indx > 0)
                                    {
                                    _ = LicenceDetails.Remove(user);
                                    LicenceDetails.Insert(indx - 1, user);
                                    }
                                }
                                break;

                            case "Down":
                                {
                                // An index of -1 means the row was not found, and the upper bound
                                // keeps the last row in place. Example: moving A down in [A, B, C]
                                // removes it to give [B, C], then inserts it at 1, giving [B, A,
                                // C].
                                if (indx > -1 && indx < LicenceDetails.Count - 1)
                                    {
                                    _ = LicenceDetails.Remove(user);
                                    LicenceDetails.Insert(indx + 1, user);
                                    }
                                }
                                break;

                            default:
                                break;
                            }
                        }
                    }
                }
            catch (Exception er)
                { MainWindow.SharedApp.ProcessError(er); }
            }
        }
    }
