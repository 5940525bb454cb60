/*
 * Holds one product's dimensions, shapes and images for the four merchandising styles Unit, Tray,
 * Case and Other, and reports changes to bound WPF views through PropertyChanged. Each style has
 * its own dimension fields, shape ID and shape object, and image keys made of the style name plus
 * a digit from 1 to 6, such as "Tray3". Image search walks the app's search methods and candidate
 * file paths, loads the first existing file into Images, and returns one log line per path;
 * callers detect hits by the " Found ☺" ending. The shape setters strip the matching 3D geometry
 * from the product's positions, rebuild the edited positions and queue their fittings for
 * remerchandising.
 */
using Microsoft.Win32;
using Spanner2;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Timers;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;


namespace Spanner2
{
    public partial class ProductObj : INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this without
        /// an argument; the setters here still pass the name explicitly.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Public wrapper so that code outside the class, and the image search below, can raise a
        /// notification for a computed property such as "ImageUnit1".
        /// </summary>
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        /// <summary>
        /// Encodes where the product appears as a two-bit number: 2 if a position sits on the
        /// selected planogram, plus 1 if one sits on the comparison plan. For example, a product
        /// found only on the comparison plan gives 1, and one found on both gives 3. Positions
        /// whose fitting is excluded from the product report are ignored in both tests.
        /// </summary>
        public int OnSelectedAndComparisonIndex
        {
            get
            { int v;
                if (doc.SelectedPlanogram != null && Positions.Any(fn => !fn.Fitting.ExcludeProductReport && fn.Fitting.Planogram == doc.SelectedPlanogram))
                {
                    if (doc.ComparisonPlan != null && Positions.Any(fn => !fn.Fitting.ExcludeProductReport && fn.Fitting.Planogram == doc.ComparisonPlan)) { v = 3; }
                    else { v = 2; }
                }
                else
                {
                    if (doc.ComparisonPlan != null && Positions.Any(fn => !fn.Fitting.ExcludeProductReport && fn.Fitting.Planogram == doc.ComparisonPlan)) { v = 1; }
                    else { v = 0; }

                }
                return v;
            }
        }

        public bool HasDimensions
        {
            get { return hasDimensions; }
            // The setter only stores the flag and notifies; the four Has...Dimensions properties
            // below are computed from the dimension fields and do not read this value.
            set { hasDimensions = value; NotifyPropertyChanged("HasDimensions"); }
        }
        /// <summary>
        /// Lists the styles whose three dimensions are all set, in the fixed order Unit, Tray,
        /// Case, Other, joined by spaces. For example, unit and case sizes give "Unit Case". With
        /// no complete style the result is the localised None text.
        /// </summary>
        public string WhatDimensions
        {
            get
            {
                List<string> Dims = new List<string>();
                if (HasUnitDimensions) { Dims.Add(SpannerLanguage.Unit); }
                if (HasTrayDimensions) { Dims.Add(SpannerLanguage.Tray); }
                if (HasCaseDimensions) { Dims.Add(SpannerLanguage.Case); }
                if (HasOtherDimensions) { Dims.Add(SpannerLanguage.Other); }

                if (Dims.Count == 0) { return SpannerLanguage.None; }
                // A single-item Join would give the same string, so the Count == 1 branch only
                // skips the Join call.
                if (Dims.Count == 1) { return Dims[0]; } return string.Join(" ", Dims);

                
            }
        }
        /// <summary>
        /// Mirror of WhatDimensions: it lists the styles with at least one missing or non-positive
        /// dimension. If all four styles are complete, it returns None.
        /// </summary>
        public string MissingDimensions
        {
            get
            {
                List<string> Dims = new List<string>();
                if (!HasUnitDimensions) { Dims.Add(SpannerLanguage.Unit); }
                if (!HasTrayDimensions) { Dims.Add(SpannerLanguage.Tray); }
                if (!HasCaseDimensions) { Dims.Add(SpannerLanguage.Case); }
                if (!HasOtherDimensions) { Dims.Add(SpannerLanguage.Other); }

                if (Dims.Count == 0) { return SpannerLanguage.None; }
                if (Dims.Count == 1) { return Dims[0]; } return string.Join(" ", Dims);

            }
        }
        /// <summary>
        /// Works as a four-way table. Unit plus any other style gives None; Unit alone gives "SRP";
        /// no Unit but some other style gives Unit; nothing at all gives Unit followed by " SRP".
        /// The Tray, Case and Other checks are treated alike, and any one of them is enough.
        /// </summary>
        public string MissingUnitOrSRPDimensions
        {
            get
            {
                if (HasUnitDimensions)
                {
                    if (HasTrayDimensions || HasCaseDimensions||HasOtherDimensions) { return SpannerLanguage.None; } return "SRP";
                }
                else
                {
                    if (HasTrayDimensions || HasCaseDimensions || HasOtherDimensions) { return SpannerLanguage.Unit; } return SpannerLanguage.Unit + " SRP";
                }
                
            }
        }

        

