/*
 * Holds bindable model classes nested in the VRPlanograms window: view elements, primitive groups
 * and single primitives. Each class raises PropertyChanged so bound controls refresh when a value
 * changes. Scales, bounds, positions, sizes and upload times are carried as Base64 strings of
 * BitConverter bytes, where '/' becomes '_', '+' becomes '-' and '=' padding is dropped; decoders
 * undo the swaps and re-pad before Convert.FromBase64String. Images are shared through the Images
 * dictionary of the first open VRPlanograms window. A key is derived from an ID or source string,
 * and a missing image is downloaded from the vrPlanograms setting plus "/img/", cached on the UI
 * thread, and announced through Tile or Img.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    public partial class VRPlanograms : Window
    {
        public partial class ViewElement : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Reads the sy field but substitutes 1 when it is NaN, infinite, zero or negative, so
            /// consumers always get a positive finite scale. The setter stores the raw value, so
            /// SXYZ still encodes it. Example: after setting -2, SY returns 1 while SXYZ carries
            /// -2.
            /// </summary>
            public double SY
            {
                get
                {
                    if (!Double.IsFinite(this.sy))
                    {
                        return 1;
                    }
                    if (this.sy <= 0)
                    {
                        return 1;
                    }
                    return this.sy;
                }
                set
                {
                    this.sy = value;
                    this.NotifyPropertyChanged("SY");
                }
            }
            /// <summary>
            /// Same fallback to 1 as SY. The setter also raises RealX and RealZ so that bindings to
            /// those refresh whenever the z scale changes.
            /// </summary>
            public double SZ
            {
                get
                {
                    if (!Double.IsFinite(this.sz))
                    {
                        return 1;
                    }
                    if (this.sz <= 0)
                    {
                        return 1;
                    }
                    return this.sz;
                }
                set
                {
                    this.sz = value;
                    this.NotifyPropertyChanged("SZ");
                    this.NotifyPropertyChanged("RealX");
                    this.NotifyPropertyChanged("RealZ");
                }
            }
            /// <summary>
            /// The getter packs the raw sx, sy and sz fields as three 4-byte floats (12 bytes),
            /// which gives exactly 16 Base64 characters with no padding to strip. Narrowing to
            /// float drops precision beyond single precision, so a double read back through this
            /// property may differ slightly from the one set.
            /// </summary>
            public string SXYZ
            {
                get
                {
                    string s = Convert.ToBase64String(new List<float> { Convert.ToSingle(this.sx), Convert.ToSingle(this.sy), Convert.ToSingle(this.sz) }.SelectMany(f => BitConverter.GetBytes(f)).ToArray());
                    s = s.Replace("/", "_");
                    s = s.Replace("+", "-");
                    s = s.Replace("=", string.Empty);
                    return s;

                }
                set
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        try
                        {
                            // Undo the character swaps and restore padding: a length remainder of
                            // 3 needs one '=' and a remainder of 2 needs two, while 0 is already
                            // valid. A remainder of 1 cannot be valid Base64, so FromBase64String
                            // throws and the empty catch leaves all three scales unchanged.
                            string w = value.Replace("_", "/");
                            w = w.Replace("-", "+");
                            if (w.Length % 4 == 3)
                            {
                                w += "=";
                            }
                            else if (w.Length % 4 == 2)
                            {
                                w += "==";
                            }
                            byte[] wB = Convert.FromBase64String(w);
                            // Reads as many whole 4-byte floats as the data holds and ignores
                            // leftover bytes. Only the values present are assigned, so a payload
                            // with a single float updates sx and keeps sy and sz.
                            List<float> l = Enumerable.Range(0, wB.Length / 4).Select(i => BitConverter.ToSingle(wB, (i * 4))).ToList();
                            if (l.Count > 0)
                            { this.sx = Convert.ToDouble( l[0]); }
                            if (l.Count > 1)
                            {this.sy = Convert.ToDouble(l[1]); }
                            if (l.Count > 2)
                            { this.sz = Convert.ToDouble(l[2]); }
                        }
                        catch
                        { }
                    }
                    // These notifications fire even for null, empty or undecodable input, where no
                    // field changed.
                    this.NotifyPropertyChanged("SX");
                    this.NotifyPropertyChanged("SY");
                    this.NotifyPropertyChanged("SZ");
                }
            }
            /// <summary>
            /// Resolves the element's image from the shared Images cache only and never downloads.
            /// It returns null when no VRPlanograms window is open or no key matches. IDs starting
            /// with '-' map to preset textures; any other element uses primitiveSRC.
            /// </summary>
            public BitmapSource Tile
            {
                get
                {
                    VRPlanograms? vrp = Application.Current.Windows.OfType<VRPlanograms>().FirstOrDefault();
                    if (vrp == null)
                    {
                        return null;
                    }
                    if (this.ID.StartsWith("-"))
                    {
                        // Example: ID "-FLOOR-3a" splits into "FLOOR" and "3a", keeps the digit
                        // "3", and tries "floor3.jpg" and then "floor3.png". An ID with no second
                        // segment, such as "-FLOOR", skips the lookup and returns null.
                        string[] split1 = id.Substring(1).Split("-");
                        if (split1.Length > 1)
                        {
                            // The filter keeps only '0' to '9' (':' is the character after '9'). A
                            // segment without digits gives an empty number, so the key becomes for
                            // example "floor.jpg".
                            string? number = new string(split1[1].Where(c => c >= '0' && c < ':').ToArray());
                            string lookup = split1[0].ToLower() + number + ".jpg";

                            if (vrp.Images.ContainsKey(lookup))
                            {
                                return vrp.Images[lookup];
                            }
                            lookup = split1[0].ToLower() + number + ".png";
                            if (vrp.Images.ContainsKey(lookup))
                            {
                                return vrp.Images[lookup];
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(this.primitiveSRC))
                    {
                        // A source already ending in ".jpg" or ".png" is used as is; otherwise its
                        // last character is replaced. "shelfj" becomes "shelf.jpg", "shelfp"
                        // becomes "shelf.png", and any other final character also gives ".png".
                        // PrimitiveSRC's setter derives the key the same way, and GetImage stores
                        // under that key, so these rules must stay identical for the lookup to
                        // hit.
                        string i = primitiveSRC.EndsWith(".jpg") || primitiveSRC.EndsWith(".png") ? primitiveSRC : ((primitiveSRC.Substring(0, primitiveSRC.Length - 1) + (primitiveSRC.EndsWith("j") ? ".jpg" : ".png")));
                        if (vrp.Images.ContainsKey(i))
                        {
                            return vrp.Images[i];
                        }
                    }

                    return null;
                }
            }
            /// <summary>
            /// The getter maps null to string.Empty. The setter stores the value and, when a window
            /// is open, either raises Tile if the derived key is already cached or starts GetImage
            /// to fetch it. The download is not awaited, so the setter returns before the image
            /// arrives, and GetImage raises Tile later. With an empty value or no open window, no
            /// notification is raised, and PrimitiveSRC itself is never raised here.
            /// </summary>
            public string PrimitiveSRC
            {
                get
                {
                    if (!string.IsNullOrEmpty(primitiveSRC))
                    {
                        return primitiveSRC;
                    }
                    return string.Empty;
                }
                set
                {
                    primitiveSRC = value;
                    if (!string.IsNullOrEmpty(value))
                    {
                        VRPlanograms? vrp = Application.Current.Windows.OfType<VRPlanograms>().FirstOrDefault();
                        if (vrp != null)
                        {
                            string i = primitiveSRC.EndsWith(".jpg") || primitiveSRC.EndsWith(".png") ? primitiveSRC : ((primitiveSRC.Substring(0, primitiveSRC.Length - 1) + (primitiveSRC.EndsWith("j") ? ".jpg" : ".png")));
                            if (vrp.Images.ContainsKey(i) == true)
                            {
                                this.NotifyPropertyChanged("Tile");
                            }
                            else
                            {
                                // The returned Task is discarded. Exceptions are caught inside
                                // GetImage, so none reach this caller.
                                this.GetImage(i);
                            }
                        }
                    }

                }
            }
            /// <summary>
            /// Null or empty descriptions read back as string.Empty.
            /// </summary>
            public string ObjectDescription
            {
                get
                {
                    if (!string.IsNullOrEmpty(objectDescription))
                    {
                        return objectDescription;
                    }
                    return string.Empty;
                }
                set
                {
                    objectDescription = value;
                    this.NotifyPropertyChanged("ObjectDescription");
                }
            }
            public string ObjectSize
            {
                get
                {
                    if (!string.IsNullOrEmpty(objectSize))
                    {
                        return objectSize;
                    }
                    return string.Empty;
                }
                set
                {
                    objectSize = value;
                    this.NotifyPropertyChanged("ObjectSize");
                }
            }
            /// <summary>
            /// Decodes objectSize as consecutive 8-byte doubles, ignoring trailing bytes. An empty
            /// string yields six zeros, so every size getter then returns 0. Unlike SXYZ there is
            /// no catch here, so malformed Base64, including a length remainder of 1, throws out of
            /// this getter and out of every size property that reads it.
            /// </summary>
            public List<double> ObjectSizeDoubles
            {
                get
                {
                    if (string.IsNullOrEmpty(objectSize))
                    {
                        return new List<double> { 0,0,0,0,0,0};
                    }

                    string w = this.objectSize.Replace("_", "/");
                    w = w.Replace("-", "+");
                    if (w.Length % 4 == 3)
                    {
                        w += "=";
                    }
                    else if (w.Length % 4 == 2)
                    {
                        w += "==";
                    }
                    byte[] wB = Convert.FromBase64String(w);
                    return Enumerable.Range(0, wB.Length / 8).Select(i => BitConverter.ToDouble(wB, (i * 8))).ToList();
                }
            }
            /// <summary>
            /// How the size list is read depends on Table. For "PRG" it is read as min/max pairs
            /// per axis (X, Y, Z); for "PL" the first three values are minima and the last three
            /// maxima; for any other table the values are plain height, width and depth. PRG
            /// example: {0,2,0.1,1.9,0,0.5} gives height 1.9 − 0.1 = 1.8. PRG and PL need six
            /// values and other tables three; a shorter list throws ArgumentOutOfRangeException.
            /// </summary>
            public double Height
            {
                get
                {
                    List<double> l = this.ObjectSizeDoubles;
                    if (this.Table == "PRG")
                    {
                        return l[3] - l[2];
                    }
                    else if (this.Table == "PL")
                    {
                        return l[4] - l[1];
                    }
                    return l[0];
                }
            }

            /// <summary>
            /// The same height scaled by one million and converted with Convert.ToInt64, which
            /// rounds to the nearest integer, so 1.8 becomes 1800000. NaN or a result outside the
            /// long range throws OverflowException. The index choices must match Height.
            /// </summary>
            public long ObjectHeight
            {
                get
                {
                    List<double> l = this.ObjectSizeDoubles;
                    if (this.Table == "PRG")
                    {
                        return Convert.ToInt64(1000000 * (l[3] - l[2]));
                    }
                    else if (this.Table == "PL")
                    {
                        return Convert.ToInt64(1000000 * (l[4] - l[1]));
                    }
                    return Convert.ToInt64(1000000 * l[0]);
                }
            }
            /// <summary>
            /// PRG uses l[1] − l[0], PL uses l[3] − l[0], and other tables use l[1]. Example for PL
            /// with {0,0,0,1.2,2,0.4}: width 1.2, height 2 − 0 = 2, depth 0.4 − 0 = 0.4.
            /// </summary>
            public double Width
            {
                get
                {
                    List<double> l = this.ObjectSizeDoubles;
                    if (this.Table == "PRG")
                    {
                        return l[1] - l[0];
                    }
                    else if (this.Table == "PL")
                    {
                        return l[3] - l[0];
                    }
                    return l[1];
                }
            }

            /// <summary>
            /// An integer form of Width in millionths with the same rounding: a width of 1.2 gives
            /// 1200000.
            /// </summary>
            public long ObjectWidth
            {
                get
                {
                    List<double> l = this.ObjectSizeDoubles;
                    if (this.Table == "PRG")
                    {
                        return Convert.ToInt64(1000000 * (l[1] - l[0]));
                    }
                    else if (this.Table == "PL")
                    {
                        return Convert.ToInt64(1000000 * (l[3] - l[0]));
                    }
                    return Convert.ToInt64(1000000 * l[1]);
                }
            }
            /// <summary>
            /// PRG uses l[5] − l[4], PL uses l[5] − l[2], and other tables use l[2]. For a non-PRG,
            /// non-PL list {1.8, 0.6, 0.3}, depth is 0.3 and width is 0.6.
            /// </summary>
            public double Depth
            {
                get
                {
                    List<double> l = this.ObjectSizeDoubles;
                    if (this.Table == "PRG")
                    {
                        return l[5] - l[4];
                    }
                    else if (this.Table == "PL")
                    {
                        return l[5] - l[2];
                    }
                    return l[2];
                }
            }

            /// <summary>
            /// An integer form of Depth in millionths: 0.3 gives 300000. It overflows the same way
            /// as ObjectHeight.
            /// </summary>
            public long ObjectDepth
            {
                get
                {
                    List<double> l = this.ObjectSizeDoubles;
                    if (this.Table == "PRG")
                    {
                        return Convert.ToInt64(1000000 * (l[5] - l[4]));
                    }
                    else if (this.Table == "PL")
                    {
                        return Convert.ToInt64(1000000 * (l[5] - l[2]));
                    }
                    return Convert.ToInt64(1000000 * l[2]);

                }
            }
            /// <summary>
            /// Fetches the vrPlanograms setting plus "/img/" plus src through the shared
            /// App.WebClient and decodes the bytes on the calling context via DecodeImage. It then
            /// marshals to the dispatcher to add the image to the Images cache under src and raise
            /// Tile. A non-success status, a network exception, undecodable data or a closed window
            /// ends silently and leaves the cache unchanged.
            /// </summary>
            private async Task GetImage(string src)
            {
                try
                {
                    string url = Spanner2.Properties.Settings.Default.vrPlanograms + "/img/" + src;
                    using (HttpResponseMessage response = await App.WebClient.GetAsync(url))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            byte[]? d = await response.Content.ReadAsByteArrayAsync();
                            if (d != null)
                            {
                                BitmapSource? bms = this.DecodeImage(d);
                                if (bms != null)
                                {
                                    // Dispatcher.Invoke runs the action synchronously on the UI
                                    // thread. The window is looked up again there, so an image
                                    // that arrives after the window closed is discarded. The
                                    // ContainsKey check keeps Add from throwing when another
                                    // download of the same key finished first; Tile is raised in
                                    // either case.
                                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                    {
                                        VRPlanograms? w = Application.Current.Windows.OfType<VRPlanograms>().FirstOrDefault();
                                        if (w != null)
                                        {
                                            if (!w.Images.ContainsKey(src))
                                            {
                                                w.Images.Add(src, bms);
                                            }
                                            this.NotifyPropertyChanged("Tile");
                                        }
                                    }));
                                }
                            }

                        }
                    }
                }
                catch { }
            }
            /// <summary>
            /// BitmapCacheOption.OnLoad reads all pixel data before the MemoryStream is disposed,
            /// so the returned frame stays usable afterwards. Only the first frame is returned, and
            /// any decode error gives null instead of an exception.
            /// </summary>
            public BitmapSource? DecodeImage(byte[] imageData)
            {
                try
                {
                    using (MemoryStream ms = new MemoryStream(imageData))
                    {
                        BitmapDecoder decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        return decoder.Frames[0];
                    }
                }
                catch
                {
                    return null;
                }

            }
            /// <summary>
            /// Builds a display label. An empty ID gives an empty string, and an ID not starting
            /// with '-' gives the localized Custom text. A preset ID containing FLOOR, CEILING or
            /// WALL (checked case-sensitively, in that order) gives the localized word plus its
            /// digits, e.g. "-WALL-12" becomes the Wall text plus " 12". Any other preset is
            /// title-cased, e.g. "-SHELF-2" becomes "S" + "helf2" = "Shelf2". A bare "-" is
            /// returned unchanged.
            /// </summary>
            public string PresetCustom
            {
                get
                {
                    if (string.IsNullOrEmpty(this.id))
                    {
                        return string.Empty;
                    }
                    else if (this.id.StartsWith("-"))
                    {
                        // Collects every digit anywhere in the ID, so "-FLOOR2-10" yields "210".
                        string number = new string(this.id.Where(c => c >= '0' && c < ':').ToArray());
                        if (this.id.Contains("FLOOR"))
                        {
                            return SpannerLanguage.Floor + " " + number;
                        }
                        else if (this.id.Contains("CEILING"))
                        {
                            return SpannerLanguage.Ceiling + " " + number;
                        }
                        else if (this.id.Contains("WALL"))
                        {
                            return SpannerLanguage.Wall + " " + number;
                        }
                        else if (this.id.Length > 1)
                        {
                            return id.Substring(1, 1) + id.Substring(2).Replace("-", string.Empty).ToLower();
                        }
                        return this.id;
                    }
                    return SpannerLanguage.Custom;
                }

            }
            /// <summary>
            /// MemberwiseClone makes a shallow copy: value fields and string references are copied,
            /// and any reference-type field points to the same object in both instances.
            /// </summary>
            public ViewElement Clone()
            {
                return (ViewElement)this.MemberwiseClone();
            }
        }

        /// <summary>
        /// A bindable record of one uploaded group: ID, ownership and privacy flags, description,
        /// password, object count, bounds and upload time. IsPrivateString, DescriptionG,
        /// PasswordG, Bounds and UploadedCode are encoded views that read and write the same fields
        /// as their plain counterparts. PostString joins four of these views into one line.
        /// </summary>
        public class PrimitiveGroupObj : System.ComponentModel.INotifyPropertyChanged
        {
            private string id = "";
            private bool isMine = false;
            private bool isPrivate = false;
            private string? description = "";
            private string? password = "";
            private int objects = 0;
            /// <summary>
            /// Public, and read by X through Z2 in the order X, X2, Y, Y2, Z, Z2. Assigning it
            /// directly raises no notification.
            /// </summary>
            public List<double>? bounds = null;
            /// <summary>
            /// Defaults to the local time at which the object was created.
            /// </summary>
            private DateTime uploaded = DateTime.Now;
            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
            /// <summary>
            /// NotifyPropertyChanged is private, so outside code raises a notification by name
            /// through this method.
            /// </summary>
            public void CallPropertyChanged(string propertyName)
            {
                this.NotifyPropertyChanged(propertyName);
            }
            /// <summary>
            /// The setter also raises Url, because Url is built from the same id field.
            /// </summary>
            public string ID
            {
                get
                {
                    if (!string.IsNullOrEmpty(this.id))
                    {
                        return this.id;
                    }
                    return string.Empty;
                }
                set
                {
                    this.id = value;
                    this.NotifyPropertyChanged("ID");
                    this.NotifyPropertyChanged("Url");
                }
            }
            /// <summary>
            /// Built from the vrPlanograms setting plus "/view?vw=" plus the raw id, so an empty id
            /// gives a URL ending in "vw=".
            /// </summary>
            public string Url
            {
                get
                {
                    return Spanner2.Properties.Settings.Default.vrPlanograms + "/view?vw=" + id;
                }
            }
            public bool IsMine
            {
                get
                {
                    return this.isMine;
                }
                set
                {
                    this.isMine = value;
                    this.NotifyPropertyChanged("IsMine");
                }
            }
            public bool IsPrivate
            {
                get
                {
                    return this.isPrivate;
                }
                set
                {
                    this.isPrivate = value;
                    this.NotifyPropertyChanged("IsPrivate");
                }
            }
            /// <summary>
            /// Encodes the flag as one random character. Private gives a digit '0' to '9'. Public
            /// draws 0 to 51: values below 26 add 65 for 'A' to 'Z', and the rest add 71 for 'a' to
            /// 'z'; for example, 30 becomes 101, which is 'e'. A new Random is created on every
            /// read, so the character changes between reads, but its class always matches the flag.
            /// </summary>
            public string IsPrivateString
            {
                get
                {
                    if (this.isPrivate)
                    {
                        Random r = new Random();
                        int i = r.Next(10);
                        return i.ToString();
                    }
                    Random r2 = new Random();
                    int i2 = r2.Next(52);
                    if (i2 < 26)
                    {
                        return Convert.ToChar(i2 + 65).ToString();
                    }
                    else
                    {
                        return Convert.ToChar(i2 + 71).ToString();
                    }
                }
                set
                {
                    // Only the first character matters: a digit (strictly between '/' and ':')
                    // means private, anything else or null/empty means public. "7xyz" is private
                    // and "A" is public. The setter raises IsPrivate, not IsPrivateString.
                    if (string.IsNullOrEmpty(value))
                    {
                        this.isPrivate = false;
                    }
                    else
                    {
                        this.isPrivate = value[0] > '/' && value[0] < ':';
                    }
                    this.NotifyPropertyChanged("IsPrivate");
                }
            }
            public string Description
            {
                get
                {
                    if (!string.IsNullOrEmpty(this.description))
                    {
                        return this.description;
                    }
                    return string.Empty;
                }
                set
                {
                    // Keeps at most the first 288 characters. Null is stored as is and reads back
                    // as string.Empty.
                    if (!string.IsNullOrEmpty(value) && value.Length > 288)
                    {
                        this.description = value.Substring(0, 288);
                    }
                    else
                    {
                        this.description = value;
                    }
                    this.NotifyPropertyChanged("Description");
                }
            }
            /// <summary>
            /// The getter passes the description through ToolkitFunctions.En with true and the guid
            /// setting; an empty description returns string.Empty without calling it. The setter
            /// stores the result of De with the same setting, without the 288-character cut that
            /// Description applies, and raises Description.
            /// </summary>
            public string DescriptionG
            {
                get
                {
                    if (!string.IsNullOrEmpty(this.description))
                    {
                        return ToolkitFunctions.En(this.description, true, Spanner2.Properties.Settings.Default.guid);
                    }
                    return string.Empty;
                }
                set
                {
                    this.description = ToolkitFunctions.De(value, Spanner2.Properties.Settings.Default.guid);
                    this.NotifyPropertyChanged("Description");
                }
            }
            public string Password
            {
                get
                {
                    if (!string.IsNullOrEmpty(this.password))
                    {
                        return this.password;
                    }
                    return string.Empty;
                }
                set
                {
                    this.password = value;
                    this.NotifyPropertyChanged("Password");
                }
            }
            /// <summary>
            /// Same pattern as DescriptionG, applied to the password field; the setter raises
            /// Password.
            /// </summary>
            public string PasswordG
            {
                get
                {
                    if (!string.IsNullOrEmpty(this.password))
                    {
                        return ToolkitFunctions.En(this.password, true, Spanner2.Properties.Settings.Default.guid);
                    }
                    return string.Empty;
                }
                set
                {
                    this.password = ToolkitFunctions.De(value, Spanner2.Properties.Settings.Default.guid);
                    this.NotifyPropertyChanged("Password");
                }
            }
            /// <summary>
            /// A plain count with change notification; the setter does no validation.
            /// </summary>
            public int Objects
            {
                get
                {
                    return objects;
                }
                set
                {
                    this.objects = value;
                    this.NotifyPropertyChanged("Objects");
                }
            }
            /// <summary>
            /// The getter encodes every value when the list holds at least six values and all are
            /// finite. Six doubles make 48 bytes and 64 Base64 characters, so there is no padding
            /// to strip. A longer list is encoded in full, but the setter reads back only six
            /// values. A null, short or non-finite list returns the fixed preset string instead.
            /// </summary>
            public string Bounds
            {
                get
                {
                    if (this.bounds == null || this.bounds.Count < 6 || bounds.Any(dbl => !Double.IsFinite(dbl)))
                    {
                        return "AAAAAAAAAAAAAAAAAAAAAPD_AAAAAAAA8P8AAAAAAADw_wAAAAAAAAAAAAAAAAAA8P8";
                    }
                    string s = Convert.ToBase64String(bounds.SelectMany(dbl => BitConverter.GetBytes(dbl)).ToArray());
                    s = s.Replace("/", "_");
                    s = s.Replace("+", "-");
                    s = s.Replace("=", string.Empty);
                    return s;
                }
                set
                {
                    try
                    {
                        // Padding is appended until the length is a multiple of 4. The setter
                        // reads exactly six doubles at offsets 0 to 40. Null input, bad Base64 or
                        // fewer than 48 bytes throws inside the try, and bounds becomes
                        // {0,1,0,1,0,1}, a 0-to-1 span on each axis. Bytes beyond 48 are ignored.
                        string w = value.Replace("_", "/");
                        w = w.Replace("-", "+");

                        while (w.Length % 4 != 0)
                        {
                            w += "=";
                        }
                        byte[] wB = Convert.FromBase64String(w);
                        this.bounds = Enumerable.Range(0, 6).Select(i => BitConverter.ToDouble(wB, (i * 8))).ToList();
                    }
                    catch
                    {
                        this.bounds = new List<double> { 0, 1, 0, 1, 0, 1 };
                    }
                    // Raises the six coordinate properties and SizeDescription; Bounds itself is
                    // not raised.
                    this.NotifyPropertyChanged("X");
                    this.NotifyPropertyChanged("X2");
                    this.NotifyPropertyChanged("Y");
                    this.NotifyPropertyChanged("Y2");
                    this.NotifyPropertyChanged("Z");
                    this.NotifyPropertyChanged("Z2");
                    this.NotifyPropertyChanged("SizeDescription");
                }
            }
            /// <summary>
            /// X through Z2 read indices 0 to 5. Each falls back to 0 when bounds is null or too
            /// short, so these getters never throw.
            /// </summary>
            public double X
            {
                get
                {
                    if (this.bounds != null && this.bounds.Count >= 1)
                    {
                        return this.bounds[0];
                    }
                    return 0;
                }
            }
            public double X2
            {
                get
                {
                    if (this.bounds != null && this.bounds.Count >= 2)
                    {
                        return this.bounds[1];
                    }
                    return 0;
                }
            }
            public double Y
            {
                get
                {
                    if (this.bounds != null && this.bounds.Count >= 3)
                    {
                        return this.bounds[2];
                    }
                    return 0;
                }
            }
            public double Y2
            {
                get
                {
                    if (this.bounds != null && this.bounds.Count >= 4)
                    {
                        return this.bounds[3];
                    }
                    return 0;
                }
            }
            public double Z
            {
                get
                {
                    if (this.bounds != null && this.bounds.Count >= 5)
                    {
                        return this.bounds[4];
                    }
                    return 0;
                }
            }
            public double Z2
            {
                get
                {
                    if (this.bounds != null && this.bounds.Count >= 6)
                    {
                        return this.bounds[5];
                    }
                    return 0;
                }
            }
            /// <summary>
            /// Example: bounds {0,1.2,0,2,0,0.5} gives "X: 0.000m", the localized 'to' word, then
            /// "1.200m", followed by the Y and Z parts. The " " items joined with spaces leave
            /// three spaces between axes. The "0.000" format uses the current culture's decimal
            /// separator.
            /// </summary>
            public string SizeDescription
            {
                get
                {
                    List<string?> l = new List<string?> { "X:", this.X.ToString("0.000") + "m", SpannerLanguage.to, this.X2.ToString("0.000") + "m", " ", "Y:", this.Y.ToString("0.000") + "m", SpannerLanguage.to, this.Y2.ToString("0.000") + "m", " ", "Z:", this.Z.ToString("0.000") + "m", SpannerLanguage.to, this.Z2.ToString("0.000") + "m" };
                    return string.Join(" ", l);
                }
            }
            public DateTime Uploaded
            {
                get
                {
                    return uploaded;
                }
                set
                {
                    this.uploaded = value;
                    this.NotifyPropertyChanged("Uploaded");
                }
            }
            /// <summary>
            /// Encodes the OLE Automation date double as 8 bytes, which is 12 Base64 characters;
            /// the single '=' is dropped, leaving 11. The setter pads back to 12 and converts with
            /// DateTime.FromOADate. On bad text, null or an out-of-range value, uploaded keeps its
            /// old value, yet Uploaded is still raised.
            /// </summary>
            public string UploadedCode
            {
                get
                {
                    string s = Convert.ToBase64String(BitConverter.GetBytes(this.uploaded.ToOADate()));
                    s = s.Replace("/", "_");
                    s = s.Replace("+", "-");
                    s = s.Replace("=", string.Empty);
                    return s;
                }
                set
                {
                    try
                    {
                        string w = value.Replace("_", "/");
                        w = w.Replace("-", "+");
                        while (w.Length % 4 != 0)
                        {
                            w += "=";
                        }
                        this.uploaded = DateTime.FromOADate(BitConverter.ToDouble(Convert.FromBase64String(w)));
                    }
                    catch
                    { }
                    this.NotifyPropertyChanged("Uploaded");

                }
            }
            /// <summary>
            /// Uses the current culture's short date and long time formats, e.g. a date followed by
            /// ", " and a time with seconds.
            /// </summary>
            public string UploadedDesc
            {
                get
                {
                    return this.uploaded.ToShortDateString() + ", " + this.uploaded.ToLongTimeString();
                }
            }
            /// <summary>
            /// Joins ID, the privacy character, the encoded description and the encoded bounds with
            /// single spaces. IsPrivateString and Bounds never contain spaces, so only ID or
            /// DescriptionG could add extra separators. An empty ID leaves a leading space.
            /// </summary>
            public string PostString()
            {
                List<string?> l = new List<string?> { ID, IsPrivateString, DescriptionG, Bounds };
                return string.Join(" ", l);
            }
        }

        public partial class PrimitiveObj : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Each string field is nullable, but every public getter maps null or empty to
            /// string.Empty or, for Color, XYZ and HWD, to a fixed default.
            /// </summary>
            private string? id = "";
            private string? parentID = "";

            private string? type = "";
            private string? src = "";
            private string? color = "";
            private string? xyz = "";
            private string? hwd = "";
            private string? rotations = "";
            private string? radii = "";
            private string? repeat = "";
            /// <summary>
            /// Holds the decoded image for Src. Src's setter assigns it from the cache through Img,
            /// or clears it when Src is empty.
            /// </summary>
            private BitmapSource? img = null;
            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
            /// <summary>
            /// GetImage uses this to raise Img from the dispatcher, because NotifyPropertyChanged
            /// is private.
            /// </summary>
            public void CallPropertyChanged(string propertyName)
            {
                this.NotifyPropertyChanged(propertyName);
            }

            public string ID
            {
                get
                {
                    if (!string.IsNullOrEmpty(this.id))
                    {
                        return this.id;
                    }
                    return string.Empty;
                }
                set
                {
                    this.id = value;
                    this.NotifyPropertyChanged("ID");
                }
            }
            public string ParentID
            {
                get
                {
                    if (!string.IsNullOrEmpty(this.parentID))
                    {
                        return this.parentID;
                    }
                    return string.Empty;
                }
                set
                {
                    this.parentID = value;
                    this.NotifyPropertyChanged("ParentID");
                }
            }

            public string Type
            {
                get
                {
                    if (!string.IsNullOrEmpty(this.type))
                    {
                        return this.type;
                    }
                    return string.Empty;
                }
                set
                {
                    this.type = value;
                    this.NotifyPropertyChanged("Type");
                }
            }
            /// <summary>
            /// The getter passes type through ToolkitFunctions.SE8 with true. The setter stores ES8
            /// of the value in the same field, so Type and Type8 are two views of one value; the
            /// setter raises Type only.
            /// </summary>
            public string Type8
            {
                get
                {
                    if (!string.IsNullOrEmpty(this.type))
                    {
                        return ToolkitFunctions.SE8(this.type, true);
                    }
                    return string.Empty;
                }
                set
                {
                    this.type = ToolkitFunctions.ES8(value);
                    this.NotifyPropertyChanged("Type");
                }
            }
            /// <summary>
            /// A value ending in 'j' or 'p' names an image: the last character is swapped for an
            /// extension, so "crate7j" becomes "crate7.jpg". A cached image is assigned to Img at
            /// once; otherwise a download starts without awaiting, also when no window is open. An
            /// empty value clears Img. Any other ending, including a literal ".jpg", leaves Img as
            /// it was.
            /// </summary>
            public string Src
            {
                get
                {
                    if (!string.IsNullOrEmpty(this.src))
                    {
                        return this.src;
                    }
                    return string.Empty;
                }
                set
                {
                    this.src = value;
                    if (!string.IsNullOrEmpty(value) && (value.EndsWith("j") || value.EndsWith("p")))
                    {
                        string name = value.Substring(0, value.Length - 1) + (value.EndsWith("j") ? ".jpg" : ".png");


                        VRPlanograms? w = Application.Current.Windows.OfType<VRPlanograms>().FirstOrDefault();
                        if (w != null && w.Images.ContainsKey(name))
                        {
                            this.Img = w.Images[name];

                        }
                        else
                        {
                            string url = Spanner2.Properties.Settings.Default.vrPlanograms + "/img/" + name;
                            this.GetImage(url);
                        }
                    }
                    else if (string.IsNullOrEmpty(value))
                    {
                        this.Img = null;
                    }
                    this.NotifyPropertyChanged("Src");
                }
            }
            /// <summary>
            /// The cache key is Path.GetFileName of the URL, which equals the derived name when
            /// that name has no path separators, so later Src assignments find it. The window is
            /// captured before the download, so if none was open nothing is cached. If the key
            /// already exists, the image is dropped and Img is not raised. All failures are
            /// swallowed.
            /// </summary>
            private async Task GetImage(string url)
            {
                try
                {
                    VRPlanograms? vrp = Application.Current.Windows.OfType<VRPlanograms>().FirstOrDefault();
                    string filename = Path.GetFileName(url);
                    using (HttpResponseMessage response = await App.WebClient.GetAsync(url))
                    {
                        if (response.IsSuccessStatusCode)
                        {

                            try
                            {
                                byte[]? d = await response.Content.ReadAsByteArrayAsync();
                                if (d != null && vrp != null)
                                {
                                    using (var ms = new MemoryStream(d))
                                    {
                                        BitmapDecoder decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                                        if (vrp.Images.ContainsKey(filename) == false)
                                        {
                                            vrp.Images.Add(filename, decoder.Frames[0]);
                                            // Only the notification is marshalled to the UI
                                            // thread; the image was decoded and cached on the
                                            // thread running this method.
                                            Application.Current.Dispatcher.Invoke(new Action(() =>
                                            {
                                                this.CallPropertyChanged("Img");
                                            }));
                                        }
                                    }

                                }

                            }
                            catch { }

                        }
                    }
                }
                catch { }
            }
            /// <summary>
            /// The getter and setter follow the same SE8/ES8 pattern as Type8. The setter writes
            /// the src field directly and raises only Src, so it skips Src's image lookup and
            /// leaves Img untouched.
            /// </summary>
            public string Src8
            {
                get
                {
                    if (!string.IsNullOrEmpty(this.src))
                    {
                        return ToolkitFunctions.SE8(this.src, true);
                    }
                    return string.Empty;
                }
                set
                {
                    this.src = ToolkitFunctions.ES8(value);
                    this.NotifyPropertyChanged("Src");
                }
            }
            /// <summary>
            /// The getter defaults to "#708090" when empty. A stored 9-character "#AARRGGBB" string
            /// is returned without its alpha pair; other strings, such as color names or
            /// 7-character values, are returned unchanged. The setter drops alpha the same way:
            /// "#80FF0000" is stored as "#FF0000". It raises Color9 as well, since both read the
            /// same field.
            /// </summary>
            public string Color
            {
                get
                {
                    if (string.IsNullOrEmpty(this.color))
                    {
                        return "#708090";
                    }
                    else if (this.color.StartsWith("#") && this.color.Length == 9)
                    {
                        return "#" + this.color.Substring(3, 6);
                    }
                    return this.color;
                }
                set
                {
                    if (!string.IsNullOrEmpty(value) && value.StartsWith("#") && value.Length == 9)
                    {
                        this.color = "#" + value.Substring(3, 6);
                    }
                    else
                    {
                        this.color = value;
                    }
                    this.NotifyPropertyChanged("Color");
                    this.NotifyPropertyChanged("Color9");
                }
            }
            /// <summary>
            /// The getter encodes the normalized Color value, so an empty color gives the SE8 form
            /// of "#708090". The setter stores the ES8 result raw, so a 9-character result keeps
            /// its alpha until it is read through Color.
            /// </summary>
            public string Color8
            {
                get
                {
                    return ToolkitFunctions.SE8(this.Color, true);
                }
                set
                {
                    this.color = ToolkitFunctions.ES8(value);
                    this.NotifyPropertyChanged("Color");
                    this.NotifyPropertyChanged("Color9");
                }
            }
            /// <summary>
            /// Adds an opaque alpha to 7-character values: "#112233" becomes "#FF112233", and an
            /// empty color gives "#FF708090". Other strings are returned unchanged. The setter
            /// strips a 9-character value to "#RRGGBB", so these setters never store an alpha
            /// channel.
            /// </summary>
            public string Color9
            {
                get
                {
                    if (string.IsNullOrEmpty(this.color))
                    {
                        return "#FF708090";
                    }
                    else if (this.color.StartsWith("#") && this.color.Length == 7)
                    {
                        return "#FF" + this.color.Substring(1);
                    }
                    return this.color;
                }
                set
                {
                    if (!string.IsNullOrEmpty(value) && value.StartsWith("#") && value.Length == 9)
                    {
                        this.color = "#" + value.Substring(3);
                    }
                    else
                    {
                        this.color = value;
                    }
                    this.NotifyPropertyChanged("Color");
                    this.NotifyPropertyChanged("Color9");
                }
            }
            /// <summary>
            /// Holds X, Y and Z as three doubles (24 bytes, which is 32 characters without
            /// padding). An empty value reads as a fixed 32-character default. The setter stores
            /// the text without validation, so malformed input only surfaces when X, Y or Z is
            /// later read or set.
            /// </summary>
            public string XYZ
            {
                get
                {
                    if (!string.IsNullOrEmpty(xyz))
                    {
                        return this.xyz;
                    }
                    return "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA";
                }
                set
                {
                    this.xyz = value;
                    this.NotifyPropertyChanged("XYZ");
                    this.NotifyPropertyChanged("X");
                    this.NotifyPropertyChanged("Y");
                    this.NotifyPropertyChanged("Z");

                }
            }
            /// <summary>
            /// Decodes XYZ and reads bytes 0 to 7; Y and Z read 8 to 15 and 16 to 23. XYZ must
            /// decode to at least 24 bytes, or indexing wB throws IndexOutOfRangeException. The
            /// setter decodes, overwrites only this 8-byte slot, and re-encodes in the URL-safe
            /// form without padding, keeping the other two values.
            /// </summary>
            public double X
            {
                get
                {
                    string w = XYZ.Replace("-", "+");
                    w = w.Replace("_", "/");
                    while (w.Length % 4 != 0)
                    {
                        w += "=";
                    }
                    byte[] wB = Convert.FromBase64String(w);
                    return BitConverter.ToDouble(Enumerable.Range(0, 8).Select(i => wB[i]).ToArray());
                }
                set
                {
                    string w = XYZ.Replace("-", "+");
                    w = w.Replace("_", "/");
                    while (w.Length % 4 != 0)
                    {
                        w += "=";
                    }
                    byte[] wB = Convert.FromBase64String(w);
                    byte[] valueBytes = BitConverter.GetBytes(value);
                    Array.Copy(valueBytes, 0, wB, 0, valueBytes.Length);
                    this.xyz = Convert.ToBase64String(wB).Replace("+", "-").Replace("/", "_").Replace("=", string.Empty);
                    // Only X is raised here, although the XYZ text has also changed.
                    this.NotifyPropertyChanged("X");
                }
            }

            /// <summary>
            /// Works the same way as X, using bytes 8 to 15 of the decoded XYZ.
            /// </summary>
            public double Y
            {
                get
                {
                    string w = XYZ.Replace("-", "+");
                    w = w.Replace("_", "/");
                    while (w.Length % 4 != 0)
                    {
                        w += "=";
                    }
                    byte[] wB = Convert.FromBase64String(w);
                    return BitConverter.ToDouble(Enumerable.Range(8, 8).Select(i => wB[i]).ToArray());
                }
                set
                {
                    string w = XYZ.Replace("-", "+");
                    w = w.Replace("_", "/");
                    while (w.Length % 4 != 0)
                    {
                        w += "=";
                    }
                    byte[] wB = Convert.FromBase64String(w);
                    byte[] valueBytes = BitConverter.GetBytes(value);
                    Array.Copy(valueBytes, 0, wB, 8, valueBytes.Length);
                    this.xyz = Convert.ToBase64String(wB).Replace("+", "-").Replace("/", "_").Replace("=", string.Empty);
                    this.NotifyPropertyChanged("Y");
                }
            }
            /// <summary>
            /// Works the same way as X, using bytes 16 to 23 of the decoded XYZ.
            /// </summary>
            public double Z
            {
                get
                {
                    string w = XYZ.Replace("-", "+");
                    w = w.Replace("_", "/");
                    while (w.Length % 4 != 0)
                    {
                        w += "=";
                    }
                    byte[] wB = Convert.FromBase64String(w);
                    return BitConverter.ToDouble(Enumerable.Range(16, 8).Select(i => wB[i]).ToArray());
                }
                set
                {
                    string w = XYZ.Replace("-", "+");
                    w = w.Replace("_", "/");
                    while (w.Length % 4 != 0)
                    {
                        w += "=";
                    }
                    byte[] wB = Convert.FromBase64String(w);
                    byte[] valueBytes = BitConverter.GetBytes(value);
                    Array.Copy(valueBytes, 0, wB, 16, valueBytes.Length);
                    this.xyz = Convert.ToBase64String(wB).Replace("+", "-").Replace("/", "_").Replace("=", string.Empty);
                    this.NotifyPropertyChanged("Z");
                }
            }
            /// <summary>
            /// Holds three 8-byte values with Height in the first slot. An empty value reads as a
            /// fixed default string. The setter stores the text unchecked and raises HWD, Height,
            /// Width and Depth.
            /// </summary>
            public string HWD
            {
                get
                {
                    if (!string.IsNullOrEmpty(hwd))
                    {
                        return this.hwd;
                    }
                    return "AAAAAAAA8D8AAAAAAADwPwAAAAAAAPA_";
                }
                set
                {
                    this.hwd = value;
                    this.NotifyPropertyChanged("HWD");
                    this.NotifyPropertyChanged("Height");
                    this.NotifyPropertyChanged("Width");
                    this.NotifyPropertyChanged("Depth");

                }
            }

            /// <summary>
            /// Decodes HWD and reads bytes 0 to 7, using the same padding and slot logic as X. The
            /// setter rewrites only those 8 bytes, keeps the rest of HWD, and raises Height alone.
            /// </summary>
            public double Height
            {
                get
                {
                    string w = this.HWD.Replace("-", "+");
                    w = w.Replace("_", "/");
                    while (w.Length % 4 != 0)
                    {
                        w += "=";
                    }
                    byte[] wB = Convert.FromBase64String(w);
                    return BitConverter.ToDouble(Enumerable.Range(0, 8).Select(i => wB[i]).ToArray());
                }
                set
                {
                    string w = HWD.Replace("-", "+");
                    w = w.Replace("_", "/");
                    while (w.Length % 4 != 0)
                    {
                        w += "=";
                    }
                    byte[] wB = Convert.FromBase64String(w);
                    byte[] valueBytes = BitConverter.GetBytes(value);
                    Array.Copy(valueBytes, 0, wB, 0, valueBytes.Length);

                    this.hwd = Convert.ToBase64String(wB).Replace("+", "-").Replace("/", "_").Replace("=", string.Empty);
                    this.NotifyPropertyChanged("Height");
                }
            }


        }
    }
}
