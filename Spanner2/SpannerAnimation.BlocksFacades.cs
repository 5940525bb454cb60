/*
 * Handles the editing events for animation blocks and facades in this window. Block handlers
 * manage one face image at a time through a context menu, reorder or delete entries in Ani.Blocks,
 * and write dimension and angle edits back to the bound PointOfSaleObj. Facade handlers work on
 * every element of a FacadeObj. They copy images to opposite or empty faces, rotate the facade by
 * 90 degrees, or mirror it along Z. Three of them first call FacadeExpandDepths to stretch certain
 * elements back to what lies below them. Each handler catches its own exceptions and passes them
 * to MainWindow.SharedApp.ProcessError.
 */
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Identity.Client;
using Microsoft.Win32;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Numerics;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Path = System.IO.Path;
using Image = System.Windows.Controls.Image;

namespace Spanner2
{
    public partial class SpannerAnimation : Window, INotifyPropertyChanged, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Takes the action from the clicked item's string Tag. The face number comes from the Tag
        /// of the grid that opened the menu, and the block comes from that grid's DataContext. If
        /// any cast or parse fails, the handler does nothing and shows no message.
        /// </summary>
        private void MenuItem_BlockImages_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem menuItem)
                {
                    if (menuItem.Parent is ContextMenu contextMenu && menuItem.Tag is string)
                    {
                        // The grid Tag must parse as an int. A non-numeric Tag skips every action.
                        if (contextMenu.PlacementTarget is Grid grid && grid.Tag is string && int.TryParse((string)grid.Tag, out int faceId) &&
                          grid.DataContext is PointOfSaleObj pos)
                        {
                            // This is the Image control inside the grid. It is null when the grid
                            // has no Image child.
                            var image = grid.Children.OfType<Image>().FirstOrDefault();
                            switch ((string)menuItem.Tag)
                            {
                                case "Load":
                                    // Only a BitmapSource result is stored. Any other result
                                    // leaves the block's images unchanged.
                                    if (Ani.Doc.App.OpenImage() is BitmapSource bitmapSource)
                                    {
                                        // Checking ContainsKey first lets the same code replace an
                                        // existing face image or add a new entry, so Add never
                                        // meets a duplicate key.
                                        if (pos.Images.ContainsKey(faceId))
                                        {
                                            pos.Images[faceId] = bitmapSource;
                                        }
                                        else
                                        {
                                            pos.Images.Add(faceId, bitmapSource);
                                        }

                                        // UpdateTarget makes this Image control re-read its bound
                                        // source at once. UpdateFaceImageSources then rebuilds the
                                        // block's own face sources from the dictionary.
                                        var expression = image.GetBindingExpression(Image.SourceProperty);
                                        expression?.UpdateTarget();
                                        pos.UpdateFaceImageSources();
                                    }
                                    break;
                                case "Copy":
                                    // Copy has no effect when this face has no stored image.
                                    if (pos.Images.ContainsKey(faceId))
                                    {
                                        Clipboard.SetImage(pos.Images[faceId]);
                                    }
                                    break;
                                case "Paste":
                                    // Paste only acts when the clipboard holds an image. Otherwise
                                    // the face keeps whatever it had.
                                    if (Clipboard.ContainsImage())
                                    {
                                        if (pos.Images.ContainsKey(faceId))
                                        {
                                            pos.Images[faceId] = Clipboard.GetImage();
                                        }
                                        else
                                        {
                                            pos.Images.Add(faceId, Clipboard.GetImage());
                                        }
                                        // The binding refresh is skipped when the grid holds no
                                        // Image control, but the block's face sources are still
                                        // rebuilt.
                                        if (image is not null)
                                        {
                                            var expression = image.GetBindingExpression(Image.SourceProperty);
                                            expression?.UpdateTarget();
                                        }
                                        pos.UpdateFaceImageSources();
                                    }
                                    break;
                                case "Clear":
                                    // Clearing an empty face does nothing, so no refresh is
                                    // raised.
                                    if (pos.Images.ContainsKey(faceId))
                                    {
                                        pos.Images.Remove(faceId);
                                        if (image is not null)
                                        {
                                            var expression = image.GetBindingExpression(Image.SourceProperty);
                                            expression?.UpdateTarget();
                                        }
                                        pos.UpdateFaceImageSources();
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from dialogs, the clipboard or the block update all end here instead of
                // escaping the click handler.
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Moves the clicked block within Ani.Blocks according to the button Tag: "Up", "Down" or
        /// "Delete". A block not found in the list gives index -1 and is ignored.
        /// </summary>
        private void Button_MoveBlock_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.DataContext is PointOfSaleObj block)
                {
                    var currentIndex = Ani.Blocks.IndexOf(block);
                    if (currentIndex > -1 && button.Tag is not null && button.Tag is string)
                    {
                        switch ((string)button.Tag)
                        {
                            case "Up":
                                // Up is ignored at index 0. Removing and then inserting at
                                // currentIndex - 1 swaps the block with its predecessor. For
                                // example, with [A,B,C] and B at index 1, removal gives [A,C] and
                                // inserting at 0 gives [B,A,C].
                                if (currentIndex > 0)
                                {
                                    Ani.Blocks.Remove(block);
                                    Ani.Blocks.Insert(currentIndex - 1, block);
                                }
                                break;
                            case "Down":
                                // Down is ignored at the last index. With [A,B,C] and B at index
                                // 1, removal gives [A,C] and inserting at 2 gives [A,C,B].
                                if (currentIndex < (Ani.Blocks.Count - 1))
                                {
                                    Ani.Blocks.Remove(block);
                                    Ani.Blocks.Insert(currentIndex + 1, block);
                                }
                                break;
                            case "Delete":
                                // Delete removes the block at once, with no confirmation step.
                                Ani.Blocks.Remove(block);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        private void JellyButton_SaveEnvironment_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The filter and title are built from SpannerLanguage strings, so they follow the
                // current UI language. AddExtension with DefaultExt appends .spanner-environment
                // when the user types a bare name.
                SaveFileDialog saveFileDialog = new()
                {
                    AddExtension = true,
                    Filter = "Spanner " + SpannerLanguage.Animation + " " + SpannerLanguage.Environment + " " + SpannerLanguage.Files + "|*.spanner-environment",
                    DefaultExt = "spanner-environment",
                    Title = SpannerLanguage.Save + " " + SpannerLanguage.Environment + " " + SpannerLanguage.File
                };

                // ShowDialog returns a nullable bool. Only an explicit true writes the file;
                // cancelling or closing the dialog writes nothing.
                if (saveFileDialog.ShowDialog() is true)
                {
                    Ani.WriteOutEnvironmentFile(saveFileDialog.FileName);
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        private void JellyButton_LoadEnvironment_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This uses the same extension filter as the save dialog, so only files saved by
                // that handler are offered by default.
                OpenFileDialog openFileDialog = new()
                {
                    AddExtension = true,
                    Filter = "Spanner " + SpannerLanguage.Animation + " " + SpannerLanguage.Environment + " " + SpannerLanguage.Files + "|*.spanner-environment",
                    DefaultExt = "spanner-environment",
                    Title = SpannerLanguage.Open + " " + SpannerLanguage.Environment + " " + SpannerLanguage.File
                };

                if (openFileDialog.ShowDialog() is true)
                {
                    // The current animation is passed in, so the file's contents are applied to
                    // Ani and not to a new object.
                    Ani.Doc.App.ReadEnvironmentFile(Ani, openFileDialog.FileName);
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Commits a dimension text box on lost focus. It finds which PointOfSaleObj property the
        /// box is bound to and sends the typed text through the measurement converter. It then
        /// calls the matching Set_ method, which lets the block recompute its face points.
        /// </summary>
        private void TextBox_BlockDimension_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox textBox)
                {
                    if (textBox.DataContext is PointOfSaleObj block)
                    {
                        var textBoxBinding = textBox.GetBindingExpression(TextBox.TextProperty);

                        // ResolvedSourcePropertyName is the bound property's name. Reflection uses
                        // it to read the current value, so one handler serves all six dimension
                        // boxes.
                        if (textBoxBinding is not null && textBoxBinding.ResolvedSourcePropertyName is not null)
                        {
                            // GetProperty returns null for an unknown name, which the next check
                            // treats as nothing to do.
                            PropertyInfo textBoxProperty = typeof(PointOfSaleObj).GetProperty(textBoxBinding.ResolvedSourcePropertyName);
                            if (textBoxProperty != default)
                            {
                                var property = textBoxProperty.GetValue(block);
                                // Only properties of type long are handled. Boxes bound to
                                // properties of other types fall through without any change.
                                if (textBoxProperty.PropertyType.Name == "Int64" && property is not null && property is long)
                                {
                                    // The typed text becomes a long in internal units here. If
                                    // parsing fails, the exception goes to the catch below and the
                                    // block is unchanged.
                                    var newValue = Ani.Doc.App.PhysicalMeasurementToSpannerMeasurement(textBox.Text);
                                    // An unchanged value skips the setter and the face-point
                                    // rebuild. Retyping the same figure in another format costs
                                    // nothing.
                                    if ((long)property != newValue)
                                    {
                                        switch (textBoxBinding.ResolvedSourcePropertyName)
                                        {
                                            case nameof(PointOfSaleObj.X):
                                                block.Set_x(newValue);
                                                break;
                                            case nameof(PointOfSaleObj.Y):
                                                block.Set_y(newValue);
                                                break;
                                            case nameof(PointOfSaleObj.Z):
                                                block.Set_z(newValue);
                                                break;
                                            case nameof(PointOfSaleObj.Height):
                                                block.Set_height(newValue);
                                                break;
                                            case nameof(PointOfSaleObj.Width):
                                                block.Set_width(newValue);
                                                break;
                                            case nameof(PointOfSaleObj.Depth):
                                                block.Set_depth(newValue);
                                                break;
                                        }

                                        // Face points are rebuilt after any changed value. A long
                                        // property that is not one of the six listed names still
                                        // triggers this rebuild, though nothing was set.
                                        block.UpdateFacePoints();
                                    }

                                    // This is raised even when the value is unchanged, so the box
                                    // re-reads the stored value and shows it in its formatted form
                                    // instead of the raw typed text.
                                    block.CallPropertyChanged(textBoxBinding.ResolvedSourcePropertyName);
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
        /// Only the two angle description properties are refreshed here. The angle values
        /// themselves are left to the text box binding.
        /// </summary>
        private void TextBox_BlockAngle_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox textBox && textBox.DataContext is PointOfSaleObj block)
                {
                    block.CallPropertyChanged(nameof(block.AngleDownDesc));
                    block.CallPropertyChanged(nameof(block.AngleRightDesc));
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Copies each face image of every facade element to the opposite face: 1 to 6, 2 to 5, 3
        /// to 4, and the reverse. A copy only fills faces that have no entry. For example, faces
        /// {1:A, 2:B} become {1:A, 2:B, 5:B, 6:A}. If face 6 already holds C, face 1's A is not
        /// copied over it.
        /// </summary>
        private void JellyButton_OppsiteImageReflect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is JellyButton jellyButton)
                {
                    if (jellyButton.DataContext is FacadeObj facadeObj)
                    {
                        if (facadeObj.Facades.Count > 0)
                        {
                            // Depths are expanded first, so the face points rebuilt below already
                            // reflect the stretched elements.
                            FacadeExpandDepths(facadeObj);

                            foreach (Tuple<string, PointOfSaleObj> facadeElement in facadeObj.Facades)
                            {
                                // OrderBy buffers the dictionary's entries when enumeration
                                // starts. Adding opposite faces inside the loop therefore does not
                                // disturb the iteration, and newly added faces are not copied back
                                // again.
                                var images = facadeElement.Item2.Images.OrderBy(fn => fn.Key);
                                foreach (var image in images)
                                {
                                    switch (image.Key)
                                    {
                                        case 1:
                                            if (!facadeElement.Item2.Images.ContainsKey(6))
                                            {
                                                facadeElement.Item2.Images.Add(6, image.Value);
                                            }
                                            break;
                                        case 2:
                                            if (!facadeElement.Item2.Images.ContainsKey(5))
                                            {
                                                facadeElement.Item2.Images.Add(5, image.Value);
                                            }
                                            break;
                                        case 3:
                                            if (!facadeElement.Item2.Images.ContainsKey(4))
                                            {
                                                facadeElement.Item2.Images.Add(4, image.Value);
                                            }
                                            break;
                                        case 4:
                                            if (!facadeElement.Item2.Images.ContainsKey(3))
                                            {
                                                facadeElement.Item2.Images.Add(3, image.Value);
                                            }
                                            break;
                                        case 5:
                                            if (!facadeElement.Item2.Images.ContainsKey(2))
                                            {
                                                facadeElement.Item2.Images.Add(2, image.Value);
                                            }
                                            break;
                                        case 6:
                                            if (!facadeElement.Item2.Images.ContainsKey(1))
                                            {
                                                facadeElement.Item2.Images.Add(1, image.Value);
                                            }
                                            break;
                                    }
                                }
                                // Points, sources and brushes are rebuilt for every element,
                                // including elements where no face changed.
                                facadeElement.Item2.UpdateFacePoints();
                                facadeElement.Item2.UpdateFaceImageSources();
                                facadeElement.Item2.UpdateFaceBrushes();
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
        /// For each facade element with at least one non-null image, fills every missing face from
        /// 1 to 6 with the image of the lowest-numbered non-null face. For example, {3:A, 5:B}
        /// gains 1, 2, 4 and 6, each set to A. Faces that already have an entry keep it, even when
        /// that entry is null.
        /// </summary>
        private void JellyButton_ImagePropogate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is JellyButton jellyButton)
                {
                    if (jellyButton.DataContext is FacadeObj facadeObj)
                    {
                        if (facadeObj.Facades.Count > 0)
                        {
                            FacadeExpandDepths(facadeObj);

                            foreach (Tuple<string, PointOfSaleObj> facadeElement in facadeObj.Facades.OrderByDescending(f => f.Item2.Z))
                            {
                                // Elements with no non-null image are skipped and are not
                                // refreshed.
                                if (facadeElement.Item2.Images.Any(img => img.Value is not null))
                                {
                                    var firstImage = facadeElement.Item2.Images.Where(img => img.Value is not null).OrderBy(img => img.Key).First().Value;
                                    for (int key = 1; key <= 6; key++)
                                    {
                                        if (!facadeElement.Item2.Images.ContainsKey(key))
                                        {
                                            facadeElement.Item2.Images.Add(key, firstImage);
                                        }
                                    }
                                    facadeElement.Item2.UpdateFacePoints();
                                    facadeElement.Item2.UpdateFaceImageSources();
                                    facadeElement.Item2.UpdateFaceBrushes();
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
        /// Works only when the facade's rotation is 0 and needs at least one element, because Min
        /// throws on an empty sequence. The callers check Count &gt; 0 first. Each element whose
        /// Depth is exactly 1000 and whose Z is beyond the smallest encapsulated Z2 is stretched
        /// backwards. Z drops and Depth grows by the same amount, so Z + Depth, the far edge, stays
        /// where it was.
        /// </summary>
        private void FacadeExpandDepths(FacadeObj facade)
        {
            if (facade.rotation == 0)
            {
                // minZ is the smallest encapsulated Z2 among all elements, the deepest back edge
                // in the facade. Elements with nothing behind them are stretched to it.
                var minZ = facade.Facades.Min(f => f.Item2.encapsulate.Z2);

                foreach (var facadeElement in facade.Facades.Select(f => f.Item2))
                {
                    if (facadeElement.Depth == 1000 && facadeElement.Z > minZ)
                    {
                        // This collects the elements that lie wholly behind this one in Z and
                        // overlap it in both X and Y. The other element's X/X2 and Y are compared
                        // against this element's encapsulated bounds.
                        var belowElements = facade.Facades.Where(f =>
                            f.Item2.encapsulate.Z2 < facadeElement.encapsulate.Z &&
                            f.Item2.X2 > facadeElement.encapsulate.X &&
                            f.Item2.X < facadeElement.encapsulate.X2 &&
                            f.Item2.encapsulate.Y2 > facadeElement.encapsulate.Y &&
                            f.Item2.Y < facadeElement.encapsulate.Y2).ToList();

                        if (belowElements.Count == 0)
                        {
                            // With nothing behind it, the element is stretched back to minZ. For
                            // example, encapsulate.Z 4000 with minZ 1000 gives a difference of
                            // 3000, so Z falls by 3000 and Depth rises from 1000 to 4000.
                            if (facadeElement.encapsulate.Z > minZ)
                            {
                                var difference = facadeElement.encapsulate.Z - minZ;
                                facadeElement.Z -= difference;
                                facadeElement.Depth += difference;
                            }
                        }
                        else
                        {
                            // The element stops at the nearest element behind it, the one with the
                            // largest Z2. The filter requires that Z2 be below this element's
                            // encapsulated Z, so the difference is always positive. For example,
                            // Z2 values of 2000 and 3500 against encapsulate.Z 5000 give a
                            // difference of 1500.
                            var valueToAdjustTo = belowElements.OrderBy(fn => fn.Item2.encapsulate.Z2).Last();
                            var difference = facadeElement.encapsulate.Z - valueToAdjustTo.Item2.encapsulate.Z2;
                            facadeElement.Z -= difference;
                            facadeElement.Depth += difference;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Rotates every facade element by 90 degrees about the vertical axis and remaps its faces
        /// to match. The facade's own position is saved and set to zero while the elements change,
        /// then restored. Bound bounds and the rotation description are notified afterwards.
        /// </summary>
        private void JellyButton_RotateFacade90_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is JellyButton jellyButton)
                {
                    if (jellyButton.DataContext is FacadeObj facadeObj)
                    {
                        if (facadeObj.Facades.Count > 0)
                        {
                            FacadeExpandDepths(facadeObj);

                            long facadeLocationX = facadeObj.X;
                            long facadeLocationZ = facadeObj.Z;

                            facadeObj.X = 0;
                            facadeObj.Z = 0;

                            foreach (Tuple<string, PointOfSaleObj> facadeElement in facadeObj.Facades)
                            {
                                var block = facadeElement.Item2;
                                // Maps (X, Z) to (Z, -X) and swaps Width with Depth. For example,
                                // X 100, Z 300, Width 50, Depth 20 becomes X 300, Z -100, Width
                                // 20, Depth 50.
                                long newX = block.Z;
                                long newZ = -block.X;
                                long newDepth = block.Width;
                                long newWidth = block.Depth;
                                block.X = newX;
                                block.Z = newZ;
                                block.Width = newWidth;
                                block.Depth = newDepth;

                                // The images are copied to a list first, because the dictionary is
                                // cleared and refilled. Enumerating it while adding would throw.
                                var imageList = block.Images.ToList();
                                block.Images.Clear();
                                foreach (var image in imageList)
                                {
                                    // Faces 1, 2, 6 and 5 form a cycle, 1 to 2 to 6 to 5 to 1,
                                    // while faces 3 and 4 keep their keys. No two source faces
                                    // reach the same key, so Add never hits a duplicate. Keys
                                    // outside 1 to 6 are dropped.
                                    switch (image.Key)
                                    {
                                        case 1:
                                            block.Images.Add(2, image.Value);
                                            break;
                                        case 2:
                                            block.Images.Add(6, image.Value);
                                            break;
                                        case 3:
                                        case 4:
                                            block.Images.Add(image.Key, image.Value);
                                            break;
                                        case 5:
                                            block.Images.Add(1, image.Value);
                                            break;
                                        case 6:
                                            block.Images.Add(5, image.Value);
                                            break;
                                    }
                                }

                                block.UpdateFaceImageSources();
                                block.UpdateFaceBrushes();
                            }

                            // The saved position is restored only after every element has been
                            // rotated.
                            facadeObj.X = facadeLocationX;
                            facadeObj.Z = facadeLocationZ;

                            // These derived values depend on the element coordinates, so bindings
                            // to them are refreshed by name.
                            facadeObj.CallPropertyChanged(nameof(facadeObj.MinX));
                            facadeObj.CallPropertyChanged(nameof(facadeObj.MaxX2));
                            facadeObj.CallPropertyChanged(nameof(facadeObj.MinZ));
                            facadeObj.CallPropertyChanged(nameof(facadeObj.MaxZ2));
                            facadeObj.CallPropertyChanged(nameof(facadeObj.RotationDesc));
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
        /// Mirrors every facade element front to back within the facade's Z extent. Faces 2 and 5
        /// have their images mirrored, and entries with null images are dropped. The facade list is
        /// then re-sorted by the first character of each name and then by Z.
        /// </summary>
        private void JellyButton_ZReflection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is JellyButton jellyButton)
                {
                    if (jellyButton.DataContext is FacadeObj facadeObj)
                    {
                        if (facadeObj.Facades.Count > 0)
                        {
                            // maxZ is the largest encapsulated back edge. Each element's new Z is
                            // measured back from it.
                            var maxZ = facadeObj.Facades.Max(fc => fc.Item2.encapsulate.Z2);

                            foreach (Tuple<string, PointOfSaleObj> facadeElement in facadeObj.Facades)
                            {
                                var block = facadeElement.Item2;
                                // An anonymous-type snapshot is taken before Clear, so the loop
                                // reads stable data while the dictionary is refilled.
                                var imagesCopy = block.Images.Select(kv => new { kv.Key, kv.Value }).ToList();
                                block.Images.Clear();

                                foreach (var image in imagesCopy.Where(fn => fn.Value is not null))
                                {
                                    switch (image.Key)
                                    {
                                        case 1:
                                        case 3:
                                        case 4:
                                        case 6:
                                            block.Images.Add(image.Key, image.Value);
                                            break;
                                        case 2:
                                        case 5:
                                            // Only faces 2 and 5 are flipped with
                                            // ImageManipulation.Mirror. The other four faces keep
                                            // their images unchanged.
                                            block.Images.Add(image.Key, ImageManipulation.Mirror(image.Value));
                                            break;
                                    }
                                }

                                // For a block with no right angle, a downward tilt is handled
                                // first. The offsets Height·sinAngleDown in X and
                                // −Depth·sinAngleDown in Y are rounded to long by Convert.ToInt64,
                                // and the tilt sign is reversed.
                                if (block.AngleRight == 0)
                                {
                                    if (block.AngleDown != 0)
                                    {
                                        var addX = Convert.ToInt64(block.Height * block.sinAngleDown);
                                        var addY = Convert.ToInt64(-block.Depth * block.sinAngleDown);
                                        block.Set_x(block.X + addX);
                                        block.Set_y(block.Y + addY);
                                        block.AngleDown = -block.AngleDown;
                                    }

                                    // Reflects the span across the range 0 to maxZ. For example,
                                    // with maxZ 5000, Z 1000 and Depth 500, the span 1000–1500
                                    // becomes 3500–4000, so Z is set to 3500.
                                    block.Set_z(maxZ - block.Z - block.Depth);
                                }
                                else if (block.AngleRight != 0)
                                {
                                    // For a block angled right, the depth along the angle is split
                                    // into an X part (Depth·sinAngleRight) and a Z part
                                    // (Depth·cosAngleRight). X moves back by the X part, Z is
                                    // reflected using only the Z part, and AngleRight is negated.
                                    // AngleDown is not changed in this branch.
                                    var addX = Convert.ToInt64(block.Depth * block.sinAngleRight);
                                    var addZ = Convert.ToInt64(block.Depth * block.cosAngleRight);
                                    block.Set_x(block.X - addX);
                                    block.Set_z(maxZ - block.Z - addZ);
                                    block.AngleRight = -block.AngleRight;
                                }
                                
                                block.UpdateFacePoints();
                                block.UpdateFaceImageSources();
                            }

                            // The list is copied, cleared and refilled in the new order. OrderBy
                            // is stable, so elements with equal keys keep their previous relative
                            // order.
                            var unsortedFacades = facadeObj.Facades.ToList();
                            facadeObj.Facades.Clear();
                            foreach (var order in 
                                unsortedFacades.OrderBy(tpl => tpl.Item1.Substring(0, 1)).ThenBy(tpl => tpl.Item2.Z))
                            {
                                facadeObj.Facades.Add(order);
                            }

                            // Bounds and the rotation description are refreshed so the bound
                            // displays match the reflected coordinates.
                            facadeObj.CallPropertyChanged(nameof(facadeObj.MinX));
                            facadeObj.CallPropertyChanged(nameof(facadeObj.MaxX2));
                            facadeObj.CallPropertyChanged(nameof(facadeObj.MinZ));
                            facadeObj.CallPropertyChanged(nameof(facadeObj.MaxZ2));
                            facadeObj.CallPropertyChanged(nameof(facadeObj.RotationDesc));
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
        /// Stores the chosen item as the action's Target. A null selection, for example when the
        /// list is cleared, leaves the previous Target in place.
        /// </summary>
        private void ComboBox_CustomHighlight_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox comboBox)
                {
                    if (comboBox.DataContext is AnimationActionObj animationAction)
                    {
                        if (comboBox.SelectedItem is not null)
                        {
                            animationAction.Target = comboBox.SelectedItem;
                        }
                    }
                }

                // Marking the routed SelectionChanged event as handled stops it from bubbling to
                // handlers on ancestor elements. This happens even when the DataContext is not an
                // AnimationActionObj.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Behaves the same as the custom highlight handler: a non-null selection becomes the
        /// action's Target, and the event is marked handled.
        /// </summary>
        private void ComboBox_Highlight_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox comboBox)
                {
                    if (comboBox.DataContext is AnimationActionObj animationAction)
                    {
                        if (comboBox.SelectedItem is not null)
                        {
                            animationAction.Target = comboBox.SelectedItem;
                        }
                    }
                }

                e.Handled = true;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