        /// <summary>
        /// A style counts as dimensioned only when height, width and depth are all strictly
        /// positive, so a zero or negative value in any axis counts as missing. The same rule
        /// applies to the tray, case and other properties below.
        /// </summary>
        public bool HasUnitDimensions
        {
            get
            {
                return (height > 0 && width > 0 && depth > 0);
            }
        }
        public bool HasTrayDimensions
        {
            get
            {
                return (trayHeight > 0 && trayWidth > 0 && trayDepth > 0);
            }
        }
        public bool HasCaseDimensions
        {
            get
            {
                return (caseHeight > 0 && caseWidth > 0 && caseDepth > 0);
            }
        }
        public bool HasOtherDimensions
        {
            get
            {
                return (otherHeight > 0 && otherWidth > 0 && otherDepth > 0);
            }
        }
        /// <summary>
        /// Matching is exact and case-sensitive on the four style names used for image keys and
        /// MissingShapes; any other string, including null, returns false.
        /// </summary>
        public bool HasMerchStyleDimensions(string merchStyleQuery)
        {
            
                switch (merchStyleQuery)
                {
                    case ("Unit"):
                        {
                            return HasUnitDimensions;
                        }
                    case ("Tray"):
                        {
                            return HasTrayDimensions;
                        }
                    case ("Case"):
                        {
                            return HasCaseDimensions;
                        }
                    case ("Other"):
                        {
                            return HasOtherDimensions;
                        }
                    default:
                        {
                            return false;
                        }
                
            }
                
        }

        /// <summary>
        /// Always 1 for every product instance, whatever its positions or data.
        /// </summary>
        public int ProductCount
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Runs the four per-style checks in turn; each one goes to disk only when its style has an
        /// ID but no loaded shape with that ID.
        /// </summary>
        public void CheckShapes()
        {
            CheckShape();
            CheckTrayShape();
            CheckCaseShape();
            CheckOtherShape();
        }

        public void CheckShape()
        {
            // No ID means nothing to load, so a null or empty shapeID leaves the current shape
            // untouched. The ID comparison here is case-sensitive, unlike the OrdinalIgnoreCase
            // test in ShapeMissing, so a shape whose ID differs only in case is searched for
            // again.
            if (!string.IsNullOrEmpty(shapeID))
            {
                if (shape == null || shape.ID != shapeID) { SearchForShape(); }
            }
        }
        public void CheckTrayShape()
        {
            if (!string.IsNullOrEmpty(trayShapeID))
            {
                if (trayShape == null || trayShape.ID != trayShapeID) { SearchForTrayShape(); }
            }
        }
        public void CheckCaseShape()
        {
            if (!string.IsNullOrEmpty(caseShapeID))
            {
                if (caseShape == null || caseShape.ID != caseShapeID) { SearchForCaseShape(); }
            }
        }
        public void CheckOtherShape()
        {
            if (!string.IsNullOrEmpty(otherShapeID))
            {
                if (otherShape == null || otherShape.ID != otherShapeID) { SearchForOtherShape(); }
            }
        }

