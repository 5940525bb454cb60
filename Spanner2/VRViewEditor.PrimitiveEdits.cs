/*
 * Handles edits to a primitive's fields in the VR view editor and sends each change to the server
 * before the local object is updated. Text boxes, the colour picker and the image menu feed
 * ChangePrimitiveValue, ChangePrimitiveImage and DeletePrimitiveImage, and each of these posts to
 * an endpoint under the vrPlanograms setting. Packed fields such as XYZ, HWD, Rotations, Radii and
 * Repeat are URL-safe base64 byte arrays, so an edit decodes the array, replaces one slot,
 * re-encodes it and sends the whole field. When a value is rejected or fails, the handlers raise
 * PropertyChanged so bound controls re-read the unchanged model. Wait is set while requests to
 * change a value, change an image or delete a primitive are in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Convert = System.Convert;
using Globalization = System.Globalization;
using IO = System.IO;
using Conditional = System.Diagnostics.ConditionalAttribute;
using Regex = System.Text.RegularExpressions.Regex;
using Http = System.Net.Http;
using Uri = System.Uri;
using Array = System.Array;
using BindingFlags = System.Reflection.BindingFlags;
using Buffer = System.Buffer;
using Timer = System.Timers.Timer;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Stretch = System.Windows.Media.Stretch;
using DoubleCollection = System.Windows.Media.DoubleCollection;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using TreeView = System.Windows.Controls.TreeView;
using TreeViewItem = System.Windows.Controls.TreeViewItem;

namespace Spanner2;

public partial class VRViewEditor : System.ComponentModel.INotifyPropertyChanged
{
	#region Primitive

	/// <summary>
	/// Uses the text box's binding path to work out which primitive property was edited, so one
	/// handler can serve every primitive text box. Any decode or parse exception is caught below
	/// and passed to ProcessError.
	/// </summary>
	private void TextBox_Primitive_LostFocus(object sender, System.Windows.RoutedEventArgs e)
	{
		try
		{
			if (sender is TextBox tbx)
			{
				if (tbx.DataContext is VRPlanograms.PrimitiveObj vro)
				{
					if (tbx.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty) is System.Windows.Data.BindingExpression bde)
					{
						// The property is looked up by reflection from the binding's resolved
						// name, so that name must be a public property of PrimitiveObj.
						if (typeof(VRPlanograms.PrimitiveObj).GetProperty(bde.ResolvedSourcePropertyName) is System.Reflection.PropertyInfo pi)
						{
							if (pi.GetValue(vro) is var val)
							{
								if (val is double dbl)
								{
									// The six linear dimensions are stored together: X, Y and Z in
									// XYZ, and Height, Width and Depth in HWD, each as three
									// packed doubles.
									if (bde.ResolvedSourcePropertyName == nameof(VRPlanograms.PrimitiveObj.X) || bde.ResolvedSourcePropertyName == nameof(VRPlanograms.PrimitiveObj.Y) || bde.ResolvedSourcePropertyName == nameof(VRPlanograms.PrimitiveObj.Z) || bde.ResolvedSourcePropertyName == nameof(VRPlanograms.PrimitiveObj.Height) || bde.ResolvedSourcePropertyName == nameof(VRPlanograms.PrimitiveObj.Width) || bde.ResolvedSourcePropertyName == nameof(VRPlanograms.PrimitiveObj.Depth))
									{
										// The typed text is parsed as a physical measurement and
										// divided by 1,000,000 so it is on the same scale as the
										// stored double it is compared with.
										double newNum = MainWindow.SharedApp.PhysicalMeasurementToSpannerMeasurement(tbx.Text.Trim()) / 1000000.0;

										if (newNum != dbl)
										{
											// Only the one-letter names X, Y and Z are substrings
											// of "XYZ", so Height, Width and Depth select HWD.
											string xyzhwd = "XYZ".Contains(bde.ResolvedSourcePropertyName) ? "XYZ" : "HWD";
											// Turns URL-safe base64 back into standard base64, and
											// the loop below restores the stripped '=' padding.
											// For example, three doubles are 24 bytes, which
											// encode to 32 characters and need no padding.
											string encoded = ("XYZ".Contains(bde.ResolvedSourcePropertyName) ? vro.XYZ : vro.HWD).Replace("-", "+").Replace("_", "/");
											while (encoded.Length % 4 != 0) encoded += "=";
											byte[] byts = Convert.FromBase64String(encoded);
											// Every 8 bytes becomes one double, so a 24-byte field
											// gives a list of three.
											List<double> dbls = Enumerable.Range(0, byts.Length / 8).Select(i => BitConverter.ToDouble(byts, i * 8)).ToList();
											// The first letter of the property picks the slot: X
											// or H goes to 0, Y or W to 1, and Z or D to 2.
											// Editing Width therefore replaces dbls[1] in HWD.
											dbls[xyzhwd.IndexOf(bde.ResolvedSourcePropertyName.First().ToString())] = newNum;
											// Re-encodes in URL-safe form by swapping '/' and '+'
											// and dropping '=', which matches the format decoded
											// above.
											string encoded2 = Convert.ToBase64String(dbls.SelectMany(d => BitConverter.GetBytes(d)).ToArray()).Replace("/", "_").Replace("+", "-").Replace("=", string.Empty);
											ChangePrimitiveValue(vro, xyzhwd, encoded2);
										}
										else
										{
											// When nothing changed, the change event is still
											// raised so the text box rebinds and shows the
											// formatted stored value instead of the raw text.
											vro.CallPropertyChanged(bde.ResolvedSourcePropertyName);
										}
									}
									else if (bde.ResolvedSourcePropertyName.StartsWith("Rotate"))
									{
										// A trailing degree sign is allowed. Text that does not
										// parse, or gives infinity or NaN, is not saved.
										if (double.TryParse(tbx.Text.Trim().Replace("°", string.Empty), out double newNum) && double.IsFinite(newNum))
										{
											// Wraps into -180..180. For example, 370 becomes 10,
											// and -190 stays -190 after the remainder and then
											// becomes 170.
											newNum %= 360.0;
											while (newNum > 180.0) newNum -= 360.0;
											while (newNum < -180.0) newNum += 360.0;

											if (newNum != dbl)
											{
												// Rotations holds three packed Int16 values, 6 bytes
												// in all, which encode to 8 characters.
												string encoded = vro.Rotations.Replace("-", "+").Replace("_", "/");
												while (encoded.Length % 4 != 0) encoded += "=";
												byte[] byts = Convert.FromBase64String(encoded);
												List<short> shrts = Enumerable.Range(0, byts.Length / 2).Select(i => BitConverter.ToInt16(byts, i * 2)).ToList();
												// Rotations are stored as Int16 hundredths of a
												// degree, so 12.34° is saved as 1234. After wrapping
												// into -180..180 the largest value is 18000, which
												// fits in a short. The last letter of the property
												// name (X, Y or Z) picks the slot.
												shrts["XYZ".IndexOf(bde.ResolvedSourcePropertyName.Last().ToString())] = Convert.ToInt16(newNum * 100.0);
												string encoded2 = Convert.ToBase64String(shrts.SelectMany(i16 => BitConverter.GetBytes(i16)).ToArray()).Replace("/", "_").Replace("+", "-").Replace("=", string.Empty);
												ChangePrimitiveValue(vro, nameof(VRPlanograms.PrimitiveObj.Rotations), encoded2);
											}
											else
											{
												// The wrapped angle equals the current one, so the
												// text box is refreshed without a request.
												vro.CallPropertyChanged(bde.ResolvedSourcePropertyName);
											}
										}
										else
										{
											vro.CallPropertyChanged(bde.ResolvedSourcePropertyName);
										}
									}
									else if (bde.ResolvedSourcePropertyName.StartsWith(nameof(VRPlanograms.PrimitiveObj.Radius)))
									{
										// Radius and Radius2 use the same measurement parsing and
										// scaling as the linear dimensions.
										double newNum = MainWindow.SharedApp.PhysicalMeasurementToSpannerMeasurement(tbx.Text.Trim()) / 1000000.0;
										if (newNum != dbl)
										{
											string encoded = vro.Radii.Replace("-", "+").Replace("_", "/");
											while (encoded.Length % 4 != 0) encoded += "=";
											byte[] byts = Convert.FromBase64String(encoded);
											List<double> dbls = Enumerable.Range(0, byts.Length / 8).Select(i => BitConverter.ToDouble(byts, i * 8)).ToList();
											// Radii holds two doubles: a name ending in "2" edits
											// slot 1, and any other Radius name edits slot 0.
											if (bde.ResolvedSourcePropertyName.EndsWith("2")) dbls[1] = newNum; else dbls[0] = newNum;
											string encoded2 = Convert.ToBase64String(dbls.SelectMany(d => BitConverter.GetBytes(d)).ToArray()).Replace("/", "_").Replace("+", "-").Replace("=", string.Empty);
											ChangePrimitiveValue(vro, nameof(VRPlanograms.PrimitiveObj.Radii), encoded2);
										}
										else
										{
											vro.CallPropertyChanged(bde.ResolvedSourcePropertyName);
										}
									}
									else if (bde.ResolvedSourcePropertyName.StartsWith(nameof(VRPlanograms.PrimitiveObj.Repeat)))
									{
										if (double.TryParse(tbx.Text.Trim().Replace("°", string.Empty), out double newNum))
										{
											// The 0.01 to 655.35 range keeps newNum * 100 within
											// UInt16. For example, 655.35 becomes 65535, the
											// largest value that fits. Values outside the range
											// are refreshed away rather than saved.
											if (newNum != dbl && newNum >= 0.01 && newNum <= 655.35)
											{
												string encoded = vro.Repeat.Replace("-", "+").Replace("_", "/");
												while (encoded.Length % 4 != 0) encoded += "=";
												byte[] byts = Convert.FromBase64String(encoded);
												List<ushort> u16s = Enumerable.Range(0, byts.Length / 2).Select(i => BitConverter.ToUInt16(byts, i * 2)).ToList();
												// The last letter picks the slot, so RepeatX is slot
												// 0 and RepeatY is slot 1, each stored as
												// hundredths.
												u16s["XY".IndexOf(bde.ResolvedSourcePropertyName.Last().ToString())] = Convert.ToUInt16(newNum * 100.0);
												string encoded2 = Convert.ToBase64String(u16s.SelectMany(i16 => BitConverter.GetBytes(i16)).ToArray()).Replace("/", "_").Replace("+", "-").Replace("=", string.Empty);
												ChangePrimitiveValue(vro, nameof(VRPlanograms.PrimitiveObj.Repeat), encoded2);
											}
											else
											{
												vro.CallPropertyChanged(bde.ResolvedSourcePropertyName);
											}
										}
										else
										{
											vro.CallPropertyChanged(bde.ResolvedSourcePropertyName);
										}
									}
								}
								else
								{
									// Src is the only non-double property handled. Any other
									// binding just has its display refreshed.
									if (bde.ResolvedSourcePropertyName == nameof(VRPlanograms.PrimitiveObj.Src) && val is string str)
									{
										if (tbx.Text.Trim() != str)
										{
											string val2 = tbx.Text.Trim();
											// Trimmed text longer than 255 characters is cut to
											// its first 255 before it is sent.
											if (val2.Length > 255) val2 = val2.Substring(0, 255);

											ChangePrimitiveValue(vro, nameof(VRPlanograms.PrimitiveObj.Src), val2);
										}
										else
										{
											vro.CallPropertyChanged(bde.ResolvedSourcePropertyName);
										}
									}
									else
									{
										vro.CallPropertyChanged(bde.ResolvedSourcePropertyName);
									}
								}
							}
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			MainWindow.SharedApp.ProcessError(ex);
		}
	}

	/// <summary>
	/// Posts one column change for a primitive and copies the value onto the local object only
	/// after the server accepts it. Callers do not await it, so every failure is handled inside.
	/// </summary>
	async Task ChangePrimitiveValue(VRPlanograms.PrimitiveObj primitive, string propertyName, string value)
	{
		try
		{
			string clearSRC;
			if (propertyName == nameof(VRPlanograms.PrimitiveObj.Type))
			{
				// Switching the type to or from "text" asks the server to clear the source, and on
				// success the local Src and Img are cleared too.
				if (primitive.Type == "text" || value == "text")
				{
					clearSRC = "Y";
				}
				else
				{
					clearSRC = "N";
				}
			}
			else
			{
				clearSRC = "N";
			}

			string url;
			url = Properties.Settings.Default.vrPlanograms + "/changeprimitivevalue";

			string radii2;
			// Editing a radius also resizes any of Height, Width or Depth that exactly equals
			// twice the old radius, which the server receives in r2.
			if (propertyName == nameof(VRPlanograms.PrimitiveObj.Radii))
			{
				double radius = primitive.Radius;
				if (primitive.Height == (radius * 2) || primitive.Width == (radius * 2) || primitive.Depth == (radius * 2))
				{
					string encoded = value.Replace("-", "+").Replace("_", "/");
					while (encoded.Length % 4 != 0) encoded += "=";
					// Only the first double of the new Radii value is read, so the extra resizing
					// follows Radius and never Radius2.
					double newRadius = BitConverter.ToDouble(Convert.FromBase64String(encoded));

					// r2 is an HWD field in Height, Width, Depth order. For example, with radius
					// 0.5, HWD (1, 2, 1) and a new radius of 0.75, r2 holds (1.5, 2, 1.5). Locally
					// only the named property is set here.
					radii2 = Convert.ToBase64String(new List<double>() { (primitive.Height == (radius * 2) ? (newRadius * 2) : primitive.Height), (primitive.Width == (radius * 2) ? (newRadius * 2) : primitive.Width), (primitive.Depth == (radius * 2) ? (newRadius * 2) : primitive.Depth) }.SelectMany(d => BitConverter.GetBytes(d)).ToArray()).Replace("/", "_").Replace("+", "-").Replace("=", string.Empty);
				}
				else
				{
					radii2 = string.Empty;
				}
			}
			else
			{
				radii2 = string.Empty;
			}

			// r2 is sent as an empty string whenever no dimension is resized.
			Dictionary<string, string> data = new()
			{
				{"usr", Installation! },
				{"g", Properties.Settings.Default.guid },
				{"id", primitive.ID! },
				{"col", propertyName },
				{"val", value },
				{"clearSRC", clearSRC },
				{"r2", radii2 }
			};

			Wait = true;
			// The post runs asynchronously, so the local updates are marshalled back to the UI
			// thread through the dispatcher.
			using (Http.HttpResponseMessage response = await App.WebClient.PostAsync(url, new Http.FormUrlEncodedContent(data)))
			{
				if (response.IsSuccessStatusCode)
				{
					System.Windows.Application.Current.Dispatcher.Invoke(() =>
					{
						try
						{
							// Sets the packed string property by name. A property without a
							// setter, or an unknown name, is ignored silently.
							primitive.GetType().GetProperty(propertyName)?.SetValue(primitive, value);
						}
						catch
						{
						}
						if (clearSRC == "Y")
						{
							primitive.Src = string.Empty;
							primitive.Img = null;
						}
					});
				}
				else
				{
					string respst = await response.Content.ReadAsStringAsync();

					System.Windows.Application.Current.Dispatcher.Invoke(() =>
					{
						// On a failed response the model was not touched, so change events for the
						// derived properties make bound controls show the old values again.
						switch (propertyName)
						{
							case nameof(VRPlanograms.PrimitiveObj.Type):
							case nameof(VRPlanograms.PrimitiveObj.Src):
								primitive.CallPropertyChanged(propertyName);
								break;
							case nameof(VRPlanograms.PrimitiveObj.XYZ):
								primitive.CallPropertyChanged(nameof(VRPlanograms.PrimitiveObj.X));
								primitive.CallPropertyChanged(nameof(VRPlanograms.PrimitiveObj.Y));
								primitive.CallPropertyChanged(nameof(VRPlanograms.PrimitiveObj.Z));
								break;
							case nameof(VRPlanograms.PrimitiveObj.HWD):
								primitive.CallPropertyChanged(nameof(VRPlanograms.PrimitiveObj.Height));
								primitive.CallPropertyChanged(nameof(VRPlanograms.PrimitiveObj.Width));
								primitive.CallPropertyChanged(nameof(VRPlanograms.PrimitiveObj.Depth));
								break;
							case nameof(VRPlanograms.PrimitiveObj.Rotations):
								primitive.CallPropertyChanged(nameof(VRPlanograms.PrimitiveObj.RotateX));
								primitive.CallPropertyChanged(nameof(VRPlanograms.PrimitiveObj.RotateY));
								primitive.CallPropertyChanged(nameof(VRPlanograms.PrimitiveObj.RotateZ));
								break;
							case nameof(VRPlanograms.PrimitiveObj.Radii):
								primitive.CallPropertyChanged(nameof(VRPlanograms.PrimitiveObj.Radius));
								primitive.CallPropertyChanged(nameof(VRPlanograms.PrimitiveObj.Radius2));
								break;
							case nameof(VRPlanograms.PrimitiveObj.Repeat):
								primitive.CallPropertyChanged(nameof(VRPlanograms.PrimitiveObj.RepeatX));
								primitive.CallPropertyChanged(nameof(VRPlanograms.PrimitiveObj.RepeatY));
								break;
							case nameof(VRPlanograms.PrimitiveObj.Color):
								primitive.CallPropertyChanged(nameof(VRPlanograms.PrimitiveObj.Color9));
								break;
						}
					});
				}
			}
		}
		catch (Exception ex)
		{
			System.Windows.Application.Current.Dispatcher.Invoke(() =>
			{
				// After an exception the affected field is unknown, so every displayed primitive
				// property is refreshed.
				foreach (string name in new[] { nameof(VRPlanograms.PrimitiveObj.Type), nameof(VRPlanograms.PrimitiveObj.Src), nameof(VRPlanograms.PrimitiveObj.X), nameof(VRPlanograms.PrimitiveObj.Y), nameof(VRPlanograms.PrimitiveObj.Z), nameof(VRPlanograms.PrimitiveObj.Height), nameof(VRPlanograms.PrimitiveObj.Width), nameof(VRPlanograms.PrimitiveObj.Depth), nameof(VRPlanograms.PrimitiveObj.RotateX), nameof(VRPlanograms.PrimitiveObj.RotateY), nameof(VRPlanograms.PrimitiveObj.RotateZ), nameof(VRPlanograms.PrimitiveObj.Radius), nameof(VRPlanograms.PrimitiveObj.Radius2), nameof(VRPlanograms.PrimitiveObj.RepeatX), nameof(VRPlanograms.PrimitiveObj.RepeatY), nameof(VRPlanograms.PrimitiveObj.Color9) })
				{
					primitive.CallPropertyChanged(name);
				}
			});
			MainWindow.SharedApp.ProcessError(ex);
		}
		// Wait is cleared after both success and caught failure, but only when the wait field is
		// still set.
		if (wait)
		{
			Wait = false;
		}
	}

	/// <summary>
	/// Shows Delete only when the primitive has an image, and Paste only when the clipboard holds
	/// one. Menu items are matched by their string Tag.
	/// </summary>
	private void ContextMenu_PrimitiveImage_Opened(object sender, System.Windows.RoutedEventArgs e)
	{
		try
		{
			if (sender is ContextMenu cmu && cmu.DataContext is VRPlanograms.PrimitiveObj vro)
			{
				List<System.Windows.Controls.MenuItem> mis = cmu.Items.OfType<System.Windows.Controls.MenuItem>().Where(mi => mi.Tag is string).ToList();

				System.Windows.Controls.MenuItem? delete = mis.FirstOrDefault(mi => (string)mi.Tag == "Delete");
				if (delete != null)
				{
					delete.Visibility = vro.Img == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
				}

				System.Windows.Controls.MenuItem? paste = mis.FirstOrDefault(mi => (string)mi.Tag == "Paste");
				if (paste != null)
				{
					paste.Visibility = System.Windows.Clipboard.ContainsImage() ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
				}
			}
		}
		catch (Exception ex)
		{
			MainWindow.SharedApp.ProcessError(ex);
		}
	}

	/// <summary>
	/// Chooses the image action from the clicked item's Tag. Open and Paste load a bitmap, resize
	/// it with POTImage and upload it, while Delete only runs if there is an image.
	/// </summary>
	private void MenuItem_PrimitiveImage_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		try
		{
			if (sender is System.Windows.Controls.MenuItem mi && mi.DataContext is VRPlanograms.PrimitiveObj vro)
			{
				if (mi.Tag is string str)
				{
					if (str == "Open")
					{
						if (MainWindow.SharedApp.OpenImage() is System.Windows.Media.Imaging.BitmapSource bms)
						{
							bms = ImageManipulation.POTImage(bms);
							ChangePrimitiveImage(vro, bms);
						}
					}
					else if (str == "Paste")
					{
						if (System.Windows.Clipboard.GetImage() is System.Windows.Media.Imaging.BitmapSource bms)
						{
							bms = ImageManipulation.POTImage(bms);
							ChangePrimitiveImage(vro, bms);
						}
					}
					else if (str == "Delete" || str == "delete")
					{
						if (vro.Img != null)
						{
							DeletePrimitiveImage(vro);
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			MainWindow.SharedApp.ProcessError(ex);
		}
	}

	/// <summary>
	/// Asks the server to clear the primitive's image by posting hasFile "N" with an empty src.
	/// Only Src is cleared locally, and errors are swallowed without any message.
	/// </summary>
	async Task DeletePrimitiveImage(VRPlanograms.PrimitiveObj primitive)
	{
		try
		{
			string url;
			url = Properties.Settings.Default.vrPlanograms + "/primitiveimage";

			Dictionary<string, string> data = new()
			{
				{"usr", Installation! },
				{"g", Properties.Settings.Default.guid },
				{"hasFile", "N" },
				{"id", primitive.ID! },
				{"src", string.Empty }
			};

			using (Http.HttpResponseMessage response = await App.WebClient.PostAsync(url, new Http.FormUrlEncodedContent(data)))
			{
				if (response.IsSuccessStatusCode)
				{
					System.Windows.Application.Current.Dispatcher.Invoke(() => primitive.Src = string.Empty);
				}
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Uploads a bitmap as a multipart form and, on success, caches it and points the primitive's
	/// Src at its code.
	/// </summary>
	async Task ChangePrimitiveImage(VRPlanograms.PrimitiveObj primitive, System.Windows.Media.Imaging.BitmapSource bms)
	{
		try
		{
			string url;
			url = Properties.Settings.Default.vrPlanograms + "/primitiveimage";

			// The image passes through POTImage again here, so callers that already ran it send a
			// bitmap processed twice.
			bms = ImageManipulation.POTImage(bms);
			string src = ImageManipulation.RepeatableImageCode(bms);
			// The code's last character picks the format. For example, a code "abc123j" gives the
			// file name "abc123.jpg", and any other final character gives a .png name.
			string fileName = src[..^1] + (src.EndsWith("j") ? ".jpg" : ".png");
			// The bytes and MIME type are PNG only for a final 'p', and JPEG for every other
			// ending.
			byte[] bytes = src.EndsWith("p") ? ImageManipulation.ConvertBitmapSourceToPngBytes(bms) : ImageManipulation.ConvertBitmapSourceToJpgBytes(bms);
			string mime = src.EndsWith("p") ? "image/png" : "image/jpeg";

			using (Http.MultipartFormDataContent form = new())
			{
				using (Http.ByteArrayContent byteContent = new(bytes))
				{
					byteContent.Headers.ContentType = new Http.Headers.MediaTypeHeaderValue(mime);
					form.Add(byteContent, "file", fileName);
					form.Add(new Http.StringContent(Installation!), "usr");
					form.Add(new Http.StringContent(Properties.Settings.Default.guid!), "g");
					form.Add(new Http.StringContent("Y"), "hasFile");
					form.Add(new Http.StringContent(primitive.ID!), "id");
					form.Add(new Http.StringContent(src), "src");

					Wait = true;
					using (Http.HttpResponseMessage response = await App.WebClient.PostAsync(url, form))
					{
						if (response.IsSuccessStatusCode)
						{
							// The bitmap is cached in the first open VRPlanograms window under its
							// file name. An existing entry is kept, so a repeated upload does not
							// throw on Add.
							if (System.Windows.Application.Current.Windows.OfType<VRPlanograms>().FirstOrDefault() is VRPlanograms vrp)
							{
								if (!vrp.Images.ContainsKey(fileName))
								{
									vrp.Images.Add(fileName, bms);
								}
							}
							primitive.Src = src;
						}
						else
						{
							// A failed upload leaves Src unchanged and shows nothing.
							string respst = await response.Content.ReadAsStringAsync();

						}
					}
				}
			}
		}
		catch
		{
		}
		if (wait)
		{
			Wait = false;
		}
	}

	/// <summary>
	/// Sends a colour change only when the picker's string differs from the stored one.
	/// </summary>
	private void ColourPicker_Primitive_ColourChanged(object sender, System.Windows.RoutedEventArgs e)
	{
		try
		{
			if (sender is ColourPicker cp && cp.DataContext is VRPlanograms.PrimitiveObj vro)
			{
				if (vro.Color != cp.Colour)
				{
					try
					{
						System.Windows.Media.Color c1 = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(vro.Color);
						System.Windows.Media.Color c2 = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(cp.Colour);
						// When both strings parse, only red, green and blue are compared, so an
						// alpha-only difference or a different spelling of the same colour is not
						// sent.
						if (c1.R != c2.R || c1.G != c2.G || c1.B != c2.B)
						{
							ChangePrimitiveValue(vro, nameof(VRPlanograms.PrimitiveObj.Color), cp.Colour);
						}
					}
					catch
					{
						// If either string cannot be parsed as a colour, the picker's value is
						// sent without comparison.
						ChangePrimitiveValue(vro, nameof(VRPlanograms.PrimitiveObj.Color), cp.Colour);
					}
				}
			}
		}
		catch (Exception ex)
		{
			MainWindow.SharedApp.ProcessError(ex);
		}
	}

	#endregion

	/// <summary>
	/// Deletes a primitive on the server, and on success removes it from VRView.Primitives on the
	/// UI thread. Failures leave the list unchanged and are ignored.
	/// </summary>
	async Task DeletePrimitive(VRPlanograms.PrimitiveObj primitive)
	{
		try
		{
			string url;
			url = Properties.Settings.Default.vrPlanograms + "/deleteprimitive";

			Dictionary<string, string> data = new()
			{
				{"usr", Installation! },
				{"g", Properties.Settings.Default.guid },
				{"id", primitive.ID! }
			};

			Wait = true;
			using (Http.HttpResponseMessage response = await App.WebClient.PostAsync(url, new Http.FormUrlEncodedContent(data)))
			{
				if (response.IsSuccessStatusCode)
				{
					System.Windows.Application.Current.Dispatcher.Invoke(() => VRView!.Primitives.Remove(primitive));
				}
			}
		}
		catch
		{
		}
		if (wait)
		{
			Wait = false;
		}
	}

	private void JellyButtonMaroon_DeletePrimitive_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		try
		{
			if (sender is System.Windows.FrameworkElement fe && fe.DataContext is VRPlanograms.PrimitiveObj vro)
			{
				// Not awaited, so the click handler returns before the request completes.
				DeletePrimitive(vro);
			}
		}
		catch (Exception ex)
		{
			MainWindow.SharedApp.ProcessError(ex);
		}
	}

	private void JellyButton_GroupPrimitives_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		try
		{
			// The guard matters because Min and Max below throw on an empty sequence.
			if (VRView!.Primitives.Count > 0)
			{
				// clone all the primitives and set them to have a new parent ID and new IDs for themselves
				List<VRPlanograms.PrimitiveObj> prims = VRView.Primitives.Select(pr => pr.Clone()).ToList();
				// The clones get fresh random 12-character lowercase IDs and share one new parent
				// ID. The originals stay in VRView.Primitives unchanged.
				string parentID = ToolkitFunctions.RandUpperSafeString(12).ToLower();
				prims.ForEach(pr => { pr.ID = ToolkitFunctions.RandUpperSafeString(12).ToLower(); pr.ParentID = parentID; });
				// get the current minimums for all primitives and then subtract these from the values for each one to bring everything next to the base of the floor
				List<Tuple<System.Windows.Media.Media3D.Vector3D, System.Windows.Media.Media3D.Vector3D>> bnds = prims.Select(pr => pr.GetBounds()).ToList();
				double minUnitsX = bnds.Min(b => b.Item1.X);
				double minUnitsY = bnds.Min(b => b.Item1.Y);
				double minUnitsZ = bnds.Min(b => b.Item1.Z);
				// Shifting by the smallest bound moves the group's minimum corner to the origin.
				// For example, minimum X values of 2 and 5 shift everything by -2.
				prims.ForEach(pr => { pr.X -= minUnitsX; pr.Y -= minUnitsY; pr.Z -= minUnitsZ; });
				// get the length, width and height
				bnds = prims.Select(pr => pr.GetBounds()).ToList();
				// After the shift, the largest maximum corner on each axis is the group's extent.
				// In the example above, a maximum X of 8 becomes a length of 6.
				double length = bnds.Max(b => b.Item2.X);
				double width = bnds.Max(b => b.Item2.Y);
				// The encoded field below pairs each extent with a leading 0.0, giving six doubles
				// in the order length, width, height.
				double height = bnds.Max(b => b.Item2.Z);
				// encode the length, width and height
				string wdh = Convert.ToBase64String(new List<double>() { 0.0, length, 0.0, width, 0.0, height }.SelectMany(dbl => BitConverter.GetBytes(dbl)).ToArray()).Replace("/", "_").Replace("+", "-").Replace("=", string.Empty);
				// create the primitives
				CreatePrimitivesGroup(prims, parentID, wdh);
			}
		}
		catch (Exception ex)
		{
			MainWindow.SharedApp.ProcessError(ex);
		}
	}
}
