/*
 * A WPF window that loads an organisation's multi-seat licence data from a web service and shows
 * it as three bound collections: licence pools, assigned users with per-user action buttons, and
 * pending email invitations. GetLicenceData starts from the constructor, parses the reply into
 * those collections, then calls UpdateOptions. UpdateOptions recomputes each licence's remaining
 * seats and rebuilds every user's button list. The action methods send one HTTP request each and
 * change the local collections only when the reply reports a positive count; all but DeletePending
 * then call UpdateOptions again. Operating is raised around each request, and the user-button and
 * add-preset handlers ignore clicks while it is true. Expiry values are six-digit day-month-year
 * strings turned into dates by SixCharsDate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;

namespace Spanner2
    {
    public partial class MultiLicencesX : Window, System.ComponentModel.INotifyPropertyChanged
        {
        /// <summary>
        /// All setters in this class pass the property name explicitly; CallerMemberName only fills
        /// it in when the argument is omitted.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Reads MainWindow.SharedApp on every access, so it always returns whatever that static
        /// currently holds.
        /// </summary>
        public AppObj SpannerApp { get { return MainWindow.SharedApp; } }

        private string msg;

        /// <summary>
        /// Status text. It holds the wait message while Operating is true, is cleared on a
        /// successful load, and holds the raw response body when the load fails.
        /// </summary>
        public string MSG
            {
            get { return msg; }
            set { msg = value; NotifyPropertyChanged("MSG"); }
            }

        /// <summary>
        /// Licence pools: String1 is the ddmmyy expiry, String2 the total seat count, and String3
        /// the remaining seats, which only UpdateOptions computes.
        /// </summary>
        public ObservableCollection<StringStringStringObj> Licences { get; set; } = [];
        /// <summary>
        /// One row per user. Item1 holds (installation, email), Item2 holds (ddmmyy expiry, level
        /// flag, where "2" means admin), and Item3 holds that user's action buttons as (label,
        /// command, colour).
        /// </summary>
        public ObservableCollection<Tuple<StringStringObj, StringStringObj, ObservableCollection<StringStringStringObj>>> Users_InsEm_ExpAdmn_Btns { get; set; } = [];
        /// <summary>
        /// Pending invitations as (email, ddmmyy expiry); each one uses a seat of the licence with
        /// the same expiry in UpdateOptions.
        /// </summary>
        public ObservableCollection<StringStringObj> Pending_EmExp { get; set; } = [];

        private string updateAll;

        /// <summary>
        /// Visibility string for the update-all button. A null or empty backing field reads as
        /// "Collapsed", so the button stays hidden until UpdateOptions sets it.
        /// </summary>
        public string UpdateAll
            {
            get 
                {
                if (string.IsNullOrEmpty(updateAll))
                    return "Collapsed";
                return updateAll;
                }

            set { updateAll = value; NotifyPropertyChanged("UpdateAll"); }
            }

        private string addPreset;

        /// <summary>
        /// Visibility string for the add-preset button; it defaults to "Collapsed" in the same way
        /// as UpdateAll.
        /// </summary>
        public string AddPreset
            {
            get
                {
                if (string.IsNullOrEmpty(addPreset))
                    return "Collapsed";
                return addPreset;
                }

            set { addPreset = value; NotifyPropertyChanged("AddPreset"); }
            }

        private bool operating;

        /// <summary>
        /// The setter also writes MSG. Setting it to false clears MSG, so any message shown before
        /// an operation ends is wiped at that point.
        /// </summary>
        public bool Operating
            {
            get { return operating; }

            set 
                { 
                operating = value;
                MSG = operating ? SpannerLanguage.Please + " " + SpannerLanguage.Wait : string.Empty;
                NotifyPropertyChanged("Operating"); 
                }
            }

        /// <summary>
        /// GetLicenceData is started without awaiting, so the window opens showing the wait message
        /// and the collections fill in when the reply has been parsed.
        /// </summary>
        public MultiLicencesX()
            {
            InitializeComponent();
            MSG = SpannerLanguage.Please + " " + SpannerLanguage.Wait;
            GetLicenceData();
            }

        /// <summary>
        /// Requests the licence listing and fills Licences, Users_InsEm_ExpAdmn_Btns and
        /// Pending_EmExp from the reply. UpdateOptions runs at the end whether or not the request
        /// succeeded.
        /// </summary>
        private async Task GetLicenceData()
            {
            string linkData = Properties.Settings.Default.aspSite + "/multilicences?g=" + 
                ToolkitFunctions.SE8(Properties.Settings.Default.guid, true);

            HttpResponseMessage responseMessage = await App.WebClient.GetAsync(linkData);
            string responseMessageContent = await responseMessage.Content.ReadAsStringAsync();
            // On a non-OK status the collections stay empty, the body becomes MSG, and
            // UpdateOptions still runs, hiding both buttons.
            if (responseMessage.StatusCode == HttpStatusCode.OK)
                {
                MSG = string.Empty;
                // The reply is a flat text. Quotes are removed, records are split on '.', and
                // fields within a record on ','. For example, the records "_ITEMS", "A,B,C,D" and
                // "E,F,G,H" produce two user rows.
                List<string[]> entries = responseMessageContent.Replace("\"", string.Empty).Split(".").Select(s => s.Split(",")).ToList();

                // Holds the current section name. Records that come before any marker match no
                // case and are ignored.
                string index = string.Empty;

                foreach (var entry in entries)
                    {
                    if (entry.Length == 0)
                        continue;

                    // A marker record switches the section for itself and the records that follow.
                    // The leading underscore is stripped to get the case label.
                    if (entry[0] == "_MULTI" || entry[0] == "_ITEMS" || entry[0] == "_PENDING")
                        index = entry[0].Substring(1);

                    switch (index)
                        {
                        case "MULTI":
                            {
                            // A MULTI record needs at least two fields, and both are passed
                            // through De with the stored guid. The first must parse as an integer
                            // seat count, and the second must be exactly six ASCII digits
                            // (character codes 48 to 57); otherwise the record is dropped.
                            if (entry.Length > 1)
                                {
                                    if (int.TryParse(ToolkitFunctions.De(entry[0], Properties.Settings.Default.guid), out int amount))
                                    {
                                        string expS = ToolkitFunctions.De(entry[1], Properties.Settings.Default.guid);

                                        if (expS.Length == 6 && expS.All(c => c > 47 && c < 58))
                                            {
                                            // Records with the same expiry are merged by adding
                                            // their seat counts. Two records for "311225" carrying
                                            // 3 and 2 give one licence with String2 "5". New pools
                                            // start with "0" remaining until UpdateOptions runs.
                                            if (Licences.Any(sss => sss.String1 == expS))
                                                {
                                                StringStringStringObj licenceToIncrement = Licences.First(sss => sss.String1 == expS);
                                                licenceToIncrement.String2 = (amount + Convert.ToInt32(licenceToIncrement.String2)).ToString();
                                                }
                                            else
                                                Licences.Add(new StringStringStringObj(expS, amount.ToString(), "0"));
                                            }
                                        }
                                    }
                                break;
                                }

                        case "ITEMS":
                            {
                            // An ITEMS record needs at least four fields; extra fields are
                            // ignored. The installation and level flag are used as received, while
                            // email and expiry go through De. The button list starts empty and is
                            // filled by UpdateOptions.
                            if (entry.Length > 3)
                                {
                                string inst = entry[0];
                                string email = ToolkitFunctions.De(entry[1], Properties.Settings.Default.guid);
                                string expiry = ToolkitFunctions.De(entry[2], Properties.Settings.Default.guid);
                                string aOrU = entry[3];
                                Users_InsEm_ExpAdmn_Btns.Add(new Tuple<StringStringObj, StringStringObj, ObservableCollection<StringStringStringObj>>(
                                    new StringStringObj(inst, email), new StringStringObj(expiry, aOrU), []));
                                }
                            break;
                            }

                        case "PENDING":
                            {
                            // A PENDING record needs two fields, decoded with ES16 and ES8. They
                            // are added without any format check.
                            if (entry.Length > 1)
                                {
                                string email = ToolkitFunctions.ES16(entry[0]);
                                string expiry = ToolkitFunctions.ES8(entry[1]);

                                Pending_EmExp.Add(new StringStringObj(email, expiry));
                                }
                            break;
                            }

                        default:
                            break;
                        }
                    }
                }
            else
                MSG = responseMessageContent;

            UpdateOptions();
            }

        /// <summary>
        /// Each per-user button's DataContext is one of the StringStringStringObj items that
        /// UpdateOptions put into some user's Item3. The owning user is found by looking for that
        /// exact item in each list, and String2 holds the command. The called methods are not
        /// awaited; they set Operating before their first await, so further clicks are dropped
        /// while one is running.
        /// </summary>
        private void Button_User_Click(object sender, RoutedEventArgs e)
            {
            try
                {
                if (operating == true)
                    return;

                if (sender is Button b)
                    if (b?.DataContext is StringStringStringObj buttonInfo)
                        {
                        Tuple<StringStringObj, StringStringObj, ObservableCollection<StringStringStringObj>> tplSelected = Users_InsEm_ExpAdmn_Btns.
                            FirstOrDefault(tpl => tpl.Item3.Contains(buttonInfo));

                        if (tplSelected != null)
                            {
                            if (buttonInfo.String2.StartsWith("SET"))
                                {
                                // Commands of the form "SET ddmmyy" carry the target expiry as the
                                // second space-separated token.
                                string newExpiry = buttonInfo.String2.Split(" ")[1];
                                SetExpiry(tplSelected.Item1.String1, newExpiry);
                                }
                            else
                                {
                                switch (buttonInfo.String2)
                                    {
                                    case "REMOVE":
                                        {
                                        // Removing a licence sets the expiry to "000000".
                                        // SixCharsDate maps that to DateTime.MinValue because day
                                        // 0 is below 1, so the user later gets neither the REMOVE
                                        // nor the level buttons.
                                        SetExpiry(tplSelected.Item1.String1, "000000");
                                        break;
                                        }

                                    case "USER":
                                        {
                                        SetLevel(tplSelected.Item1.String1, "user");
                                        break;
                                        }

                                    case "ADMIN":
                                        {
                                        SetLevel(tplSelected.Item1.String1, "admin");
                                        break;
                                        }

                                    case "DELETE":
                                        {
                                        DeleteUser(tplSelected.Item1.String1);
                                        break;
                                        }
                                    }
                                }
                            }
                        }
                }
            catch (Exception ex)
                {
                MainWindow.SharedApp.ProcessError(ex);
                }
            }

        /// <summary>
        /// Sends DELETE to /dropuser/ followed by the installation passed through En. The local row
        /// is removed, and seats recounted, only when the body parses as an integer greater than
        /// zero. A non-OK body is read and discarded.
        /// </summary>
        private async Task DeleteUser(string installation)
            {
            try
                {
                Operating = true;

                string linkData = Properties.Settings.Default.aspSite + "/dropuser/" + ToolkitFunctions.En(installation, true);

                HttpResponseMessage responseMessage = await App.WebClient.DeleteAsync(linkData);
                if (responseMessage.StatusCode == HttpStatusCode.OK)
                    {
                    string removalCount = await responseMessage.Content.ReadAsStringAsync();
                    if (!string.IsNullOrEmpty(removalCount))
                        {
                        if (int.TryParse(removalCount, out int rt))
                            {
                            if (rt > 0)
                                {
                                var victimTpl = Users_InsEm_ExpAdmn_Btns.FirstOrDefault(sss => sss.Item1.String1 == installation);

                                if (victimTpl != null)
                                    { 
                                    Users_InsEm_ExpAdmn_Btns.Remove(victimTpl);

                                    UpdateOptions();
                                    }
                                }
                            }
                        }
                    }
                else
                    {
                    await responseMessage.Content.ReadAsStringAsync();
                    }
                }
            catch (Exception ex)
                {
                MainWindow.SharedApp.ProcessError(ex);
                }

            Operating = false;
            }

        /// <summary>
        /// Sends a PATCH to /changelevel with the installation as "code" and the level passed
        /// through SE8. On a positive count the local flag becomes "2" for admin or "1" otherwise,
        /// which is the value UpdateOptions checks to choose the toggle button.
        /// </summary>
        private async Task SetLevel(string installation, string level)
            {
            try
                {
                Operating = true;

                FormUrlEncodedContent content = new(new Dictionary<string, string>()
                    { { "code", installation }, { "level", ToolkitFunctions.SE8(level, true) } });

                string linkData = Properties.Settings.Default.aspSite + "/changelevel";

                HttpResponseMessage responseMessage = await App.WebClient.PatchAsync(linkData, content);
                if (responseMessage.StatusCode == HttpStatusCode.OK)
                    {
                    string modificationCount = await responseMessage.Content.ReadAsStringAsync();
                    if (!string.IsNullOrEmpty(modificationCount))
                        {
                        if (int.TryParse(modificationCount, out int rt))
                            {
                            if (rt > 0)
                                {
                                var victimTpl = Users_InsEm_ExpAdmn_Btns.FirstOrDefault(sss => sss.Item1.String1 == installation);
                                if (victimTpl != null)
                                    {
                                    victimTpl.Item2.String2 = (level == "admin") ? "2" : "1";
                                    UpdateOptions();
                                    }
                                }
                            }
                        }
                    }
                }
            catch (Exception ex)
                {
                MainWindow.SharedApp.ProcessError(ex);
                }

            Operating = false;
            }

        /// <summary>
        /// Sends a PATCH to /changeexpiry and, on a positive count, stores the new expiry locally.
        /// Seats are counted from user expiry strings, so the following UpdateOptions gives one
        /// seat back to the old pool and takes one from the new pool.
        /// </summary>
        private async Task SetExpiry(string installation, string expiry)
            {
            try
                {
                Operating = true;

                FormUrlEncodedContent content = new(new Dictionary<string, string>()
                    { { "code", installation }, { "expiry", ToolkitFunctions.En(expiry, true) } });

                string linkData = Properties.Settings.Default.aspSite + "/changeexpiry";

                HttpResponseMessage responseMessage = await App.WebClient.PatchAsync(linkData, content);
                if (responseMessage.StatusCode == HttpStatusCode.OK)
                    {
                    string modificationCount = await responseMessage.Content.ReadAsStringAsync();
                    if (!string.IsNullOrEmpty(modificationCount))
                        {
                        if (int.TryParse(modificationCount, out int rt))
                            {
                            if (rt > 0)
                                {
                                var victimTpl = Users_InsEm_ExpAdmn_Btns.FirstOrDefault(sss => sss.Item1.String1 == installation);
                                if (victimTpl != null)
                                    {
                                    victimTpl.Item2.String1 = expiry;
                                    UpdateOptions();
                                    }
                                }
                            }
                        }
                    }
                }
            catch (Exception ex)
                {
                MainWindow.SharedApp.ProcessError(ex);
                }

            Operating = false;
            }

        /// <summary>
        /// RunUpdateAll is started without awaiting, so this catch only sees exceptions thrown
        /// before its first await; later ones are handled by RunUpdateAll's own catch.
        /// </summary>
        private void JellyButton_UpdateAll_Click(object sender, RoutedEventArgs e)
            {
            try
                {
                RunUpdateAll();
                }
            catch (Exception ex)
                {
                MainWindow.SharedApp.ProcessError(ex);
                }
            }

        /// <summary>
        /// Moves users onto later licences in bulk, with a greedy assignment. Each move is a
        /// separate SetExpiry call, awaited one after another.
        /// </summary>
        private async Task RunUpdateAll()
            {
            try
                {
                // Today at midnight, so a licence that expires today still passes the date >=
                // today filter below.
                var today = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);

                if (Users_InsEm_ExpAdmn_Btns.Count == 0)
                    {
                    MessageBox.Show((string)$"{SpannerLanguage.No} {SpannerLanguage.Update} {SpannerLanguage.Available}");
                    Operating = false;
                    UpdateOptions();
                    return;
                    }

                // A user whose expiry does not parse contributes DateTime.MinValue here, which
                // lets every licence pass the earliest-user filter.
                DateTime earliestUserDate = Users_InsEm_ExpAdmn_Btns.Min(tpl => SixCharsDate(tpl.Item2.String1));

                //only such licences with expiry equal/greater than today and earliest user and with remaining value present or greater then zero
                var availableUpdates = Licences.Select(sss =>
                    new { expiry = sss.String1, date = SixCharsDate(sss.String1), remaining = Convert.ToInt32(sss.String3), runningRemaining = new List<int>() { Convert.ToInt32(sss.String3) } }).
                        Where(lc => lc.date >= today && lc.date >= earliestUserDate && lc.remaining > 0).OrderByDescending(fn => fn.date).ToList();

                // availableUpdates holds unexpired licences with free seats, newest first.
                // runningRemaining is a one-element list because anonymous-type properties are
                // read-only; the list lets the loop below decrement the seat count in place.
                if (availableUpdates.Count == 0)
                    {
                    MessageBox.Show((string)$"{SpannerLanguage.No} {SpannerLanguage.Update} {SpannerLanguage.Available}");
                    Operating = false;
                    UpdateOptions();
                    return;
                    }

                // Keeps only users for whom at least one available licence expires strictly later
                // than their current expiry.
                var updateables = (from tpl in Users_InsEm_ExpAdmn_Btns
                                   select new { installation = tpl.Item1.String1, expiry = tpl.Item2.String1, date = SixCharsDate(tpl.Item2.String1) }).
                                       Where(usr => availableUpdates.Any(lc => lc.date > usr.date)).ToList();

                if (updateables.Count == 0)
                    {
                    MessageBox.Show((string)$"{SpannerLanguage.No} {SpannerLanguage.Update} {SpannerLanguage.Available}");
                    Operating = false;
                    UpdateOptions();
                    return;
                    }

                //groups set by user expiry dates, ordered from newest to oldest
                var groupedUpdateables = 
                    updateables.GroupBy(fn => fn.date).Select(g => new { date = g.Key, users = g.ToList() }).OrderByDescending(fn => fn.date).ToList();

                // delta is the gap between the newest licence and the newest user expiry group. It
                // is used below to rank the candidate licences for every group.
                var delta = availableUpdates[0].date - groupedUpdateables[0].date;
                if (delta <= TimeSpan.MinValue)
                    {
                    MessageBox.Show(SpannerLanguage.Calculation + " " + SpannerLanguage.Error);
                    Operating = false;
                    UpdateOptions();
                    return;
                    }

                //greedy algorithm
                int loopCheck = 0;
                // The outer loop continues while some group still has users and some licence with
                // seats left is later than some group's date. loopCheck limits it to 1000 passes.
                while (groupedUpdateables.Any(fn => fn.users.Count > 0) && availableUpdates.Any(lc => lc.runningRemaining[0] > 0 &&
                    groupedUpdateables.Any(grp => availableUpdates.Where(av => av.runningRemaining[0] > 0).Any(av => av.date > grp.date))))
                    {
                    if (loopCheck >= 1000)
                        break;

                    foreach (var updateableGroup in groupedUpdateables)
                        {
                        // Candidates are ranked by how close licence date minus delta is to the
                        // group date, so the chosen licence extends the group by about delta. With
                        // delta at 365 days and a group at 30.06.2025, a licence dated 30.06.2026
                        // scores 0 and beats one dated 31.12.2026, which scores 184.
                        var fittingAvailables = availableUpdates.Where(fn => fn.date > updateableGroup.date && fn.runningRemaining[0] > 0).OrderBy(fn => Math.Abs(
                            fn.date.ToOADate() - delta.Days - updateableGroup.date.ToOADate())).ToList();

                        if (fittingAvailables.Count == 0)
                            continue;

                        var selectedOption = fittingAvailables[0];

                        // Users in the group are moved in list order until the chosen licence runs
                        // out of seats. The seat count is decremented and the user dropped from
                        // the group whether or not the request succeeded, so a failed request is
                        // not retried.
                        while (selectedOption.runningRemaining[0] > 0 && updateableGroup.users.Count > 0 && updateableGroup.users.Any(usr => selectedOption.date > usr.date))
                            {
                            var updateableUser = updateableGroup.users[0];

                            await SetExpiry(updateableUser.installation, selectedOption.expiry);

                            updateableGroup.users.RemoveAt(0);
                            selectedOption.runningRemaining[0] -= 1;
                            }
                        }

                    loopCheck++;
                    }
                }
            catch (Exception ex)
                {
                MainWindow.SharedApp.ProcessError(ex);
                }

            // Runs after both normal completion and a caught exception, so the buttons are always
            // recomputed from the local state.
            Operating = false;
            UpdateOptions();
            }

        /// <summary>
        /// Lets the user pick an unexpired licence that has free seats, or uses it directly when
        /// there is only one. It then asks for an email and starts AddPending without awaiting it.
        /// </summary>
        private void JellyButton_AddPreset_Click(object sender, RoutedEventArgs e)
            {
            try
                {
                if (operating == true)
                    return;
                var today = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                //are there licences
                var licences = Licences.Select(sss =>
                    new { expiry = sss.String1, date = SixCharsDate(sss.String1), remaining = Convert.ToInt32(sss.String3) }).Where(fn => fn.date >= today && fn.remaining > 0).ToList();

                if (licences.Count == 0)
                    {
                    MessageBox.Show(SpannerLanguage.Licences + " " + SpannerLanguage.Missing);
                    return;
                    }

                //if yes choose their expiry and amount
                string newLicenceExp = licences[0].expiry;

                // The combo box items are built in the same order as licences, so SelectedIndex
                // maps directly back to a licence. Cancelling the dialog ends the handler.
                if (licences.Count > 1)
                    {
                    //need to choose licence
                    List<string> datedLicences = licences.Select(fn => $"{fn.remaining} {(fn.remaining == 1 ? SpannerLanguage.Licence : SpannerLanguage.Licences)} " +
                        $"{SpannerLanguage.with} {SpannerLanguage.Expiry} {fn.date.ToLongDateString()}").ToList();
                    ComboChoice cc = new(SpannerLanguage.Select + " " + SpannerLanguage.Licence, datedLicences);
                    if (cc.ShowDialog() == true)
                        newLicenceExp = licences[cc.ComboBox_Choice.SelectedIndex].expiry;
                    else
                        return;
                    }

                InputStringDialog isd = new(SpannerLanguage.Add + " " + SpannerLanguage.Preset + " email", SpannerLanguage.Enter + " " + SpannerLanguage.User + " email", false);
                if (isd.ShowDialog() == true)
                    {
                    string email = isd.InputtedText;
                    // When the input has angle brackets, only the text after the first '<' and
                    // before the next '>' is kept. Input without brackets is used unchanged.
                    if (email.Contains('<'))
                        email = email[(email.IndexOf('<') + 1)..];
                    if (email.Contains('>'))
                        email = email[..email.IndexOf('>')];

                    if (ToolkitFunctions.IsValidEmail(email))
                        AddPending(email, newLicenceExp);
                    else
                        MessageBox.Show("email " + SpannerLanguage.Format + " " + SpannerLanguage.Error);
                    }
                }
            catch (Exception ex)
                {
                MainWindow.SharedApp.ProcessError(ex);
                }
            }

        /// <summary>
        /// Posts the email through SE16, the organisation name from Guid2Name(guid) through SE8,
        /// and the expiry through SE8 to /pending. The invitation is added locally only when the
        /// reply parses as a positive integer; UpdateOptions then takes one seat from that licence.
        /// </summary>
        private async Task AddPending(string email, string expiry)
            {
            try
                {
                Operating = true;

                FormUrlEncodedContent content = new(new Dictionary<string, string>()
                    { { "email", ToolkitFunctions.SE16(email, true) }, { "org", ToolkitFunctions.SE8(ToolkitFunctions.Guid2Name(Properties.Settings.Default.guid), true) },
                        { "expiry", ToolkitFunctions.SE8(expiry, true) } });

                string linkData = Properties.Settings.Default.aspSite + "/pending";
                HttpResponseMessage responseMessage = await App.WebClient.PostAsync(linkData, content);
                if (responseMessage.StatusCode == HttpStatusCode.OK)
                    {
                    string responseMessageContent = await responseMessage.Content.ReadAsStringAsync();
                    if (int.TryParse(responseMessageContent, out int amount))
                        {
                        if (amount > 0)
                            {
                            Pending_EmExp.Add(new StringStringObj(email, expiry));
                            UpdateOptions();
                            }
                        }
                    }
                }
            catch (Exception ex)
                {
                MainWindow.SharedApp.ProcessError(ex);
                }

            Operating = false;
            }

        /// <summary>
        /// Parses ddmmyy with the year taken as 2000 plus yy; for example "311225" gives 31
        /// December 2025. Null, empty, wrong-length or non-digit input, or a zero day, month or
        /// year, gives DateTime.MinValue. Impossible dates such as "310225" make the DateTime
        /// constructor throw, which the callers' catch blocks handle.
        /// </summary>
        private DateTime SixCharsDate(string ddmmyy)
            {
            if (!string.IsNullOrEmpty(ddmmyy))
                {
                if (ddmmyy.Length == 6)
                    {
                    if (ddmmyy.All(c => c > 47 && c < 58))
                        {
                        if (int.TryParse(ddmmyy[..2], out int day) && int.TryParse(ddmmyy.Substring(2, 2), out int month) && int.TryParse(ddmmyy.Substring(4, 2), out int year))
                            {
                            if (day < 1 || month < 1 || year < 1)
                                return DateTime.MinValue;

                            year += 2000;

                            return new DateTime(year, month, day);
                            }
                        return DateTime.MinValue;
                        }
                    }
                }

            return DateTime.MinValue;
            }

        /// <summary>
        /// Remaining seats equal total minus the users on that expiry minus the pending invitations
        /// on that expiry. For example, a total of 5 with two users and one pending invitation
        /// gives "2". Then every user's buttons are rebuilt, and both visibility flags are
        /// recalculated.
        /// </summary>
        private void UpdateOptions()
            {
            try
                {
                bool canUpdate = false;

                foreach (var licenceInfo in Licences)
                    {
                    int total = Convert.ToInt32(licenceInfo.String2);
                    int used = Users_InsEm_ExpAdmn_Btns.Where(tpl => tpl.Item2.String1 == licenceInfo.String1).Count();

                    used += Pending_EmExp.Where(ss => ss.String2 == licenceInfo.String1).Count();

                    licenceInfo.String3 = (total - used).ToString();
                    }

                foreach (var tpl in Users_InsEm_ExpAdmn_Btns)
                    {
                    // Each button list is cleared and rebuilt so the SET options match the seat
                    // counts just computed.
                    tpl.Item3.Clear();
                    foreach (var licenceInfo in Licences)
                        {
                        // A SET button is offered only for a different licence that has free seats
                        // and a parseable expiry. Update-all becomes visible when any such licence
                        // is later than the user's current expiry.
                        if (licenceInfo.String1 != tpl.Item2.String1) //not yours
                            if (Convert.ToInt32(licenceInfo.String3) > 0) //adding from licence is possible
                                if(SixCharsDate(licenceInfo.String1) > DateTime.MinValue) //licence is not pre-expired
                                    {
                                    tpl.Item3.Add(new StringStringStringObj("→ " + SixCharsDate(licenceInfo.String1).ToShortDateString(),
                                        "SET " + licenceInfo.String1, "DarkGreen"));

                                    if (SixCharsDate(licenceInfo.String1) > SixCharsDate(tpl.Item2.String1))
                                        canUpdate = true;
                                    }
                        }

                    //can only remove those who are not pre-expired out
                    if (SixCharsDate(tpl.Item2.String1) > DateTime.MinValue)
                        tpl.Item3.Add(new StringStringStringObj("→ " + SpannerLanguage.No + " " + SpannerLanguage.Licence, "REMOVE", "DarkOrange"));

                    // DELETE is offered for every user, including those whose expiry does not
                    // parse.
                    tpl.Item3.Add(new StringStringStringObj(SpannerLanguage.Delete ?? string.Empty, "DELETE", "Crimson"));

                    if (SixCharsDate(tpl.Item2.String1) > DateTime.MinValue)
                        {
                        // A level of "2" marks an admin, so the button offers a change to user;
                        // any other value offers a change to admin.
                        if (tpl.Item2.String2 == "2")
                            tpl.Item3.Add(new StringStringStringObj("→ " + SpannerLanguage.User, "USER", "DimGray"));
                        else
                            tpl.Item3.Add(new StringStringStringObj("→ " + SpannerLanguage.Administrator, "ADMIN", "Navy"));
                        }
                    }

                UpdateAll = (canUpdate == true) ? "Visible" : "Collapsed";
                // Shown when any licence has free seats, with no expiry check here; the click
                // handler filters out expired licences separately.
                AddPreset = (Licences.Any(sss => Convert.ToInt32(sss.String3) > 0)) ? "Visible" : "Collapsed";
                }
            catch (Exception ex)
                {
                MainWindow.SharedApp.ProcessError(ex);
                }
            }

        /// <summary>
        /// Sends DELETE to /depend/ followed by the parameter. Any integer reply, zero included,
        /// removes the matching local entry. The parameter is passed back through ES16, and its
        /// first six characters are read as the expiry and the text before the next space as the
        /// email. UpdateOptions is not called, so seat counts update only at the next recompute.
        /// </summary>
        private async Task DeletePending(string parameter)
            {
            try
                {
                Operating = true;

                string linkData = Properties.Settings.Default.aspSite + "/depend/" + parameter; 

                HttpResponseMessage responseMessage = await App.WebClient.DeleteAsync(linkData);
                if (responseMessage.StatusCode == HttpStatusCode.OK)
                    {
                    string answer = await responseMessage.Content.ReadAsStringAsync();
                    int i = 0;
                    if (int.TryParse(answer, out i))
                        {
                        string decodedParamStr = ToolkitFunctions.ES16(parameter);
                        if (decodedParamStr.Length > 6 && decodedParamStr.Contains(" "))
                            {
                            string expiry = decodedParamStr.Substring(0, 6);
                            string email = decodedParamStr[6..].Split(" ")[0];

                            var victimTpl = Pending_EmExp.FirstOrDefault(ss => ss.String1 == email && ss.String2 == expiry); 

                            if (victimTpl != null)
                                Pending_EmExp.Remove(victimTpl);
                            }
                        }
                    }
                }
            catch (Exception ex)
                {
                MainWindow.SharedApp.ProcessError(ex);
                }

            Operating = false;
            }

        /// <summary>
        /// Builds the parameter from expiry, email, a space and the organisation name, in the
        /// layout DeletePending reads back, passed through SE16. This handler does not check
        /// Operating, and DeletePending is not awaited.
        /// </summary>
        private void Button_DeletePending_Click(object sender, RoutedEventArgs e)
            {
            try
                {
                if (sender is Button b)
                    if (b.DataContext is StringStringObj pendingInfo)
                        {
                        string org = ToolkitFunctions.Guid2Name(Properties.Settings.Default.guid);
                        string paramStr = ToolkitFunctions.SE16(pendingInfo.String2 + pendingInfo.String1 + " " + org, true);

                        DeletePending(paramStr);
                        }
                }
            catch (Exception ex)
                {
                MainWindow.SharedApp.ProcessError(ex);
                }
            }
        }
    }
