/*
 * Stores a primitive's size, rotation, radii and texture repeat as URL-safe Base64 strings of raw
 * bytes, and derives axis-aligned world bounds from them. Each numeric property decodes its
 * backing string (padding it and mapping '-' and '_' back), reads or overwrites a fixed byte slot
 * with BitConverter, re-encodes it without padding into the private field, and raises a change
 * notification. Doubles fill 8-byte slots in the size and radii strings, while rotations and
 * repeats are 16-bit integers in hundredths. GetBounds picks a shape-specific method by type; each
 * method builds local corner points, scales them with ScaleX/Y/Z, rotates them, adds X, Y and Z,
 * and keeps the per-axis minimum and maximum.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Printing;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using static Spanner2.VRPlanograms;
using static System.Collections.Specialized.BitVector32;
using System.Text.Json;

namespace Spanner2
{
    public partial class VRPlanograms : Window, System.ComponentModel.INotifyPropertyChanged, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        public partial class PrimitiveObj : INotifyPropertyChanged
        {
            /// <summary>
            /// Width lives in bytes 8 to 15 of the decoded HWD string; the getter and setter each
            /// decode the whole string again, so no decoded copy is kept between calls.
            /// </summary>
            public double Width
            {
                get
                {
                    // Restores the Base64 padding that the setters drop: a 22-character string has
                    // 22 % 4 = 2, so two '=' are appended to reach 24. A length that leaves
                    // remainder 1 cannot be valid Base64 and makes the decode below throw
                    // FormatException.
                    string s = HWD.Length % 4 == 0 ? HWD : HWD + new string('=', 4 - (HWD.Length % 4));
                    // Maps the URL-safe alphabet back to standard Base64 ('-' to '+', '_' to '/')
                    // so Convert.FromBase64String accepts it.
                    var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                    // Copies bytes 8 through 15 into a new 8-byte array and reinterprets them as a
                    // double; the decoded data must be at least 16 bytes long or the index throws.
                    return BitConverter.ToDouble(Enumerable.Range(8, 8).Select(i => bytes[i]).ToArray());
                }
                set
                {
                    // Decodes the current string first so that the bytes outside the Width slot,
                    // including the other dimensions, are written back unchanged.
                    string s = HWD.Length % 4 == 0 ? HWD : HWD + new string('=', 4 - (HWD.Length % 4));
                    var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                    var doubleBytes = BitConverter.GetBytes(value);
                    // Overwrites only the 8-byte Width slot starting at offset 8; a decoded array
                    // shorter than 16 bytes makes Array.Copy throw.
                    Array.Copy(doubleBytes, 0, bytes, 8, doubleBytes.Length);
                    // Re-encodes with the reverse mapping and strips '=' so the stored form
                    // matches what the getters expect; the field is assigned directly, and only
                    // Width is announced although the whole string was replaced.
                    hwd = Convert.ToBase64String(bytes).Replace("+", "-", StringComparison.Ordinal).Replace("/", "_", StringComparison.Ordinal).Replace("=", string.Empty, StringComparison.Ordinal);
                    NotifyPropertyChanged("Width");
                }
            }

            /// <summary>
            /// Depth uses the same encoding as Width but reads the slot at bytes 16 to 23, so HWD
            /// must decode to at least 24 bytes for this property.
            /// </summary>
            public double Depth
            {
                get
                {
                    string s = HWD.Length % 4 == 0 ? HWD : HWD + new string('=', 4 - (HWD.Length % 4));
                    var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                    // Same pad-and-decode path as Width, taking the eight bytes from offset 16.
                    return BitConverter.ToDouble(Enumerable.Range(16, 8).Select(i => bytes[i]).ToArray());
                }
                set
                {
                    string s = HWD.Length % 4 == 0 ? HWD : HWD + new string('=', 4 - (HWD.Length % 4));
                    var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                    var doubleBytes = BitConverter.GetBytes(value);
                    // Only bytes 16 to 23 change; the Width slot and any earlier bytes survive the
                    // round trip.
                    Array.Copy(doubleBytes, 0, bytes, 16, doubleBytes.Length);
                    // As with Width, the private field is updated directly and listeners hear only
                    // about Depth.
                    hwd = Convert.ToBase64String(bytes).Replace("+", "-", StringComparison.Ordinal).Replace("/", "_", StringComparison.Ordinal).Replace("=", string.Empty, StringComparison.Ordinal);
                    NotifyPropertyChanged("Depth");
                }
            }

            /// <summary>
            /// Packs three signed 16-bit angles, in hundredths of a degree, at byte offsets 0, 2
            /// and 4 of a URL-safe Base64 string.
            /// </summary>
            public string Rotations
            {
                get
                {
                    // A null or empty field yields a fixed 8-character default. It decodes to 6
                    // bytes with no padding needed, exactly enough for the three angle slots, so
                    // the RotateX/Y/Z getters and setters work before anything is assigned.
                    return string.IsNullOrEmpty(rotations) ? "AAAAAAAA" : rotations;
                }
                set
                {
                    // The raw string is stored as given, without validation; a malformed value
                    // only fails later, when one of the angle properties decodes it.
                    rotations = value;
                    // All three angle properties are announced as well, because replacing the
                    // string can change every slot at once.
                    NotifyPropertyChanged("Rotations");
                    NotifyPropertyChanged("RotateX");
                    NotifyPropertyChanged("RotateY");
                    NotifyPropertyChanged("RotateZ");
                }
            }
            /// <summary>
            /// RotateX occupies bytes 0 and 1 of the decoded Rotations data.
            /// </summary>
            public double RotateX
            {
                get
                {
                    string s = Rotations.Length % 4 == 0 ? Rotations : Rotations + new string('=', 4 - (Rotations.Length % 4));
                    var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                    // Divides the stored integer by 100, so a stored 4568 reads back as 45.68
                    // degrees.
                    return BitConverter.ToInt16(bytes, 0) / 100.0;
                }
                set
                {
                    // Reads through the Rotations property rather than the field, so an unset
                    // value starts from the default string and the Y and Z slots are preserved.
                    string s = Rotations.Length % 4 == 0 ? Rotations : Rotations + new string('=', 4 - (Rotations.Length % 4));
                    var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                    double v = value;
                    // These loops bring the angle into the range -180 to 180 inclusive before
                    // scaling. For example, 725 becomes 5 and -400 becomes -40, while exactly 180
                    // or -180 is kept as it is.
                    while (v < -180)
                    {
                        v += 360;
                    }
                    while (v > 180)
                    {
                        v -= 360;
                    }
                    // Scales to hundredths and rounds with Math.Round's default to-even rule
                    // before narrowing, so 45.678 becomes 4567.8 and then 4568. After the wrap the
                    // product lies within -18000 to 18000, which is inside Int16's range, so
                    // Convert.ToInt16 does not overflow.
                    byte[] bytesNew = BitConverter.GetBytes(Convert.ToInt16(Math.Round(v*100)));
                    // Only the two bytes at offset 0 are replaced.
                    Array.Copy(bytesNew, 0, bytes, 0, bytesNew.Length);
                    // Writes the private field and bypasses the Rotations setter, so only RotateX
                    // is announced and no Rotations notification is raised.
                    rotations = Convert.ToBase64String(bytes).Replace("+", "-", StringComparison.Ordinal).Replace("/", "_", StringComparison.Ordinal).Replace("=", string.Empty, StringComparison.Ordinal);
                    NotifyPropertyChanged("RotateX");
                }
            }

            /// <summary>
            /// RotateY uses the same hundredths encoding in bytes 2 and 3.
            /// </summary>
            public double RotateY
            {
                get
                {
                    string s = Rotations.Length % 4 == 0 ? Rotations : Rotations + new string('=', 4 - (Rotations.Length % 4));
                    var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                    // Reads the 16-bit value starting at offset 2, so the decoded data must be at
                    // least 4 bytes long.
                    return BitConverter.ToInt16(bytes, 2) / 100.0;
                }
                set
                {
                    string s = Rotations.Length % 4 == 0 ? Rotations : Rotations + new string('=', 4 - (Rotations.Length % 4));
                    var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                    double v = value;
                    // Same wrap into the -180 to 180 range as RotateX, so all three angle setters
                    // store values on the same scale.
                    while (v < -180)
                    {
                        v += 360;
                    }
                    while (v > 180)
                    {
                        v -= 360;
                    }
                    // An input of -90.004 becomes -9000.4 and rounds to -9000, which reads back as
                    // -90.
                    byte[] bytesNew = BitConverter.GetBytes(Convert.ToInt16(Math.Round(v * 100)));
                    // Bytes 2 and 3 are replaced; the X and Z angles are kept as decoded.
                    Array.Copy(bytesNew, 0, bytes, 2, bytesNew.Length);
                    // Assigning the field again skips the Rotations setter, so only RotateY is
                    // announced.
                    rotations = Convert.ToBase64String(bytes).Replace("+", "-", StringComparison.Ordinal).Replace("/", "_", StringComparison.Ordinal).Replace("=", string.Empty, StringComparison.Ordinal);
                    NotifyPropertyChanged("RotateY");
                }
            }

            /// <summary>
            /// RotateZ is the third angle, in bytes 4 and 5; the default string decodes to exactly
            /// 6 bytes, so this is the last slot it holds.
            /// </summary>
            public double RotateZ
            {
                get
                {
                    string s = Rotations.Length % 4 == 0 ? Rotations : Rotations + new string('=', 4 - (Rotations.Length % 4));
                    var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                    // Reads offset 4, which needs at least 6 decoded bytes.
                    return BitConverter.ToInt16(bytes, 4) / 100.0;
                }
                set
                {
                    string s = Rotations.Length % 4 == 0 ? Rotations : Rotations + new string('=', 4 - (Rotations.Length % 4));
                    var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                    double v = value;
                    // Wraps the angle the same way, so 200 becomes -160 after one subtraction.
                    while (v < -180)
                    {
                        v += 360;
                    }
                    while (v > 180)
                    {
                        v -= 360;
                    }
                    byte[] bytesNew = BitConverter.GetBytes(Convert.ToInt16(Math.Round(v * 100)));
                    // Copies the two new bytes over offset 4 only.
                    Array.Copy(bytesNew, 0, bytes, 4, bytesNew.Length);
                    rotations = Convert.ToBase64String(bytes).Replace("+", "-", StringComparison.Ordinal).Replace("/", "_", StringComparison.Ordinal).Replace("=", string.Empty, StringComparison.Ordinal);
                    NotifyPropertyChanged("RotateZ");
                }
            }

            /// <summary>
            /// Holds two doubles: Radius in bytes 0 to 7 and Radius2 in bytes 8 to 15.
            /// </summary>
            public string Radii
            {
                get
                {
                    // The fallback string is 22 characters, so the getters pad it with two '=' to
                    // 24 and decode 16 bytes, enough for both radius slots.
                    return string.IsNullOrEmpty(radii) ? "AAAAAAAA4D8AAAAAAADgPw" : radii;
                }
                set
                {
                    // Captures the radius decoded from the old string before the field is
                    // replaced, so the two values can be compared.
                    double originalRadius = Radius;
                    radii = value;
                    // Radius now decodes the new string through the Radii getter.
                    double newRadius = Radius;
                    // Dimensions are touched only when the first radius actually changes; a change
                    // in Radius2 alone leaves Height, Width and Depth as they are.
                    if (newRadius != originalRadius)
                    {
                        // A dimension follows the radius only if it exactly equals the old
                        // diameter. With an old radius of 0.5 and a new radius of 0.8, a Height of
                        // 1 becomes 1.6, while a Width of 3 stays 3; because the test is exact
                        // floating equality, a dimension that differs by rounding is left alone.
                        if (Height == originalRadius * 2)
                        {
                            // Going through the Height, Width and Depth setters re-encodes their
                            // storage and raises their own notifications.
                            Height = 2 * newRadius;
                        }
                        if (Width == originalRadius * 2)
                        {
                            Width = 2 * newRadius;
                        }
                        if (Depth == originalRadius * 2) 
                        {
                            Depth = 2 * newRadius;
                        }
                    }
                    // Radius and Radius2 are both announced because the whole string was replaced.
                    NotifyPropertyChanged("Radii");
                    NotifyPropertyChanged("Radius");
                    NotifyPropertyChanged("Radius2");
                }
            }
            /// <summary>
            /// First radius, read from bytes 0 to 7 of the decoded Radii data.
            /// </summary>
            public double Radius
            {
                get
                {
                    string s = Radii.Length % 4 == 0 ? Radii : Radii + new string('=', 4 - (Radii.Length % 4));
                    var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                    return BitConverter.ToDouble(Enumerable.Range(0, 8).Select(i => bytes[i]).ToArray());
                }
                // Unlike the Radii setter, this setter does not resize Width, Height or Depth to
                // follow the new radius.
                set
                {
                    string s = Radii.Length % 4 == 0 ? Radii : Radii + new string('=', 4 - (Radii.Length % 4));
                    var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                    var doubleBytes = BitConverter.GetBytes(value);
                    // Replaces the first 8 bytes and keeps Radius2 in bytes 8 to 15.
                    Array.Copy(doubleBytes, 0, bytes, 0, doubleBytes.Length);
                    // Assigns the field directly, so the Radii setter's dimension-following logic
                    // does not run.
                    radii = Convert.ToBase64String(bytes).Replace("+", "-", StringComparison.Ordinal).Replace("/", "_", StringComparison.Ordinal).Replace("=", string.Empty, StringComparison.Ordinal);
                    NotifyPropertyChanged("Radius");
                }
            }
            /// <summary>
            /// Second radius, stored in bytes 8 to 15. GetTorusBounds adds it to Radius for the
            /// horizontal extent and uses it alone for the vertical half-extent.
            /// </summary>
            public double Radius2
            {
                get
                {
                    string s = Radii.Length % 4 == 0 ? Radii : Radii + new string('=', 4 - (Radii.Length % 4));
                    var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                    return BitConverter.ToDouble(Enumerable.Range(8, 8).Select(i => bytes[i]).ToArray());
                }
                set
                {
                    string s = Radii.Length % 4 == 0 ? Radii : Radii + new string('=', 4 - (Radii.Length % 4));
                    var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                    var doubleBytes = BitConverter.GetBytes(value);
                    // Only the second slot changes; Radius in bytes 0 to 7 is preserved.
                    Array.Copy(doubleBytes, 0, bytes, 8, doubleBytes.Length);
                    radii = Convert.ToBase64String(bytes).Replace("+", "-", StringComparison.Ordinal).Replace("/", "_", StringComparison.Ordinal).Replace("=", string.Empty, StringComparison.Ordinal);
                    NotifyPropertyChanged("Radius2");
                }
            }

            /// <summary>
            /// For the round types, the X scale is half the Width divided by Radius, so Radius *
            /// ScaleX equals Width / 2: Width 2 with Radius 0.5 gives 0.5 * 2 / 0.5 = 2. Every
            /// other type gets 1, including any capitalization that does not match exactly. A zero
            /// Radius makes the ratio infinite, or NaN when Width is also zero.
            /// </summary>
            public double ScaleX
            {
                get
                {
                    return type switch
                    {
                        "sphere" or "cylinder" or "cone" or "torus" => 0.5 * Width / Radius,
                        _ => 1
                    };
                }
            }

            /// <summary>
            /// Only sphere and torus stretch vertically by radius; cylinder and cone get 1 here, so
            /// their bounds use Height directly.
            /// </summary>
            public double ScaleY
            {
                get
                {
                    return type switch
                    {
                        "sphere" or "torus" => 0.5 * Height / Radius,
                        _ => 1
                    };
                }
            }

            /// <summary>
            /// Mirrors ScaleX on the Z axis using Depth, so Depth 1 with Radius 0.5 gives a scale
            /// of 1.
            /// </summary>
            public double ScaleZ
            {
                get
                {
                    return type switch
                    {
                        "sphere" or "cylinder" or "cone" or "torus" => 0.5 * Depth / Radius,
                        _ => 1,
                    };
                }
            }

            /// <summary>
            /// Computes the world-space axis-aligned box of a flat rectangle in the local XY plane,
            /// centered on its origin, after rotation and translation by X, Y and Z.
            /// </summary>
            public Tuple<Vector3D, Vector3D> GetPlaneBounds()
            {
                // For plane-like types ScaleX and ScaleY fall back to 1, so these values are
                // simply half the Width and half the Height.
                double halfWidth = Width * ScaleX / 2.0;
                double halfHeight = Height * ScaleY / 2.0;

                // Define the corners of the plane in local space
                Vector3D[] corners = new Vector3D[]
                {
                    new Vector3D(-halfWidth, -halfHeight, 0),
                    new Vector3D( halfWidth, -halfHeight, 0),
                    new Vector3D(-halfWidth,  halfHeight, 0),
                    new Vector3D( halfWidth,  halfHeight, 0)
                };

                // Convert rotation angles to radians
                double radX = RotateX * Math.PI / 180.0;
                double radY = RotateY * Math.PI / 180.0;
                double radZ = RotateZ * Math.PI / 180.0;

                // Starting from the opposite extremes lets the first corner set both the minimum
                // and the maximum on every axis.
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

                // Apply rotation and translation to each corner
                foreach (var corner in corners)
                {
                    // Rotation happens around the local origin before translation, so the shape
                    // turns about its own center rather than about the world origin.
                    Vector3D rotated = RotatePointYXZ(corner, radX, radY, radZ); // Apply correct rotation order
                    double transformedX = rotated.X + X;
                    double transformedY = rotated.Y + Y;
                    double transformedZ = rotated.Z + Z;

                    // Update min and max bounds dynamically
                    minX = Math.Min(minX, transformedX);
                    maxX = Math.Max(maxX, transformedX);
                    minY = Math.Min(minY, transformedY);
                    maxY = Math.Max(maxY, transformedY);
                    minZ = Math.Min(minZ, transformedZ);
                    maxZ = Math.Max(maxZ, transformedZ);
                }

                // Item1 holds the per-axis minima and Item2 the maxima.
                return new Tuple<Vector3D, Vector3D>(new Vector3D(minX, minY, minZ), new Vector3D(maxX, maxY, maxZ));
            }

            /// <summary>
            /// Finds the axis-aligned box that encloses a rotated box. The extremes of a rotated
            /// box are reached at its corners, so all eight corners must be transformed.
            /// </summary>
            public Tuple<Vector3D, Vector3D> GetBoxBounds()
            {
                // Example: Width 2, Height 4 and Depth 6 with scale 1 give half sizes of 1, 2 and
                // 3; with no rotation and X, Y and Z at zero, the result runs from (-1,-2,-3) to
                // (1,2,3).
                double halfWidth = Width * ScaleX / 2.0;
                double halfHeight = Height * ScaleY / 2.0;
                double halfDepth = Depth * ScaleZ / 2.0;

                // Define the 8 corners of the box in local space
                Vector3D[] corners = new Vector3D[]
                {
                    new Vector3D(-halfWidth, -halfHeight, -halfDepth),
                    new Vector3D( halfWidth, -halfHeight, -halfDepth),
                    new Vector3D(-halfWidth,  halfHeight, -halfDepth),
                    new Vector3D( halfWidth,  halfHeight, -halfDepth),
                    new Vector3D(-halfWidth, -halfHeight,  halfDepth),
                    new Vector3D( halfWidth, -halfHeight,  halfDepth),
                    new Vector3D(-halfWidth,  halfHeight,  halfDepth),
                    new Vector3D( halfWidth,  halfHeight,  halfDepth)
                };

                // Convert rotation angles to radians
                double radX = RotateX * Math.PI / 180.0;
                double radY = RotateY * Math.PI / 180.0;
                double radZ = RotateZ * Math.PI / 180.0;

                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

                // Apply rotation and translation to each corner
                foreach (var corner in corners)
                {
                    // Uses the same Y, then X, then Z order as the other shape methods.
                    Vector3D rotated = RotatePointYXZ(corner, radX, radY, radZ);
                    double transformedX = rotated.X + X;
                    double transformedY = rotated.Y + Y;
                    double transformedZ = rotated.Z + Z;

                    // Update min and max bounds dynamically
                    minX = Math.Min(minX, transformedX);
                    maxX = Math.Max(maxX, transformedX);
                    minY = Math.Min(minY, transformedY);
                    maxY = Math.Max(maxY, transformedY);
                    minZ = Math.Min(minZ, transformedZ);
                    maxZ = Math.Max(maxZ, transformedZ);
                }

                return new Tuple<Vector3D, Vector3D>(new Vector3D(minX, minY, minZ), new Vector3D(maxX, maxY, maxZ));
            }

            /// <summary>
            /// Builds the same centered flat rectangle as GetPlaneBounds, so an image and a plane
            /// of equal size and pose give the same box.
            /// </summary>
            public Tuple<Vector3D, Vector3D> GetImageBounds()
            {
                double halfWidth = Width * ScaleX / 2.0;
                double halfHeight = Height * ScaleY / 2.0;

                // Define the corners of the plane in local space
                Vector3D[] corners = new Vector3D[]
                {
                    new Vector3D(-halfWidth, -halfHeight, 0),
                    new Vector3D( halfWidth, -halfHeight, 0),
                    new Vector3D(-halfWidth,  halfHeight, 0),
                    new Vector3D( halfWidth,  halfHeight, 0)
                };

                // Convert rotation angles to radians
                double radX = RotateX * Math.PI / 180.0;
                double radY = RotateY * Math.PI / 180.0;
                double radZ = RotateZ * Math.PI / 180.0;

                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

                // Apply rotation and translation to each corner
                foreach (var corner in corners)
                {
                    Vector3D rotated = RotatePointYXZ(corner, radX, radY, radZ); // Apply correct rotation order
                    double transformedX = rotated.X + X;
                    double transformedY = rotated.Y + Y;
                    double transformedZ = rotated.Z + Z;

                    // Update min and max bounds dynamically
                    minX = Math.Min(minX, transformedX);
                    maxX = Math.Max(maxX, transformedX);
                    minY = Math.Min(minY, transformedY);
                    maxY = Math.Max(maxY, transformedY);
                    minZ = Math.Min(minZ, transformedZ);
                    maxZ = Math.Max(maxZ, transformedZ);
                }

                return new Tuple<Vector3D, Vector3D>(new Vector3D(minX, minY, minZ), new Vector3D(maxX, maxY, maxZ));
            }

            /// <summary>
            /// Bounds of a flat text rectangle whose local origin is an anchor corner or edge
            /// chosen by align and baseline, rather than its center. Both strings are compared
            /// case-insensitively, and unknown values fall back to left and bottom.
            /// </summary>
            public Tuple<Vector3D, Vector3D> GetTextBounds(string align = "left", string baseline = "bottom")
            {
                // Full sizes are used, not halves, because the rectangle is offset from the anchor
                // instead of centered on it.
                double width = Width * ScaleX;
                double height = Height * ScaleY;

                double offsetX = 0;
                double offsetY = 0;

                // With a width of 4, center shifts the rectangle to run from -2 to 2, right makes
                // it run from -4 to 0, and left keeps it at 0 to 4.
                if (align.ToLower() == "center")
                    offsetX = -width / 2.0;
                else if (align.ToLower() == "right")
                    offsetX = -width;

                // Vertically, bottom puts the anchor at the lowest edge, center puts it in the
                // middle and top puts it at the highest edge, so a height of 2 with top spans -2
                // to 0.
                if (baseline.ToLower() == "center")
                    offsetY = -height / 2.0;
                else if (baseline.ToLower() == "top")
                    offsetY = -height;

                // Local space corners of the flat text plane (z = 0 since it's 2D)
                Vector3D[] corners = new Vector3D[]
                {
                    new Vector3D(offsetX,         offsetY,           0),
                    new Vector3D(offsetX + width, offsetY,           0),
                    new Vector3D(offsetX,         offsetY + height,  0),
                    new Vector3D(offsetX + width, offsetY + height,  0)
                };

                double radX = RotateX * Math.PI / 180.0;
                double radY = RotateY * Math.PI / 180.0;
                double radZ = RotateZ * Math.PI / 180.0;

                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

                foreach (var corner in corners)
                {
                    // The anchor is the pivot: corners rotate around the local origin and then
                    // move by X, Y and Z.
                    Vector3D rotated = RotatePointYXZ(corner, radX, radY, radZ);
                    double tx = rotated.X + X;
                    double ty = rotated.Y + Y;
                    double tz = rotated.Z + Z;

                    minX = Math.Min(minX, tx);
                    maxX = Math.Max(maxX, tx);
                    minY = Math.Min(minY, ty);
                    maxY = Math.Max(maxY, ty);
                    minZ = Math.Min(minZ, tz);
                    maxZ = Math.Max(maxZ, tz);
                }

                return new Tuple<Vector3D, Vector3D>(new Vector3D(minX, minY, minZ), new Vector3D(maxX, maxY, maxZ));
            }

            /// <summary>
            /// Encloses the sphere's scaled extents in a box and then rotates that box's corners,
            /// so with a non-zero rotation the result can be larger than the true extent of the
            /// ellipsoid.
            /// </summary>
            public Tuple<Vector3D, Vector3D> GetSphereBounds()
            {
                // Because ScaleX is 0.5 * Width / Radius for a sphere, this reduces to Width / 2;
                // the same holds for Height and Depth on the other two axes.
                double radiusX = Radius * ScaleX;
                double radiusY = Radius * ScaleY;
                double radiusZ = Radius * ScaleZ;

                // Define bounding box corners based on sphere's radius in local space
                Vector3D[] corners = new Vector3D[]
                {
                    new Vector3D(-radiusX, -radiusY, -radiusZ),
                    new Vector3D( radiusX, -radiusY, -radiusZ),
                    new Vector3D(-radiusX,  radiusY, -radiusZ),
                    new Vector3D( radiusX,  radiusY, -radiusZ),
                    new Vector3D(-radiusX, -radiusY,  radiusZ),
                    new Vector3D( radiusX, -radiusY,  radiusZ),
                    new Vector3D(-radiusX,  radiusY,  radiusZ),
                    new Vector3D( radiusX,  radiusY,  radiusZ)
                };

                // Convert rotation angles to radians
                double radX = RotateX * Math.PI / 180.0;
                double radY = RotateY * Math.PI / 180.0;
                double radZ = RotateZ * Math.PI / 180.0;

                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

                // Apply rotation and translation to each corner
                foreach (var corner in corners)
                {
                    Vector3D rotated = RotatePointYXZ(corner, radX, radY, radZ);
                    double transformedX = rotated.X + X;
                    double transformedY = rotated.Y + Y;
                    double transformedZ = rotated.Z + Z;

                    // Update min and max bounds dynamically
                    minX = Math.Min(minX, transformedX);
                    maxX = Math.Max(maxX, transformedX);
                    minY = Math.Min(minY, transformedY);
                    maxY = Math.Max(maxY, transformedY);
                    minZ = Math.Min(minZ, transformedZ);
                    maxZ = Math.Max(maxZ, transformedZ);
                }

                return new Tuple<Vector3D, Vector3D>(new Vector3D(minX, minY, minZ), new Vector3D(maxX, maxY, maxZ));
            }

            /// <summary>
            /// Uses the same corner approach as the sphere, with a separate vertical half-height
            /// because the cylinder's Y scale is 1.
            /// </summary>
            public Tuple<Vector3D, Vector3D> GetCylinderBounds()
            {
                double radiusX = Radius * ScaleX;
                // A Height of 3 gives a half-height of 1.5 regardless of the radius.
                double halfHeight = Height * ScaleY / 2.0;
                double radiusZ = Radius * ScaleZ;

                // Define bounding box corners based on cylinder's radius and height in local space
                Vector3D[] corners = new Vector3D[]
                {
                    new Vector3D(-radiusX, -halfHeight, -radiusZ),
                    new Vector3D( radiusX, -halfHeight, -radiusZ),
                    new Vector3D(-radiusX,  halfHeight, -radiusZ),
                    new Vector3D( radiusX,  halfHeight, -radiusZ),
                    new Vector3D(-radiusX, -halfHeight,  radiusZ),
                    new Vector3D( radiusX, -halfHeight,  radiusZ),
                    new Vector3D(-radiusX,  halfHeight,  radiusZ),
                    new Vector3D( radiusX,  halfHeight,  radiusZ)
                };

                // Convert rotation angles to radians
                double radX = RotateX * Math.PI / 180.0;
                double radY = RotateY * Math.PI / 180.0;
                double radZ = RotateZ * Math.PI / 180.0;

                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

                // Apply rotation and translation to each corner
                foreach (var corner in corners)
                {
                    Vector3D rotated = RotatePointYXZ(corner, radX, radY, radZ);
                    double transformedX = rotated.X + X;
                    double transformedY = rotated.Y + Y;
                    double transformedZ = rotated.Z + Z;

                    // Update min and max bounds dynamically
                    minX = Math.Min(minX, transformedX);
                    maxX = Math.Max(maxX, transformedX);
                    minY = Math.Min(minY, transformedY);
                    maxY = Math.Max(maxY, transformedY);
                    minZ = Math.Min(minZ, transformedZ);
                    maxZ = Math.Max(maxZ, transformedZ);
                }

                return new Tuple<Vector3D, Vector3D>(new Vector3D(minX, minY, minZ), new Vector3D(maxX, maxY, maxZ));
            }

            /// <summary>
            /// A cone needs only five points: the four corners of the square around its base circle
            /// at the bottom, and the apex at the top center. Every point of the cone lies within
            /// the hull of these five points.
            /// </summary>
            public Tuple<Vector3D, Vector3D> GetConeBounds()
            {
                double radiusX = Radius * ScaleX;
                // The half-height puts the base at -halfHeight and the apex at +halfHeight, so the
                // cone is centered vertically on its origin.
                double halfHeight = Height * ScaleY / 2.0;
                double radiusZ = Radius * ScaleZ;

                // Define bounding box corners based on cone's base radius and height in local space
                Vector3D[] corners = new Vector3D[]
                {
                    new Vector3D(-radiusX, -halfHeight, -radiusZ), // Base corners
                    new Vector3D( radiusX, -halfHeight, -radiusZ),
                    new Vector3D(-radiusX, -halfHeight,  radiusZ),
                    new Vector3D( radiusX, -halfHeight,  radiusZ),
                    new Vector3D(   0,      halfHeight,     0)       // Apex
                };

                // Convert rotation angles to radians
                double radX = RotateX * Math.PI / 180.0;
                double radY = RotateY * Math.PI / 180.0;
                double radZ = RotateZ * Math.PI / 180.0;

                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

                // Apply rotation and translation to each corner
                foreach (var corner in corners)
                {
                    // Each of the five points is rotated and translated in the same way as the box
                    // corners.
                    Vector3D rotated = RotatePointYXZ(corner, radX, radY, radZ);
                    double transformedX = rotated.X + X;
                    double transformedY = rotated.Y + Y;
                    double transformedZ = rotated.Z + Z;

                    // Update min and max bounds dynamically
                    minX = Math.Min(minX, transformedX);
                    maxX = Math.Max(maxX, transformedX);
                    minY = Math.Min(minY, transformedY);
                    maxY = Math.Max(maxY, transformedY);
                    minZ = Math.Min(minZ, transformedZ);
                    maxZ = Math.Max(maxZ, transformedZ);
                }

                return new Tuple<Vector3D, Vector3D>(new Vector3D(minX, minY, minZ), new Vector3D(maxX, maxY, maxZ));
            }

            /// <summary>
            /// Encloses the torus in a box whose horizontal half-size is Radius + Radius2 and whose
            /// vertical half-size is Radius2, before scaling and rotation.
            /// </summary>
            public Tuple<Vector3D, Vector3D> GetTorusBounds()
            {
                // Example: Radius 1 and Radius2 0.25 with scale 1 give a horizontal half-extent of
                // 1.25 on both X and Z.
                double totalRadiusX = (Radius + Radius2) * ScaleX;
                // The vertical half-size depends only on Radius2, scaled by ScaleY, which for a
                // torus is 0.5 * Height / Radius.
                double halfThickness = Radius2 * ScaleY;
                double totalRadiusZ = (Radius + Radius2) * ScaleZ;

                // Define bounding box corners based on torus's major and minor radius
                Vector3D[] corners = new Vector3D[]
                {
                    new Vector3D(-totalRadiusX, -halfThickness, -totalRadiusZ),
                    new Vector3D( totalRadiusX, -halfThickness, -totalRadiusZ),
                    new Vector3D(-totalRadiusX,  halfThickness, -totalRadiusZ),
                    new Vector3D( totalRadiusX,  halfThickness, -totalRadiusZ),
                    new Vector3D(-totalRadiusX, -halfThickness,  totalRadiusZ),
                    new Vector3D( totalRadiusX, -halfThickness,  totalRadiusZ),
                    new Vector3D(-totalRadiusX,  halfThickness,  totalRadiusZ),
                    new Vector3D( totalRadiusX,  halfThickness,  totalRadiusZ)
                };

                // Convert rotation angles to radians
                double radX = RotateX * Math.PI / 180.0;
                double radY = RotateY * Math.PI / 180.0;
                double radZ = RotateZ * Math.PI / 180.0;

                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

                // Apply rotation and translation to each corner
                foreach (var corner in corners)
                {
                    Vector3D rotated = RotatePointYXZ(corner, radX, radY, radZ);
                    double transformedX = rotated.X + X;
                    double transformedY = rotated.Y + Y;
                    double transformedZ = rotated.Z + Z;

                    // Update min and max bounds dynamically
                    minX = Math.Min(minX, transformedX);
                    maxX = Math.Max(maxX, transformedX);
                    minY = Math.Min(minY, transformedY);
                    maxY = Math.Max(maxY, transformedY);
                    minZ = Math.Min(minZ, transformedZ);
                    maxZ = Math.Max(maxZ, transformedZ);
                }

                return new Tuple<Vector3D, Vector3D>(new Vector3D(minX, minY, minZ), new Vector3D(maxX, maxY, maxZ));
            }

            /// <summary>
            /// Routes to the matching shape method by lowercased type. Plane and image share
            /// GetPlaneBounds, and text uses the default left and bottom anchor.
            /// </summary>
            public Tuple<Vector3D, Vector3D> GetBounds()
            {
                // A null type makes ToLower throw NullReferenceException, so type must be set
                // before bounds are requested.
                if (type.ToLower() == "plane" || type.ToLower() == "image")
                {
                    return GetPlaneBounds();
                }
                else if (type.ToLower() == "box")
                {
                    return GetBoxBounds();
                }
                else if (type.ToLower() == "text")
                {
                    return GetTextBounds();
                }
                else if (type.ToLower() == "sphere")
                {
                    return GetSphereBounds();
                }
                else if (type.ToLower() == "cylinder")
                {
                    return GetCylinderBounds();
                }
                else if (type.ToLower() == "cone")
                {
                    return GetConeBounds();
                }
                else if (type.ToLower() == "torus")
                {
                    return GetTorusBounds();
                }

                // Original dimensions (assuming center-aligned at 0,0,0 before transformations)
                double scaleMultiplierX = ScaleX;
                // Reaching this point means type is none of the handled names in any case, so the
                // ScaleX/Y/Z switches return 1 and the half sizes are plain halves of Width,
                // Height and Depth.
                double scaleMultiplierY = ScaleY;
                double scaleMultiplierZ = ScaleZ;
                double width = Width;
                double height = Height;
                double depth = Depth;
                // For example, a Width of 3 gives a half width of 1.5.
                double halfWidth = (width * scaleMultiplierX) / 2;
                double halfHeight = (height * scaleMultiplierY) / 2;
                double halfDepth = (depth * scaleMultiplierZ) / 2;

                // Define the 8 corners of the bounding box in local space
                Vector3D[] corners = new Vector3D[]
                {
                    new Vector3D(-halfWidth, -halfHeight, -halfDepth),
                    new Vector3D( halfWidth, -halfHeight, -halfDepth),
                    new Vector3D(-halfWidth,  halfHeight, -halfDepth),
                    new Vector3D( halfWidth,  halfHeight, -halfDepth),
                    new Vector3D(-halfWidth, -halfHeight,  halfDepth),
                    new Vector3D( halfWidth, -halfHeight,  halfDepth),
                    new Vector3D(-halfWidth,  halfHeight,  halfDepth),
                    new Vector3D( halfWidth,  halfHeight,  halfDepth)
                };

                // Convert rotation angles to radians
                double radX = RotateX * Math.PI / 180.0;
                double radY = RotateY * Math.PI / 180.0;
                double radZ = RotateZ * Math.PI / 180.0;

                // Initialize min and max values for bounding box
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

                // Apply rotation and translation to each corner
                foreach (var corner in corners)
                {
                    // This fallback rotates with RotatePoint, which applies X, then Y, then Z,
                    // unlike the Y, X, Z order of the shape methods. Swapping one for the other
                    // can change the result whenever more than one angle is non-zero.
                    Vector3D rotated = RotatePoint(corner, radX, radY, radZ);
                    double transformedX = rotated.X + X;
                    double transformedY = rotated.Y + Y;
                    double transformedZ = rotated.Z + Z;

                    // Update min and max
                    if (transformedX < minX) minX = transformedX;
                    // For finite values, these explicit comparisons give the same result as the
                    // Math.Min and Math.Max updates used in the other methods.
                    if (transformedX > maxX) maxX = transformedX;
                    if (transformedY < minY) minY = transformedY;
                    if (transformedY > maxY) maxY = transformedY;
                    if (transformedZ < minZ) minZ = transformedZ;
                    if (transformedZ > maxZ) maxZ = transformedZ;
                }

                return new Tuple<Vector3D, Vector3D>(new Vector3D(minX, minY, minZ), new Vector3D(maxX, maxY, maxZ));
            }

            /// <summary>
            /// Rotates a point about the local origin by radY around Y, then radX around X, then
            /// radZ around Z, with each step feeding the next. Example: (1, 0, 0) with radY at 90
            /// degrees and the other angles zero gives x = 0 and z = -1, so the result is (0, 0,
            /// -1).
            /// </summary>
            private Vector3D RotatePointYXZ(Vector3D p, double radX, double radY, double radZ)
            {
                // Rotation around Y-axis (first)
                double cosA = Math.Cos(radY), sinA = Math.Sin(radY);
                // This is a rotation about Y, so the Y coordinate is unchanged by this step.
                double xY = p.X * cosA + p.Z * sinA;
                double yY = p.Y;
                double zY = -p.X * sinA + p.Z * cosA;

                // Rotation around X-axis (second)
                double cosP = Math.Cos(radX), sinP = Math.Sin(radX);
                double xYP = xY;
                // Rotates the Y-rotated point about X and leaves its X coordinate as it is.
                double yYP = yY * cosP - zY * sinP;
                double zYP = yY * sinP + zY * cosP;

                // Rotation around Z-axis (third)
                double cosR = Math.Cos(radZ), sinR = Math.Sin(radZ);
                // The final rotation about Z uses both results of the X step and keeps the Z
                // coordinate from it.
                double xYRP = xYP * cosR - yYP * sinR;
                double yYRP = xYP * sinR + yYP * cosR;
                double zYRP = zYP;

                return new Vector3D(xYRP, yYRP, zYRP);
            }

            /// <summary>
            /// Rotates about X first, then Y, then Z. Example: (0, 1, 0) with a pitch of 90 degrees
            /// and the other angles zero gives y = 0 and z = 1, so the result is (0, 0, 1).
            /// </summary>
            private Vector3D RotatePoint(Vector3D p, double pitch, double yaw, double roll)
            {
                // Rotation around X-axis (pitch)
                double cosP = Math.Cos(pitch), sinP = Math.Sin(pitch);
                // Pitch leaves X alone and turns the Y and Z components.
                double yP = p.Y * cosP - p.Z * sinP;
                double zP = p.Y * sinP + p.Z * cosP;

                // Rotation around Y-axis (yaw)
                double cosA = Math.Cos(yaw), sinA = Math.Sin(yaw);
                // Yaw combines the untouched original X with the pitched Z.
                double xA = p.X * cosA + zP * sinA;
                double zA = -p.X * sinA + zP * cosA;

                // Rotation around Z-axis (roll)
                double cosR = Math.Cos(roll), sinR = Math.Sin(roll);
                // Roll combines the yawed X with the pitched Y; Z from the yaw step passes through
                // unchanged.
                double xR = xA * cosR - yP * sinR;
                double yR = xA * sinR + yP * cosR;

                return new Vector3D(xR, yR, zA);
            }

            /// <summary>
            /// Packs two unsigned 16-bit repeat factors in hundredths, with X at bytes 0 and 1 and
            /// Y at bytes 2 and 3.
            /// </summary>
            public string Repeat
            {
                get
                {
                    // The 6-character fallback is padded with two '=' and decodes to 4 bytes,
                    // exactly the two repeat slots.
                    return string.IsNullOrEmpty(repeat) ? "ZABkAA" : repeat;
                }
                set
                {
                    // The string is stored without checking; an invalid string fails later, when
                    // RepeatX or RepeatY decodes it.
                    repeat = value;
                    // Both factors are announced as well, since the whole string may have changed.
                    NotifyPropertyChanged("Repeat");
                    NotifyPropertyChanged("RepeatX");
                    NotifyPropertyChanged("RepeatY");
                }
            }

                /// <summary>
                /// Horizontal repeat factor, read from bytes 0 and 1.
                /// </summary>
                public double RepeatX
            {
                get
                {
                    string s = Repeat.Length % 4 == 0 ? Repeat : Repeat + new string('=', 4 - (Repeat.Length % 4));
                    var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                    // A stored 250 reads back as 2.5.
                    return BitConverter.ToUInt16(bytes, 0) / 100.0;
                }
                set
                {
                    // Values outside the range from just above 0 up to 655.35 are ignored, and the
                    // stored value stays unchanged. Since 655.35 * 100 = 65535, the largest
                    // UInt16, no value in range can overflow.
                    if(value > 0 && value <= 655.35)
                    {
                        // Scales and rounds to a whole number of hundredths, so 1.234 becomes
                        // 123.4 and then 123.
                        byte[] bytesNew = BitConverter.GetBytes(Convert.ToUInt16(Math.Round(value * 100)));
                        string s = Repeat.Length % 4 == 0 ? Repeat : Repeat + new string('=', 4 - (Repeat.Length % 4));
                        var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                        // Only the X slot at offset 0 is replaced, so RepeatY survives.
                        Array.Copy(bytesNew, 0, bytes, 0, bytesNew.Length);
                        // Assigns the field directly, so Repeat itself is not announced.
                        repeat = Convert.ToBase64String(bytes).Replace("+", "-", StringComparison.Ordinal).Replace("/", "_", StringComparison.Ordinal).Replace("=", string.Empty, StringComparison.Ordinal);
                    }
                    // Raised even when the input was rejected, so listeners re-read the current
                    // stored factor.
                    NotifyPropertyChanged("RepeatX");
                }
            }

            /// <summary>
            /// Vertical repeat factor, in bytes 2 and 3, with the same hundredths scale and range
            /// check as RepeatX.
            /// </summary>
            public double RepeatY
            {
                get
                {
                    string s = Repeat.Length % 4 == 0 ? Repeat : Repeat + new string('=', 4 - (Repeat.Length % 4));
                    var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                    // Reads offset 2, so Repeat must decode to at least 4 bytes.
                    return BitConverter.ToUInt16(bytes, 2) / 100.0;
                }
                set
                {
                    // Same accepted range as RepeatX, so zero and negative values leave the stored
                    // factor untouched.
                    if(value >0 && value <= 655.35)
                    {
                        byte[] bytesNew = BitConverter.GetBytes(Convert.ToUInt16(Math.Round(value * 100)));
                        string s = Repeat.Length % 4 == 0 ? Repeat : Repeat + new string('=', 4 - (Repeat.Length % 4));
                        var bytes = Convert.FromBase64String(s.Replace("-", "+", StringComparison.Ordinal).Replace("_", "/", StringComparison.Ordinal));
                        // Writes the two bytes at offset 2 and keeps the X slot.
                        Array.Copy(bytesNew, 0, bytes, 2, bytesNew.Length);
                        repeat = Convert.ToBase64String(bytes).Replace("+", "-", StringComparison.Ordinal).Replace("/", "_", StringComparison.Ordinal).Replace("=", string.Empty, StringComparison.Ordinal);
                    }
                    // Announced even when the input was outside the accepted range.
                    NotifyPropertyChanged("RepeatY");
                }
            }

            /// <summary>
            /// Checks whether n is a positive power of two by clearing its lowest set bit.
            /// </summary>
            private bool IsPowerOfTwo(int n)
            {
                // n & (n - 1) removes the lowest set bit, so 8 & 7 = 0 and 8 is a power of two,
                // while 6 & 5 = 4 and 6 is not. The n > 0 test keeps zero and negative numbers
                // from passing.
                return n > 0 && (n & (n - 1)) == 0;
            }
        }
    }
}
