/*
 * Builds the about and licensing window: it shows the version, an installation code derived from
 * two installation numbers, and the current licence state. It also accepts licence codes typed by
 * the user or entered through an administrator dialog. Each accepted code is checked against
 * today's date, stored on the shared application object and in the current user's registry, and
 * then redrawn through LicenceTime. A code containing '!' and '-' hands control to the licence
 * management dialog instead. Every handler sends unexpected exceptions to the main window's shared
 * error processor rather than letting them escape.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Reflection;
using System.Text;
using System.Diagnostics;
using System.Windows.Controls;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for AboutSpanner.xaml
    /// </summary>
    public partial class AboutSpanner : System.Windows.Window
    {
        /// <summary>
        /// Shared application object; the SpannerApp property reads and writes this same field, so
        /// both names refer to one instance.
        /// </summary>
        public AppObj appObj;
        /// <summary>
        /// When true, TextBox_Licence_Code_TextChanged ignores edits, so the box can be filled
        /// without triggering validation or registry writes.
        /// </summary>
        public bool suppress = false;
        public AppObj SpannerApp { get => appObj; set => appObj = value; }

        /// <summary>
        /// The application object must be assigned before any text is built, because every label
        /// below is translated through it.
        /// </summary>
        public AboutSpanner(AppObj app)
        {
            InitializeComponent();
            SpannerApp = app;
            // Version text comes from the entry assembly, with " MSIX" appended when the app runs
            // as a packaged app.
            TextBlock_Version_Info.Text = appObj.LanguageSubstitution("Version") + ": " + Assembly.GetEntryAssembly().GetName().Version.ToString()+(AppEnvironment.IsRunningAsMsix ? " MSIX" : string.Empty);
            TextBlock_Installation_Code.Text = appObj.LanguageSubstitution("Installation") + " " + appObj.LanguageSubstitution("Code");
            TextBlock_Licence_Code.Text = appObj.LanguageSubstitution("Licence") + " " + appObj.LanguageSubstitution("Key") + " " + appObj.LanguageSubstitution("Code");
            // The product of the two installation numbers is turned into bytes, Base64-encoded
            // with '=' padding removed, and then passed through MixString before display.
            TextBox_Installation_Code.Text = appObj.MixString(System.Convert.ToBase64String(BitConverter.GetBytes(appObj.installationNo1 * appObj.installationNo2)).Replace("=", string.Empty));
            // Shows each installation-code character as its numeric character code, so "Ab"
            // becomes "65 - 98", which can be read out without confusing similar-looking letters.
            TextBlock_aIICode.Text = String.Join(" - ", TextBox_Installation_Code.Text.Select(c => ((int)c).ToString()));
            // Setting the text here raises TextChanged, so the existing key is validated and
            // coloured just as if it had been typed, unless suppress is set.
            TextBox_Licence_Code.Text = appObj.GetLicenceKeyCode();
            if (AppEnvironment.IsRunningAsMsix)
            { TextBlock_MSIX.Text = "MSIX"; }
            // With a licence file configured, entry of a user licence key and the email request
            // are hidden, and only the administrator code button is offered.
            if (!String.IsNullOrEmpty(Spanner2.Properties.Settings.Default.LicenceFile))
            {
                TextBlock_Licence_Code.Visibility = Visibility.Collapsed;
                TextBlock_Licence_Code_Colon.Visibility = Visibility.Collapsed;
                TextBox_Licence_Code.Visibility = Visibility.Collapsed;
                JellyButton_EmailCode.Visibility = Visibility.Collapsed;
                JellyButton_AddAdminCode.Visibility = Visibility.Visible;
            }
            else
            {
                // Without a licence file, the email button is hidden when no support address is
                // configured, since the click handler would have nowhere to send the request.
                if(string.IsNullOrEmpty(Spanner2.Properties.Settings.Default.Support)) { JellyButton_EmailCode.Visibility = Visibility.Collapsed; }
            }
            // Draws the licence banner from the state already held on appObj.
            LicenceTime();
        }

        /// <summary>
        /// Paints the licence banner: green with the expiry date when Licence is positive,
        /// otherwise a larger red "Unlicensed" message with the lost-functions panel shown.
        /// </summary>
        private void LicenceTime()
        {
            try
            {
                if (appObj.Licence > 0)
                {

                    // Splits the packed YYYYMMDD integer: dividing by 10000 gives the year, the
                    // remaining four digits divided by 100 give the month, and the last two digits
                    // give the day.
                    int year = appObj.licenceYYYYmmDD / 10000, month = (appObj.licenceYYYYmmDD - year * 10000) / 100, day = appObj.licenceYYYYmmDD - year * 10000 - month * 100;
                    // An impossible day or month makes the constructor throw, and the catch below
                    // passes that to ProcessError.
                    DateTime dateTime = new DateTime(year, month, day);
                    TextBlock_Licence_Info.Text = appObj.LanguageSubstitution("Licensed") + " " + appObj.LanguageSubstitution("Until") + " " + dateTime.ToShortDateString();
                    TextBlock_Licence_Info.Background = Brushes.LightGreen;
                    TextBlock_Licence_Info.FontSize = 12;
                    StackPanel_LostFunctions.Visibility = Visibility.Collapsed;
                }
                else
                {
                    TextBlock_Licence_Info.Text = appObj.LanguageSubstitution("Unlicensed");
                    TextBlock_Licence_Info.Background = Brushes.Red;
                    TextBlock_Licence_Info.FontSize = 18;
                    StackPanel_LostFunctions.Visibility = Visibility.Visible;
                }
            }
            catch(Exception err)
            { MainWindow.SharedApp.ProcessError(err); }
        }

        /// <summary>
        /// Closes the window first, then, only for a licensed app, runs the EULA check.
        /// </summary>
        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
                if (SpannerApp.Licence > 0) { SpannerApp.CheckAndOpenEULA(); }
            }
            catch (Exception error)
            { MainWindow.SharedApp.ProcessError(error); }
        }

        /// <summary>
        /// Validates the licence key on every edit: empty text resets the box to white, a valid
        /// unexpired code turns it green and applies it, and anything else turns it red.
        /// </summary>
        private void TextBox_Licence_Code_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (!suppress)
                {
                    if (TextBox_Licence_Code.Text.Length > 0)
                    {
                        try
                        {
                            // A usable result has exactly two elements: the first encodes the
                            // expiry date and the second feeds the licence level.
                            int[] LK_CODE = appObj.LKC(TextBox_Licence_Code.Text);

                            if (LK_CODE != null && LK_CODE.Length == 2)
                            {
                                int D = DateTime.Now.Day;
                                int M = DateTime.Now.Month;
                                int Y = DateTime.Now.Year;
                                // I32DT gives the year as an offset from 2000, with month and day
                                // in elements 1 and 2, so the current year is reduced the same way
                                // before comparing.
                                Y = Y - 2000;
                                int[] DMY = appObj.I32DT(LK_CODE[0]);
                                // Accepts a later year, the same year with a later month, or the
                                // same year and month with a day on or after today, so a code that
                                // expires today still counts.
                                if (DMY[0] - Y > 0 || (DMY[0] - Y == 0 && DMY[1] - M > 0) || (DMY[0] - Y == 0 && DMY[1] - M == 0 && DMY[2] - D >= 0))
                                {
                                    appObj.licenceYYYYmmDD = (2000 + DMY[0]) * 10000 + 100 * DMY[1] + DMY[2];
                                    // Adding one keeps Licence positive even when the second
                                    // element is zero, which is what LicenceTime and
                                    // RedCross_Click test for.
                                    appObj.Licence = LK_CODE[1] + 1;
                                    LicenceTime();
                                    // Persists the accepted key under the current user's hive so
                                    // it survives restarts.
                                    var key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Cat Man Toolkit\\Spanner");
                                    key.SetValue("LicenceKey", TextBox_Licence_Code.Text);
                                    TextBox_Licence_Code.Background = Brushes.LightGreen;
                                }
                                else { TextBox_Licence_Code.Background = Brushes.Red; }
                            }
                            else { TextBox_Licence_Code.Background = Brushes.Red; }
                        }
                        catch { TextBox_Licence_Code.Background = Brushes.Red; }
                    }
                    else { TextBox_Licence_Code.Background = Brushes.White; }
                }
            }
            catch (Exception error)
            { MainWindow.SharedApp.ProcessError(error); }
        }

        /// <summary>
        /// Enter closes the window directly; unlike the close button, this path does not run the
        /// EULA check.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter) { Close(); }
            }
            catch (Exception error)
            { MainWindow.SharedApp.ProcessError(error); }
        }

        /// <summary>
        /// Text containing both '!' and '-' is treated as a licence definition and passed to
        /// ManageLicences.
        /// </summary>
        private void TextBox_LicencesDefinitionCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (sender is TextBox)
                {
                    TextBox textBox = sender as TextBox;
                    if (textBox.Text.Contains("!") && textBox.Text.Contains("-"))
                    {
                        ManageLicences licenceManagement = new ManageLicences(SpannerApp, textBox.Text);
                        // The switch happens only when the definition yields at least one licence:
                        // this window hides, waits for the modal dialog to finish, and then
                        // closes.
                        if (licenceManagement.AvailableLicences.Count > 0)
                        {
                            Hide();
                            licenceManagement.ShowDialog();
                            Close();
                        }
                    }
                }
            }
            catch (Exception error)
            { MainWindow.SharedApp.ProcessError(error); }
        }

        private void JellyButton_CopyCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Clipboard.SetText(TextBox_Installation_Code.Text);
            }
            catch (Exception error)
            { MainWindow.SharedApp.ProcessError(error); }
        }

        /// <summary>
        /// Opens the default mail client with a request for an activation code, provided the
        /// configured support address passes the email check.
        /// </summary>
        private void JellyButton_EmailCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Spanner2.Properties.Settings.Default.Support.Length > 0 && SpannerFunctions.IsValidEmail(Spanner2.Properties.Settings.Default.Support))
                {
                    string subject, body;
                    // When the language strings differ from their English defaults, the translated
                    // request is sent with an English line added below it; otherwise only the
                    // English text is used.
                    if (SpannerLanguage.Licence != "Licence" || SpannerLanguage.Code != "Code")
                    {
                        subject = "Spanner " + SpannerLanguage.Licence + " " + SpannerLanguage.Code + " (Licence Code)";
                        body = (SpannerLanguage.Please + " " + SpannerLanguage.Provide + " " + SpannerLanguage.Activation + " " + SpannerLanguage.Code + " " +
                        SpannerLanguage._for + " " + SpannerLanguage.Installation + " " + SpannerLanguage.Code + ":%0D%0A" + "(Please provide a licence activation code for installation code)%0D%0A" + TextBox_Installation_Code.Text);
                    }
                    else
                    {
                        subject = "Spanner Licence Code";
                        body = ("Please provide a licence activation code for installation code:%0D%0A" + TextBox_Installation_Code.Text);
                    }
                    // Only spaces are percent-encoded here; line breaks are already written as
                    // %0D%0A in the body.
                    string mailto = "mailto:" + Spanner2.Properties.Settings.Default.Support + "?subject=" + subject.Replace(" ","%20") + "&body=" + body.Replace(" ", "%20");
                    Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
                }
            }
            catch (Exception error)
            { MainWindow.SharedApp.ProcessError(error); }
        }

        /// <summary>
        /// Administrator route, shown only when a licence file is configured: the entered code must
        /// decode to two elements with a positive second element and an unexpired date, and each
        /// failure is reported in a message box.
        /// </summary>
        private void JellyButton_AddAdminCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                InputStringDialog inputStringDialog = new InputStringDialog(SpannerLanguage.Administrator + " " + SpannerLanguage.Code, $"{SpannerLanguage.Enter} {SpannerLanguage.Administrator} {SpannerLanguage.Code}", false);
                {
                    if (inputStringDialog.ShowDialog() == true)
                    {
                        if (!String.IsNullOrEmpty(inputStringDialog.InputtedText))
                        {
                            try
                            {
                                int[] LK_CODE = appObj.LKC(inputStringDialog.InputtedText);

                                if (LK_CODE != null && LK_CODE.Length == 2)
                                {
                                    // A second element of zero or less is rejected as not an
                                    // administrator code, so an accepted code always leaves
                                    // Licence at two or more.
                                    if (LK_CODE[1] > 0)
                                    {
                                        int D = DateTime.Now.Day;
                                        int M = DateTime.Now.Month;
                                        int Y = DateTime.Now.Year;
                                        Y = Y - 2000;
                                        // Uses the same date decoding and expiry rule as the typed
                                        // licence key above.
                                        int[] DMY = appObj.I32DT(LK_CODE[0]);
                                        if (DMY[0] - Y > 0 || (DMY[0] - Y == 0 && DMY[1] - M > 0) || (DMY[0] - Y == 0 && DMY[1] - M == 0 && DMY[2] - D >= 0))
                                        {
                                            appObj.licenceYYYYmmDD = (2000 + DMY[0]) * 10000 + 100 * DMY[1] + DMY[2];
                                            appObj.Licence = LK_CODE[1] + 1;
                                            LicenceTime();
                                            var key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Cat Man Toolkit\\Spanner");
                                            key.SetValue("LicenceKey", inputStringDialog.InputtedText);
                                            TextBox_Licence_Code.Background = Brushes.LightGreen;
                                        }
                                        else
                                        {
                                            TextBox_Licence_Code.Background = Brushes.Red;
                                            MessageBox.Show(SpannerLanguage.Code + " " + SpannerLanguage.Error); 
                                        }
                                    }
                                    else
                                    {
                                        TextBox_Licence_Code.Background = Brushes.Red;
                                        MessageBox.Show ($"{SpannerLanguage.Not} {SpannerLanguage.Administrator} {SpannerLanguage.Code}");
                                    }
                                }
                                else 
                                {
                                    TextBox_Licence_Code.Background = Brushes.Red;
                                    MessageBox.Show(SpannerLanguage.Code + " " + SpannerLanguage.Error);
                                }
                            }
                            catch { TextBox_Licence_Code.Background = Brushes.Red; MessageBox.Show(SpannerLanguage.Code + " " + SpannerLanguage.Error); }
                        }
                        else { MessageBox.Show( SpannerLanguage.Missing + " " + SpannerLanguage.Code); }
                    }
                }
            }
            catch (Exception error)
            { MainWindow.SharedApp.ProcessError(error); }
        }
    }
}
