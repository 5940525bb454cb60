/*
 * Converts the animation's room settings and its wall, floor, ceiling, facade and block images to
 * text and to a zip file, and applies single settings and images back onto the object.
 * ApplySetting reads one "key=value" pair, and SettingsString writes these pairs joined by "|"
 * followed by further "||"-separated sections. ApplyImageTuple sends a keyed bitmap to a named
 * surface or into a facade's or block's image collection. WriteOutEnvironmentFile combines
 * EnvironmentStrings and EnvironmentImages into an in-memory zip with three entries and then
 * copies it to disk, showing any exception in a message box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;
using static Spanner2.SpannerFunctions;

namespace Spanner2 {

	public partial class AnimationObj : INotifyPropertyChanged {
		/// <summary>
		/// Chooses the target by the key in Item1. The five named surfaces are assigned only when
		/// the bitmap differs from the current one, so the property setter is skipped if nothing
		/// changes.
		/// </summary>
		public void ApplyImageTuple(Tuple<string, BitmapSource> imageTuple) {
			switch (imageTuple.Item1) {
				case "LeftWall":
					if (LeftWall != imageTuple.Item2) { LeftWall = imageTuple.Item2; }
					break;
				case "RightWall":
					if (RightWall != imageTuple.Item2) { RightWall = imageTuple.Item2; }
					break;
				case "BackWall":
					if (BackWall != imageTuple.Item2) { BackWall = imageTuple.Item2; }
					break;
				case "Floor":
					if (Floor != imageTuple.Item2) { Floor = imageTuple.Item2; }
					break;
				case "Ceiling":
					if (Ceiling != imageTuple.Item2) { Ceiling = imageTuple.Item2; }
					break;
				default:
					// A key such as "2#0#5" stores the bitmap under 5 in
					// Facades[2].Facades[0].Item2.Images. Keys that do not split into exactly
					// three parts are ignored, and a non-numeric part makes Convert.ToInt32 throw.
					if (imageTuple.Item1.Contains("#")) {
						List<int> dts = imageTuple.Item1.Split("#").Select(prt => Convert.ToInt32(prt)).ToList();
						if (dts.Count == 3) { Facades[dts[0]].Facades[dts[1]].Item2.Images.Add(dts[2], imageTuple.Item2); }
					} else if (imageTuple.Item1.Contains("@")) {
						// A key such as "3@1" stores the bitmap under 1 in Blocks[3].Images.
						// Because "#" is tested first, a key containing both separators is handled
						// as a facade key.
						List<int> dts = imageTuple.Item1.Split("@").Select(prt => Convert.ToInt32(prt)).ToList();
						if (dts.Count == 2) { Blocks[dts[0]].Images.Add(dts[1], imageTuple.Item2); }
					} break;
			}
		}
		/// <summary>
		/// Only the text between the first and second "=" is used, which is why Name and ExportPath
		/// are stored with "=" escaped as "&lt;eq&gt;". Unknown keys, input without "=" and values
		/// that fail to parse leave the object unchanged.
		/// </summary>
		public void ApplySetting(string setting) {
			long n = 0;
			int i = 0; 
			double d = 0;
			string[] parts = setting.Split("=");
			if (parts.Length > 1) {
				switch (parts[0]) {
					case "Name": Name = parts[1].Replace("<pipe>", "|").Replace("<eq>", "="); break;
					case "ExportPath": ExportPath = parts[1].Replace("<pipe>", "|").Replace("<eq>", "="); break;
					case "DistanceToLeftWall": if (long.TryParse(parts[1], out n)) { DistanceToLeftWall = n; } break;
					case "DistanceToRightWall": if (long.TryParse(parts[1], out n)) { DistanceToRightWall = n; } break;
					case "DistanceToBackWall": if (long.TryParse(parts[1], out n)) { DistanceToBackWall = n; } break;
					case "TotalDepth": if (long.TryParse(parts[1], out n)) { TotalDepth = n; } break;
					case "FloorTileWidth": if (long.TryParse(parts[1], out n)) { FloorTileWidth = n; } break;
					case "FloorTileHeight": if (long.TryParse(parts[1], out n)) { FloorTileHeight = n; } break;
					case "CeilingHeight": if (long.TryParse(parts[1], out n)) { CeilingHeight = n; } break;
					case "CeilingTileWidth": if (long.TryParse(parts[1], out n)) { CeilingTileWidth = n; } break;
					case "CeilingTileHeight": if (long.TryParse(parts[1], out n)) { CeilingTileHeight = n; } break;
					case "LeftWallColour": LeftWallColour = parts[1]; break;
					case "RightWallColour": RightWallColour = parts[1]; break;
					case "BackWallColour": BackWallColour = parts[1]; break;
					// SettingsString writes IndexOf, which gives -1 when the start planogram is
					// not in doc.Planograms. That value and any out-of-range index are rejected
					// here, so StartPlanogram keeps its current value.
					case "StarPlanIndex": if (int.TryParse(parts[1], out i) && i >= 0 && i < doc.Planograms.Count) { StartPlanogram = doc.Planograms[i]; } break;
					case "ViewPointX": if (long.TryParse(parts[1], out n)) { StartPoint.ViewPointX = n; } break;
					case "ViewPointY": if (long.TryParse(parts[1], out n)) { StartPoint.ViewPointY = n; } break;
					case "ViewPointZ": if (long.TryParse(parts[1], out n)) { StartPoint.ViewPointZ = n; } break;
					// Invariant culture lets a value such as "0.5" parse the same way on machines
					// whose locale uses a comma as the decimal separator.
					case "LookX": if (double.TryParse(parts[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d)) { StartPoint.LookX = d; } break;
					case "LookY": if (double.TryParse(parts[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d)) { StartPoint.LookY = d; } break;
					case "LookZ": if (double.TryParse(parts[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d)) { StartPoint.LookZ = d; } break;
					case "FieldOfView": if (double.TryParse(parts[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d)) { StartPoint.FieldOfView = d; } break;
				}
			}
		}
		/// <summary>
		/// Returns five sections separated by "||": the header pairs joined by "|", then movements,
		/// then actions (both joined by "|"), then facades joined by "¿", then blocks joined by
		/// "»". Name and ExportPath escape "|" and "=" so that splitting on these separators still
		/// works.
		/// </summary>
		public string SettingsString() {
			List<string> strs = new List<string>();
			strs.Add("Name=" + name.Replace("|", "<pipe>").Replace("=", "<eq>"));
			strs.Add("ExportPath=" + exportPath.Replace("|", "<pipe>").Replace("=", "<eq>"));
			strs.Add("DistanceToLeftWall=" + distanceToLeftWall.ToString());
			strs.Add("DistanceToRightWall=" + distanceToRightWall.ToString());
			strs.Add("DistanceToBackWall=" + distanceToBackWall.ToString());
			strs.Add("CeilingHeight=" + ceilingHeight.ToString());
			strs.Add("TotalDepth=" + totalDepth.ToString());
			strs.Add("FloorTileWidth=" + floorTileWidth.ToString());
			strs.Add("FloorTileHeight=" + floorTileHeight.ToString());
			strs.Add("CeilingTileWidth=" + ceilingTileWidth.ToString());
			strs.Add("CeilingTileHeight=" + ceilingTileHeight.ToString());
			strs.Add("LeftWallColour=" + leftWallColour);
			strs.Add("RightWallColour=" + rightWallColour);
			strs.Add("BackWallColour=" + backWallColour);
			strs.Add("StarPlanIndex=" + doc.Planograms.IndexOf(startPlanogram).ToString());
			strs.Add(StartPoint.SettingsString());
			strs.Add("MovementsCount=" + Movements.Count.ToString());
			return string.Join("|", strs) + "||"
				+ string.Join("|", Movements.Select(mv => mv.SettingsString())) + "||"
				+ string.Join("|", Actions.Select(a => a.SettingsString())) + "||"
				+ string.Join("¿", Facades.Select(fn => fn.FacadeString())) + "||"
				+ string.Join("»", Blocks.Select(bl => bl.FacadeString()));
		}
		/// <summary>
		/// Builds the lines of the zip's Environment.Txt entry, each prefixed with "Animation|",
		/// "Facade|" or "Block|". Name, export path, start point, movements and actions are not
		/// included.
		/// </summary>
		public List<string> EnvironmentStrings() {
			List<string> retn = new List<string>();
			retn.Add("Animation|DistanceToLeftWall=" + distanceToLeftWall.ToString());
			retn.Add("Animation|DistanceToRightWall=" + distanceToRightWall.ToString());
			retn.Add("Animation|DistanceToBackWall=" + distanceToBackWall.ToString());
			retn.Add("Animation|CeilingHeight=" + ceilingHeight.ToString());
			retn.Add("Animation|TotalDepth=" + totalDepth.ToString());
			retn.Add("Animation|FloorTileWidth=" + floorTileWidth.ToString());
			retn.Add("Animation|FloorTileHeight=" + floorTileHeight.ToString());
			retn.Add("Animation|CeilingTileWidth=" + ceilingTileWidth.ToString());
			retn.Add("Animation|CeilingTileHeight=" + ceilingTileHeight.ToString());
			retn.Add("Animation|LeftWallColour=" + leftWallColour);
			retn.Add("Animation|RightWallColour=" + rightWallColour);
			retn.Add("Animation|BackWallColour=" + backWallColour);
			foreach (FacadeObj fn in Facades) {
				retn.Add("Facade|" + fn.FacadeString());
			}
			foreach (PointOfSaleObj bl in Blocks) {
				retn.Add("Block|" + bl.FacadeString());
			}
			return retn;
		}
		/// <summary>
		/// Groups every keyed image by its bitmap, so a bitmap used on several surfaces is
		/// converted and stored once. For example, one bitmap applied to both LeftWall and
		/// RightWall gives a single entry whose key list is ["LeftWall", "RightWall"].
		/// </summary>
		public List<Tuple<Tuple<int, int, int, byte[]>, List<string>>> EnvironmentImages() {
			List<Tuple<Tuple<int, int, int, byte[]>, List<string>>> retn = new List<Tuple<Tuple<int, int, int, byte[]>, List<string>>>();
			List<Tuple<string, BitmapSource>> imgs = ImageTuples();
			imgs.AddRange(FacadesImages(string.Empty));
			imgs.AddRange(BlocksImages(string.Empty));
			foreach (var grp in imgs.GroupBy(tpl => tpl.Item2)) {
				retn.Add(new Tuple<Tuple<int, int, int, byte[]>, List<string>>(SpannerFunctions.BitmapSourceElements(grp.Key), grp.Select(g => g.Item1).ToList()));
			}
			return retn;
		}
		public void WriteOutEnvironmentFile(string pth) {
			try {
				List<string> envrn = EnvironmentStrings();
				List<Tuple<Tuple<int, int, int, byte[]>, List<string>>> imgs = EnvironmentImages();
				using (MemoryStream memoryStream = new MemoryStream()) {
					// leaveOpen is true so the memory stream stays usable after the archive is
					// disposed. The archive must be disposed before the copy so that the finished
					// zip is in the stream.
					using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true)) {
						using (Stream zipStream = archive.CreateEntry("Environment.Txt").Open()) {
							using (StreamWriter txtWrtr = new StreamWriter(zipStream)) {
								envrn.ForEach(es => { txtWrtr.WriteLine(es); });
							}
						}
						using (Stream zipStream = archive.CreateEntry("ImageInfo.Txt").Open()) {
							using (StreamWriter txtWrtr = new StreamWriter(zipStream)) {
								foreach (Tuple<Tuple<int, int, int, byte[]>, List<string>> img in imgs) {
									// Each line holds the three integers, the byte count and the
									// keys joined by ":". A reader can use the byte counts to
									// slice Environment.Imgs, which stores the byte arrays back to
									// back in the same order.
									txtWrtr.WriteLine(img.Item1.Item1.ToString() + ":" + img.Item1.Item2.ToString() + ":" + img.Item1.Item3.ToString() + ":" + img.Item1.Item4.Length.ToString() + ":" + string.Join(":", img.Item2));
								}
							}
						}
						using (Stream zipStream = archive.CreateEntry("Environment.Imgs").Open()) {
							foreach (Tuple<Tuple<int, int, int, byte[]>, List<string>> img in imgs) {
								zipStream.Write(img.Item1.Item4, 0, img.Item1.Item4.Length);
							}
							zipStream.Flush();
						}
					}
					using (FileStream fileStream = new FileStream(pth, FileMode.Create)) {
						// After the archive is written, the stream position is at the end, so it
						// must be rewound or nothing would be copied.
						memoryStream.Seek(0, SeekOrigin.Begin);
						memoryStream.CopyTo(fileStream);

					}
				}
			} catch (Exception ex) {
				// Every failure, including a failure to create the file, is caught and only
				// reported to the user, so callers get no indication that the write failed.
				MessageBox.Show(ex.Message);
			}
		}
	}
}
