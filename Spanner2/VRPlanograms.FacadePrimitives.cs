/*
 * Turns a facade into 3D primitives and uploads them to the planogram web service, then lets the
 * user edit or delete uploaded primitive groups. FacadePrimitives makes each facade point either
 * one flat image or an entity with six face images, storing positions and rotations as URL-safe
 * base64 strings. PostNewFacade sends that list in order: HEAD probes for existing image files,
 * the group record, primitives in batches of 500, then missing images in batches of 20. The group
 * joins PrimitiveGroups only when every server count matches. The edit and delete handlers go
 * through ModifyPrimitivesGroup and DeletePrimitivesGroup, which set Wait while their request
 * runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static Spanner2.SpannerFunctions;

namespace Spanner2
{
	public partial class VRPlanograms : Window, INotifyPropertyChanged
	{
		private async Task PostNewFacade(FacadeObj facade, List<PrimitiveObj> primitives)
		{
			try
			{
				string prefix = Spanner2.Properties.Settings.Default.vrPlanograms + "/img/";
				// The last character of Src picks the extension: "p" gives .png and anything else
				// .jpg. For example, Src "abc12p" becomes filename "abc12.png" and filepath prefix
				// + "abc12.png". An empty Src leaves both empty.
				var data1 = primitives.Select(pr => new
				{
					primitive = pr,
					ending = string.IsNullOrEmpty(pr.Src) ? string.Empty : pr.Src.Last().ToString(),
					filename = string.IsNullOrEmpty(pr.Src) ? string.Empty : pr.Src.Substring(0, pr.Src.Length - 1)
				}).Select(fn => new
				{
					fn.primitive,
					filename = string.IsNullOrEmpty(fn.ending) ? string.Empty : fn.filename + (fn.ending == "p" ? ".png" : ".jpg")
				}).Select(fn => new
				{
					fn.primitive,
					fn.filename,
					filepath = string.IsNullOrEmpty(fn.filename) ? string.Empty : prefix + fn.filename
				}).ToList();

				// Empty and repeated paths stay in this list, and each one gets its own HEAD
				// request.
				List<string> filepaths = data1.Select(fn => fn.filepath).ToList();
				ConcurrentBag<string> foundUrls = new();
				ParallelOptions parallelOptions = new()
				{
					MaxDegreeOfParallelism = 50
				};
				Wait = true;
				// Up to 50 HEAD requests run at once, and their bodies add to the list from
				// several threads, hence the ConcurrentBag. Any request that throws is ignored, so
				// that path simply counts as not found.
				await Parallel.ForEachAsync(filepaths, parallelOptions, async (y, token) =>
				{
					try
					{
						using var request = new HttpRequestMessage(HttpMethod.Head, y);
						using var z = await App.WebClient.SendAsync(request, token);
						if (z.IsSuccessStatusCode)
						{
							foundUrls.Add(y);
						}
					}
					catch
					{
					}
				});
				// GroupJoin counts how often each filepath came back found. Only entries with
				// found 0 and an Img are encoded, using the filename's last three characters
				// ("png" or "jpg") as the format. The Length > 4 test needs at least one character
				// before the extension; "a.png" passes with length 5. Every other entry gets an
				// empty array.
				var data2 = data1.GroupJoin(foundUrls, dat => dat.filepath, f => f, (dat, f) => new { dat, found = f.Count() })
					.Select(fn => new
					{
						fn.dat.primitive,
						fn.dat.filename,
						fn.found,
						bytes = fn.found == 0 && (fn.dat.primitive.Img != null) && fn.dat.filename.Length > 4 ? GetEncodedBytes(fn.dat.primitive.Img, fn.dat.filename.Substring(fn.dat.filename.Length - 3)) : new byte[0]
					}).ToList();

				// Bounds are divided by 1,000,000, the same scale used for primitive positions.
				// primitives.First() throws on an empty list, and the outer catch then reports
				// it.
				PrimitiveGroupObj grp = new()
				{
					Description = SpannerLanguage.New + " " + SpannerLanguage.Facade,
					bounds = new List<double> { facade.MinX / 1000000, facade.MaxX2 / 1000000, facade.MinY / 1000000, facade.MaxY2 / 1000000, facade.MinZ / 1000000, facade.MaxZ2 / 1000000 },
					ID = primitives.First().ParentID,
					IsPrivate = false,
					Uploaded = DateTime.Now,
					IsMine = true,
					Objects = primitives.Count
				};
				// The group record goes first, and primitives are posted only if this call
				// succeeds. A failed call ends the upload without a message.
				string url = Spanner2.Properties.Settings.Default.vrPlanograms + "/addprimitivesgroup";
				Dictionary<string, string> postData = new()
				{
					{ "usr", Installation },
					{ "g", Spanner2.Properties.Settings.Default.guid },
					{ "grp", grp.PostString() }
				};
				using var grpResponse = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(postData));
				if (grpResponse.IsSuccessStatusCode)
				{
					// Primitives are split into batches of 500. For example, 1201 primitives give
					// batches of 500, 500 and 201.
					List<List<PrimitiveObj>> primitiveGroups = new();
					List<PrimitiveObj> grpPrims = new();
					foreach (PrimitiveObj p in primitives)
					{
						if (grpPrims.Count < 500)
						{
							grpPrims.Add(p);
						}
						else
						{
							primitiveGroups.Add(grpPrims);
							grpPrims = new() { p };
						}
					}
					// Adds the trailing partial batch. An empty primitive list adds no batch.
					if (!primitiveGroups.Contains(grpPrims) && grpPrims.Count > 0) { primitiveGroups.Add(grpPrims); }
					// The server's reply body is read as a plain integer count. A non-numeric
					// reply adds nothing to the total.
					int success = 0;
					url = Spanner2.Properties.Settings.Default.vrPlanograms + "/addprimitives";
					foreach (List<PrimitiveObj> prim in primitiveGroups)
					{
						var payload = new
						{
							usr = Installation,
							g = Spanner2.Properties.Settings.Default.guid,
							prims = prim.Select(pr => pr.PostStrings()).ToList()
						};
						// The anonymous object is serialized as JSON with the fields usr, g and
						// prims.
						var response = await App.WebClient.PostAsJsonAsync(url, payload);
						var x = await response.Content.ReadAsStringAsync();
						if (response.IsSuccessStatusCode)
						{
							if (int.TryParse(x, out int posted))
							{
								success += posted;
							}
						}
						else
						{
							// A failed batch is retried once. If the retry also fails, its count
							// is left out, so the totals cannot match below.
							response = await App.WebClient.PostAsJsonAsync(url, payload);
							x = await response.Content.ReadAsStringAsync();
							if (response.IsSuccessStatusCode)
							{
								if (int.TryParse(x, out int posted))
								{
									success += posted;
								}
							}
						}
					}
					// Images are sent only when the server's summed count equals the number of
					// primitives.
					if (success == primitives.Count)
					{
						url = Spanner2.Properties.Settings.Default.vrPlanograms + "/addprimitiveimages";
						// Only images missing on the server and with encoded bytes are kept.
						// Grouping by filename keeps the first of each name, so every file is sent
						// once.
						List<Tuple<string, byte[]>> allimages = data2.Where(fn => fn.found == 0 && fn.bytes.Length != 0 && fn.filename.Length > 0).Select(fn => new Tuple<string, byte[]>(fn.filename, fn.bytes)).ToList();
						allimages = allimages.GroupBy(fn => fn.Item1).Select(g => g.First()).ToList();
						// Images are batched 20 per multipart request, in the same way as the
						// primitive batches.
						List<List<Tuple<string, byte[]>>> imageBytes = new();
						List<Tuple<string, byte[]>>grpByts = new();
						foreach (Tuple<string, byte[]> bnd in allimages)
						{
							if (grpByts.Count < 20)
							{
								grpByts.Add(bnd);
							}
							else
							{
								imageBytes.Add(grpByts);
								grpByts = new() { bnd };
							}
						}
						if (!imageBytes.Contains(grpByts) && grpByts.Count > 0) { imageBytes.Add(grpByts); }
						int imagePosts = 0;
						foreach (List<Tuple<string, byte[]>> imgs in imageBytes)
						{
							using var content = new MultipartFormDataContent();
							content.Add(new StringContent(Installation), "usr");
							content.Add(new StringContent(Spanner2.Properties.Settings.Default.guid), "g");
							foreach (Tuple<string, byte[]> img in imgs)
							{
								var one = new ByteArrayContent(img.Item2);
								// The content type comes from the file name: anything not ending
								// in "jpg" is labelled PNG.
								if (img.Item1.EndsWith("jpg", StringComparison.OrdinalIgnoreCase))
								{
									one.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
								}
								else
								{
									one.Headers.ContentType = new MediaTypeHeaderValue("image/png");
								}
								// Every part uses the form field "images", with the filename as
								// the part's file name.
								content.Add(one, "images", img.Item1);
							}
							var imgResponse = await App.WebClient.PostAsync(url, content);
							if (imgResponse.IsSuccessStatusCode)
							{
								if (int.TryParse(await imgResponse.Content.ReadAsStringAsync(), out int posted))
								{
									imagePosts += posted;
								}
							}
						}
						// With no images to send, both counts are 0 and the group is still added.
						if (imagePosts == allimages.Count)
						{
							PrimitiveGroups.Add(grp);
						}
						else
						{
							MessageBox.Show(SpannerLanguage.Error + ": " + SpannerLanguage.Upload + " " + SpannerLanguage.Images + " " + imagePosts.ToString() + " " + SpannerLanguage.of + " " + allimages.Count.ToString());
						}
					}
					else
					{
						MessageBox.Show(SpannerLanguage.Error + ": " + SpannerLanguage.Items + " = " + success.ToString() + " " + SpannerLanguage.of + " " + primitives.Count.ToString());
					}
				}
			}
			catch (Exception ex)
			{
				MainWindow.SharedApp.ProcessError(ex);
			}
			// Wait is cleared on every path, including after an exception is reported.
			if (wait) { Wait = false; }
		}

		/// <summary>
		/// All primitives share one random lowercase 12-character parentID, which PostNewFacade
		/// later sends as the group ID. Lengths are divided by 1,000,000.
		/// </summary>
		private List<PrimitiveObj> FacadePrimitives(FacadeObj facade)
		{
			string parentID = ToolkitFunctions.RandUpperSafeString(12).ToLower();
			List<PrimitiveObj> output = new();
			foreach (var kvp in facade.Facades)
			{
				var point = kvp.Item2;
				// The angles are divided by 100, and AngleRight is negated. ShortDoubleString
				// multiplies by 100 again, so an AngleDown of 4500 becomes rotate 45 and is stored
				// as 4500.
				double rotate = kvp.Item2.AngleDown / 100d;
				double rotate2 = -kvp.Item2.AngleRight / 100d;
				// The single-plane case needs exactly one image, held in slot 1, with both fill
				// and border Transparent.
				if (point.Images.Count == 1 && (point.Colour == "Transparent" && point.BorderColour == "Transparent") && point.Images.ContainsKey(1))
				{
					//only 1 image no border
					double x = (double)point.X / 1000000;
					double y = (double)point.Y / 1000000;
					// z is taken at Z + Depth and D is zero, because only the front face is drawn
					// as a flat image.
					double z = (double)(point.Z + point.Depth) / 1000000;
					double H = (double)point.Height / 1000000;
					double W = (double)point.Width / 1000000;
					double D = 0;
					// The tilt corrections scale with sin and 1−cos of the angle, so they vanish
					// at zero. They use half of Height because XYZ below is the centre of the
					// image.
					if (point.AngleDown != 0)
					{
						y -= (double)(point.sinAngleDown * point.Depth / 1000000);
						y -= (double)(point.Height) * (1 - point.cosAngleDown) / 2000000;
						z -= (double)(point.Depth) * (1 - point.cosAngleDown) / 1000000;
						z += (double)(point.Height) * point.sinAngleDown / 2000000;
					}
					output.Add(new PrimitiveObj
					{
						ID = ToolkitFunctions.RandUpperSafeString(12).ToLower(),
						ParentID = parentID,
						Color = point.Colour,
						Rotations = ShortDoubleString(new List<double> { rotate, 0, 0 }),
						XYZ = DblString(new List<double> { x + W / 2, y + H / 2, z }),
						HWD = DblString(new List<double> { H, W, D }),
						Img = point.Images[1],
						Type = "image"
					});
				}
				else//if Any of the 6 differ colour | bordercolour | border size images of the box can be different
				{
					//create entity
					string id = ToolkitFunctions.RandUpperSafeString(12).ToLower();
					// In the entity case the entity sits at the box's x, y, z. The six faces below
					// give offsets within 0..W, 0..H and 0..D without x, y, z, and each face ID
					// starts with the entity ID.
					double x = (double)point.X / 1000000;
					double y = (double)point.Y / 1000000;
					double z = (double)point.Z / 1000000;
					double H = (double)point.Height / 1000000;
					double W = (double)point.Width / 1000000;
					double D = (double)point.Depth / 1000000;
					output.Add(new PrimitiveObj
					{
						ID = id,
						ParentID = parentID,
						Color = point.Colour,
						Rotations = ShortDoubleString(new List<double> { rotate, rotate2, 0 }),
						XYZ = DblString(new List<double> { x, y, z }),
						Type = "entity"
					});
					// The face slots are: 1 at z=D, 2 at x=W, 3 at y=H, 4 at y=0, 5 at x=0, and 6
					// at z=0 turned 180.
					for (int k = 1; k < 7; k++)
					{
						BitmapSource bmpsrc;
						if (point.Images.ContainsKey(k))
						{
							bmpsrc = point.Images[k];
						}
						else
						{
							Color colpri = (Color)ColorConverter.ConvertFromString(point.Colour);
							Color colsec = (Color)ColorConverter.ConvertFromString(point.BorderColour);
							// Faces 2 and 5 use Depth as their width, and faces 3 and 4 use Depth
							// as their height.
							double X = (k == 2 || k == 5) ? point.Depth : point.Width;
							double Y = k == 3 || k == 4 ? point.Depth : point.Height;
							// The border is clamped to half of the face's shorter side.
							double brd = Math.Min(Math.Min(X / 2, Y / 2), point.BorderThickness);
							double ar = X / Y;
							// These pick pixel sizes of about 2^16 = 65536 pixels in total at the
							// face's aspect ratio. Each size is then rounded to whichever of the
							// next power of two or half of it is nearer, with a minimum of 16. For
							// example, ar 1 gives 256×256. For ar 3, nse ≈ 443 goes to 512 and
							// nserun ≈ 148 goes to 128, giving 512×128.
							double nse = Math.Sqrt(Math.Pow(2, 16) * ar);
							var nserun = Math.Sqrt(Math.Pow(2, 16) / ar);
							int nsun = Convert.ToInt32(System.Numerics.BitOperations.RoundUpToPowerOf2(Convert.ToUInt32(nse)));
							int nsunrun = Convert.ToInt32(System.Numerics.BitOperations.RoundUpToPowerOf2(Convert.ToUInt32(nserun)));
							int nswun = Math.Max(16, (Math.Abs(nsun - nse) < Math.Abs(nsun / 2 - nse)) ? nsun : nsun / 2);
							int nshun = Math.Max(16, (Math.Abs(nsunrun - nserun) < Math.Abs(nsunrun / 2 - nserun)) ? nsunrun : nsunrun / 2);
							// The border width in pixels scales with the face width. For example,
							// X 1000, brd 50 and nswun 256 give 12.
							int nswared = Math.Max(0, Convert.ToInt32(Math.Floor(nswun * brd / X)));

							bmpsrc = FaceBrusher.FaceBitmapSource(colpri, colsec, nswared, nswun, nshun);
						}
						switch (k)
						{
							case 1:
								output.Add(new PrimitiveObj
								{
									ID = id + ToolkitFunctions.RandUpperSafeString(12).ToLower(),
									ParentID = parentID,
									Color = point.Colour,
									Rotations = ShortDoubleString(new List<double> { 0, 0, 0 }),
									XYZ = DblString(new List<double> { W / 2, H / 2, D }),
									HWD = DblString(new List<double> { H, W, 0 }),
									Type = "image",
									Img = bmpsrc
								});
								break;
							case 2:
								output.Add(new PrimitiveObj
								{
									ID = id + ToolkitFunctions.RandUpperSafeString(12).ToLower(),
									ParentID = parentID,
									Color = point.Colour,
									Rotations = ShortDoubleString(new List<double> { 0, 90, 0 }),
									XYZ = DblString(new List<double> { W, H / 2, D / 2 }),
									HWD = DblString(new List<double> { H, D, 0 }),
									Type = "image",
									Img = bmpsrc
								});
								break;
							case 3:
								output.Add(new PrimitiveObj
								{
									ID = id + ToolkitFunctions.RandUpperSafeString(12).ToLower(),
									ParentID = parentID,
									Color = point.Colour,
									Rotations = ShortDoubleString(new List<double> { -90, 0, 0 }),
									XYZ = DblString(new List<double> { W / 2, H, D / 2 }),
									HWD = DblString(new List<double> { D, W, 0 }),
									Type = "image",
									Img = bmpsrc
								});
								break;
							case 4:
								output.Add(new PrimitiveObj
								{
									ID = id + ToolkitFunctions.RandUpperSafeString(12).ToLower(),
									ParentID = parentID,
									Color = point.Colour,
									Rotations = ShortDoubleString(new List<double> { 90, 0, 0 }),
									XYZ = DblString(new List<double> { W / 2, 0, D / 2 }),
									HWD = DblString(new List<double> { D, W, 0 }),
									Type = "image",
									Img = bmpsrc
								});
								break;
							case 5:
								output.Add(new PrimitiveObj
								{
									ID = id + ToolkitFunctions.RandUpperSafeString(12).ToLower(),
									ParentID = parentID,
									Color = point.Colour,
									Rotations = ShortDoubleString(new List<double> { 0, -90, 0 }),
									XYZ = DblString(new List<double> { 0, H / 2, D / 2 }),
									HWD = DblString(new List<double> { H, D, 0 }),
									Type = "image",
									Img = bmpsrc
								});
								break;
							case 6:
								output.Add(new PrimitiveObj
								{
									ID = id + ToolkitFunctions.RandUpperSafeString(12).ToLower(),
									ParentID = parentID,
									Color = point.Colour,
									Rotations = ShortDoubleString(new List<double> { 180, 0, 0 }),
									XYZ = DblString(new List<double> { W / 2, H / 2, 0 }),
									HWD = DblString(new List<double> { H, W, 0 }),
									Type = "image",
									Img = bmpsrc
								});
								break;
						}

					}
				}
			}
			// Image codes are computed only after all primitives exist, and only for those with an
			// image.
			foreach (PrimitiveObj z in output)
			{
				if (z.Img != null)
				{
					z.CalculateImageCode();
				}
			}
			return output;
		}

		/// <summary>
		/// Each value is multiplied by 100, rounded and stored as a 16-bit signed integer. The
		/// bytes are then written as URL-safe base64 with no padding. For example, {45, 0, 0} gives
		/// 6 bytes and 8 characters. Convert.ToInt16 throws OverflowException outside
		/// −327.68..327.67.
		/// </summary>
		string ShortDoubleString(List<double> dbls)
		{
			return Convert.ToBase64String(dbls.Select(d => Convert.ToInt16(Math.Round(d * 100))).SelectMany(u => BitConverter.GetBytes(u)).ToArray()).Replace("+", "-").Replace("/", "_").Replace("=", string.Empty);
		}
		/// <summary>
		/// This is the unsigned form of the same encoding: it accepts 0..655.35, and negative
		/// values throw OverflowException.
		/// </summary>
		string UShortDoubleString(List<double> dbls)
		{
			return Convert.ToBase64String(dbls.Select(d => Convert.ToUInt16(Math.Round(d * 100))).SelectMany(u => BitConverter.GetBytes(u)).ToArray()).Replace("+", "-").Replace("/", "_").Replace("=", string.Empty);
		}
		/// <summary>
		/// The raw 8-byte doubles are kept, so three values make 24 bytes, or 32 base64 characters.
		/// </summary>
		string DblString(List<double> dbls)
		{
			return Convert.ToBase64String(dbls.SelectMany(d => BitConverter.GetBytes(d)).ToArray()).Replace("+", "-").Replace("/", "_").Replace("=", string.Empty);
		}

		/// <summary>
		/// Reflection finds the bound source property, and only string properties are compared. A
		/// request is sent only when the trimmed text differs. The model itself is updated later,
		/// by ModifyPrimitivesGroup on success.
		/// </summary>
		private void TextBox_PrimitiveGroup_LostFocus(object sender, RoutedEventArgs e)//DTO data
		{
			try
			{
				if (sender is TextBox tx && tx.DataContext is PrimitiveGroupObj primitiveGroup)
				{
					var bindingExpression = tx.GetBindingExpression(TextBox.TextProperty);
					if (bindingExpression != null)
					{
						var propertyInfo = typeof(PrimitiveGroupObj).GetProperty(bindingExpression.ResolvedSourcePropertyName);
						if (propertyInfo != null && propertyInfo.GetValue(primitiveGroup) is string initial)
						{
							if (initial != tx.Text.Trim()) { _ = ModifyPrimitivesGroup(primitiveGroup, bindingExpression.ResolvedSourcePropertyName, tx.Text.Trim()); }
						}
					}
				}
			}
			catch (Exception ex)
			{
				MainWindow.SharedApp.ProcessError(ex);
			}
		}

		private async Task ModifyPrimitivesGroup(PrimitiveGroupObj pg, string col, string val)
		{
			try
			{
				// Description maps to D and Password to W. Any other column, including IsPrivate
				// from the check box, maps to P.
				string columnChar = col switch
				{
					"Description" => "D",
					"Password" => "W",
					_ => "P",
				};
				Dictionary<string, string> postData = new()
				{
					{ "usr", Installation },
					{ "g", Spanner2.Properties.Settings.Default.guid },
					{ "id", pg.ID },
					{ "col", columnChar },
					{ "val", columnChar == "P" ? val : ToolkitFunctions.En(val, true,  Spanner2.Properties.Settings.Default.guid) }
				};
				string url = Spanner2.Properties.Settings.Default.vrPlanograms + "/modifyprimitivesgroup";
				Wait = true;
				using var response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(postData));
				if (response.IsSuccessStatusCode)
				{
					// On success the local object takes the new value. Any column other than
					// Description and Password sets IsPrivateString.
					if (col == "Description")
					{
						pg.Description = val;
					}
					else if (col == "Password")
					{
						pg.Password = val;
					}
					else
					{
						pg.IsPrivateString = val;
					}
				}
				else
				{
					_ = await response.Content.ReadAsStringAsync();

					// On failure the value is left unchanged and PropertyChanged is raised on the
					// UI thread, so the bound control reads back the old value.
					Application.Current.Dispatcher.Invoke(() =>
					{
						pg.CallPropertyChanged(col);
					});
				}
			}
			catch (Exception ex)
			{
				// The old value is also restored this way when an exception is thrown.
				Application.Current.Dispatcher.Invoke(() =>
				{
					pg.CallPropertyChanged(col);
				});
				MainWindow.SharedApp.ProcessError(ex);
			}
			if (wait) { Wait = false; }
		}

		private void CheckBox_PrimitiveGroup_Checking(object sender, RoutedEventArgs e)//DTO data
		{
			try
			{
				if (sender is CheckBox ch && ch.DataContext is PrimitiveGroupObj primitiveGroup)
				{
					// IsChecked is nullable, so an indeterminate state also counts as a change.
					if (primitiveGroup.IsPrivate != ch.IsChecked)
					{
						Random rndm = new();
						// Checking sends a random digit 0–9, and unchecking sends a random capital
						// letter A–Z (65 is 'A'), as the IsPrivate value.
						_ = ModifyPrimitivesGroup(primitiveGroup, "IsPrivate", (ch.IsChecked == true) ? rndm.Next(10).ToString() : ((char)(rndm.Next(26) + 65)).ToString());
					}
				}
			}
			catch (Exception ex)
			{
				MainWindow.SharedApp.ProcessError(ex);
			}
		}

		private void JellyButtonMaroon_DeletePrimitivesGroup_Click(object sender, RoutedEventArgs e)//DTO DELETE
		{
			try
			{
				if (sender is JellyButtonMaroon btn && btn.DataContext is PrimitiveGroupObj primitiveGroup)
				{
					// Fire-and-forget: DeletePrimitivesGroup handles its own failures, so nothing
					// reaches this catch from the request.
					_ = DeletePrimitivesGroup(primitiveGroup);
				}
			}
			catch (Exception ex)
			{
				MainWindow.SharedApp.ProcessError(ex);
			}
		}
		private async Task DeletePrimitivesGroup(PrimitiveGroupObj pg)
		{
			try
			{
				Dictionary<string, string> postData = new()
				{
					{ "usr", Installation },
					{ "g", Spanner2.Properties.Settings.Default.guid },
					{ "id", pg.ID }
				};
				string url = Spanner2.Properties.Settings.Default.vrPlanograms + "/deleteprimitivegroup";
				Wait = true;
				using var response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(postData));
				if (response.IsSuccessStatusCode)
				{
					_ = await response.Content.ReadAsStringAsync();
					// The group is removed on the UI thread only when the server reports success.
					// On failure or an exception it stays in the list with no message.
					_ = Application.Current.Dispatcher.Invoke(() =>
					{
						return PrimitiveGroups.Remove(pg);
					});
				}
				else
				{
					_ = await response.Content.ReadAsStringAsync();
				}
			}
			catch
			{
			}
			if (wait) { Wait = false; }
		}


		private void Window_ContentRendered(object sender, EventArgs e)
		{
		}
	}
}
