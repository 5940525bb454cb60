/*
 * Holds the bindable data objects nested in the VRPlanograms window, each raising PropertyChanged
 * from its setters so WPF bindings refresh. Most string getters turn a null or empty field into
 * String.Empty. PrimitiveObj is built from a positional list of strings and written back through
 * PostStrings in nearly the same order; its Img setter first resizes the bitmap to power-of-two
 * dimensions, and CalculateImageCode then derives Src from it. BlockObj keeps six image-code slots
 * that look up bitmaps in the owning window's shared Images dictionary. When a code is not cached
 * yet, BlockObj downloads the image from the vrPlanograms base setting and raises its change
 * events through the application dispatcher. GLBObj and MultiMixedLinkObj build view URLs from
 * that same base setting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Policy;
using System.Security.RightsManagement;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for VRPlanograms.xaml
    /// </summary>
    public partial class VRPlanograms : Window, INotifyPropertyChanged
    {
        public partial class PrimitiveObj : INotifyPropertyChanged
        {
            /// <summary>
            /// Stores the bitmap after resizing it so that both pixel dimensions are powers of two.
            /// Null clears the image, and every assignment raises the change event for Img.
            /// </summary>
            public BitmapSource Img
            {
                get { return img; }
                set
                {
                    if (value == null)
                    {
                        img = null;
                    }
                    else if (IsPowerOfTwo(value.PixelWidth) && IsPowerOfTwo(value.PixelHeight))
                    {
                        img = value;
                    }
                    else
                    {
                        // Rounds each dimension up to the next power of two; a value that already
                        // is one stays the same. For a 300x200 image, wd is 512 and hd is 256.
                        double wd = Convert.ToDouble(BitOperations.RoundUpToPowerOf2(Convert.ToUInt32(value.PixelWidth)));
                        double hd = Convert.ToDouble(BitOperations.RoundUpToPowerOf2(Convert.ToUInt32(value.PixelHeight)));
                        // The scale factors are set separately per axis, so the aspect ratio is
                        // not kept. For 300x200, sx = 512/300 ≈ 1.707 and sy = 256/200 = 1.28,
                        // which gives a 512x256 TransformedBitmap.
                        double sx = wd / value.PixelWidth;
                        double sy = hd / value.PixelHeight;

                        var transform = new ScaleTransform(sx, sy);
                        img = new TransformedBitmap(value, transform);
                    }
                    NotifyPropertyChanged();
                }
            }

            /// <summary>
            /// Derives Src from the current, already resized img through
            /// ImageManipulation.RepeatableImageCode. It must run after Img is set and before
            /// PostStrings, which posts Src. When img is null, Src keeps its previous value.
            /// </summary>
            public void CalculateImageCode()
            {
                if(img!=null)
                {
                    Src = ImageManipulation.RepeatableImageCode(img);
                }
            }

            public PrimitiveObj()
            {

            }

            /// <summary>
            /// Fills fields by position: 0 id, 1 parentID, 2 Type8, 3 xyz, 4 hwd, 5 rotations, 6
            /// Src8, 7 Color8, 8 radii, 9 repeat. A shorter list leaves the later fields unset, and
            /// entries beyond index 9 are ignored. The fields are written directly, so no change
            /// events fire.
            /// </summary>
            public PrimitiveObj(List<String> qry)
            {


                for (int i = 0; i < qry.Count; i++)
                {
                    switch (i)
                    {
                        case 0:
                            id = qry[i];
                            break;
                        case 1:
                            parentID = qry[i];
                            break;
                        case 2:
                            Type8 = qry[i];
                            break;
                        case 3:
                            xyz = qry[i];
                            break;
                        case 4:
                            hwd = qry[i];
                            break;
                        case 5:
                            rotations = qry[i];
                            break;
                        case 6:
                            Src8 = qry[i];
                            break;
                        case 7:
                            Color8 = qry[i];
                            break;
                        case 8:
                            radii = qry[i];
                            break;
                        case 9:
                            repeat = qry[i];
                            break;
                    }
                }
            }

            /// <summary>
            /// MemberwiseClone makes a shallow copy, so the clone shares the same Img bitmap object
            /// and string references as the original.
            /// </summary>
            public PrimitiveObj Clone()
            {
                return (PrimitiveObj)MemberwiseClone();
            }

            /// <summary>
            /// Uses the same ten positions that the list constructor reads. Position 6 takes Src,
            /// which CalculateImageCode computes, rather than the Src8 field that the constructor
            /// fills.
            /// </summary>
            public List<string> PostStrings()
            {
                return new List<string>
                {
                    ID, parentID, Type8, XYZ, HWD, Rotations, Src, Color8, Radii, Repeat
                };
            }
        }

        /// <summary>
        /// Describes a box-shaped block with a size, a colour and up to six image slots. Each slot
        /// holds a code that keys into the window's shared Images dictionary, and slots are
        /// numbered 1 to 6 from outside.
        /// </summary>
        public class BlockObj : INotifyPropertyChanged
        {
            private string description;
            private string id;
            private bool isPrivate;
            private bool isMine;
            /// <summary>
            /// Holds Height, Width and Depth in that order. The constructor starts it at 1, 1, 1,
            /// and the Size setter replaces it.
            /// </summary>
            public List<double> sizeDoubles;
            private string colour;
            /// <summary>
            /// Holds six slots that the public methods index as index - 1. An empty or null entry
            /// means the face has no image.
            /// </summary>
            public List<string> imagecodes;
            private VRPlanograms vRPlanograms;

            public event PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// CallerMemberName fills in the setter's property name. CallPropertyChanged below lets
            /// outside code raise names that have no setter, such as Image3.
            /// </summary>
            private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            public void CallPropertyChanged(string propertyName)
            {
                NotifyPropertyChanged(propertyName);
            }


            /// <summary>
            /// The setter keeps at most the first 288 characters, so a 300-character text is stored
            /// as its first 288. Null is stored as is, and the getter reports it as empty.
            /// </summary>
            public string Description
            {
                get
                {
                    if (!string.IsNullOrEmpty(description))
                    {
                        return description;
                    }
                    else
                    {
                        return String.Empty;
                    }
                }
                set
                {
                    if (!string.IsNullOrEmpty(value) && value.Length > 288)
                    {
                        description = value.Substring(0, 288);
                    }
                    else
                    {
                        description = value;
                    }
                    NotifyPropertyChanged();
                }
            }

            public string ID
            {
                get
                {
                    if (!string.IsNullOrEmpty(id))
                    {
                        return id;
                    }
                    else
                    {
                        return String.Empty;
                    }
                }
                set
                {
                    id = value;
                    NotifyPropertyChanged();
                }
            }

            public bool IsPrivate
            {
                get { return isPrivate; }
                set
                {
                    isPrivate = value;
                    NotifyPropertyChanged();
                }
            }

            public bool IsMine
            {
                get { return isMine; }
                set
                {
                    isMine = value;
                    NotifyPropertyChanged();
                }
            }

            /// <summary>
            /// Packs the size list into Base64 using BitConverter bytes in the platform's byte
            /// order. The three default doubles become 24 bytes, which encode to 32 Base64
            /// characters.
            /// </summary>
            public string Size
            {
                get
                {
                    if (sizeDoubles == null)
                    {
                        return string.Empty;
                    }
                    else
                    {
                        return Convert.ToBase64String(sizeDoubles.SelectMany(d => BitConverter.GetBytes(d)).ToArray());
                    }
                }

                // Decodes the bytes back into doubles, 8 bytes each. Integer division drops any
                // trailing partial group: for example, 20 bytes yield two doubles. Null or empty
                // input leaves sizeDoubles unchanged but still raises the event. Text that is not
                // valid Base64 makes Convert.FromBase64String throw. Only the name Size is raised,
                // so Height, Width and Depth return the new values the next time they are read.
                set
                {
                    if (!string.IsNullOrEmpty(value))
                    {

                        byte[] bytes = Convert.FromBase64String(value);

                        sizeDoubles = Enumerable.Range(0, bytes.Length / 8)
                                                      .Select(i => BitConverter.ToDouble(bytes, i * 8))
                                                      .ToList();
                    }

                    NotifyPropertyChanged();
                }
            }

            public double Height
            {
                // Each dimension falls back to 1 when the list is missing or too short to hold its
                // position.
                get { return sizeDoubles == null || sizeDoubles.Count <= 0 ? 1 : sizeDoubles[0]; }
            }

            public double Width
            {
                get { return sizeDoubles == null || sizeDoubles.Count <= 1 ? 1 : sizeDoubles[1]; }
            }

            public double Depth
            {
                get { return sizeDoubles == null || sizeDoubles.Count <= 2 ? 1 : sizeDoubles[2]; }
            }

            public string Colour
            {
                get
                {
                    if (!string.IsNullOrEmpty(colour))
                    {
                        return colour;
                    }
                    else
                    {
                        // When no colour is set, the getter returns a fixed hex colour string
                        // while the field stays empty.
                        return "#708090";
                    }
                }
                set
                {
                    colour = value;
                    NotifyPropertyChanged();
                }
            }

            /// <summary>
            /// Points at the owning window's Images dictionary. All BlockObj instances of one
            /// window therefore share one cache keyed by image code, and a null window passed to
            /// the constructor makes this throw.
            /// </summary>
            public Dictionary<string, BitmapSource> ImageDictionary { get { return vRPlanograms.Images; } }

            /// <summary>
            /// Records the code in slot index and caches the bitmap under that code. Callers must
            /// pass index 1 to 6, or the list indexer throws. If the code is already cached, the
            /// earlier bitmap is kept and this one is discarded. Both ImageN and ImageCodeN are
            /// raised on the UI thread so the bound views re-read them.
            /// </summary>
            public void SetImage(string code, int index, BitmapSource bms)
            {
                if(!string.IsNullOrEmpty(code) && bms != null)
                {
                    imagecodes[index - 1] = code;
                    if (!ImageDictionary.ContainsKey(code))
                    {
                        ImageDictionary.Add(code, bms);
                    }
                    Application.Current.Dispatcher.Invoke(() => CallPropertyChanged("Image" + index));
                    Application.Current.Dispatcher.Invoke(() => CallPropertyChanged("ImageCode" + index));
                }

            }

            /// <summary>
            /// BitmapCacheOption.OnLoad makes the decoder read all of the pixel data before the
            /// using block disposes the stream. Only the first frame is returned, and any decoding
            /// error yields null.
            /// </summary>
            public BitmapSource DecodeImage(byte[] imageData)
            {
                try
                {
                    using (var stream = new MemoryStream(imageData))
                    {
                        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        return decoder.Frames[0];
                    }
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Index 1 to 6 with a code that is already cached just fills the slot. An uncached
            /// code is first downloaded from the base URL plus "/img/" plus the code. An empty code
            /// clears the slot, and an index outside 1 to 6 does nothing.
            /// </summary>
            public async Task SetImage(string code, int index)
            {

                if (!string.IsNullOrEmpty(code) && index > 0 && index < 7)
                {
                    if (ImageDictionary.ContainsKey(code))
                    {
                        imagecodes[index - 1] = code;
                        // Only ImageN is raised here; ImageCodeN is left as it was.
                        Application.Current.Dispatcher.Invoke(() => CallPropertyChanged("Image" + index));
                    }
                    else
                    {


                        // Uses the app-wide App.WebClient. A failed status, an undecodable body or
                        // a thrown exception leaves the slot unchanged with no event, so GetImage
                        // keeps returning the old image, or null.
                        HttpClient httpClient = App.WebClient;
                        string url = Properties.Settings.Default.vrPlanograms + @"/img/" + code;

                        try
                        {
                            // Send a GET request to the specified URL
                            using (HttpResponseMessage response = await httpClient.GetAsync(url))
                            {
                                if (response.IsSuccessStatusCode)
                                {
                                    // Read the image bytes
                                    byte[] imageBytes = await response.Content.ReadAsByteArrayAsync();

                                    if (imageBytes != null)
                                    {
                                        BitmapSource bms = DecodeImage(imageBytes);
                                        if (bms != null)
                                        {
                                            // Hands over to the synchronous overload on the UI
                                            // thread. That overload stores the code, adds the
                                            // bitmap to the shared dictionary and raises both
                                            // events.
                                            Application.Current.Dispatcher.Invoke(() => SetImage(code, index, bms));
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
                else if(string.IsNullOrEmpty(code) && index > 0 && index < 7)
                {
                    // Stores the given empty or null code, which GetImageCode and GetImage then
                    // both treat as an empty slot.
                    imagecodes[index - 1] = code;
                    Application.Current.Dispatcher.Invoke(() => CallPropertyChanged("Image" + index));
                }

            }

            /// <summary>
            /// Returns null for an index outside 1 to 6, for an empty slot, or for a code whose
            /// download has not finished or has failed.
            /// </summary>
            public BitmapSource GetImage(int index)
            {
                if (index < 1 || index > 6)
                    return null;

                if (string.IsNullOrEmpty(imagecodes[index - 1]) || !ImageDictionary.ContainsKey(imagecodes[index - 1]))
                {
                    return null;
                }
                else
                {
                    return ImageDictionary[imagecodes[index - 1]];
                }
            }

            public string GetImageCode(int index)
            {
                if (index < 1 || index > 6)
                {
                    return String.Empty;
                }

                if (string.IsNullOrEmpty(imagecodes[index - 1]))
                {
                    return String.Empty;
                }
                else
                {
                    return imagecodes[index - 1];
                }
            }



            /// <summary>
            /// ImageCode1 to ImageCode6 and Image1 to Image6 are fixed bindable names for the
            /// slots. SetImage raises them by building the string "ImageCode" + index or "Image" +
            /// index, so renaming them would stop the view from updating.
            /// </summary>
            public string ImageCode1
            {
                get { return GetImageCode(1); }

            }

            public string ImageCode2
            {
                get { return GetImageCode(2); }

            }

            public string ImageCode3
            {
                get { return GetImageCode(3); }

            }

            public string ImageCode4
            {
                get { return GetImageCode(4); }

            }

            public string ImageCode5
            {
                get { return GetImageCode(5); }

            }

            public string ImageCode6
            {
                get { return GetImageCode(6); }

            }

            /// <summary>
            /// Each ImageN getter reads through the shared dictionary at read time, so it reflects
            /// whatever bitmap is cached for the slot's code at that moment.
            /// </summary>
            public BitmapSource Image1
            {
                get { return GetImage(1); }

            }

            public BitmapSource Image2
            {
                get { return GetImage(2); }

            }

            public BitmapSource Image3
            {
                get { return GetImage(3); }

            }

            public BitmapSource Image4
            {
                get { return GetImage(4); }

            }

            public BitmapSource Image5
            {
                get { return GetImage(5); }

            }

            public BitmapSource Image6
            {
                get { return GetImage(6); }

            }

            /// <summary>
            /// Seeding three sizes and six empty slots guarantees that the index - 1 writes in
            /// SetImage always find an existing entry for indexes 1 to 6.
            /// </summary>
            public BlockObj(VRPlanograms vr)
            {
                vRPlanograms = vr;
                sizeDoubles = new List<double> { 1, 1, 1 };
                imagecodes = new List<string> { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, };
            }
        }

        /// <summary>
        /// Describes an uploaded model entry: its text fields, a view link, three pairs of
        /// coordinates and an upload time.
        /// </summary>
        public class GLBObj : INotifyPropertyChanged
        {
            private string description;
            private string id;
            public string installationOwner;
            private string owner;
            private string password;
            private string visibleTo;
            private double x;
            private double x2;
            private double y;
            private double y2;
            private double z;
            private double z2;
            private DateTime uploaded;

            public event PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// CallerMemberName supplies the setter's name; CallPropertyChanged is for names raised
            /// from outside, such as IAmOwner or UploadedDesc.
            /// </summary>
            private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            public void CallPropertyChanged(string propertyName)
            {
                NotifyPropertyChanged(propertyName);
            }


            public string Description
            {
                get
                {
                    if (!string.IsNullOrEmpty(description))
                    {
                        return description;
                    }
                    else
                    {
                        return String.Empty;
                    }
                }
                set
                {
                    // Truncates to 288 characters in the same way as BlockObj.Description.
                    if (!string.IsNullOrEmpty(value) && value.Length > 288)
                    {
                        description = value.Substring(0, 288);
                    }
                    else
                    {
                        description = value;
                    }
                    NotifyPropertyChanged();
                }
            }

            public string ID
            {
                get
                {
                    if (!string.IsNullOrEmpty(id))
                    {
                        return id;
                    }
                    else
                    {
                        return String.Empty;
                    }
                }
                set
                {
                    id = value;
                    NotifyPropertyChanged();
                }
            }

            public string Link 
            {
                // Builds the view link from the vrPlanograms base setting with ID as the vw query
                // value. An empty ID still produces a link that ends in "vw=".
                get { return Properties.Settings.Default.vrPlanograms + $@"/view?vw={ID}"; }
            }

            public string Owner
            {
                get
                {
                    if (!string.IsNullOrEmpty(owner))
                    {
                        return owner;
                    }
                    else
                    {
                        return String.Empty;
                    }
                }
                set
                {
                    owner = value;
                    NotifyPropertyChanged();
                }
            }

            /// <summary>
            /// Returns true when MainWindow.SharedApp.Licence is above 1.
            /// </summary>
            public bool IAmOwner
            {
                get 
                {
                    try
                    {
                        if(MainWindow.SharedApp.Licence > 1)
                        {
                            return true;
                        }

                        // Otherwise the entry counts as owned only when installationOwner matches
                        // a string built as follows: take the bytes of installationNo1 *
                        // installationNo2, encode them in Base64, strip the '=' padding, and pass
                        // the result through MixString. Any exception during the check yields
                        // false.
                        return !string.IsNullOrEmpty(installationOwner) && 
                                installationOwner == MainWindow.SharedApp.MixString(Convert.ToBase64String(BitConverter.GetBytes(MainWindow.SharedApp.installationNo1 *
                                                                         MainWindow.SharedApp.installationNo2)).Replace("=", string.Empty));
                    }
                    catch
                    {
                        return false;
                    }
                }
            }

            public string Password
            {
                get
                {
                    if (!string.IsNullOrEmpty(password))
                    {
                        return password;
                    }
                    else
                    {
                        return String.Empty;
                    }
                }
                set
                {
                    password = value;
                    NotifyPropertyChanged();
                }
            }

            public string VisibleTo
            {
                get
                {
                    if (!string.IsNullOrEmpty(visibleTo))
                    {
                        return visibleTo;
                    }
                    else
                    {
                        return String.Empty;
                    }
                }
                set
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        visibleTo = String.Empty;
                    }
                    else
                    {
                        visibleTo = string.Join(" ", value.Split(" ").Where(s => !string.IsNullOrEmpty(s) && ToolkitFunctions.IsValidEmail(s)));
                    }

                    NotifyPropertyChanged();
                }
            }

            /// <summary>
            /// Each coordinate setter raises only its own name; nothing here relates X to X2 or
            /// checks their order.
            /// </summary>
            public double X
            {
                get
                {
                    return x;
                }
                set
                {
                    x = value;
                    NotifyPropertyChanged();
                }
            }

            public double X2
            {
                get
                {
                    return x2;
                }
                set
                {
                    x2 = value;
                    NotifyPropertyChanged();
                }
            }

            public double Y
            {
                get
                {
                    return y;
                }
                set
                {
                    y = value;
                    NotifyPropertyChanged();
                }
            }

            public double Y2
            {
                get
                {
                    return y2;
                }
                set
                {
                    y2 = value;
                    NotifyPropertyChanged();
                }
            }
            public double Z
            {
                get
                {
                    return z;
                }
                set
                {
                    z = value;
                    NotifyPropertyChanged();
                }
            }

            public double Z2
            {
                get
                {
                    return z2;
                }
                set
                {
                    z2 = value;
                    NotifyPropertyChanged();
                }
            }

            public DateTime Uploaded
            {
                get { return uploaded; }
                set
                {
                    uploaded = value;
                    NotifyPropertyChanged();
                }
            }

            /// <summary>
            /// Joins the short date and the long time in the current culture's formats. Uploaded
            /// only raises its own name, so bindings to this text refresh only when UploadedDesc is
            /// raised through CallPropertyChanged.
            /// </summary>
            public string UploadedDesc
            {
                get
                {
                    return uploaded.ToShortDateString() + ", " + uploaded.ToLongTimeString();
                }
            }
        }

        /// <summary>
        /// Groups several planograms under one link code, with an owner, a visibility list and a
        /// password.
        /// </summary>
        public class MultiMixedLinkObj : INotifyPropertyChanged
        {
            private string linkCode;
            private string description;
            private string owner;
            private string visibleTo;
            private string password;

            /// <summary>
            /// This is a get-only collection created once, so bindings keep the same instance and
            /// callers add or remove items instead of replacing it.
            /// </summary>
            public ObservableCollection<StringStringObj> Planograms { get; } = new ObservableCollection<StringStringObj>();

            public event PropertyChangedEventHandler? PropertyChanged;

            private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            public void CallPropertyChanged(string propertyName)
            {
                NotifyPropertyChanged(propertyName);
            }


            public string LinkCode
            {
                get
                {
                    if (!string.IsNullOrEmpty(linkCode))
                    {
                        return linkCode;
                    }
                    else
                    {
                        return String.Empty;
                    }
                }
                set
                {
                    linkCode = value;
                    NotifyPropertyChanged();
                }
            }

            /// <summary>
            /// Builds the same view URL shape as GLBObj.Link, using LinkCode as the vw value.
            /// </summary>
            public string Url { get { return Properties.Settings.Default.vrPlanograms + $@"/view?vw={LinkCode}"; } }

            public string Description
            {
                get
                {
                    if (!string.IsNullOrEmpty(description))
                    {
                        return description;
                    }
                    else
                    {
                        return String.Empty;
                    }
                }
                // Unlike the Description setters of the other classes, this one does not cap the
                // length.
                set
                {
                    description = value;
                    NotifyPropertyChanged();
                }
            }

            public string Owner
            {
                get
                {
                    if (!string.IsNullOrEmpty(owner))
                    {
                        return owner;
                    }
                    else
                    {
                        return String.Empty;
                    }
                }
                set
                {
                    owner = value;
                    NotifyPropertyChanged();
                }
            }

            public string VisibleTo
            {
                get
                {
                    if (!string.IsNullOrEmpty(visibleTo))
                    {
                        return visibleTo;
                    }
                    else
                    {
                        return String.Empty;
                    }
                }
                // Stores the value as given; unlike GLBObj.VisibleTo, it does not filter for valid
                // email addresses.
                set
                {
                    visibleTo = value;
                    NotifyPropertyChanged();
                }
            }

            public string Password
            {
                get
                {
                    if (!string.IsNullOrEmpty(password))
                    {
                        return password;
                    }
                    else
                    {
                        return String.Empty;
                    }
                }
                set
                {
                    password = value;
                    NotifyPropertyChanged();
                }
            }
        }
    }
}