        /// <summary>
        /// Tries all 24 keys, Unit1 through Other6, with returnOnFound set. Each key therefore
        /// stops at its first hit, and all the log lines are concatenated into one list.
        /// </summary>
        public List<string> SearchForImages()
        {
            List<string> results = new List<string>();

            List<string> merchStyles = new List<string>(); merchStyles.Add("Unit"); merchStyles.Add("Tray"); merchStyles.Add("Case"); merchStyles.Add("Other");
            foreach (var merchStyle in merchStyles)
            {
                for (int i = 1; i < 7; i++)
                {
                    results.AddRange(SearchForImages(merchStyle + i.ToString(), true));
                }
            }

            return results;
        }
        /// <summary>
        /// For each style and image number, runs a full search without stopping at the first hit
        /// and keeps the keys where more than one file was found. Each result tuple holds the
        /// style, the number and the found log lines. A null or empty style list defaults to all
        /// four styles.
        /// </summary>
        public List<Tuple<string, int, List<string>>> DuplicateImages(List<string> imageContexts)
        {
            List<Tuple<string, int, List<string>>> results = new List<Tuple<string, int, List<string>>>();
            if (imageContexts == null || imageContexts.Count == 0) { imageContexts = new List<string> { "Unit", "Tray", "Case", "Other" }; }
            foreach (var merchStyle in imageContexts)
            {
                for (int i = 1; i < 7; i++)
                {
                    // Filters on the exact success marker appended by the per-method search; lines
                    // reporting not found, errors or missing folders never match.
                    List<string> imagesFound = SearchForImages(merchStyle + i.ToString(), false).Where(s => s.EndsWith(" " + SpannerLanguage.Found + " ☺")).ToList();
                    if (imagesFound.Count > 1 ) { results.Add(new Tuple<string, int, List<string>>(merchStyle, i, imagesFound)); }
                }
            }

            return results;
        }
        /// <summary>
        /// Runs the per-method search for each configured search method in order. With
        /// returnOnFound it stops at the first method whose last log line is a hit. Without it,
        /// every method is searched and all the lines are kept, so the same key can be reported
        /// from several folders. Any exception returns the lines gathered so far.
        /// </summary>
        public List<string> SearchForImages(string imageKey, bool returnOnFound)
        {
            List<string> paths = new List<string>();
            try
            {
                bool found = false;
                
                foreach (var imageSearch in Doc.App.ImageSearchMethods)
                {
                    if (!found || !returnOnFound)
                    {
                        paths.AddRange(SearchForImages(imageSearch, imageKey, returnOnFound));
                        // Relies on the per-method search returning immediately after a hit line
                        // when returnOnFound is set, so the last line tells whether that method
                        // succeeded.
                        found = paths.Last().EndsWith(" " + SpannerLanguage.Found + " ☺");
                        if (found && returnOnFound) { return paths; }
                    }
                    
                }


                return paths;
            }
            catch
            {
                return paths;
            }
        }
        /// <summary>
        /// Builds the candidate paths for one method and one key, then tests each on disk. The
        /// first existing file is loaded into Images, and any later hits are only logged. Each path
        /// produces one line: found, not found or file error; whole folders produce a
        /// missing-folder or missing-key line. An exception outside the per-file try adds a single
        /// search-error line and returns what was collected.
        /// </summary>
        public List<string> SearchForImages(ImageSearchMethodObj imageSearch, string imageKey, bool returnOnFound)
        {
            List<string> paths = new List<string>();
            bool found = false;
            
            try
            {
                string folder = imageSearch.ParsedFolder;
                
                // An override path that starts with a drive, like "X:\...", replaces the method's
                // folder with the override's own directory.
                if (!string.IsNullOrEmpty(imageOverride) && imageOverride.Length > 2 && imageOverride.Substring(1, 2) == @":\")
                {
                    List<char> iOchars = new List<char>();
                    // Drops any backslash that directly follows another, collapsing doubled
                    // separators. For example, "C:\\img\\a.jpg" becomes "C:\img\a.jpg".
                    for (int i = 0; i < imageOverride.Length; i++) { if (i == 0 || imageOverride[i] != '\\' || imageOverride[i - 1] != '\\') { iOchars.Add(imageOverride[i]); } }
                    string newImageOverride = new string(iOchars.ToArray());
                    if (newImageOverride.Contains(@"\"))
                    {
                        // Takes everything before the last backslash as the folder. For example,
                        // "C:\img\a.jpg" gives "C:\img".
                        for (int i = newImageOverride.Length - 1; i > 0; i--) { if (newImageOverride[i] == '\\') { folder = newImageOverride.Substring(0, i); break; } }
                    }
                }
                // The match code is the file-name stem used in every candidate path; without it
                // the method cannot build any path and only logs a missing key.
                bool hasCode = !string.IsNullOrEmpty(ImageMatchCode(imageSearch));

                // A trailing '*' on the folder is passed to SubFolders as true, and each folder it
                // yields is searched separately.
                foreach (string p in SpannerFunctions.SubFolders(folder, !string.IsNullOrEmpty(folder) && folder.Last() == '*'))
                {

                    
                    if (hasCode && Directory.Exists(p))
                    {
                        // Keys are a four-letter style plus one digit (length 5, like "Case2") or
                        // "Other" plus one digit (length 6). The style and digit are split by
                        // position, so any other length is logged as a key error.
                        if (imageKey.Length == 5 || imageKey.Length == 6)
                        {
                            string merchStyle = (imageKey.Length == 5 ? imageKey.Substring(0, 4) : imageKey.Substring(0, 5));
                            string num = (imageKey.Length == 5 ? imageKey.Substring(4, 1) : imageKey.Substring(5, 1));
                            if (int.TryParse(num, out int imageNum))
                            {
                                string suffix = ImageMatchCode(imageSearch);
                                List<string> suffixes = imageSearch.ImageSuffixes(merchStyle, imageNum);
                                // Candidates are folder + match code + each suffix the search
                                // method supplies for this style and image number; the separator
                                // is added only when the folder lacks one.
                                string pathStart = (p.EndsWith('\\') ? p : p + '\\') + suffix;
                                List<string> pathsToCheck = suffixes.Select(fn => pathStart + fn).ToList();
                                // When the method keys files by UPC, the other UPC length is also
                                // tried. An 8-digit UPC such as "12345678" adds "0000012345678",
                                // and a 13-digit one starting "00000" adds its last 8 digits.
                                if (imageSearch.FileKey == "UPC" && !string.IsNullOrEmpty(UPC) && suffix == UPC)
                                {
                                    if (UPC.Length == 8 || (UPC.Length == 13 && UPC.StartsWith("00000")))
                                    {
                                        string newUPCStart = UPC.Length == 8 ? "00000" + UPC : UPC.Substring(5);
                                        string extraPathStart = (p.EndsWith('\\') ? p : p + '\\') + newUPCStart;
                                        List<string> extraPathsToCheck = suffixes.Select(fn => extraPathStart + fn).ToList();
                                        pathsToCheck.AddRange(extraPathsToCheck);
                                    }
                                }
                                // For the Traditional orientation of unit images, each image
                                // number 1 to 6 maps to an extra file number: 1→1, 2→8, 3→3, 4→9,
                                // 5→2, 6→7. Paths take the form code.N.ext with the ten listed
                                // extensions, so key Unit2 also tries code.8.jpg.
                                if (imageSearch.Orientation == "Traditional" && merchStyle == "Unit")
                                {
                                    int extraNum = -1;
                                    switch (num)
                                    {
                                        case "1":
                                            {
                                                extraNum = 1;
                                                break;
                                            }
                                        case "2":
                                            {
                                                extraNum = 8;
                                                break;
                                            }
                                        case "3":
                                            {
                                                extraNum = 3;
                                                break;
                                            }
                                        case "4":
                                            {
                                                extraNum = 9;
                                                break;
                                            }
                                        case "5":
                                            {
                                                extraNum = 2;
                                                break;
                                            }
                                        case "6":
                                            {
                                                extraNum = 7;
                                                break;
                                            }



                                    }
                                    if (extraNum > -1)
                                    {
                                        string[] extraSuffixes = { "jpg", "jpeg", "gif", "bmp", "Tiff", "png", "WebP", "avif", "jfif", "tif" };
                                        string extraPathStart = (p.EndsWith('\\') ? p : p + '\\') + suffix + '.' + extraNum.ToString() + '.';
                                        pathsToCheck.AddRange(extraSuffixes.Select(s => extraPathStart + s));
                                        // Only number 1 also tries a name with a doubled ".png"
                                        // extension.
                                        if (extraNum == 1) { pathsToCheck.Add((p.EndsWith('\\') ? p : p + '\\') + suffix + ".png.png"); }
                                    }

                                }
                                 foreach (string imagePath in pathsToCheck)
                                {
                                    try
                                    {
                                        if (File.Exists(imagePath))
                                        {
                                            // Later existing files are still logged as found but
                                            // not loaded, which is what lets DuplicateImages count
                                            // more than one hit per key.
                                            if (!found)
                                            {
                                                BitmapImage image = new BitmapImage();
                                                image.BeginInit();
                                                // IgnoreImageCache forces a fresh read from disk
                                                // instead of WPF's image cache, and OnLoad reads the
                                                // whole file during EndInit, so the file is not held
                                                // open after loading.
                                                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                                                image.CacheOption = BitmapCacheOption.OnLoad;
                                                image.UriSource = new Uri(imagePath);
                                                image.EndInit();

                                                if (Images.ContainsKey(imageKey)) { Images[imageKey] = (BitmapSource)image; } else { Images.Add(imageKey, (BitmapSource)image); }
                                                // Grayscale conversion is queued on the current
                                                // thread's dispatcher at ApplicationIdle priority,
                                                // so it runs later, after the colour image has been
                                                // stored and announced.
                                                Dispatcher.CurrentDispatcher.BeginInvoke(() => { MakeGrayScale(imageKey); }, DispatcherPriority.ApplicationIdle);
                                                CallPropertyChanged("Image" + imageKey);
                                                
                                                found = true;
                                                

                                            }
                                            // This exact ending is the success marker that
                                            // SearchForImages and DuplicateImages test with
                                            // EndsWith, so changing its format breaks hit
                                            // detection.
                                            paths.Add(imagePath + " " + SpannerLanguage.Found + " ☺");
                                            if (returnOnFound) { return paths; }

                                        }
                                        else
                                        {
                                            paths.Add(imagePath + " | " + SpannerLanguage.Not + " " + SpannerLanguage.Found);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        paths.Add(imagePath + " | " + SpannerLanguage.File + " " + SpannerLanguage.Error + " | " + e.Message);
                                        // Each file error also writes a log to a Spanner folder
                                        // under LocalApplicationData, with a random five-letter
                                        // name and the product's ID, UPC, name and path. If that
                                        // write itself throws, the outer catch adds the
                                        // search-error line.
                                        File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Spanner\Image Error-" + SpannerFunctions.RandomUpperString(5) + ".log", ID + "\r\n" + UPC + "\r\n" + Name + "\r\n" + imagePath + "\r\nProduct.SearchForImages\r\n" + e.Message);
                                    }

                                }



                            }
                            else
                            {
                                paths.Add(SpannerLanguage.Key + " " + SpannerLanguage.Error + ": " + imageKey);
                            }
                        }
                        else
                        {
                            paths.Add(SpannerLanguage.Key + " " + SpannerLanguage.Error + ": " + imageKey);
                        }
                    }
                    else if (hasCode)
                    {
                        // The folder from SubFolders does not exist while a match code is
                        // available.
                        paths.Add(SpannerLanguage.Folder + " " + SpannerLanguage.Missing + ": " + imageSearch.FileKey + " " + SpannerLanguage._for + " " + SpannerLanguage.Folder + ": " + imageSearch.Folder + " & " + SpannerLanguage.Orientation + ": " + imageSearch.Orientation);
                        
                    }
                    else
                    {
                        // The product has no match code for this method, so no path could be built
                        // for this folder.
                        paths.Add(SpannerLanguage.Key + " " + SpannerLanguage.Missing + ": " + imageSearch.FileKey + " " + SpannerLanguage._for + " " + SpannerLanguage.Folder + ": " + imageSearch.Folder + " & " + SpannerLanguage.Orientation + ": " + imageSearch.Orientation);
                    }
                }

                return paths;
            }
            catch (Exception)
            {
                paths.Add(SpannerLanguage.Search + " " + SpannerLanguage.Error);
                return paths;
                
            }
        }

        /// <summary>
        /// Looks for "&lt;shapeID&gt;.spanner-shape" in each configured shapes path and loads the
        /// first one that exists. The result is assigned through the Shape property, so the 3D
        /// cleanup and remerch queueing run. A null load result or any exception leaves the current
        /// shape unchanged. The three methods below do the same for the tray, case and other
        /// shapes.
        /// </summary>
        public void SearchForShape()
        {
            try
            {
                string fileFound = doc.App.ShapesPaths.Select(fn => fn + @"\" + shapeID + ".spanner-shape").FirstOrDefault(fn => File.Exists(fn));
                if (fileFound != null)
                {

                    ShapeObj s = doc.App.ShapeFromFile(fileFound);
                    if (s != null) { Shape = s; }
                }
            }
            catch
            {

            }
        }
        public void SearchForTrayShape()
        {
            try
            {
                string fileFound = doc.App.ShapesPaths.Select(fn => fn + @"\" + trayShapeID + ".spanner-shape").FirstOrDefault(fn => File.Exists(fn));
                if (fileFound != null)
                {

                    ShapeObj s = doc.App.ShapeFromFile(fileFound);
                    if (s != null) { TrayShape = s; }
                }
            }
            catch
            {

            }
        }
        public void SearchForCaseShape()
        {
            try
            {
                string fileFound = doc.App.ShapesPaths.Select(fn => fn + @"\" + caseShapeID + ".spanner-shape").FirstOrDefault(fn => File.Exists(fn));
                if (fileFound != null)
                {

                    ShapeObj s = doc.App.ShapeFromFile(fileFound);
                    if (s != null) { CaseShape = s; }
                }
            }
            catch
            {

            }
        }
        public void SearchForOtherShape()
        {
            try
            {
                string fileFound = doc.App.ShapesPaths.Select(fn => fn + @"\" + otherShapeID + ".spanner-shape").FirstOrDefault(fn => File.Exists(fn));
                if (fileFound != null)
                {

                    ShapeObj s = doc.App.ShapeFromFile(fileFound);
                    if (s != null) { OtherShape = s; }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Builds a pipe-delimited record of ID, UPC, name, image override and image key. Literal
        /// '|' characters in each field are replaced by "&lt;pipe&gt;", so splitting on '|' yields
        /// exactly five fields. imageKey must already be present in Images, or the indexer throws.
        /// </summary>
        public Tuple<string, int, int, int, byte[]> ImageIDUPCNameOverRideBitmapSourceElements(string imageKey)
        {
            Tuple<int, int, int, byte[]> t = SpannerFunctions.BitmapSourceElements(Images[imageKey]);
            return new Tuple<string, int, int, int, byte[]>(ID.Replace("|", "<pipe>") + "|" + UPC.Replace("|", "<pipe>") + "|" + Name.Replace("|", "<pipe>") + "|" + ImageOverride.Replace("|", "<pipe>") + "|" + imageKey, t.Item1, t.Item2, t.Item3, t.Item4);
        }

        /// <summary>
        /// True if any of the four styles lacks a loaded shape or holds one whose ID differs,
        /// ignoring case. A style with no ID and no shape therefore also counts as missing.
        /// </summary>
        public bool ShapeMissing()
        {
            return shape == null || !String.Equals(shapeID, shape.ID, StringComparison.OrdinalIgnoreCase) || trayShape == null || !String.Equals(trayShapeID, trayShape.ID, StringComparison.OrdinalIgnoreCase) ||
                caseShape == null || !String.Equals(caseShapeID, caseShape.ID, StringComparison.OrdinalIgnoreCase) || otherShape == null || !String.Equals(otherShapeID, otherShape.ID, StringComparison.OrdinalIgnoreCase);

        }
        /// <summary>
        /// Returns one entry per missing style, holding the wanted ID (possibly null), the style
        /// name and this product, under the same test as ShapeMissing.
        /// </summary>
        public List<(string,string,ProductObj)> MissingShapes()
        {
            List<(string, string, ProductObj)> missingShapes = new List<(string, string, ProductObj)>();
            if (shape == null || !String.Equals(shapeID, shape.ID, StringComparison.OrdinalIgnoreCase)) { missingShapes.Add((shapeID,"Unit",this)); }
            if (trayShape == null || !String.Equals(trayShapeID, trayShape.ID, StringComparison.OrdinalIgnoreCase)) { missingShapes.Add((trayShapeID,"Tray",this)); }
            if (caseShape == null || !String.Equals(caseShapeID, caseShape.ID, StringComparison.OrdinalIgnoreCase)) { missingShapes.Add((caseShapeID, "Case", this)); }
            if (otherShape == null || !String.Equals(otherShapeID, otherShape.ID, StringComparison.OrdinalIgnoreCase)) { missingShapes.Add((otherShapeID, "Other", this)); }
            return missingShapes;
        }

        /// <summary>
        /// The getter turns a null ID into an empty string for binding. The setter stores the
        /// caller's casing but looks the shape up by the lower-cased ID. It assigns through Shape
        /// only when the cached shape differs, which avoids a needless 3D rebuild. An unknown ID is
        /// stored without changing the shape, so CheckShape later searches the shape files for it.
        /// </summary>
        public string ShapeID
        {
            get
            {
                if (shapeID != null) { return shapeID; }
                return string.Empty;
            }
            set
            {
                if (!string.IsNullOrEmpty(value) && doc.App.shapes.ContainsKey(value.ToLower())) { if (shape == null || shape != doc.App.shapes[value.ToLower()]) { Shape = doc.App.shapes[value.ToLower()]; } }
                shapeID = value;
                NotifyPropertyChanged("ShapeID");
            }
        }
        public string TrayShapeID
        {
            get
            {
                if (trayShapeID != null) { return trayShapeID; }
                return string.Empty;
            }
            set
            {
                if (!string.IsNullOrEmpty(value) && doc.App.shapes.ContainsKey(value.ToLower())) { if (trayShape == null || trayShape != doc.App.shapes[value.ToLower()]) { TrayShape = doc.App.shapes[value.ToLower()]; } }
                trayShapeID = value;
                NotifyPropertyChanged("TrayShapeID");
            }
        }
        public string CaseShapeID
        {
            get
            {
                if (caseShapeID != null) { return caseShapeID; }
                return string.Empty;
            }
            set
            {
                if (!string.IsNullOrEmpty(value) && doc.App.shapes.ContainsKey(value.ToLower())) { if (caseShape == null || caseShape != doc.App.shapes[value.ToLower()]) { CaseShape = doc.App.shapes[value.ToLower()]; } }
                caseShapeID = value;
                NotifyPropertyChanged("CaseShapeID");
            }
        }
        public string OtherShapeID
        {
            get
            {
                if (otherShapeID != null) { return otherShapeID; }
                return string.Empty;
            }
            set
            {
                if (!string.IsNullOrEmpty(value) && doc.App.shapes.ContainsKey(value.ToLower())) { if (otherShape == null || otherShape != doc.App.shapes[value.ToLower()]) { OtherShape = doc.App.shapes[value.ToLower()]; } }
                otherShapeID = value;
                NotifyPropertyChanged("OtherShapeID");
            }
        }

        /// <summary>
        /// A null value skips all work except the notification, so the old shape stays in the
        /// field. For a new shape, each position loses its unit-side geometries (keys containing
        /// "U"), its face groups with merchType 0 and its Unit models. Models are removed from the
        /// 3D view only for positions on the selected planogram once its 3D is initialised.
        /// </summary>
        public ShapeObj Shape
        {
            get { return shape; }
            set
            {
                if (value != null)
                {
                    List<PositionObj> edited = new List<PositionObj>();

                    foreach (var position in Positions)
                    {
                        
                        List<KeyValuePair<string, MeshGeometry3D>> modelGs = position.SideGeometries.Where(fn => fn.Key.Contains("U")).ToList();
                        modelGs.ForEach(fn => position.SideGeometries.Remove(fn.Key));
                        List<List<ThreeDFaceObj>> modelFaces = position.threeDFaces.Where(fn => fn.Any(f2 => f2.merchType == 0)).ToList();
                        modelFaces.ForEach(fn => position.threeDFaces.Remove(fn));

                        // Only positions that lost geometry or faces are rebuilt; a position that
                        // lost only models is not added here.
                        if (modelGs.Count > 0 || modelFaces.Count > 0)
                        {
                            edited.Add(position);
                        }


                        List<ThreeDModelObj> models = position.threeDModels.Where(td => td.merch == "Unit").ToList();
                        if (doc.SelectedPlanogram != null && position.Planogram == doc.SelectedPlanogram && position.Planogram.Is3DInitialised)
                        {
                            try { models.ForEach(td => { doc.App.Remove3D(td); }); } catch { }
                        }
                    
                        

                        models.ForEach(td => position.threeDModels.Remove(td));


                    }




                        
                    // The field must be set before Update3DModels runs so that the rebuild uses
                    // the new shape.
                    shape = value;
                    edited.Distinct().ToList().ForEach(psn => psn.Update3DModels(true, true));
                    // Each affected fitting is added to the app's remerch list once, skipping any
                    // already waiting.
                    edited.Select(fn => fn.Fitting).Distinct().ToList().ForEach(fn => { if (!doc.App.awaitingRemerch.Contains(fn)) { doc.App.awaitingRemerch.Add(fn); } });

                }
                NotifyPropertyChanged("Shape");
            }
        }
        /// <summary>
        /// Same procedure as Shape for the tray style, using side-geometry keys containing "T",
        /// face groups with merchType 1 and models whose merch is "Tray". A null value likewise
        /// only raises the notification.
        /// </summary>
        public ShapeObj TrayShape
        {
            get { return trayShape; }
            set
            {
                if (value != null)
                {

                    List<PositionObj> edited = new List<PositionObj>();

                    
                    foreach (var position in Positions)
                    {
                        
                        
                        List<KeyValuePair<string, MeshGeometry3D>> modelGs = position.SideGeometries.Where(fn => fn.Key.Contains("T")).ToList();
                        modelGs.ForEach(fn => position.SideGeometries.Remove(fn.Key));
                        List<List<ThreeDFaceObj>> modelFaces = position.threeDFaces.Where(fn => fn.Any(f2 => f2.merchType == 1)).ToList();
                        modelFaces.ForEach(fn => position.threeDFaces.Remove(fn));
                        if (modelGs.Count > 0 || modelFaces.Count > 0)
                        {
                            edited.Add(position);
                        }
                        List<ThreeDModelObj> models = position.threeDModels.Where(td => td.merch == "Tray").ToList();
                        if (doc.SelectedPlanogram != null && position.Planogram == doc.SelectedPlanogram && position.Planogram.Is3DInitialised)
                        {
                            try { models.ForEach(td => { doc.App.Remove3D(td); }); } catch { }
                        }
                        
                        models.ForEach(td => position.threeDModels.Remove(td));


                        
                    }

                    






                    // As in Shape, the field is set before the rebuild and the edited positions'
                    // fittings are queued only once each.
                    trayShape = value;
                    edited.Distinct().ToList().ForEach(psn => psn.Update3DModels(true, true));
                    edited.Select(fn => fn.Fitting).Distinct().ToList().ForEach(fn => { if (!doc.App.awaitingRemerch.Contains(fn)) { doc.App.awaitingRemerch.Add(fn); } });
                    
                }
                NotifyPropertyChanged("TrayShape");
            }








        }
    }
}
