using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    /// <summary>
    /// A facade: a planogram flattened into coloured, imaged blocks (bay fronts and bases,
    /// fittings, shelf slices and points of sale), placed at X, Z and turned by rotation degrees,
    /// for animations and for the spanner-facade file. Each block has a key whose first letter
    /// tells its kind: A bay front, B bay base, C fitting, D shelf slice or point of sale.
    /// </summary>
    public class FacadeObj : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void CallPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public long X;
        public long Z;
        public int rotation;
        public System.Collections.ObjectModel.ObservableCollection<Tuple<string, PointOfSaleObj>> Facades = new System.Collections.ObjectModel.ObservableCollection<Tuple<string, PointOfSaleObj>>();

        public FacadeObj()
        {
        }
        /// <summary>
        /// Reads a facade from FacadeString's parts: first X|Z|rotation, then one key|block
        /// record per block.
        /// </summary>
        public FacadeObj(string[] parts)
        {
            if (parts.Length > 0)
            {
                string[] head = parts[0].Split('|');
                if (head.Length > 0) { long.TryParse(head[0], NumberStyles.Any, CultureInfo.InvariantCulture, out X); }
                if (head.Length > 1) { long.TryParse(head[1], NumberStyles.Any, CultureInfo.InvariantCulture, out Z); }
                if (head.Length > 2) { int.TryParse(head[2], NumberStyles.Any, CultureInfo.InvariantCulture, out rotation); }
            }
            foreach (string part in parts.Skip(1))
            {
                string[] bits = part.Split('|');
                // key, then the block: x|y|z|height|width|depth|angle down|angle right|colour|
                // border colour|border thickness.
                if (bits.Length > 11)
                {
                    long L(int i) => long.TryParse(bits[i], NumberStyles.Any, CultureInfo.InvariantCulture, out long v) ? v : 0;
                    PointOfSaleObj block = new PointOfSaleObj(L(1), L(2), L(3), L(4), L(5), L(6), bits[9], bits[10], L(11));
                    block.AngleDown = (int)L(7);
                    block.AngleRight = (int)L(8);
                    Facades.Add(new Tuple<string, PointOfSaleObj>(bits[0], block));
                }
            }
        }

        public string FacadeString()
        {
            return string.Join("»", new[] { string.Join("|", X.ToString(CultureInfo.InvariantCulture), Z.ToString(CultureInfo.InvariantCulture), rotation.ToString(CultureInfo.InvariantCulture)) }
                .Concat(Facades.Select(f => f.Item1 + "|" + f.Item2.FacadeString())));
        }

        // Bounds of the blocks where the facade stands.
        public long MinX => Facades.Count == 0 ? X : X + Facades.Min(f => f.Item2.encapsulate.X);
        public long MaxX2 => Facades.Count == 0 ? X : X + Facades.Max(f => f.Item2.encapsulate.X2);
        public long MinY => Facades.Count == 0 ? 0 : Facades.Min(f => f.Item2.encapsulate.Y);
        public long MaxY2 => Facades.Count == 0 ? 0 : Facades.Max(f => f.Item2.encapsulate.Y2);
        public long MinZ => Facades.Count == 0 ? Z : Z + Facades.Min(f => f.Item2.encapsulate.Z);
        public long MaxZ2 => Facades.Count == 0 ? Z : Z + Facades.Max(f => f.Item2.encapsulate.Z2);
        public string RotationDesc => rotation.ToString(CultureInfo.InvariantCulture) + "°";

        /// <summary>
        /// Writes the spanner-facade file: a Facade line, one Block line per block and one Image
        /// line per block image (key|side|PNG in base 64).
        /// </summary>
        public void WriteOutFacadeFile(string fileName)
        {
            List<string> lines = new List<string>
            {
                "Facade|" + string.Join("|", X.ToString(CultureInfo.InvariantCulture), Z.ToString(CultureInfo.InvariantCulture), rotation.ToString(CultureInfo.InvariantCulture))
            };
            foreach (Tuple<string, PointOfSaleObj> f in Facades)
            {
                lines.Add("Block|" + f.Item1 + "|" + f.Item2.FacadeString());
                foreach (KeyValuePair<int, BitmapSource> image in f.Item2.Images.Where(i => i.Value != null))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(image.Value));
                    using (MemoryStream ms = new MemoryStream())
                    {
                        encoder.Save(ms);
                        lines.Add("Image|" + f.Item1 + "|" + image.Key.ToString(CultureInfo.InvariantCulture) + "|" + Convert.ToBase64String(ms.ToArray()));
                    }
                }
            }
            File.WriteAllLines(fileName, lines);
        }
    }
}
