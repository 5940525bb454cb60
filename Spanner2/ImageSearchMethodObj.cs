using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Spanner2
{
    /// <summary>
    /// Where and how product images are looked for: a folder (environment variables allowed,
    /// a trailing * takes its sub-folders too), the product field the file is named by (FileKey:
    /// ID, UPC ...) and the naming (Orientation): "Traditional" files are code.N.ext, others
    /// code_StyleN.ext, with a plain code.ext for the unit front.
    /// </summary>
    public class ImageSearchMethodObj
    {
        public string Folder { get; set; }
        public string FileKey { get; set; }
        public string Orientation { get; set; }

        private static readonly string[] extensions = { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".gif" };

        public string ParsedFolder
        {
            get
            {
                if (string.IsNullOrEmpty(Folder)) { return string.Empty; }
                string folder = Environment.ExpandEnvironmentVariables(SpannerFunctions.FilePathSubstitutions(Folder.Trim()));
                if (folder.StartsWith("~"))
                {
                    folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + folder.Substring(1);
                }
                return folder.TrimEnd('\\', '/'); // a trailing * stays: SearchForImages takes it to search the sub-folders
            }
        }
        /// <summary>
        /// The endings a file for one image may have after the product's code.
        /// </summary>
        public List<string> ImageSuffixes(string merchStyle, int imageNum)
        {
            List<string> suffixes = extensions.Select(ext => "_" + merchStyle + imageNum.ToString() + ext).ToList();
            if (merchStyle == "Unit" && imageNum == 1)
            {
                suffixes.InsertRange(0, extensions);
            }
            return suffixes;
        }
        /// <summary>
        /// The ending a new image file is saved with.
        /// </summary>
        public string PreferredSuffix(string merchStyle, int imageNum)
        {
            if (Orientation == "Traditional" && merchStyle == "Unit" && imageNum == 1) { return ".1.png"; }
            return merchStyle == "Unit" && imageNum == 1 ? ".png" : "_" + merchStyle + imageNum.ToString() + ".png";
        }
    }
}
