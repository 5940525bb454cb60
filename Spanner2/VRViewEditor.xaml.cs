/*
 * Edits one VR view: it loads the available presets and catalogues, then the view's elements, and
 * lets the user add floor, ceiling and wall presets or custom surfaces. The constructor starts
 * LoadDetails, which awaits LoadPresets (floor, ceiling and wall presets, block, GLB and group
 * catalogues, and any missing preset images) before LoadElements fetches the view's elements and
 * UpdateData sorts them into the VRView collections. The add handlers send a POST to the server
 * and add the new element to VRView only after a success status. Wait is raised around each
 * request to drive WaitVisibility, and the image cache is shared with the open VRPlanograms
 * window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for VRViewEditor.xaml
    /// </summary>
    public partial class VRViewEditor : Window, INotifyPropertyChanged
    {
        private VRPlanograms.VRViewObj vrView;
        /// <summary>
        /// The view being edited; its ID is sent with every request, and its Floors, Ceilings,
        /// Walls, Blocks, Groups, Glbs and Primitives collections are the ones the loaders and add
        /// methods fill.
        /// </summary>
        public VRPlanograms.VRViewObj VRView { get { return vrView; } set { vrView = value; NotifyPropertyChanged(); } }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// When called without an argument from a property setter, CallerMemberName supplies that
        /// property's name, so the bound UI refreshes the right property.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Lets code outside the window raise PropertyChanged for any property name, for example
        /// after changing VRView contents.
        /// </summary>
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }
        /// <summary>
        /// Recomputed on every read: the product of the two installation numbers is turned into
        /// bytes with BitConverter, Base64-encoded with '=' padding removed, and passed through
        /// MixString. It is sent as the usr or code field of the requests.
        /// </summary>
        public string Installation { get { return MainWindow.SharedApp.MixString(Convert.ToBase64String(BitConverter.GetBytes(MainWindow.SharedApp.installationNo1 * MainWindow.SharedApp.installationNo2)).Replace("=", string.Empty)); } }
        private bool wait;
        /// <summary>
        /// The notification for WaitVisibility goes through the application dispatcher, so Wait can
        /// be set from code that is not running on the UI thread.
        /// </summary>
        public bool Wait { get { return wait; } set { wait = value; Application.Current.Dispatcher.Invoke(() => { NotifyPropertyChanged("WaitVisibility"); }); } }
        /// <summary>
        /// Visible while a request is running and Collapsed otherwise; it depends only on the wait
        /// field.
        /// </summary>
        public Visibility WaitVisibility { get { return wait ? Visibility.Visible : Visibility.Collapsed; } }
        public Dictionary<string, BitmapSource> Images
        {
            get
            {
                // Uses the image cache of the first open VRPlanograms window. First throws if no
                // such window is open, so this editor expects that window to stay open.
                return ((VRPlanograms)System.Windows.Application.Current.Windows.OfType<VRPlanograms>().First()).Images;
            }
        }
        private double scaleFactor;
        private double sideWallScaleFactor;
        private double frontBackWallScaleFactor;
        private double topViewScaleFactor;
        /// <summary>
        /// Each scale getter returns 1 when the stored value is zero, negative or NaN, so the
        /// default 0 never reaches a binding that multiplies or divides by it.
        /// </summary>
        public double ScaleFactor { get { return scaleFactor > 0d ? scaleFactor : 1d; } set { scaleFactor = value; NotifyPropertyChanged("ScaleFactor"); } }
        public double SideWallScaleFactor { get { return sideWallScaleFactor > 0d ? sideWallScaleFactor : 1d; } set { sideWallScaleFactor = value; NotifyPropertyChanged("SideWallScaleFactor"); } }
        public double FrontBackWallScaleFactor { get { return frontBackWallScaleFactor > 0d ? frontBackWallScaleFactor : 1d; } set { frontBackWallScaleFactor = value; NotifyPropertyChanged("FrontBackWallScaleFactor"); } }
        public double TopViewScaleFactor { get { return topViewScaleFactor > 0d ? topViewScaleFactor : 1d; } set { topViewScaleFactor = value; NotifyPropertyChanged("TopViewScaleFactor"); } }
        // Selected on floor editor
        private VRPlanograms.ViewElement selectedFloor;
        public VRPlanograms.ViewElement SelectedFloor { get { return selectedFloor; } set { selectedFloor = value; NotifyPropertyChanged(); } }
        // Selected on left wall editor
        private VRPlanograms.ViewElement selectedLeftWall;
        public VRPlanograms.ViewElement SelectedLeftWall { get { return selectedLeftWall; } set { selectedLeftWall = value; NotifyPropertyChanged(); } }
        // Selected on right wall editor
        private VRPlanograms.ViewElement selectedRightWall;
        public VRPlanograms.ViewElement SelectedRightWall { get { return selectedRightWall; } set { selectedRightWall = value; NotifyPropertyChanged(); } }
        // Selected on front wall editor
        private VRPlanograms.ViewElement selectedFrontWall;
        public VRPlanograms.ViewElement SelectedFrontWall { get { return selectedFrontWall; } set { selectedFrontWall = value; NotifyPropertyChanged(); } }
        // Selected on back wall editor
        private VRPlanograms.ViewElement selectedBackWall;
        public VRPlanograms.ViewElement SelectedBackWall { get { return selectedBackWall; } set { selectedBackWall = value; NotifyPropertyChanged(); } }
        // Selected on ceiling editor
        private VRPlanograms.ViewElement selectedCeiling;
        public VRPlanograms.ViewElement SelectedCeiling { get { return selectedCeiling; } set { selectedCeiling = value; NotifyPropertyChanged(); } }
        // Selected on top view
        private VRPlanograms.ViewElement selectedTopView;
        public VRPlanograms.ViewElement SelectedTopView { get { return selectedTopView; } set { selectedTopView = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Filled by LoadPresets from the FLOORS, CEILINGS and WALLS sections; the add-preset
        /// handler only ever uses the first entry of each.
        /// </summary>
        public ObservableCollection<PresetObj> Floors { get; } = new ObservableCollection<PresetObj>();
        public ObservableCollection<PresetObj> Ceilings { get; } = new ObservableCollection<PresetObj>();
        public ObservableCollection<PresetObj> Walls { get; } = new ObservableCollection<PresetObj>();
        /// <summary>
        /// Each catalogue tuple is built by LoadPresets from fields of one server record after
        /// those fields are passed through ToolkitFunctions.De; GLBs come from the PL section,
        /// Blocks from BL and Groups from PRG.
        /// </summary>
        public ObservableCollection<Tuple<string, string, string>> GLBs { get; } = new ObservableCollection<Tuple<string, string, string>>();
        public ObservableCollection<Tuple<string, string, string>> Blocks { get; } = new ObservableCollection<Tuple<string, string, string>>();
        public ObservableCollection<Tuple<string, string, string>> Groups { get; } = new ObservableCollection<Tuple<string, string, string>>();
        /// <summary>
        /// Primitive type names offered to the user.
        /// </summary>
        public List<string> Primitives { get; } = new List<string>() { "plane", "image", "text", "box", "sphere", "cylinder", "cone", "torus" };
        /// <summary>
        /// Pairs an internal wall type key with its localized label; the keys are the same
        /// "Wall-Left"/"Wall-Right"/"Wall-Front"/"Wall-Back" strings the add handlers send as
        /// element types.
        /// </summary>
        public List<Tuple<string, string>> WallTypeNames { get; } = new List<Tuple<string, string>>()
        {
            new Tuple<string, string>("Wall-Left", SpannerLanguage.Left),
            new Tuple<string, string>("Wall-Right", SpannerLanguage.Right),
            new Tuple<string, string>("Wall-Front", SpannerLanguage.Front),
            new Tuple<string, string>("Wall-Back", SpannerLanguage.Back)
        };
        /// <summary>
        /// The keys match the three Type values that UpdateData and ListToViewElement treat as GLB
        /// elements.
        /// </summary>
        public List<Tuple<string, string>> GLBTypes { get; } = new List<Tuple<string, string>>()
        {
            new Tuple<string, string>("Showcase", SpannerLanguage.Showcase),
            new Tuple<string, string>("Context", SpannerLanguage.Context),
            new Tuple<string, string>("First", SpannerLanguage.First)
        };
        public ObservableCollection<VRPlanograms.ViewElement> TopViews { get; } = new ObservableCollection<VRPlanograms.ViewElement>();
        public VRViewEditor(VRPlanograms.VRViewObj vrvw)
        {
            // The view is assigned before loading starts because every request reads VRView.ID.
            // LoadDetails runs asynchronously, so the constructor returns before any data has
            // arrived.
            InitializeComponent();
            VRView = vrvw;
            LoadDetails();
        }
        /// <summary>
        /// Loads the presets and then the elements of the view
        /// </summary>
        private async Task LoadDetails()
        {
            try
            {
                // Raised here so the wait indicator shows during the preset download as well as
                // the element download.
                Wait = true;
                // Presets and catalogues are loaded first, then the elements, so the preset lists
                // and image cache are populated before the view's elements are sorted into VRView.
                await LoadPresets();
                LoadElements();
            }
            catch { }
        }
        /// <summary>
        /// Loads the elements of a view
        /// </summary>
        private async Task LoadElements()

        {
            try
            {
                // Requests the elements of this view, identified by usr, g and the view ID.
                string webAddress = Properties.Settings.Default.vrPlanograms + "/viewelements";
                var values = new Dictionary<string, string>
                {
                    { "usr", Installation },
                    { "g", Properties.Settings.Default.guid },
                    { "id", VRView.ID }
                };
                Wait = true;
                using (HttpResponseMessage response = await App.WebClient.PostAsync(webAddress, new FormUrlEncodedContent(values)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // The body is a JSON array of string arrays: single-item arrays are
                        // section headers and longer arrays are element records.
                        List<List<string>> data = await response.Content.ReadFromJsonAsync<List<List<string>>>();
                        // UpdateData runs through the dispatcher because it changes collections
                        // bound to the UI.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            UpdateData(data);
                        });
                    }
                    else
                    {
                        string responseString = await response.Content.ReadAsStringAsync();
                    }
                }

            }
            catch { }
            // The indicator is cleared whether the request succeeded, failed or threw, because the
            // exception is caught above.
            if (wait)
            {
                Wait = false;
            }
        }
        /// <summary>
        /// Updates the UI with the data gathered
        /// </summary>
        private void UpdateData(List<List<string>> data)
        {
            try
            {
                // All collections are emptied first so that reloading replaces the view's contents
                // instead of appending duplicates.
                VRView.Floors.Clear();
                VRView.Ceilings.Clear();
                VRView.Walls.Clear();
                VRView.Blocks.Clear();
                VRView.Groups.Clear();
                VRView.Glbs.Clear();
                VRView.Primitives.Clear();
                // Positions 0, 2 and 6 of each record are passed through ToolkitFunctions.De until
                // a PRIMITIVES header appears. After that header the list is emptied, so primitive
                // records and anything after them are used as received.
                List<int> indexDe = new List<int>() { 0, 2, 6 };
                string currentType = string.Empty;
                foreach (List<string> element in data)
                {
                    // A one-item record is a section header; currentType remembers it for the
                    // records that follow.
                    if (element.Count == 1)
                    {
                        currentType = element[0];
                        if (element[0] == "PRIMITIVES")
                        {
                            indexDe.Clear();
                        }
                    }
                    if (indexDe.Count > 0)
                    {
                        indexDe.ForEach(i =>
                        {
                            element[i] = ToolkitFunctions.De(element[i], Properties.Settings.Default.guid);
                        });
                    }
                    // The category comes from position 2 of the record. For example, a record
                    // whose position 2 reads "Wall-Front" goes to Walls through the StartsWith
                    // check, and "Context", "Showcase" and "First" all go to Glbs.
                    if (element.Count > 1)
                    {
                        if (element[2] == "Floor")
                        {
                            VRView.Floors.Add(ListToViewElement(element));
                        }
                        else if (element[2] == "Ceiling")
                        {
                            VRView.Ceilings.Add(ListToViewElement(element));
                        }
                        else if (element[2].StartsWith("Wall"))
                        {
                            VRView.Walls.Add(ListToViewElement(element));
                        }
                        else if (element[2] == "Block")
                        {
                            VRView.Blocks.Add(ListToViewElement(element));
                        }
                        else if (element[2] == "Group")
                        {
                            VRView.Groups.Add(ListToViewElement(element));
                        }
                        else if (element[2] == "Context")
                        {
                            VRView.Glbs.Add(ListToViewElement(element));
                        }
                        else if (element[2] == "Showcase")
                        {
                            VRView.Glbs.Add(ListToViewElement(element));
                        }
                        else if (element[2] == "First")
                        {
                            VRView.Glbs.Add(ListToViewElement(element));
                        }
                        else if (currentType == "PRIMITIVES")
                        {
                            VRView.Primitives.Add(ListToPrimitive(element));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.SharedApp.ProcessError(e);
            }
        }
        /// <summary>
        /// Maps a primitive record by position: 0 is the ID, 2 is the type (passed through ES8), 3
        /// to 9 are position, size, rotations, source, colour, radii and repeat. The record needs
        /// at least 10 entries or an exception reaches UpdateData's handler.
        /// </summary>
        private VRPlanograms.PrimitiveObj ListToPrimitive(List<string> elementStrings)
        {
            return new VRPlanograms.PrimitiveObj()
            {
                ID = elementStrings[0],
                Type = ToolkitFunctions.ES8(elementStrings[2]),
                XYZ = elementStrings[3],
                HWD = elementStrings[4],
                Rotations = elementStrings[5],
                Src = elementStrings[6],
                Color8 = elementStrings[7],
                Radii = elementStrings[8],
                Repeat = elementStrings[9]
            };

        }
        /// <summary>
        /// Converts the data froma  web api call to a viewelement
        /// </summary>
        private VRPlanograms.ViewElement ListToViewElement(List<string> elementStrings)
        {
            // Position 0 is not used here, unlike in ListToPrimitive; a view element's ID is at
            // position 1, followed by type, position, scale and rotation strings at 2 to 5.
            VRPlanograms.ViewElement viewElement = new VRPlanograms.ViewElement()
            {
                ID = elementStrings[1],
                Type = elementStrings[2],
                XYZ = elementStrings[3],
                SXYZ = elementStrings[4],
                RXYZ = elementStrings[5],
            };
            // The source reference at position 8 needs at least 9 entries, so the 6-entry lists
            // built by AddPreset leave it unset.
            if (elementStrings.Count > 8)
            {
                viewElement.PrimitiveSRC = elementStrings[8];
            }
            // The description at 9 and size at 10 need at least 11 entries. Each has its own
            // catch, so a value that De cannot handle leaves only that property unset.
            if (elementStrings.Count > 10)
            {
                try
                {
                    viewElement.ObjectDescription = ToolkitFunctions.De(elementStrings[9], Properties.Settings.Default.guid);
                }
                catch { };
                try
                {
                    // Only Block sizes are passed through De; other types keep the size exactly as
                    // received.
                    if (elementStrings[2] == "Block")
                    {
                        viewElement.ObjectSize = ToolkitFunctions.De(elementStrings[10], Properties.Settings.Default.guid);
                    }
                    else
                    {
                        viewElement.ObjectSize = elementStrings[10];
                    }
                }
                catch { }
                
            }
            // For the three GLB types, the X and Z offsets are copied from the VRPlanograms
            // window's GLB entry whose ID equals PrimitiveSRC. If that window or entry is missing,
            // the offsets keep their defaults.
            if (viewElement.Type == "Context" || viewElement.Type=="Showcase" || viewElement.Type=="First")
            {
                var app = System.Windows.Application.Current.Windows.OfType<VRPlanograms>().FirstOrDefault();
                if (app != null)
                {
                    var glbobj = app.GLBs.FirstOrDefault(g => g.ID == viewElement.PrimitiveSRC);
                    if (glbobj != null)
                    {
                        viewElement.OffsetX = glbobj.X;
                        viewElement.OffsetZ = glbobj.Z;
                    }
                }
            }

            return viewElement;
        }
        /// <summary>
        /// Loads all the presets
        /// </summary>
        private async Task LoadPresets()
        {
            try
            {
                // One request asks for the presets and the BL, PL and PRG catalogues together, and
                // they come back in a single delimited string.
                string webAddress = Properties.Settings.Default.vrPlanograms + "/stuff";
                var values = new Dictionary<string, string>
                {
                    { "code", Installation },
                    { "g", Properties.Settings.Default.guid },
                    { "what", "presets bl pl prg" }
                };
                using (HttpResponseMessage response = await App.WebClient.PostAsync(webAddress, new FormUrlEncodedContent(values)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // The quoted string is split into records on '.' and each record into
                        // fields on ','. Because '.' is the record separator, decimals and
                        // file-name dots arrive as '_' and are put back below.
                        List<List<string>> data = (await response.Content.ReadAsStringAsync()).Trim('"').Split(".").Select(s => s.Split(",").ToList()).ToList();
                        string currentType = string.Empty;
                        List<PresetObj> presets = new List<PresetObj>();
                        foreach (List<string> preset in data)
                        {
                            // One-field records switch the current section, such as FLOORS, BL or
                            // PRG.
                            if (preset.Count == 1)
                            {
                                currentType = preset[0];
                            }
                            else
                            {
                                // Surface presets need at least 4 fields. Shorter records in those
                                // sections fall through to the switch below, match none of its
                                // cases and are ignored.
                                if (preset.Count > 3)
                                {
                                    if (currentType == "FLOORS" || currentType == "CEILINGS" || currentType == "WALLS")
                                    {
                                        string description = preset[0];
                                        // The image name arrives with '_' in place of '.', so
                                        // "tile_png" becomes "tile.png" and can serve both as the
                                        // image cache key and as the download path.
                                        string img = preset[1].Replace("_", ".");
                                        // Height and width are parsed with the invariant culture
                                        // after '_' becomes '.', so "2_5" becomes 2.5 whatever the
                                        // system locale.
                                        double height = Convert.ToDouble(preset[2].Replace("_", "."), System.Globalization.CultureInfo.InvariantCulture);
                                        double width = Convert.ToDouble(preset[3].Replace("_", "."), System.Globalization.CultureInfo.InvariantCulture);
                                        
                                        // Every surface preset is also kept in presets so the
                                        // missing-image pass below can check its Img against the
                                        // cache.
                                        PresetObj presetObj = new PresetObj() { Description = description, Img = img, Height = height, Width = width };
                                        presets.Add(presetObj);    
                                        switch (currentType)
                                        {
                                            case "FLOORS":
                                                Application.Current.Dispatcher.Invoke(() =>
                                                {
                                                    Floors.Add(presetObj);
                                                });
                                                break;
                                            case "CEILINGS":
                                                Application.Current.Dispatcher.Invoke(() =>
                                                {
                                                    Ceilings.Add(presetObj);
                                                });
                                                break;
                                            case "WALLS":
                                                Application.Current.Dispatcher.Invoke(() =>
                                                {
                                                    Walls.Add(presetObj);
                                                });
                                                break;
                                        }
                                        // Skips the catalogue switch, because a record in a
                                        // surface section has already been handled.
                                        continue;
                                    };
                                }
                                switch (currentType)
                                {
                                    // Block records need at least 13 fields; 3 and 11 are passed
                                    // through De. Field 3 is then made URL-friendly ('/' to '_',
                                    // '+' to '-', '=' removed) before it is stored as the third
                                    // tuple item.
                                    case "BL":
                                        new List<int>() { 3, 11 }.ForEach(i =>
                                        {
                                            preset[i] = ToolkitFunctions.De(preset[i], Properties.Settings.Default.guid);
                                        });
                                        Blocks.Add(new Tuple<string, string, string>(preset[11], preset[12], preset[3].Replace("/", "_").Replace("+", "-").Replace("=",string.Empty)));
                                        break;
                                    // GLB records need at least 6 fields; only field 4 is passed
                                    // through De, and the tuple is (4, 5, 3).
                                    case "PL":
                                        preset[4] = ToolkitFunctions.De(preset[4], Properties.Settings.Default.guid);
                                        GLBs.Add(new Tuple<string, string, string>(preset[4], preset[5], preset[3]));
                                        break;
                                    // Group records need at least 4 fields; field 2 is passed
                                    // through De, and the tuple is (2, 0, 3).
                                    case "PRG":
                                        preset[2] = ToolkitFunctions.De(preset[2], Properties.Settings.Default.guid);
                                        Groups.Add(new Tuple<string, string, string>(preset[2], preset[0], preset[3]));
                                        break;
                                }
                            }
                        }
                        // GroupJoin pairs each surface preset with cache entries whose key equals
                        // its Img, and keeps the presets with no match, so only images not yet
                        // cached are downloaded.
                        foreach(var missingImage in presets.GroupJoin(Images, pr => pr.Img, dic => dic.Key, (pr,dic)=> new { pr, exists = dic.Count()>0 }).Where(fn=>!fn.exists).Select(fn=>fn.pr))
                        {
                            // Each missing image is requested from the img path of the same
                            // server, using the preset's restored file name.
                            string webAddress2 = Properties.Settings.Default.vrPlanograms + "/img/"+missingImage.Img;
                            try
                            {
                                using (HttpResponseMessage imgresponse = await App.WebClient.GetAsync(webAddress2))
                                {
                                    if (imgresponse!=null && imgresponse.IsSuccessStatusCode)
                                    {
                                        byte[] imgBytes = await imgresponse.Content.ReadAsByteArrayAsync();
                                        if (imgBytes != null)
                                        {
                                            var bms = DecodeImage(imgBytes);
                                            if (bms != null)
                                            {
                                                // The cache is shared with the VRPlanograms window,
                                                // so the add happens on the dispatcher. The preset's
                                                // Image change notification then lets bound
                                                // thumbnails appear once the download completes.
                                                Application.Current.Dispatcher.Invoke(() =>
                                                {
                                                    // When two presets share the same missing Img, both
                                                    // are fetched and the second Add throws for the
                                                    // existing key. The catch around the request absorbs
                                                    // it, and the loop moves on.
                                                    this.Images.Add(missingImage.Img, bms);
                                                    missingImage.CallPropertyChanged("Image");
                                                });
                                            }
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch { }
        }
        public BitmapSource DecodeImage(byte[] imageData)
        {
            try
            {
                using (var stream = new MemoryStream(imageData))
                {
                    // OnLoad reads the whole image before the using block disposes the stream, so
                    // the returned frame does not depend on the stream. Only the first frame is
                    // returned, and any decode failure returns null.
                    return BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                }
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Converts a collection of dimensions to a string
        /// </summary>
        private string FloatsString(double w, double h, double d)
        {
            // Encodes three dimensions as one string; callers pass width, height and depth in that
            // order.
            return FloatsString(new List<double>() { w, h, d });
        }
        private string FloatsString(List<double> doubles)
        {
            // Each double is narrowed to a float, so the encoding holds single precision; NaN
            // stays NaN.
            return FloatsString(doubles.Select(dbl => Convert.ToSingle(dbl)).ToList());
        }
        private string FloatsString(List<float> floats)
        {
            // Each float contributes 4 bytes in the machine's byte order, so three values give 12
            // bytes and 16 Base64 characters with no padding. '/' and '+' are replaced with '_'
            // and '-' so the string fits the same form used for block references.
            return Convert.ToBase64String(floats.SelectMany(f => BitConverter.GetBytes(f)).ToArray()).Replace("/", "_").Replace("+", "-").Replace("=", string.Empty);
        }
        /// <summary>
        /// On the "Add" of a preset button click, add the preset
        /// </summary>
        private void JellyButton_AddPreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JellyButton jb = sender as JellyButton;
                if (jb != null)
                {
                    string tag = jb.Tag as string;
                    if (tag != null)
                    {
                        PresetObj selected = null;
                        // Floor and ceiling use the first loaded preset, and the element is added
                        // after the chain with the tag itself ("Floor" or "Ceiling") as its type.
                        // If the list is empty, nothing happens.
                        if (tag == "Floor" && Floors.Count > 0)
                        {
                            selected = Floors[0];
                        }
                        else if (tag == "Ceiling" && Ceilings.Count > 0)
                        {
                            selected = Ceilings[0];
                        }
                        else if (tag == "LeftWall" && Walls.Count > 0)
                        {
                            // Wall sizes use the first wall preset as (width, height, width),
                            // unlike floors and ceilings, which use (width, height, height) below.
                            string sxyz = FloatsString(Walls[0].Width, Walls[0].Height, Walls[0].Width);
                            AddPreset("Wall-Left", sxyz);
                        }
                        else if (tag == "RightWall" && Walls.Count > 0)
                        {
                            string sxyz = FloatsString(Walls[0].Width, Walls[0].Height, Walls[0].Width);
                            AddPreset("Wall-Right", sxyz);
                        }
                        else if (tag == "FrontWall" && Walls.Count > 0)
                        {
                            string sxyz = FloatsString(Walls[0].Width, Walls[0].Height, Walls[0].Width);
                            AddPreset("Wall-Front", sxyz);
                        }
                        else if (tag == "BackWall" && Walls.Count > 0)
                        {
                            string sxyz = FloatsString(Walls[0].Width, Walls[0].Height, Walls[0].Width);
                            AddPreset("Wall-Back", sxyz);
                        }
                        else if (tag == "Wall" && Walls.Count > 0)
                        {
                            // The generic Wall button asks for a side. The chosen index maps to
                            // Left, Right, Front or Back in the same order as the labels, so
                            // choice 2 produces "Wall-Front".
                            ComboChoice cc = new ComboChoice($"{SpannerLanguage.Select} {SpannerLanguage.Wall}", new List<string>() { SpannerLanguage.Left, SpannerLanguage.Right, SpannerLanguage.Front, SpannerLanguage.Back });
                            var result = cc.ShowDialog();
                            if (result == true)
                            {
                                List<string> types = new List<string>() { "Left", "Right", "Front", "Back" };
                                string type = tag + "-" + types[cc.ComboBox_Choice.SelectedIndex];
                                string sxyz = FloatsString(Walls[0].Width, Walls[0].Height, Walls[0].Width);
                                AddPreset(type, sxyz);
                            }
                        };
                        // selected is set only for Floor and Ceiling, so wall tags never reach
                        // this second add.
                        if (selected != null)
                        {
                            string sxyz = FloatsString(selected.Width, selected.Height, selected.Height);
                            AddPreset(tag, sxyz);
                        };
                    }
                }
            }
            catch(Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Adds an element
        /// </summary>
        private async Task AddElement(string id, string type, string table, string size, string description="")
        {
            try
            {
                // Registers an existing catalogue item (id, from the PL, BL or PRG table) as a new
                // element of this view under a locally generated 12-character lowercase ID.
                string webAddress = Properties.Settings.Default.vrPlanograms + "/addelement";
                string elementID = ToolkitFunctions.RandUpperSafeString(12).ToLower();
                var values = new Dictionary<string, string>
                {
                    { "usr", Installation },
                    { "g", Properties.Settings.Default.guid },
                    { "view", VRView.ID },
                    { "id", id },
                    { "type",type},
                    { "tbl",table },
                    {"element",elementID}
                };
                Wait = true;
                using (HttpResponseMessage response = await App.WebClient.PostAsync(webAddress, new FormUrlEncodedContent(values)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // The local element is created only after the server accepts the request;
                        // its ID is the one sent as "element", so local and server records match.
                        VRPlanograms.ViewElement viewElement = new VRPlanograms.ViewElement()
                        {
                            ID = elementID,
                            ObjectDescription = description,
                            ObjectSize = size,
                            Type = type,
                            PrimitiveSRC = id
                        };
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The table code decides the VRView collection; any other code adds
                            // nothing locally even though the server accepted the request.
                            switch (table)
                            {
                                case "PL":
                                    VRView.Glbs.Add(viewElement);
                                    break;
                                case "BL":
                                    VRView.Blocks.Add(viewElement);
                                    break;
                                case "PRG":
                                    VRView.Groups.Add(viewElement);
                                    break;
                            }
                            // The top view is redrawn only when its tab is showing.
                            if (TabItem_TopView.IsSelected)
                            {
                                RefreshTopViewGlbsBlocks();
                            }
                        });
                    }
                }

            }
            catch { }

            // Cleared on every path, since exceptions are caught above.
            if (wait)
            {
                Wait = false;
            }
        }
        /// <summary>
        /// Adds a preset
        /// </summary>
        private async Task AddPreset(string type, string SXYZ)
        {
            try
            {
                // The ID starts with the part of the type before the first '-', in upper case:
                // "Wall-Left" gives "-WALL-1" and "Floor" gives "-FLOOR-1", each followed by 8
                // random lowercase characters.
                string newID = "-" + type.ToUpper().Split("-")[0] + "-1" + ToolkitFunctions.RandUpperSafeString(8).ToLower();
                // Encodes three NaN values; the new element uses it for both position and rotation
                // until the user sets them.
                string nans = FloatsString(double.NaN, double.NaN, double.NaN);
                string webAddress = Properties.Settings.Default.vrPlanograms + "/addpreset";
                var values = new Dictionary<string, string>
                {
                    { "usr", Installation },
                    { "g", Properties.Settings.Default.guid },
                    { "view", VRView.ID },
                    { "type", type },
                    { "newID",newID },
                    { "tile",SXYZ }
                };
                Wait = true;
                using (HttpResponseMessage response = await App.WebClient.PostAsync(webAddress, new FormUrlEncodedContent(values)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // A six-entry record in the layout ListToViewElement reads: ID at 1, type
                        // at 2, NaN position at 3, the requested size at 4 and NaN rotation at 5.
                        // With only six entries, no source, description or size is attached.
                        List<string> elementStrings = new List<string> { string.Empty, newID, type, nans, SXYZ, nans };
                        // Only floor, ceiling and wall types are handled, matching the types the
                        // add-preset handler can send.
                        if (type == "Floor")
                        {
                            VRView.Floors.Add(ListToViewElement(elementStrings));
                        }
                        else if (type == "Ceiling")
                        {
                            VRView.Ceilings.Add(ListToViewElement(elementStrings));
                        }
                        else if (type.StartsWith("Wall"))
                        {
                            VRView.Walls.Add(ListToViewElement(elementStrings));
                        }
                    }
                }
            }
            catch { }
            if (wait)
            {
                Wait = false;
            }
        }
        /// <summary>
        /// On the "Add" of a custom button, add a custom
        /// </summary>
        private void JellyButton_AddCustom_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JellyButton jb = sender as JellyButton;
                if (jb != null)
                {
                    string tag = jb.Tag as string;
                    if (tag != null)
                    {
                        // Maps each button tag to the type string passed to AddCustom: Floor and
                        // Ceiling pass through unchanged, and the side-specific wall tags become
                        // "Wall-Left", "Wall-Right", "Wall-Front" or "Wall-Back".
                        if (tag == "Floor" || tag == "Ceiling")
                        {
                            AddCustom(tag);
                        }
                        else if (tag == "LeftWall")
                        {
                            AddCustom("Wall-Left");
                        }
                        else if (tag == "RightWall")
                        {
                            AddCustom("Wall-Right");
                        }
                        else if (tag == "FrontWall")
                        {
                            AddCustom("Wall-Front");
                        }
                        else if (tag == "BackWall")
                        {
                            AddCustom("Wall-Back");
                        }
                        else if (tag == "Wall")
                        {
                            // Same side picker as the preset handler: the chosen index selects
                            // Left, Right, Front or Back, producing for example "Wall-Back" for
                            // the fourth choice.
                            ComboChoice cc = new ComboChoice($"{SpannerLanguage.Select} {SpannerLanguage.Wall}", new List<string>() { SpannerLanguage.Left, SpannerLanguage.Right, SpannerLanguage.Front, SpannerLanguage.Back });
                            var result = cc.ShowDialog();
                            if (result == true)
                            {
                                List<string> types = new List<string>() { "Left", "Right", "Front", "Back" };
                                string type = tag + "-" + types[cc.ComboBox_Choice.SelectedIndex];
                                AddCustom(type);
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
    }
}
