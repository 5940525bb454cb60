using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    public partial class AppObj
    {
        /// <summary>
        /// Loads an animation environment (*.spanner-environment, as AnimationObj.WriteOutEnvironmentFile
        /// writes it) into the animation: its room settings, its facades and blocks in place of the
        /// animation's own, and their images. Environment.Txt holds "Animation|name=value",
        /// "Facade|..." and "Block|..." lines; ImageInfo.Txt one line per image (height, width,
        /// stride, byte count, then the keys that use it); Environment.Imgs the Bgra32 pixels of
        /// the images back to back, in the same order.
        /// </summary>
        public void ReadEnvironmentFile(AnimationObj animation, string path)
        {
            using (ZipArchive archive = ZipFile.OpenRead(path))
            {
                List<string> lines = ReadEntryLines(archive, "Environment.Txt");
                animation.Facades.Clear();
                animation.Blocks.Clear();
                foreach (string line in lines)
                {
                    int bar = line.IndexOf('|');
                    if (bar < 0) continue;
                    string kind = line.Substring(0, bar);
                    string rest = line.Substring(bar + 1);
                    if (kind == "Animation")
                    {
                        animation.ApplySetting(rest);
                    }
                    else if (kind == "Facade")
                    {
                        animation.Facades.Add(new FacadeObj(rest.Split("»")));
                    }
                    else if (kind == "Block")
                    {
                        // The same eleven fields as an animation's saved blocks.
                        string[] bits = rest.Split("|");
                        if (bits.Length > 10)
                        {
                            PointOfSaleObj pos = new PointOfSaleObj(Convert.ToInt64(bits[0]), Convert.ToInt64(bits[1]), Convert.ToInt64(bits[2]), Convert.ToInt64(bits[3]), Convert.ToInt64(bits[4]), Convert.ToInt64(bits[5]), bits[8], bits[9], Convert.ToInt64(bits[10]));
                            pos.AngleDown = Convert.ToInt32(bits[6]);
                            pos.AngleRight = Convert.ToInt32(bits[7]);
                            animation.Blocks.Add(pos);
                        }
                    }
                }

                ZipArchiveEntry imgs = archive.GetEntry("Environment.Imgs");
                if (imgs == null) return;
                using (Stream pixels = imgs.Open())
                {
                    foreach (string info in ReadEntryLines(archive, "ImageInfo.Txt"))
                    {
                        string[] parts = info.Split(":");
                        if (parts.Length < 4) continue;
                        int height = Convert.ToInt32(parts[0]), width = Convert.ToInt32(parts[1]), stride = Convert.ToInt32(parts[2]), length = Convert.ToInt32(parts[3]);
                        byte[] data = new byte[length];
                        pixels.ReadExactly(data, 0, length);
                        BitmapSource image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, data, stride);
                        image.Freeze();
                        foreach (string key in parts.Skip(4))
                        {
                            animation.ApplyImageTuple(new Tuple<string, BitmapSource>(key, image));
                        }
                    }
                }
            }
        }

        private static List<string> ReadEntryLines(ZipArchive archive, string name)
        {
            List<string> lines = new List<string>();
            ZipArchiveEntry entry = archive.GetEntry(name);
            if (entry == null) return lines;
            using (StreamReader reader = new StreamReader(entry.Open()))
            {
                string line;
                while ((line = reader.ReadLine()) != null) lines.Add(line);
            }
            return lines;
        }
    }
}
