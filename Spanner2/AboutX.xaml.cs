/*
 * Backs an About window that shows the version, the runtime, the installation code and the licence
 * status, and lets the user set an email, load a licence file, request a licence by email and
 * enter codes. Properties read shared state from MainWindow.SharedApp and
 * Properties.Settings.Default, and the Email, Licence and GUID setters raise PropertyChanged so
 * bound controls refresh. Button handlers collect input through InputStringDialog and start async
 * methods that post to the aspSite address and write the result into Licence. A licence request by
 * email stores a pending code in the response setting, and entering that code later completes the
 * check through ProcessCheckCode, which reruns Setup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Spanner2
{
    public partial class AboutX : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for Email; it stays null until set, and the getter turns null into an
        /// empty string.
        /// </summary>
        private string email;
        /// <summary>
        /// Backing field for Licence, which holds the status text shown to the user: expiry, server
        /// replies or error messages.
        /// </summary>
        private string licence;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no argument, the compiler supplies the calling member's name. The setters here pass
        /// names explicitly so that a derived property such as Org can also be announced.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Every member reads the one shared application object held by MainWindow rather than a
        /// copy owned by this window.
        /// </summary>
        public AppObj SpannerApp { get => MainWindow.SharedApp; }

        // properties
        public string Email { get { if (string.IsNullOrEmpty(email)) return string.Empty; else return email; } set { email = value; NotifyPropertyChanged("Email"); } }
        /// <summary>
        /// The label comes from LanguageSubstitution and is followed by the entry assembly's
        /// four-part version number.
        /// </summary>
        public string Version { get => MainWindow.SharedApp.LanguageSubstitution("Version") + ": " + Assembly.GetEntryAssembly().GetName().Version.ToString();  }
        /// <summary>
        /// The installation code is built from the product of installationNo1 and installationNo2:
        /// it is turned into bytes, Base64-encoded with the '=' padding stripped, then passed
        /// through MixString. It is recomputed on every read, and it is the value sent to the
        /// server, copied to the clipboard and used as a key in the request flow.
        /// </summary>
        public string Installation { get => MainWindow.SharedApp.MixString(Convert.ToBase64String(BitConverter.GetBytes(MainWindow.SharedApp.installationNo1 * MainWindow.SharedApp.installationNo2)).Replace("=", string.Empty)); }
        public string RunTimeVersion { get => RuntimeInformation.FrameworkDescription; }
        /// <summary>
        /// Shows the text MSIX only when AppEnvironment reports a packaged install; otherwise it
        /// shows blank.
        /// </summary>
        public string MSIX
        {
            get
            {  
                if(AppEnvironment.IsRunningAsMsix)
                    return "MSIX";
                else
                    return string.Empty;
            }
        }
        /// <summary>
        /// Builds the same string as Installation and lists the numeric code of each character,
        /// joined by ' - '. For example, a code starting 'Ab' gives '65 - 98 - ...'.
        /// </summary>
        public string InstallationNumbers { get {
                string operation = MainWindow.SharedApp.MixString(Convert.ToBase64String(BitConverter.GetBytes(MainWindow.SharedApp.installationNo1 * MainWindow.SharedApp.installationNo2)).Replace("=", string.Empty));
                return string.Join(" - ", operation.Select(c => ((int)c).ToString()));  } }
        public string Licence { get { if (string.IsNullOrEmpty(licence)) return string.Empty; else return licence; } set { licence = value; NotifyPropertyChanged("Licence"); } }
        /// <summary>
        /// GUID lives in the application settings, not in a field. The setter ignores null, and it
        /// also notifies Org because Org is computed from GUID.
        /// </summary>
        public string GUID { get {  if (string.IsNullOrEmpty(Properties.Settings.Default.guid)) return string.Empty; else return Properties.Settings.Default.guid; } 
            set { if (value != null) { Properties.Settings.Default.guid = value; NotifyPropertyChanged("GUID"); NotifyPropertyChanged("Org"); } } }
        /// <summary>
        /// Org is derived from GUID through Guid2Name; any exception from that conversion is
        /// swallowed and yields an empty string.
        /// </summary>
        public string Org { get { if (string.IsNullOrEmpty(GUID)) return string.Empty; try { return ToolkitFunctions.Guid2Name(GUID); } catch { return string.Empty; } } }

        //constructor
        public AboutX()
        {
            InitializeComponent();
            // Setup is started but not awaited, so the window opens while the licence check runs
            // and Licence fills in when the check completes.
            Setup();
        }

        // starup
        public async Task Setup()
        {
            // The database check is awaited so that LicenceValidity is read only after it has
            // finished.
            await SpannerApp.CheckDatabaseInstallationCodeLicence();
            // An empty result means a valid licence, the text '<reset>' leads to the reset dialog,
            // and any other text is shown as is in Licence.
            string check = SpannerApp.LicenceValidity();
            if (string.IsNullOrEmpty(check))
            {
                // licenceYYYYmmDD packs the expiry into one integer: dividing by 10000 gives the
                // year, the remainder after 10000 divided by 100 gives the month, and the
                // remainder after 100 gives the day.
                DateTime dt = new DateTime(SpannerApp.licenceYYYYmmDD / 10000, (SpannerApp.licenceYYYYmmDD % 10000) / 100, (SpannerApp.licenceYYYYmmDD % 100));
                Licence = $"{SpannerLanguage.Licence} {SpannerLanguage.Expiry} {dt.ToLongDateString()}";
            }
            else if (check == "<reset>")
            {
                MessageBox.Show(SpannerLanguage.Date + " " + SpannerLanguage.Error);
                // A date error is reported first, and then the ResetCode dialog is shown modally
                // with the shared app.
                new ResetCode(SpannerApp).ShowDialog();
            }
            else Licence = check;
        }

        //************** window events
        // x - close this
        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Tells the app that VRPlanogramsVisibility may have changed before this window
                // closes.
                SpannerApp.CallPropertyChanged("VRPlanogramsVisibility");
                Close();
                // After closing, the EULA check runs only when the app holds a positive Licence;
                // any exception in this handler is discarded.
                if (SpannerApp.Licence > 0) SpannerApp.CheckAndOpenEULA();
            }
            catch { }
        }

        //**************
        //EMAIL - read
        private void JellyButton_EditEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                InputStringDialog inputStringDialog = new InputStringDialog(SpannerLanguage.Edit + " email", $"{SpannerLanguage.Enter} {SpannerLanguage.New} email {SpannerLanguage.or} {SpannerLanguage.Empty} {SpannerLanguage.to} {SpannerLanguage.Clear}", false);
                // Continues only on OK, and only when the text differs from the current Email, so
                // re-entering the same address sends nothing.
                if (inputStringDialog.ShowDialog() == true && inputStringDialog.InputtedText != Email)
                {
                    string newEmail = CoreEmail(inputStringDialog.InputtedText);
                    // An empty result is allowed and clears the email; anything else must pass
                    // IsValidEmail. EditEmail is started without being awaited.
                    if (newEmail == string.Empty || ToolkitFunctions.IsValidEmail(newEmail)) EditEmail(newEmail);
                    else MessageBox.Show("email " + SpannerLanguage.Format + " " + SpannerLanguage.Error);
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }
        // clean up
        string CoreEmail(string allEmail)
        {
            // Strips a display-name wrapper. The first loop keeps what follows the last '<', and
            // the second keeps what comes before the first remaining '>'. For example, 'Name
            // <A@B>' becomes 'A@B>', then 'A@B', and is returned as 'a@b'. Null or empty input
            // returns an empty string.
            if (!string.IsNullOrEmpty(allEmail))
            {
                while (allEmail.Contains('<'))
                {
                    int start = allEmail.IndexOf('<');
                    allEmail = allEmail.Substring(start + 1);
                }
                while (allEmail.Contains('>'))
                {
                    int end = allEmail.IndexOf('>');
                    allEmail = allEmail.Substring(0, end);
                }
                return allEmail.ToLower();
            }
            else return string.Empty;
        }
        // edit/add email
        private async Task EditEmail(string newEmail)
        {
            string responseBody;
            // Any exception in this method is swallowed without a message.
            try
            {
                FormUrlEncodedContent content;
                // The field e receives '_' when the email is being cleared, and otherwise the
                // cleaned email encoded by SE16; the field code is the current Installation
                // string.
                content = new FormUrlEncodedContent(new Dictionary<string, string> { { "code", Installation }, { "e", string.IsNullOrEmpty(newEmail)?"_":ToolkitFunctions.SE16(newEmail, true) } });
                HttpResponseMessage response = await App.WebClient.PostAsync($"{Properties.Settings.Default.aspSite}/ee", content);
                string checkedX = await response.Content.ReadAsStringAsync();
                responseBody = checkedX;
                // Email is updated only on HTTP 200, but the reply body, with double quotes
                // removed, is shown in Licence whatever the status.
                if(response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    Email = newEmail;
                }
                // Dispatcher.Invoke runs the assignment on the UI thread, where the bound property
                // change is raised.
                Application.Current.Dispatcher.Invoke(() => Licence = responseBody.Replace("\"", string.Empty));
            }
            catch { }
        }


        //**************
        //LICENCE - read
        private void JellyButton_LicenceFromFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
                { Title = $"{SpannerLanguage.Select} {SpannerLanguage.Multi} {SpannerLanguage.Licences} {SpannerLanguage.File}", Filter = $"Spanner {SpannerLanguage.Licences} {SpannerLanguage.File}|*.txt; {SpannerLanguage.File} |*.txt {SpannerLanguage.File}|*.txt" };

                if (openFileDialog.ShowDialog() == true && System.IO.File.Exists(openFileDialog.FileName))
                {
                    // The path is stored with the current Windows user name replaced by the token
                    // %user%, and then CheckLicence is run.
                    string m = openFileDialog.FileName.Replace(Environment.UserName, @"%user%");
                    Properties.Settings.Default.LicenceFile = m;
                    SpannerApp.CheckLicence(false);
                    // licencing is set to 1 only if the file produced a positive Licence;
                    // activation by key code sets it to 2 instead.
                    if(SpannerApp.Licence > 0) Properties.Settings.Default.licencing = 1;           // A file is being used
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }


        //****************************** email request
        private void JellyButton_EmailRequest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                InputStringDialog inputStringDialog = new InputStringDialog(SpannerLanguage.Licence + " " + SpannerLanguage.from + " email", SpannerLanguage.Enter + " email", false);
                // The dialog is prefilled with the stored Email so the user can confirm it or
                // change it.
                inputStringDialog.InputtedText = Email;
                if (inputStringDialog.ShowDialog() == true)
                {
                    string testValue = CoreEmail(inputStringDialog.InputtedText);
                    // Unlike the edit flow, an empty address is rejected here; EmailRequest runs
                    // without being awaited.
                    if(ToolkitFunctions.IsValidEmail(testValue)) EmailRequest(testValue);
                    else MessageBox.Show("email " + SpannerLanguage.Format + " " + SpannerLanguage.Error);
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }
        // edit request
        private async Task EmailRequest(string requestEmail)
        {
            // code1 is the raw installation code. It is sent SE16-encoded as i, and it is also the
            // key used when En encrypts the email.
            string code1 = Installation;
            string code = ToolkitFunctions.SE16(code1,true);
            string testValue = ToolkitFunctions.En(requestEmail, true, code1);
            string encodedURL = $"{Properties.Settings.Default.aspSite}/request?i={code}&e={testValue}";
            HttpResponseMessage response = await App.WebClient.GetAsync(encodedURL);
            string checkedX = await response.Content.ReadAsStringAsync();
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // A 200 reply is stripped of double quotes and split on spaces. The first word
                // selects the action, and every later word is decoded with ES8 before use.
                string[] responseParts = checkedX.Replace("\"", string.Empty).Split(' ');
                // A reply of three words or fewer is shown as a licence data error.
                if(responseParts.Length > 3)
                {
                    for (int n = 1; n < responseParts.Length; n++) responseParts[n] = ToolkitFunctions.ES8(responseParts[n]); // decode urlX
                    string projectId = responseParts[1];
                    string privateKey = responseParts[2];
                    // CHECK: a random five-character code is generated and mailed to the user. The
                    // response setting stores that code, a '|', and the SE16 encoding of the
                    // fourth word, the fifth word and the email. JellyButton_ActivationCode_Click
                    // later matches the typed code against this prefix and splits the rest back
                    // into guid, date and email.
                    if (responseParts[0] == "CHECK")
                    {
                        string requestCode = ToolkitFunctions.RandUpperSafeString(5);
                        string responses = ToolkitFunctions.SE16($"{responseParts[3]} {responseParts[4]} {requestEmail}",true);
                        List<string> hello = new List<string>{ $"{SpannerLanguage.Please} {SpannerLanguage.Enter} {SpannerLanguage.This} {SpannerLanguage.Check} {SpannerLanguage.Code} {SpannerLanguage._in} Spanner.", requestCode, $"{SpannerLanguage.Tools}>{SpannerLanguage.About}>{SpannerLanguage.Enter} {SpannerLanguage.Activation} {SpannerLanguage.Code}", "This is an auto-generated email, please do not reply to this email" };
                        Properties.Settings.Default.response = requestCode + "|" + responses;
                        ToolkitFunctions.PhPEmail(projectId, requestEmail, privateKey,  "Spanner " + SpannerLanguage.Activation + " " + SpannerLanguage.Code, hello);
                        Application.Current.Dispatcher.Invoke(() => Licence = $"{SpannerLanguage.Check} email {SpannerLanguage._for} {SpannerLanguage.Check} {SpannerLanguage.Code}\r\n{SpannerLanguage.Also} {SpannerLanguage.Check} Trash/Spam");
                    }
                    else if (responseParts[0] == "REQUESTED")
                    {
                        // REQUESTED: the request is mailed to the address in the fourth word
                        // rather than to the user, with a subject naming the requester.
                        List<string> hello = new List<string> { "licence request from", requestEmail };
                        string name;
                        // The name is taken from the part before '@' with dots turned into spaces,
                        // so 'first.last@host' gives 'first last'. Without an '@', every character
                        // that is not an ASCII letter or digit becomes a space.
                        if(requestEmail.Contains("@")) name = requestEmail.Substring(0, requestEmail.IndexOf("@")).Replace(".", " ");
                        else
                        {
                            List<char> pars = new List<char>();
                            foreach (char c in requestEmail)
                            {
                                if ((Char.IsLetter(c) || Char.IsDigit(c)) && c < 128) pars.Add(c);
                                else pars.Add(' ');
                            }
                            name = new string(pars.ToArray());
                        }
                        ToolkitFunctions.PhPEmail(projectId, responseParts[3], privateKey, "Licence Request from " + name, hello);
                        Application.Current.Dispatcher.Invoke(() => Licence = $"{SpannerLanguage.Requesting} {SpannerLanguage.Licence} {SpannerLanguage.from} {responseParts[3]}");
                    }
                }
                else Application.Current.Dispatcher.Invoke(() => Licence = $"{SpannerLanguage.Licence} {SpannerLanguage.Data} {SpannerLanguage.Error}");
            }
            else
            {
                // Non-200 replies are told apart only by whether the body contains 'request
                // already exists'; every other failure is shown as a database error.
                if (checkedX.Contains("request already exists")) Application.Current.Dispatcher.Invoke(() => Licence = $"{SpannerLanguage.Request} {SpannerLanguage.Already} {SpannerLanguage.Exists}");
                else Application.Current.Dispatcher.Invoke(() => Licence = SpannerLanguage.Database + " " + SpannerLanguage.Error);
            }
        }


        //******************** read activation code
        private void JellyButton_ActivationCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string msg;
                // With no pending response stored, the prompt says Check Code; with one stored, it
                // says Activation Code.
                if (string.IsNullOrEmpty(Properties.Settings.Default.response)) msg = $"{SpannerLanguage.Enter} {SpannerLanguage.Check} {SpannerLanguage.Code}";
                else msg = $"{SpannerLanguage.Enter} {SpannerLanguage.Activation} {SpannerLanguage.Code}";

                InputStringDialog inputStringDialog = new InputStringDialog(SpannerLanguage.Enter + " " + SpannerLanguage.Code, msg, false);
                inputStringDialog.Owner = this;
                if (inputStringDialog.ShowDialog() == true && !string.IsNullOrEmpty(inputStringDialog.InputtedText))
                {
                    // The input is upper-cased before it is compared with the stored prefix.
                    string testValue = inputStringDialog.InputtedText.ToUpper();
                    // If the typed code matches the part before '|' in the pending response, the
                    // rest is decoded with ES16. It must split into exactly three words: guid,
                    // ddmmyy date and email, in that order.
                    if (!string.IsNullOrEmpty(Properties.Settings.Default.response) && Properties.Settings.Default.response.StartsWith(testValue + "|"))
                    {
                        string responses = ToolkitFunctions.ES16(Properties.Settings.Default.response.Substring(inputStringDialog.InputtedText.Length + 1));
                        string[] responseParts = responses.Split(' ');
                        if (responseParts.Length == 3)
                        {
                            string ddmmyy = responseParts[1];
                            string guid = responseParts[0];
                            string requestEmail = responseParts[2];
                            ProcessCheckCode(ddmmyy, requestEmail, guid);
                        }
                        else Application.Current.Dispatcher.Invoke(() => Licence = $"{SpannerLanguage.Licence} {SpannerLanguage.Data} {SpannerLanguage.Error}");
                    }
                    else
                    {
                        try
                        {
                            // Otherwise the input is treated as a key code. LKC must return two
                            // numbers: the first is passed to I32DT as the expiry, and the second
                            // plus one becomes Licence.
                            int[] sums = SpannerApp.LKC(inputStringDialog.InputtedText);
                            if (sums.Length == 2)
                            {
                                int day = DateTime.Now.Day;
                                int month = DateTime.Now.Month;
                                int year = DateTime.Now.Year;
                                year = year - 2000;
                                // I32DT yields year, month and day with a two-digit year, so 2000
                                // is subtracted from the current year before comparing.
                                int[] ymd = SpannerApp.I32DT(sums[0]);
                                // Accepts the code only when the expiry is today or later,
                                // comparing year, then month, then day. An expired or malformed
                                // code is ignored without a message, because exceptions here are
                                // swallowed.
                                if (ymd[0] - year > 0 || ymd[0] - year == 0 && ymd[1] - month > 0 || ymd[0] - year == 0 && ymd[1] - month == 0 && ymd[2] - day >= 0)
                                {
                                    DateTime expiry = new DateTime(ymd[0] + 2000, ymd[1], ymd[2]);
                                    // The key code is saved, and licencing is set to 2 to mark
                                    // activation by code.
                                    SpannerApp.Licence = sums[1] + 1;
                                    SpannerApp.SetLicenceKeyCode(inputStringDialog.InputtedText);
                                    Licence = $"{SpannerLanguage.Licensed} {SpannerLanguage.to} {expiry.ToLongDateString()}";
                                    Properties.Settings.Default.licencing = 2;
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        // attempt to read activation code
        private async Task ProcessCheckCode(string ddmmyy, string requestEmail, string guid)
        {
            // Runs only when the date part is exactly six characters that parse as an integer;
            // otherwise nothing happens and the pending response stays.
            if (ddmmyy.Length == 6 && int.TryParse(ddmmyy, out int date))
            {
                // The key code is derived locally from Installation and the date before the server
                // is asked, and it is applied only if the server answers 200.
                string lkc = SpannerApp.LKC(Installation, date, 1);
                // Each posted field is encrypted with En using guid as the key, including the
                // organisation name taken from Guid2Name.
                string code = ToolkitFunctions.En(Installation, true, guid);
                string testValue = ToolkitFunctions.En(requestEmail, true, guid);
                string b = ToolkitFunctions.En(ddmmyy, true, guid);
                var formData = new FormUrlEncodedContent(new Dictionary<string, string> { { "code", code }, { "org", ToolkitFunctions.En(ToolkitFunctions.Guid2Name(guid), true, guid) }, { "id", testValue }, { "expiry", b } });
                HttpResponseMessage response = await App.WebClient.PostAsync(Properties.Settings.Default.aspSite + "/checked", formData);
                await response.Content.ReadAsStringAsync();
                // On success, the key code is stored and GUID is set, which also refreshes Org.
                // Setup then reruns unawaited to refresh Licence, and the pending response is
                // cleared so the next entry is treated as a key code.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    SpannerApp.SetLicenceKeyCode(lkc);
                    GUID = guid;
                    Setup();
                    Properties.Settings.Default.response = string.Empty;
                }
            }
        }


        // close about (but leave license on)
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Escape closes only this window; unlike the close button, it does not notify
                // VRPlanogramsVisibility or check the EULA.
                if (e.Key == Key.Escape) Close();
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        private void JellyButton_ReCheck_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ReCheckLicence();

            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }
        /// <summary>
        /// Repeats the first part of Setup but reports only success: an error text or a
        /// '&lt;reset&gt;' result leaves Licence unchanged.
        /// </summary>
        private async Task ReCheckLicence()
        {
            try
            {
                await SpannerApp.CheckDatabaseInstallationCodeLicence();
                string check = SpannerApp.LicenceValidity();
                if (string.IsNullOrEmpty(check))
                {
                    DateTime dt = new DateTime(SpannerApp.licenceYYYYmmDD / 10000, (SpannerApp.licenceYYYYmmDD % 10000) / 100, (SpannerApp.licenceYYYYmmDD % 100));
                    Licence = $"{SpannerLanguage.Licensed} {SpannerLanguage.to} {dt.ToLongDateString()}";
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        private void JellyButton_CodeToClipboard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the derived Installation code, the same value that is sent to the server.
                Clipboard.SetText(Installation);
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }
    }
}
