/*
 * Backs a WPF window that lists GLB models, blocks, primitive groups, views and multi-planogram
 * links held by a web service whose base address comes from application settings, and uploads GLB
 * files to it. Selecting a tab, or finishing an upload, calls UpdateStuff with a keyword.
 * UpdateStuff posts to the service, splits the reply into records and runs ProcessData on the UI
 * thread. ProcessData reads the records in order, with each single-field record naming the section
 * for the records after it, then replaces or merges the bound collections. The Wait flag is raised
 * around network calls and drives an overlay through property change notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;



namespace Spanner2
{
    /// <summary>
    /// Interaction logic for VRPlanograms.xaml
    /// </summary>
    public partial class VRPlanograms : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling member's name, so a call from inside a property
        /// setter needs no argument.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Lets code outside the window raise change notifications for any of its bindable
        /// properties.
        /// </summary>
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        public AppObj SpannerApp => MainWindow.SharedApp;

        /// <summary>
        /// Recomputed on every read: the product of the two installation numbers is turned into
        /// bytes, Base64-encoded with padding removed, then passed through MixString. ProcessData
        /// compares server fields against this value to set IsMine, so both sides must derive it
        /// the same way.
        /// </summary>
        public string Installation => MainWindow.SharedApp.MixString(Convert.ToBase64String(BitConverter.GetBytes(MainWindow.SharedApp.installationNo1 * MainWindow.SharedApp.installationNo2)).Replace("=", string.Empty));

        public ObservableCollection<GLBObj> GLBs { get; } = new ObservableCollection<GLBObj>();
        public ObservableCollection<BlockObj> Blocks { get; } = new ObservableCollection<BlockObj>();
        public ObservableCollection<PrimitiveGroupObj> PrimitiveGroups { get; } = new ObservableCollection<PrimitiveGroupObj>();
        public ObservableCollection<VRViewObj> VRViews { get; } = new ObservableCollection<VRViewObj>();
        public Dictionary<string, BitmapSource> Images { get; } = new Dictionary<string, BitmapSource>();
        public ObservableCollection<MultiMixedLinkObj> MultiMixedLinks { get; } = new ObservableCollection<MultiMixedLinkObj>();

        /// <summary>
        /// Backing field for Wait; it is read directly after the network calls so the dispatcher is
        /// only used when the flag actually has to be cleared.
        /// </summary>
        bool wait = false;

        /// <summary>
        /// Notifications go through Dispatcher.Invoke so the flag can be set from async
        /// continuations. WaitVisibility is derived from the flag, so it is notified as well.
        /// </summary>
        public bool Wait { get => wait; set { wait = value; Application.Current.Dispatcher.Invoke(delegate { NotifyPropertyChanged("Wait"); NotifyPropertyChanged("WaitVisibility"); }); } }
        public System.Windows.Visibility WaitVisibility => wait == false ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;


        public VRPlanograms()
		{
			this.InitializeComponent();
		}

        /// <summary>
        /// Reads the 12-byte GLB header and the first chunk header, then decodes that chunk as
        /// UTF-8 JSON and looks for "min x" through "max z" string values under asset.extras. The
        /// result is always six values in the order minX, minY, minZ, maxX, maxY, maxZ. Disposing
        /// the BinaryReader also disposes the stream that was passed in.
        /// </summary>
        List<double> ReadGLBSize(Stream stream)
        {
            // Defaults describe a unit box from the origin. Each missing or unparsable value keeps
            // its default.
            var dbl = new List<double>() { 0, 0, 0, 1, 1, 1 };
            try
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    uint magic = reader.ReadUInt32();
                    uint version = reader.ReadUInt32();
                    uint length = reader.ReadUInt32();

                    // first chunk must be JSON
                    uint chunkLength = reader.ReadUInt32();
                    uint chunkType = reader.ReadUInt32();

                    // A chunk length above int.MaxValue becomes negative after the cast, so
                    // ReadBytes throws and every value from then on keeps its default.
                    byte[] chunkData = reader.ReadBytes((int)chunkLength);
                    string json = System.Text.Encoding.UTF8.GetString(chunkData);

                    var doc = JsonNode.Parse(json);
                    var asset = doc["asset"];
                    if (asset != null)
                    {
                        var extras = asset["extras"];
                        if (extras != null)
                        {
                            System.Text.Json.Nodes.JsonNode minx = extras["min x"];
                            System.Text.Json.Nodes.JsonNode miny = extras["min y"];
                            System.Text.Json.Nodes.JsonNode minz = extras["min z"];
                            System.Text.Json.Nodes.JsonNode maxx = extras["max x"];
                            System.Text.Json.Nodes.JsonNode maxy = extras["max y"];
                            System.Text.Json.Nodes.JsonNode maxz = extras["max z"];
                            double d;
                            // GetValue<string> throws when the node holds a JSON number rather
                            // than a string. The catch then keeps any values already parsed and
                            // defaults for the rest.
                            if (minx != null && double.TryParse(minx.GetValue<string>(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                                dbl[0] = d;
                            if (miny != null && double.TryParse(miny.GetValue<string>(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                                dbl[1] = d;
                            if (minz != null && double.TryParse(minz.GetValue<string>(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                                dbl[2] = d;
                            if (maxx != null && double.TryParse(maxx.GetValue<string>(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                                dbl[3] = d;
                            if (maxy != null && double.TryParse(maxy.GetValue<string>(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                                dbl[4] = d;
                            if (maxz != null && double.TryParse(maxz.GetValue<string>(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                                dbl[5] = d;
                        }
                    }
                }
            }
            catch
            { }
            return dbl;
        }
        /// <summary>
        /// Uploads either the given bytes or a file the user picks. It sends the measured bounds,
        /// the encoded installation and guid values and the file as multipart form data. On success
        /// it refreshes the planogram list, and on failure it shows the status code and response
        /// body. All exceptions are swallowed here.
        /// </summary>
        public async Task UploadGlb(byte[] glbBytes, string fileName)
        {
            try
            {
                OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog { Title = SpannerLanguage.Upload + " .glb " + SpannerLanguage.File, Filter = ".glb " + SpannerLanguage.Files + "|*.glb" };
                // The dialog is shown only when no bytes are supplied, because || short-circuits.
                if (glbBytes != null || openFileDialog.ShowDialog() == true)
                {
                    var n16 = ToolkitFunctions.SE16(Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(fileName) ? openFileDialog.FileName : fileName), true);
                    var l = new List<double>();
                    if (glbBytes == null)
                    {
                        using (FileStream outFile = File.OpenRead(openFileDialog.FileName))
                            l.AddRange(ReadGLBSize(outFile));
                    }
                    else
                    {
                        using (var ms = new MemoryStream(glbBytes))
                        {
                            l.AddRange(ReadGLBSize(ms));
                        }

                    }
                    var installStringEnc = ToolkitFunctions.En(Installation, true, Properties.Settings.Default.guid);
                    var GUID8 = ToolkitFunctions.SE8(Properties.Settings.Default.guid, true);
                    // Six doubles give 48 bytes, which makes 64 Base64 characters with no padding.
                    // The + and / characters become - and _ so the text is safe in a URL.
                    // ProcessData reverses this mapping when it reads a planogram row.
                    var B64SZ = Convert.ToBase64String(l.SelectMany(dbl => BitConverter.GetBytes(dbl)).ToArray()).Replace("=", string.Empty).Replace("+", "-").Replace("/", "_");

                    string url = $"{Properties.Settings.Default.vrPlanograms}/glb";
                    byte[] me = glbBytes == null ? File.ReadAllBytes(openFileDialog.FileName) : glbBytes;
                    var base64 = Convert.ToBase64String(me);

                    // Create multipart content
                    using var content = new MultipartFormDataContent();
                    content.Add(new StringContent(GUID8), "guid8");
                    content.Add(new StringContent(installStringEnc), "installationG");
                    content.Add(new StringContent(B64SZ), "b64SZ");
                    content.Add(new StringContent(n16), "n16");
                    // The file part wraps a new MemoryStream over the same bytes and is disposed
                    // together with content.
                    content.Add(new StreamContent(new MemoryStream(me)), "file", string.IsNullOrEmpty(fileName) ? Path.GetFileName(openFileDialog.FileName) : fileName);

                    // Raised only now, so the overlay is not shown while the dialog is open or the
                    // file is being read.
                    Wait = true;
                    using var response = await App.WebClient.PostAsync(url, content);

                    if (response.IsSuccessStatusCode)
                    {
                        // Uses the same keyword the Planograms tab sends.
                        UpdateStuff("pl");
                    }
                    else
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        MessageBox.Show($"{SpannerLanguage.Error}: {response.StatusCode} {responseContent}");
                    }
                }
            }
            catch
            { }
            // The backing field is checked so the dispatcher is only called when the flag is set.
            if (wait)
                Wait = false;
        }

        private void JellyButton_UploadGLB_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Passing null for both arguments makes UploadGlb open the file dialog and take
                // the name from the chosen path.
                UploadGlb(null, null);
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }


        /// <summary>
        /// Posts the guid setting, the keyword and Installation as form fields. Nothing is sent
        /// when the service address setting is empty. A successful non-empty reply is parsed and
        /// applied. On failure the response body is written to a timestamped log file under
        /// LocalApplicationData\Spanner. Exceptions are swallowed, and Wait is cleared at the end.
        /// </summary>
        private async Task UpdateStuff(string what)
        {

            try
            {
                if (string.IsNullOrEmpty(Properties.Settings.Default.vrPlanograms) == false)
                {
                    string url = $"{Properties.Settings.Default.vrPlanograms}/stuff";
                    var content = new Dictionary<string, string> { { "g", Properties.Settings.Default.guid }, { "what", what }, { "code", Installation } };
                    Wait = true;
                    using var response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(content));
                    if (response.IsSuccessStatusCode == true)
                    {
                        var results = await response.Content.ReadAsStringAsync();
                        if (string.IsNullOrEmpty(results) == false)
                        {
                            // The enclosing double quotes are removed only when the reply both
                            // starts and ends with one.
                            if (results.EndsWith("\"") == true && results.StartsWith("\"") == true)
                                results = results.Substring(1, results.Length - 2);
                            // Records are separated by '.' and fields by ','. For example,
                            // PL.a,b,c becomes [["PL"],["a","b","c"]]. Field values therefore
                            // cannot contain either character, and the URL-safe Base64 used for
                            // encoded fields avoids both.
                            var data = results.Split(".").Select(s => s.Split(",").ToList()).ToList();
                            await ProcessDataAsync(data);
                        }
                    }
                    else
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        var reason = responseContent;
                        // The file name is built from the local time, from day through
                        // millisecond, without zero padding. The file is written on the UI thread.
                        Application.Current.Dispatcher.Invoke(delegate { string documents = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData); File.WriteAllText(System.IO.Path.Combine(documents + $"\\Spanner\\VRPlanogramsDataError{DateTime.Now.Day}-{DateTime.Now.Month}-{DateTime.Now.Year}-{DateTime.Now.Hour}-{DateTime.Now.Minute}-{DateTime.Now.Second}-{DateTime.Now.Millisecond}.log"), reason); });
                    }
                }
            }
            catch
            { }

            if (wait)
                Wait = false;
        }

        /// <summary>
        /// Contains no await, so it completes synchronously once ProcessData has run on the
        /// dispatcher thread. That thread is needed because the collections are bound to the UI.
        /// </summary>
        async Task ProcessDataAsync(List<List<string>> data)
        {
            Application.Current.Dispatcher.Invoke(delegate { ProcessData(data); });
        }

        /// <summary>
        /// Collects rows for each section into temporary lists first, then applies them to the
        /// bound collections. An exception while parsing, for example from bad Base64 or a
        /// non-numeric view count, ends the call before any collection changes.
        /// </summary>
        void ProcessData(List<List<string>> data)
        {
            string what = string.Empty;
            var glbsU = new List<GLBObj>();
            var blocksU = new List<BlockObj>();
            var primGroupsU = new List<PrimitiveGroupObj>();
            var primGroupsCsU = new List<Tuple<string, int>>();
            var viewsU = new List<VRViewObj>();
            var multiMixedLinksU = new List<MultiMixedLinkObj>();

            foreach (var item in data)
            {
                // A single-field record is a section header. Rows that come before any header
                // leave what empty and match no case.
                if (item.Count == 0) continue;
                if (item.Count == 1)
                {
                    what = item[0];
                    continue;
                }
                switch (what)
                {
                    case "PL":
                        // A planogram row needs at least nine fields. Field 9, the owner, is
                        // optional.
                        if (item.Count < 9) continue;
                        byte[] bytes;
                        // Indices 2 to 8 map to glbCodes 0 to 6. Fields 3, 5 and 8 stay raw and
                        // the others pass through De. So glbCodes[0] is field 2, glbCodes[2] is
                        // field 4, and glbCodes[3] is raw field 5.
                        var glbCodes = Enumerable.Range(2, 7).Select(i => i == 3 || i == 5 || i == 8 ? item[i] : ToolkitFunctions.De(item[i], Properties.Settings.Default.guid)).ToList();
                        // Restores standard Base64 and pads to a multiple of four. A 64-character
                        // value needs no padding, while an 11-character value gets one '='.
                        var encodedName = item[3].Replace("_", "/").Replace("-", "+");
                        while (encodedName.Length % 4 != 0)
                            encodedName += "=";
                        var encodedSizes = item[8].Replace("_", "/").Replace("-", "+");
                        while (encodedSizes.Length % 4 != 0)
                            encodedSizes += "=";
                        bytes = Convert.FromBase64String(encodedName);
                        // Every 8 bytes form one double, and leftover bytes are ignored. If fewer
                        // than six values arrive, the Count checks below set the missing bounds to
                        // 0.
                        var sizes = Enumerable.Range(0, bytes.Length / 8).Select(i => BitConverter.ToDouble(bytes, i * 8)).ToList();
                        // The first 8 decoded bytes are read as an OLE Automation date value for
                        // Uploaded. A shorter value throws.
                        var u2 = BitConverter.ToDouble(Convert.FromBase64String(encodedSizes));
                        var installationCode = ToolkitFunctions.De(item[1], "");
                        var owner = item.Count > 9 ? item[9] : string.Empty;
                        glbsU.Add(new GLBObj()
                        {
                            ID = glbCodes[3],
                            Description = glbCodes[2],
                            Password = glbCodes[0],
                            X = sizes.Count > 0 ? sizes[0] : 0,
                            Y = sizes.Count > 1 ? sizes[1] : 0,
                            Z = sizes.Count > 2 ? sizes[2] : 0,
                            X2 = sizes.Count > 3 ? sizes[3] : 0,
                            Y2 = sizes.Count > 4 ? sizes[4] : 0,
                            Z2 = sizes.Count > 5 ? sizes[5] : 0,
                            Owner = owner,
                            Uploaded = DateTime.FromOADate(u2),
                            installationOwner = installationCode
                        });
                        break;
                    case "BL":
                        // A block row needs thirteen fields. Fields 1, 3, 4 and 11 are replaced in
                        // place by their De results before use.
                        if (item.Count < 13) continue;
                        new List<int> { 1, 3, 4, 11 }.ForEach(i => { item[i] = ToolkitFunctions.De(item[i], Properties.Settings.Default.guid); });

                        // Fields 5 to 10 are the six image codes. A trailing "_jpg" in any case
                        // becomes a dot extension, for example abc_jpg becomes abc.jpg and x_JPG
                        // becomes x.JPG.
                        List<int> list = new List<int>() { 5, 6, 7, 8, 9, 10 };
                        foreach (var i in list)
                        {
                            if (item[i].EndsWith("_jpg", StringComparison.OrdinalIgnoreCase) || item[i].EndsWith("_jpg", StringComparison.OrdinalIgnoreCase))
                                item[i] = item[i].Substring(0, item[i].Length - 4) + "." + item[i].Substring(item[i].Length - 3);
                        }
                        var imagecodesU = list.Select(i => item[i]).ToList();

                        // IsMine compares the decoded field 1 with this installation's code.
                        blocksU.Add(new BlockObj(this)
                        {
                            imagecodes = imagecodesU,
                            Description = item[11],
                            ID = item[12],
                            Size = item[3],
                            Colour = item[4],
                            IsPrivate = item[2] == "1",
                            IsMine = item[1] == Installation
                        });
                        break;
                    case "PRG":
                        // A primitive group row needs eight fields. Its values are stored raw, and
                        // field 6 is not read.
                        if (item.Count < 8) continue;
                        primGroupsU.Add(new PrimitiveGroupObj()
                        {
                            ID = item[0],
                            IsPrivateString = item[1],
                            DescriptionG = item[2],
                            Bounds = item[3],
                            UploadedCode = item[4],
                            IsMine = item[5] == Installation,
                            PasswordG = item[7],
                        });
                        break;
                    case "PRGC":
                        // Each PRGC row pairs a group ID with an object count. Rows whose count
                        // does not parse as an int are dropped.
                        if (item.Count < 2) continue;
                        if (int.TryParse(item[1], out int k))
                            primGroupsCsU.Add(new Tuple<string, int>(item[0], k));
                        break;
                    case "VW":
                        // A view row needs ten fields. Fields 0, 2, 3, 4 and 6 are replaced by
                        // their De results. Convert.ToInt32 throws on a non-numeric field 9.
                        if (item.Count < 10) continue;
                        new List<int> { 0, 2, 3, 4, 6 }.ForEach(i => item[i] = ToolkitFunctions.De(item[i], Properties.Settings.Default.guid));
                        viewsU.Add(new VRViewObj()
                        {
                            ID = item[0],
                            Description = item[3],
                            IsMine = item[2] == Installation,
                            Password = item[4],
                            Size = item[5],
                            VisibleTo = item[6],
                            CreatedCode = item[7],
                            EditedCode = item[8],
                            elements = Convert.ToInt32(item[9])
                        });
                        break;
                    case "MMR":
                        // Rows that share a link code in field 2 are merged into one link. The
                        // first row for a code supplies owner, visibility, description and
                        // password, and the password is read only when there are more than eight
                        // fields. Every row adds one planogram pair made from the decoded field 7,
                        // or empty, and field 1.
                        if (item.Count < 7) continue;
                        var mmr = multiMixedLinksU.FirstOrDefault(mml => mml.LinkCode == item[2]);
                        if (mmr == null)
                        {
                            mmr = new MultiMixedLinkObj()
                            {
                                LinkCode = item[2],
                                Owner = item[4],
                                VisibleTo = ToolkitFunctions.De(item[5], Properties.Settings.Default.guid),
                                Description = ToolkitFunctions.De(item[6], Properties.Settings.Default.guid),
                                Password = item.Count > 8 ? ToolkitFunctions.De(item[8], Properties.Settings.Default.guid) : string.Empty
                            };
                            multiMixedLinksU.Add(mmr);
                        }
                        mmr.Planograms.Add(new StringStringObj(item.Count > 7 ? ToolkitFunctions.De(item[7], Properties.Settings.Default.guid) : string.Empty, item[1]));
                        break;
                }
            }

            // The list is replaced only when the reply had planogram rows, and the newest upload
            // comes first. A header with no rows leaves the old list in place.
            if (glbsU.Count > 0)
            {
                GLBs.Clear();
                foreach (var gb in glbsU.OrderByDescending(g => g.Uploaded))
                    GLBs.Add(gb);
            }
            if (blocksU.Count > 0)
            {
                // Blocks are merged rather than replaced. Existing blocks whose ID is missing from
                // the reply are removed first. ToList takes a snapshot so removing items does not
                // disturb the enumeration.
                Blocks.GroupJoin(blocksU, B => B.ID, b => b.ID, (B, b) => new { B, b = b.FirstOrDefault() }).Where(fn => fn.b == null).ToList().ForEach(fn => Blocks.Remove(fn.B));

                // Each incoming block is then paired by ID with an existing one, if any, and the
                // pairs are sorted by description.
                var quer = blocksU.GroupJoin(Blocks, b => b.ID, B => B.ID, (b, B) => new { b, B = B.FirstOrDefault() }).OrderBy(fn => fn.b.Description).ToList();
                for (int i = 0; i < quer.Count; i++)
                {
                    // New blocks load images for slots 1 to 6 from non-empty codes and are
                    // inserted at their sorted index. For example, with existing [A] and sorted
                    // incoming [B, A], B goes in at 0 and A stays at 1.
                    if (quer[i].B == null)
                    {
                        for (int j = 1; j < 7; j++)
                        {
                            if (string.IsNullOrEmpty(quer[i].b.imagecodes[j - 1]) == false)
                                quer[i].b.SetImage(quer[i].b.imagecodes[j - 1], j);
                          }
                        Blocks.Insert(i, quer[i].b);
                    }
                    else
                    {
                        // Existing blocks keep their object and position. Only changed image slots
                        // and text fields are updated on them.
                        for (int j = 1; j < 7; j++)
                        {
                            if (quer[i].b.imagecodes[j-1] != quer[i].B.imagecodes[j-1])
                                quer[i].B.SetImage(quer[i].b.imagecodes[j - 1], j);
                        }
                        if (quer[i].b.Description != quer[i].B.Description)
                            quer[i].B.Description = quer[i].b.Description;
                        if (quer[i].b.Size != quer[i].B.Size)
                            quer[i].B.Size = quer[i].b.Size;
                        if (quer[i].b.Colour != quer[i].B.Colour)
                            quer[i].B.Colour = quer[i].b.Colour;
                    }
                }
            }
            // Replaced when any group rows arrived, ordered by Uploaded with the latest first.
            if (primGroupsU.Count > 0)
            {
                PrimitiveGroups.Clear();
                foreach (var prim in primGroupsU.OrderByDescending(pr => pr.Uploaded))
                    PrimitiveGroups.Add(prim);
            }
            // Runs after the group replacement, so counts in the same reply reach the new groups.
            // Only the first count for each ID is used, and groups with no count keep their
            // current Objects.
            if (primGroupsCsU.Count > 0)
            {
                var query = PrimitiveGroups.GroupJoin(primGroupsCsU, pr => pr.ID, tpl => tpl.Item1, (pr, tpl) => new { pr, tpl = tpl.FirstOrDefault() });
                foreach (var q in query)
                {
                    if (q.tpl != null)
                        q.pr.Objects = q.tpl.Item2;
                }
            }

            // Unlike the other sections, a VW header with no rows also clears the list, so an
            // empty view section empties the views.
            if (viewsU.Count > 0 || data.Any(lst => lst.Count == 1 && lst[0] == "VW"))
            {
                VRViews.Clear();
                foreach (var view in viewsU.OrderByDescending(vr => vr.EditedDesc))
                    VRViews.Add(view);
            }

            if (multiMixedLinksU.Count > 0)
            {
                // Links are shown ordered by description.
                MultiMixedLinks.Clear();
                foreach (var q in multiMixedLinksU.OrderBy(mm => mm.Description))
                    MultiMixedLinks.Add(q);
            }
        }

        /// <summary>
        /// Maps the selected tab to the keyword sent to the service. The Views tab asks for both
        /// views and planograms.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                
                if (TabItem_Planograms.IsSelected == true)
                    UpdateStuff("pl");
                else if (TabItem_Views.IsSelected == true)
                    UpdateStuff("vw pl");
                else if (TabItem_Blocks.IsSelected == true)
                    UpdateStuff("bl");
                else if (TabItem_Grouped.IsSelected == true)
                    UpdateStuff("prg");               
                else if (TabItem_MultiPlanogramLinks.IsSelected == true)
                    UpdateStuff("mmr");
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }

}
