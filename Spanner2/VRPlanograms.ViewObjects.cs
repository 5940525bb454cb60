/*
 * Holds the bindable data behind the VR planogram window: one view with its sharing fields, box
 * dimensions, timestamps and seven observable element lists, and the elements placed in it with
 * type, position, rotation and scale. Setters store into private fields and raise PropertyChanged,
 * often for dependent properties as well, so bound controls refresh derived values such as Url,
 * RealX and RealZ. Getters substitute empty strings, default sizes or a default scale where a
 * field is unset. Groups of numbers are also exposed as short text codes: three floats, or one OLE
 * Automation date double, packed to bytes and written as base64 with '-' for '+', '_' for '/' and
 * no padding. The code setters restore the padding and decode, and ignore input that fails to
 * parse.
 */
using HarfBuzzSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics.Metrics;
using System.Diagnostics.Tracing;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Spanner2
{
    /// <summary>
    /// View/Modify VR Planogram data
    /// </summary>
    public partial class VRPlanograms : Window, INotifyPropertyChanged, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// One view. Every collection and string getter returns an empty value rather than null, so
        /// bindings and the code strings below need no null checks.
        /// </summary>
        public class VRViewObj : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// Called with no argument, CallerMemberName fills in the caller's name; the setters
            /// here pass names explicitly because most also announce other properties.
            /// </summary>
            private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            /// <summary>
            /// Elements, CreatedDesc, EditedDesc and ShareVisibility raise no change of their own,
            /// so code outside the class can refresh them through this method.
            /// </summary>
            public void CallPropertyChanged(String propertyName)
            {
                NotifyPropertyChanged(propertyName);
            }

            /// <summary>
            /// The lists are get-only and created once, so bindings to them stay attached; their
            /// contents change in place, and Elements counts across all seven.
            /// </summary>
            public ObservableCollection<ViewElement> Floors { get; } = new ObservableCollection<ViewElement>();
            public ObservableCollection<ViewElement> Ceilings { get; } = new ObservableCollection<ViewElement>();
            public ObservableCollection<ViewElement> Walls { get; } = new ObservableCollection<ViewElement>();
            public ObservableCollection<PrimitiveObj> Primitives { get; } = new ObservableCollection<PrimitiveObj>();
            public ObservableCollection<ViewElement> Groups { get; } = new ObservableCollection<ViewElement>();
            public ObservableCollection<ViewElement> Blocks { get; } = new ObservableCollection<ViewElement>();
            public ObservableCollection<ViewElement> Glbs { get; } = new ObservableCollection<ViewElement>();

            private string? id;
            
            /// <summary>
            /// The setter also raises Url, because Url is built from the same id field.
            /// </summary>
            public string ID
            {
                get { 
                    if (!String.IsNullOrEmpty(id)) { return id; } else { return string.Empty; }
                }
                set
                {
                    id = value;
                    NotifyPropertyChanged("ID");
                    NotifyPropertyChanged("Url");
                }
            }

            /// <summary>
            /// Reads the id field rather than ID, but a null id concatenates as nothing either way,
            /// so an unset view gives a URL that ends at "vw=".
            /// </summary>
            public string Url
            {
                get
                {
                    return Properties.Settings.Default.vrPlanograms + "/view?vw=" + id;
                }
            }

            private bool isMine;

            public bool IsMine
            {
                get { return isMine; }
                set
                {
                    isMine = value;
                    NotifyPropertyChanged("IsMine");
                }
            }

            string? description;

            /// <summary>
            /// The setter keeps at most 12*24 = 288 characters; a 300-character value is cut to its
            /// first 288. Null is stored as-is and read back as an empty string.
            /// </summary>
            public string Description
            {
                get {
                    if (!String.IsNullOrEmpty(description)) { return description; } else { return String.Empty; }
                }
                set
                {
                    if (!String.IsNullOrEmpty(value) && value.Length > (12*24))
                    {
                        description = value.Substring(0, (12 * 24));
                    }
                    else
                    {
                        description = value;
                    }
                    NotifyPropertyChanged("Description");
                }
            }

            /// <summary>
            /// Passes the description through ToolkitFunctions.En with the guid setting. The setter
            /// uses De and skips the 288-character cut that Description applies, and it announces
            /// only Description.
            /// </summary>
            public string DescriptionG
            {
                get
                {
                    if (!String.IsNullOrEmpty(description)) { return ToolkitFunctions.En(description, true, Properties.Settings.Default.guid); } else { return String.Empty; }
                }
                set
                {
                    description = ToolkitFunctions.De(value, Properties.Settings.Default.guid);
                    NotifyPropertyChanged("Description");
                }
            }

            string? visibleTo;

            public string VisibleTo
            {
                get {
                    if (!String.IsNullOrEmpty(visibleTo)) { return visibleTo; } else { return String.Empty; }
                }
                set
                {
                    if (String.IsNullOrEmpty(value))
                    {
                        visibleTo = String.Empty;
                    }
                    else
                    {
                        visibleTo = String.Join(" ", value.Split(" ").Where(s => !String.IsNullOrEmpty(s) && ToolkitFunctions.IsValidEmail(s)));
                    }
                    NotifyPropertyChanged("VisibleTo");
                }
            }

            string? password;

            public string Password
            {
                get
                {
                    if (!String.IsNullOrEmpty(password)) { return password; } else { return String.Empty; }
                }
                set
                {
                    password = value;
                    NotifyPropertyChanged("Password");
                }
            }

            /// <summary>
            /// Same pattern as DescriptionG: the stored password goes through En on read and De on
            /// write, with the guid setting, and an empty password reads as an empty string without
            /// calling En.
            /// </summary>
            public string PasswordG
            {
                get
                {
                    if (!String.IsNullOrEmpty(password)) { return ToolkitFunctions.En(password, true, Properties.Settings.Default.guid); } else { return String.Empty; }
                }
                set
                {
                    password = ToolkitFunctions.De(value, Properties.Settings.Default.guid);
                    NotifyPropertyChanged("Password");
                }
            }

            /// <summary>
            /// Left at 0 until set; the getters below treat 0 as unset.
            /// </summary>
            double height;

            /// <summary>
            /// The getter returns 5.0 whenever the field is zero, negative, NaN or infinite. The
            /// setter ignores such values but still raises the change, so a bound editor reads back
            /// the kept value. Setting -2 on a new view leaves the field at 0, and Height stays
            /// 5.0.
            /// </summary>
            public double Height
            {
                get {
                    if (double.IsFinite(height) && height > 0)
                    {
                        return height;
                    } else
                    {
                        return 5.0;
                    }
                }
                set
                {
                    if (double.IsFinite(value) && value > 0)
                    {
                        height = value;
                    }
                    NotifyPropertyChanged("Height");
                }
            }

            double width;

            /// <summary>
            /// Same rule as Height, with 50.0 as the fallback.
            /// </summary>
            public double Width
            {
                get
                {
                    if (double.IsFinite(width) && width > 0)
                    {
                        return width;
                    }
                    else
                    {
                        return 50.0;
                    }
                }
                set
                {
                    if (double.IsFinite(value) && value > 0)
                    {
                        width = value;
                    }
                    NotifyPropertyChanged("Width");
                }
            }

            double depth;

            /// <summary>
            /// Same rule as Height, with 70.0 as the fallback.
            /// </summary>
            public double Depth
            {
                get
                {
                    if (double.IsFinite(depth) && depth > 0)
                    {
                        return depth;
                    }
                    else
                    {
                        return 70.0;
                    }
                }
                set
                {
                    if (double.IsFinite(value) && value > 0)
                    {
                        depth = value;
                    }
                    NotifyPropertyChanged("Depth");
                }
            }

            public String Size
            {
                get
                {
                    double h = double.IsFinite(height) && height > 0 ? height : 5.0;
                    double w = double.IsFinite(width) && width > 0 ? width : 50.0;
                    double d = double.IsFinite(depth) && depth > 0 ? depth : 70.0;
                    // Packs height, width and depth as three 4-byte floats (12 bytes), which
                    // encode to exactly 16 base64 characters with no padding. As in the Height,
                    // Width and Depth getters, an unset dimension falls back to 5.0, 50 or 70.
                    return Convert.ToBase64String((new List<float>() { Convert.ToSingle(h), Convert.ToSingle(w), Convert.ToSingle(d) }).SelectMany(f => BitConverter.GetBytes(f)).ToArray()).Replace("/", "_").Replace("+", "-").Replace("=", String.Empty);
                }
                // Reverses the getter: it restores '/' and '+', pads a length of 2 or 3 mod 4,
                // decodes, and reads consecutive 4-byte floats. A 16-character code gives 12 bytes
                // and three floats. The fields are written directly, so zero or negative sizes are
                // stored, although the getters still report the defaults. A null value or a length
                // of 1 mod 4 throws before anything changes. If only one or two floats decode, the
                // fields before the missing index are already set when the index error is
                // swallowed.
                set
                {
                    try
                    {
                        String b64 = value.Replace("_", "/").Replace("-", "+");
                        if (b64.Length % 4 == 2) { b64 += "=="; }
                        else if (b64.Length % 4 == 3) { b64 += "="; }
                        byte[] bytes = Convert.FromBase64String(b64);
                        List<float> data = Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToSingle(bytes, i * 4)).ToList();
                        height = data[0];
                        width = data[1];
                        depth = data[2];
                    }
                    catch { }
                    NotifyPropertyChanged("Height");
                    NotifyPropertyChanged("Width");
                    NotifyPropertyChanged("Depth");
                }
            }

            /// <summary>
            /// Holds DateTime.MinValue until set.
            /// </summary>
            System.DateTime created;

            public DateTime Created {
                get { return created; }
                set {
                    created = value;
                    NotifyPropertyChanged("Created");
                }
            }

            /// <summary>
            /// The OA date double is 8 bytes, which base64 writes as 12 characters with one '=', so
            /// the code is 11 characters. The setter pads with '=' until the length is a multiple
            /// of four, then rebuilds the date. Input that fails to parse leaves the date as it
            /// was, but Created is still raised.
            /// </summary>
            public String CreatedCode {
                get { return Convert.ToBase64String(BitConverter.GetBytes(created.ToOADate())).Replace("/", "_").Replace("+", "-").Replace("=", String.Empty); }
                set
                {
                    try
                    {
                        String b64 = value.Replace("_", "/").Replace("-", "+");
                        while (b64.Length % 4 != 0) { b64 += "="; }
                        created = DateTime.FromOADate(BitConverter.ToDouble(Convert.FromBase64String(b64)));
                    }
                    catch { }
                    NotifyPropertyChanged("Created");
                }
            }

            /// <summary>
            /// Formatted with the current culture. The Created setter does not raise a change for
            /// this property.
            /// </summary>
            public String CreatedDesc
            {
                get { return created.ToShortDateString() + ", " + created.ToLongTimeString(); }
            }

            DateTime edited;

            public DateTime Edited
            {
                get { return edited; }
                set
                {
                    edited = value;
                    NotifyPropertyChanged("Edited");
                }
            }

            /// <summary>
            /// Uses the same 11-character encoding and parsing rules as CreatedCode.
            /// </summary>
            public String EditedCode
            {
                get { return Convert.ToBase64String(BitConverter.GetBytes(edited.ToOADate())).Replace("/", "_").Replace("+", "-").Replace("=", String.Empty); }
                set
                {
                    try
                    {
                        String b64 = value.Replace("_", "/").Replace("-", "+");
                        while (b64.Length % 4 != 0) { b64 += "="; }
                        edited = DateTime.FromOADate(BitConverter.ToDouble(Convert.FromBase64String(b64)));
                    }
                    catch { }
                    NotifyPropertyChanged("Edited");
                }
            }

            public String EditedDesc
            {
                get { return edited.ToShortDateString() + ", " + edited.ToLongTimeString(); }
            }

            /// <summary>
            /// Reads one shared application setting, so every view reports the same value.
            /// </summary>
            public String ShareVisibility
            {
                get { return MainWindow.SharedApp.DebugVisibility.ToString(); }
            }

            /// <summary>
            /// Elements reports this field only while all seven lists are empty.
            /// </summary>
            public int elements;

            /// <summary>
            /// With 2 floors, 4 walls and 1 primitive this returns 7, and the elements field is
            /// ignored. With all lists empty it returns the field. Adding to a list raises no
            /// Elements change.
            /// </summary>
            public int Elements
            {
                get { 
                    if (Floors.Count > 0 || Ceilings.Count > 0 || Walls.Count > 0 || Primitives.Count > 0 || Blocks.Count > 0 || Glbs.Count > 0 || Groups.Count > 0)
                    {
                        return (Floors.Count + Ceilings.Count + Walls.Count + Primitives.Count + Blocks.Count + Glbs.Count + Groups.Count);
                    }
                    else
                    {
                        return elements;
                    }
                }
            }

            /// <summary>
            /// Makes a new view with a new ID and description and with created and edited set to
            /// now. IsMine stays false. Size goes through the encoded string, so each dimension is
            /// narrowed to float precision.
            /// </summary>
            public VRViewObj Clone(String newID, String newDescription)
            {
                // The clone gets new lists, each filled with the Clone of every item. The elements
                // field is not copied, so a clone with empty lists reports 0.
                VRViewObj c = new VRViewObj();
                c.id = newID;
                c.description = newDescription;
                // Copying through Size also turns any unset dimension into its default.
                c.Size = Size;
                c.password = password;
                // Copied through the getter, so a null visibleTo becomes an empty string in the
                // clone; the password field is copied as stored.
                c.visibleTo = VisibleTo;
                c.created = DateTime.Now;
                c.edited = DateTime.Now;
                foreach (ViewElement e in Floors)
                {
                    c.Floors.Add(e.Clone());
                }
                foreach (ViewElement e in Ceilings)
                {
                    c.Ceilings.Add(e.Clone());
                }
                foreach (ViewElement e in Walls)
                {
                    c.Walls.Add(e.Clone());
                }
                foreach (PrimitiveObj p in Primitives)
                {
                    c.Primitives.Add(p.Clone());
                }
                foreach (ViewElement e in Groups)
                {
                    c.Groups.Add(e.Clone());
                }
                foreach (ViewElement e in Blocks)
                {
                    c.Blocks.Add(e.Clone());
                }
                foreach (ViewElement e in Glbs)
                {
                    c.Glbs.Add(e.Clone());
                }
                return c;
            }

        }

        public partial class ViewElement : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            public void CallPropertyChanged(String propertyName)
            {
                NotifyPropertyChanged(propertyName);
            }

            private string? id;
            
            /// <summary>
            /// The setter raises PresetCustom and Tile as well as ID.
            /// </summary>
            public string ID
            {
                get
                {
                    if (!String.IsNullOrEmpty(id)) { return id; } else { return string.Empty; }
                }
                set
                {
                    id = value;
                    NotifyPropertyChanged("ID");
                    NotifyPropertyChanged("PresetCustom");
                    NotifyPropertyChanged("Tile");
                }
            }

            private String? type;

            public string Type
            {
                get
                {
                    if (!String.IsNullOrEmpty(type)) { return type; } else { return string.Empty; }
                }
                set
                {
                    type = value;
                    NotifyPropertyChanged("Type");
                }
            }

            /// <summary>
            /// Null or empty input stores an empty type without calling De. The setter raises both
            /// TypeG and Type, because both read the same field.
            /// </summary>
            public string TypeG
            {
                get
                {
                    if (!String.IsNullOrEmpty(type)) { return ToolkitFunctions.En(type, true, Properties.Settings.Default.guid); } else { return String.Empty; }
                }
                set
                {
                    if (String.IsNullOrEmpty(value))
                    {
                        type = String.Empty;
                    }
                    else
                    {
                        type = ToolkitFunctions.De(value, Properties.Settings.Default.guid);
                    }
                    NotifyPropertyChanged("TypeG");
                    NotifyPropertyChanged("Type");
                }
            }

            /// <summary>
            /// An element with no id, or an id starting with "-", gets no table. Otherwise the type
            /// picks the code: "Block" gives "BL", "Group" gives "PRG", "First", "Context" or
            /// "Showcase" give "PL", and floor, ceiling and the four wall types give none. Any
            /// other non-empty type, such as "Chair", falls to "PR".
            /// </summary>
            public string Table
            {
                get
                {
                    if (String.IsNullOrEmpty(id) || id.StartsWith("-")) { return String.Empty; }
                    if (!String.IsNullOrEmpty(type))
                    {
                        switch (type)
                        {
                            case "Floor": case "Ceiling": case "Wall-Left": case "Wall-Back": case "Wall-Right": case "Wall-Front":
                                return String.Empty;
                            case "Block": return "BL";
                            case "Group": return "PRG";
                            case "First": case "Context": case "Showcase": return "PL";
                            default: return "PR";
                        }
                    }
                    else
                    {
                        return String.Empty;
                    }
                }
            }

            /// <summary>
            /// Passes Table through En even when Table is empty; the other encoded getters return
            /// an empty string without calling En.
            /// </summary>
            public string TableG
            {
                get
                {
                    return ToolkitFunctions.En(Table, true, Properties.Settings.Default.guid);
                }
            }

            double x;

            /// <summary>
            /// Raw coordinate. The setter also raises RealX, which adds the offset terms to this
            /// value.
            /// </summary>
            public double X
            {
                get { return x; }
                set {
                    x = value;
                    NotifyPropertyChanged("X");
                    NotifyPropertyChanged("RealX");
                }
            }
            double offsetX;

            public double OffsetX
            {
                get { return offsetX; }
                set
                {
                    offsetX = value;
                    NotifyPropertyChanged("OffsetX");
                    NotifyPropertyChanged("RealX");
                    NotifyPropertyChanged("RealZ");
                }
            }

            /// <summary>
            /// Adds offsetX turned by RY and scaled by SX, plus offsetZ turned by RY and scaled by
            /// SZ. With x = 10, SX = 2, offsetX = 1, SZ = 1, offsetZ = 3 and RY = 90, cos is about
            /// 0 and sin is 1, so RealX is about 10 + 0 + 3 = 13. The setter subtracts the same
            /// terms, so reading RealX back returns the value written. A non-finite x skips the
            /// offsets.
            /// </summary>
            public double RealX
            {
                get
                {
                    if (double.IsFinite(x))
                    {
                        return x + (SX * Math.Cos(RY * Math.PI / 180) * offsetX) + (SZ * Math.Sin(RY * Math.PI / 180) * offsetZ);
                    }
                    else
                    {
                        return x;
                    }
                }
                set
                {
                    if (double.IsFinite(value))
                    {
                        x = value - (SX * Math.Cos(RY * Math.PI / 180) * offsetX) - (SZ * Math.Sin(RY * Math.PI / 180) * offsetZ);
                    }
                    else
                    {
                        x = value;
                    }
                    NotifyPropertyChanged("RealX");
                    NotifyPropertyChanged("X");
                }
            }

            /// <summary>
            /// No offset applies to the vertical coordinate, so there is no RealY.
            /// </summary>
            double y;

            public double Y
            {
                get { return y; }
                set {
                    y = value;
                    NotifyPropertyChanged("Y");
                }
            }

            double z;

            public double Z
            {
                get { return z; }
                set {
                    z = value;
                    NotifyPropertyChanged("Z");
                }
            }

            /// <summary>
            /// Applies the rotated offsets with the opposite sign on the offsetX term. With z = 5
            /// and the values in the RealX example, RealZ is about 5 + 0 - 2 * 1 * 1 = 3. The
            /// setter subtracts offsetZ's term and adds offsetX's term, so it inverts the getter
            /// exactly.
            /// </summary>
            public double RealZ
            {
                get
                {
                    if (double.IsFinite(z))
                    {
                        return z + (SZ * Math.Cos(RY * Math.PI / 180) * offsetZ) - (SX * Math.Sin(RY * Math.PI / 180) * offsetX);
                    }
                    else
                    {
                        return z;
                    }
                }
                set
                {
                    if (double.IsFinite(value))
                    {
                        z = value - (SZ * Math.Cos(RY * Math.PI / 180) * offsetZ) + (SX * Math.Sin(RY * Math.PI / 180) * offsetX);
                    }
                    else
                    {
                        z = value;
                    }
                    NotifyPropertyChanged("RealZ");
                    NotifyPropertyChanged("Z");
                }
            }

            double offsetZ;

            /// <summary>
            /// Feeds both RealX and RealZ, so a change raises both.
            /// </summary>
            public double OffsetZ
            {
                get { return offsetZ; }
                set
                {
                    offsetZ = value;
                    NotifyPropertyChanged("OffsetZ");
                    NotifyPropertyChanged("RealX");
                    NotifyPropertyChanged("RealZ");
                }
            }

            /// <summary>
            /// Carries the raw x, y and z, not the offset-adjusted values, each narrowed to float.
            /// The setter assigns as many of the first three floats as decode: an 11-character code
            /// pads to 12 and gives 8 bytes, so only x and y change. A length of 1 mod 4 throws and
            /// is ignored. Null or empty input changes nothing, but all five position properties
            /// are still raised.
            /// </summary>
            public String XYZ
            {
                get { return Convert.ToBase64String((new List<float>() { Convert.ToSingle(x), Convert.ToSingle(y), Convert.ToSingle(z) }).SelectMany(f => BitConverter.GetBytes(f)).ToArray()).Replace("/", "_").Replace("+", "-").Replace("=", String.Empty); }
                set {
                    if (!String.IsNullOrEmpty(value))
                    {
                        try
                        {
                            String b64 = value.Replace("_", "/").Replace("-", "+");
                            if (b64.Length % 4 == 3) { b64 += "="; }
                            else if (b64.Length % 4 == 2) { b64 += "=="; }
                            byte[] bytes = Convert.FromBase64String(b64);
                            List<float> data = Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToSingle(bytes, i * 4)).ToList();
                            if (data.Count > 0) { x = Convert.ToDouble(data[0]); }
                            if (data.Count > 1) { y = Convert.ToDouble(data[1]); }
                            if (data.Count > 2) { z = Convert.ToDouble(data[2]); }
                        }
                        catch { }
                    }
                    NotifyPropertyChanged("X");
                    NotifyPropertyChanged("RealX");
                    NotifyPropertyChanged("Y");
                    NotifyPropertyChanged("Z");
                    NotifyPropertyChanged("RealZ");
                }
            }

            double rx;

            /// <summary>
            /// C#'s % keeps the sign of the value, so 370 becomes 10, -370 becomes -10, 720 becomes
            /// 0, and NaN stays NaN.
            /// </summary>
            public double RX
            {
                get { return rx; }
                set {
                    rx = value % 360;
                    NotifyPropertyChanged("RX");
                }
            }

            double ry;

            /// <summary>
            /// RY sets the angle used by RealX and RealZ, so both are raised along with RY.
            /// </summary>
            public double RY
            {
                get { return ry; }
                set {
                    ry = value % 360;
                    NotifyPropertyChanged("RY");
                    NotifyPropertyChanged("RealX");
                    NotifyPropertyChanged("RealZ");
                }
            }

            double rz;

            public double RZ
            {
                get { return rz; }
                set {
                    rz = value % 360;
                    NotifyPropertyChanged("RZ");
                }
            }

            /// <summary>
            /// Encoded like XYZ. Decoded angles are written straight to the fields without the %
            /// 360 step the RX, RY and RZ setters apply.
            /// </summary>
            public String RXYZ
            {
                get { return Convert.ToBase64String((new List<float>() { Convert.ToSingle(rx), Convert.ToSingle(ry), Convert.ToSingle(rz) }).SelectMany(f => BitConverter.GetBytes(f)).ToArray()).Replace("/", "_").Replace("+", "-").Replace("=", String.Empty); }
                set
                {
                    if (!String.IsNullOrEmpty(value))
                    {
                        try
                        {
                            String b64 = value.Replace("_", "/").Replace("-", "+");
                            if (b64.Length % 4 == 3) { b64 += "="; }
                            else if (b64.Length % 4 == 2) { b64 += "=="; }
                            byte[] bytes = Convert.FromBase64String(b64);
                            List<float> data = Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToSingle(bytes, i * 4)).ToList();
                            if (data.Count > 0) { rx = Convert.ToDouble(data[0]); }
                            if (data.Count > 1) { ry = Convert.ToDouble(data[1]); }
                            if (data.Count > 2) { rz = Convert.ToDouble(data[2]); }
                        }
                        catch { }
                    }
                    NotifyPropertyChanged("RX");
                    NotifyPropertyChanged("RY");
                    NotifyPropertyChanged("RZ");
                }
            }

            double sx;

            /// <summary>
            /// The getter returns 1.0 for a zero, negative or non-finite scale, and RealX and RealZ
            /// read this getter. An unset scale therefore counts as 1 when offsets are applied. The
            /// setter stores any value.
            /// </summary>
            public double SX
            {
                get {
                    if (double.IsFinite(sx) && sx > 0)
                    {
                        return sx;
                    }
                    else
                    {
                        return 1.0;
                    }
                }
                set {
                    sx = value;
                    NotifyPropertyChanged("SX");
                    NotifyPropertyChanged("RealX");
                    NotifyPropertyChanged("RealZ");
                }
            }

            double sy;

            double sz;

            string? primitiveSRC;

            string? objectDescription;

            string? objectSize;
        }
    }
}
