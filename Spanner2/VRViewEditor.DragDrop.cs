/*
 * Lets the user edit the bounds of a room's floors, ceilings and walls by dragging handles in 2D
 * projections, and posts grouped primitives to the planogram service. A handle press records which
 * area and property are dragged in dragWhat (for example "Floor RZ"), along with the property's
 * starting value in preDragValue and the start point. MouseMove then starts a WPF drag once the
 * pointer passes the system drag threshold, DragOver writes a live value on each move, and Drop
 * either reverts or posts the final value. Pixel offsets become room units by dividing by the
 * scale factor that the matching resizer's SizeChanged handler keeps current. NaN in a bound means
 * the element reaches the room edge, and failed posts and cancelled drags restore the start value
 * through RevertViewElementPreDragValue, which reads the shared dragWhat and preDragValue fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Shapes;
using static Spanner2.VRPlanograms;

namespace Spanner2
{
    public partial class VRViewEditor : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Builds a new group for the given ID and bounds and posts it with the listed primitives.
        /// On success it adds the group to the first open VRPlanograms window's list, if there is
        /// one. Errors, including a non-success status with its response body, go to ProcessError
        /// rather than being thrown.
        /// </summary>
        private async Task CreatePrimitivesGroup(List<PrimitiveObj> primitives, string parentID, string boundsString)
        {
            try
            {
                DateTime uploaded = DateTime.Now;
                // The description joins the localized "New" and "Group" words with the local date
                // and time, so its text depends on the machine's culture and clock.
                string description = SpannerLanguage.New + " " + SpannerLanguage.Group + " " + uploaded.ToLongDateString() + ", " + uploaded.ToLongTimeString();
                // The group is public, owned by the user and has no password, and its Uploaded
                // time matches the timestamp in its description.
                PrimitiveGroupObj primitiveGroup = new PrimitiveGroupObj() { ID = parentID, Bounds = boundsString, Description = description, IsPrivate = false, IsMine = true, Password = String.Empty, Uploaded = uploaded };
                string area = Installation;
                string guid = Properties.Settings.Default.guid;
                // The anonymous object is serialized as JSON, so its member names (area, guid,
                // parentID, boundsString, description, UploadedCode, primitives) are the field
                // names the endpoint receives; renaming a local here changes the payload. Each
                // primitive is reduced to ten of its properties.
                var createPrimitivesGroupParameters =
                    new { area, guid, parentID, boundsString, description, primitiveGroup!.UploadedCode,
                    primitives = primitives.Select(pr => new { pr.ID, pr.ParentID, pr.Type8, pr.XYZ, pr.HWD, pr.Rotations, pr.Src, pr.Color8, pr.Radii, pr.Repeat }).ToList() };
                // Wait is raised before the request goes out and is lowered at the end, after both
                // the success path and the error paths.
                Wait = true;
                using HttpResponseMessage response = await App.WebClient.PostAsJsonAsync(Properties.Settings.Default.vrPlanograms + "/creategroupedprimitives", createPrimitivesGroupParameters);
                if (response.IsSuccessStatusCode)
                {
                    // With no VRPlanograms window open, the group is still posted but is not added
                    // to any local list.
                    VRPlanograms? vrPlanogramsView = Application.Current.Windows.OfType<VRPlanograms>().FirstOrDefault();
                    if (vrPlanogramsView is not null)
                        vrPlanogramsView.PrimitiveGroups!.Add(primitiveGroup);
                }
                else
                    MainWindow.SharedApp.ProcessError(response.StatusCode + " " + await response.Content.ReadAsStringAsync());
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
            // This runs after every path, because the catch handles all exceptions; it lowers Wait
            // only when its backing field is still set.
            if (wait) Wait = false;
        }

        #region Rectangle Size Changed
        /// <summary>
        /// Keeps ScaleFactor, the pixels per room unit for the floor projection, where canvas width
        /// spans the room depth and canvas height spans the room width. Taking the smaller ratio
        /// fits the whole floor. For example, a 400×300 rectangle over a room 8 deep and 6 wide
        /// gives min(50, 50) = 50, and a 400×240 rectangle gives min(50, 40) = 40.
        /// </summary>
        private void Rectangle_FloorView_Resizer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (sender is Rectangle rectangle && rectangle.ActualHeight > 0 && rectangle.ActualWidth > 0)
                    ScaleFactor = Math.Min(rectangle.ActualWidth / VRView.Depth, rectangle.ActualHeight / VRView.Width);
            }
            catch { }
        }
        /// <summary>
        /// For side walls, canvas width maps to room depth and canvas height to room height. The
        /// result is shared by both left and right wall drags; zero sizes are skipped and any
        /// exception is swallowed.
        /// </summary>
        private void Rectangle_SideWallView_Resizer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (sender is Rectangle rectangle && rectangle.ActualHeight > 0 && rectangle.ActualWidth > 0)
                    SideWallScaleFactor = Math.Min(rectangle.ActualWidth / VRView.Depth, rectangle.ActualHeight / VRView.Height);
            }
            catch { }
        }
        #endregion

        //  SelectMe MouseDown
        #region SelectMe MouseDown
        private void Rectangle_SelectMe_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the clicked element as the selection for its area. Floors and ceilings are
            // recognized by membership in VRView's collections, which is checked first, and walls
            // by the rectangle's Tag. An element found in neither collection and carrying no known
            // tag selects nothing.
            try
            {
                if (sender is Rectangle rectangle)
                {
                    if (rectangle.DataContext is ViewElement viewElement)
                    {
                        if (VRView.Floors!.Contains(viewElement))
                            SelectedFloor = viewElement;
                        else if (VRView.Ceilings!.Contains(viewElement))
                            SelectedCeiling = viewElement;
                        else if (rectangle.Tag is string lw && lw == "LeftWall")
                            SelectedLeftWall = viewElement;
                        else if (rectangle.Tag is string rw && rw == "RightWall")
                            SelectedRightWall = viewElement;
                        else if (rectangle.Tag is string fw && fw == "FrontWall")
                            SelectedFrontWall = viewElement;
                        else if (rectangle.Tag is string bw && bw == "BackWall")
                            SelectedBackWall = viewElement;
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
        #endregion

        //  Start Drags
        #region Start Drags
        private void Border_Drag_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The border's Tag holds the area and property as two words separated by a space.
            // dragWhat is set for any string tag, but preDragValue and dragStartPoint are set only
            // for the listed combinations, so any other tag keeps the values from the previous
            // press. Each case expects the matching selected element to be non-null.
            if (sender is Border border)
            {
                if (border.Tag is string where)
                {
                    dragWhat = where;
                    switch (where)
                    {
                        // Floors expose depth bounds Z/RZ and width bounds X/RX, and the start
                        // point is measured against the floor drag canvas. The value copied may be
                        // NaN, which NewVal treats as the room edge.
                        case "Floor RZ":
                            preDragValue = selectedFloor!.RZ; dragStartPoint = e.GetPosition(Canvas_FloorDrag); break;
                        case "Floor Z":
                            preDragValue = selectedFloor!.Z; dragStartPoint = e.GetPosition(Canvas_FloorDrag); break;
                        case "Floor RX":
                            preDragValue = selectedFloor!.RX; dragStartPoint = e.GetPosition(Canvas_FloorDrag); break;
                        case "Floor X":
                            preDragValue = selectedFloor!.X; dragStartPoint = e.GetPosition(Canvas_FloorDrag); break;

                        // Left and right walls expose depth bounds Z/RZ and height bounds Y/RY.
                        case "LeftWall RZ":
                            preDragValue = selectedLeftWall!.RZ; dragStartPoint = e.GetPosition(Canvas_LeftWallDrag); break;
                        case "LeftWall Z":
                            preDragValue = selectedLeftWall!.Z; dragStartPoint = e.GetPosition(Canvas_LeftWallDrag); break;
                        case "LeftWall RY":
                            preDragValue = selectedLeftWall!.RY; dragStartPoint = e.GetPosition(Canvas_LeftWallDrag); break;
                        case "LeftWall Y":
                            preDragValue = selectedLeftWall!.Y; dragStartPoint = e.GetPosition(Canvas_LeftWallDrag); break;

                        case "RightWall RZ":
                            preDragValue = selectedRightWall!.RZ; dragStartPoint = e.GetPosition(Canvas_RightWallDrag); break;
                        case "RightWall Z":
                            preDragValue = selectedRightWall!.Z; dragStartPoint = e.GetPosition(Canvas_RightWallDrag); break;
                        case "RightWall RY":
                            preDragValue = selectedRightWall!.RY; dragStartPoint = e.GetPosition(Canvas_RightWallDrag); break;
                        case "RightWall Y":
                            preDragValue = selectedRightWall!.Y; dragStartPoint = e.GetPosition(Canvas_RightWallDrag); break;

                        // Front and back walls expose width bounds X/RX and height bounds Y/RY.
                        case "FrontWall RX":
                            preDragValue = selectedFrontWall!.RX; dragStartPoint = e.GetPosition(Canvas_FrontWallDrag); break;
                        case "FrontWall X":
                            preDragValue = selectedFrontWall!.X; dragStartPoint = e.GetPosition(Canvas_FrontWallDrag); break;
                        case "FrontWall RY":
                            preDragValue = selectedFrontWall!.RY; dragStartPoint = e.GetPosition(Canvas_FrontWallDrag); break;
                        case "FrontWall Y":
                            preDragValue = selectedFrontWall!.Y; dragStartPoint = e.GetPosition(Canvas_FrontWallDrag); break;

                        case "BackWall RX":
                            preDragValue = selectedBackWall!.RX; dragStartPoint = e.GetPosition(Canvas_BackWallDrag); break;
                        case "BackWall X":
                            preDragValue = selectedBackWall!.X; dragStartPoint = e.GetPosition(Canvas_BackWallDrag); break;
                        case "BackWall RY":
                            preDragValue = selectedBackWall!.RY; dragStartPoint = e.GetPosition(Canvas_BackWallDrag); break;
                        case "BackWall Y":
                            preDragValue = selectedBackWall!.Y; dragStartPoint = e.GetPosition(Canvas_BackWallDrag); break;
                    }
                }
            }
        }
        #endregion

        //  Drag MouseMove
        #region Drag MouseMove
        private void Grid_Drag_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // A drag can begin only while the left button is held and a handle press has set
                // dragWhat.
                if (e.LeftButton == MouseButtonState.Pressed && !string.IsNullOrEmpty(dragWhat))
                {
                    FrameworkElement? frameworkElement = null;
                    ViewElement? viewElement = null;
                    double scale = 1.0;
                    // The first word of dragWhat picks the canvas the pointer is measured against,
                    // the selected element and the scale. Side walls share one factor and front
                    // and back walls share another. An unknown first word leaves the canvas null,
                    // so no drag starts.
                    string[] parts = dragWhat.Split(" ");
                    switch (parts[0])
                    {
                        case "Floor":
                            frameworkElement = Canvas_FloorDrag;
                            viewElement = selectedFloor;
                            scale = scaleFactor;
                            break;
                        case "LeftWall":
                            frameworkElement = Canvas_LeftWallDrag;
                            viewElement = selectedLeftWall;
                            scale = sideWallScaleFactor;
                            break;
                        case "RightWall":
                            frameworkElement = Canvas_RightWallDrag;
                            viewElement = selectedRightWall;
                            scale = sideWallScaleFactor;
                            break;
                        case "FrontWall":
                            frameworkElement = Canvas_FrontWallDrag;
                            viewElement = selectedFrontWall;
                            scale = frontBackWallScaleFactor;
                            break;
                        case "BackWall":
                            frameworkElement = Canvas_BackWallDrag;
                            viewElement = selectedBackWall;
                            scale = frontBackWallScaleFactor;
                            break;
                        case "TopView":
                            frameworkElement = Rectangle_TopView_Resizer;
                            viewElement = selectedTopView;
                            scale = topViewScaleFactor;
                            break;
                    }
                    if (frameworkElement is not null && viewElement is not null)
                    {
                        // The drag starts only after the pointer moves past the system's minimum
                        // drag distance on either axis, so a plain click never starts one.
                        Vector diff = dragStartPoint - e.GetPosition(frameworkElement);
                        if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                        {
                            // The second word must name a public ViewElement property, found by
                            // reflection. The PropertyInfo travels in the DataObject so that
                            // DragOver and Drop write the same property.
                            var prop = typeof(ViewElement).GetProperty(parts[1]);
                            if (prop is not null)
                            {
                                DataObject dragData = new DataObject();
                                dragData.SetData("ViewElement", viewElement!);
                                dragData.SetData("Property", prop);
                                dragData.SetData("Scale", scale);
                                // "Previous" holds the property's value at drag start. For XYZ it
                                // is the string that gets restored if the drag or its post fails.
                                if(prop is not null) 
                                    dragData.SetData("Previous", prop.GetValue(viewElement));
                                // Top-view drags also snapshot X, Z, RealX and RealZ. DragOver and
                                // Drop compute positions from these start values plus the total
                                // pointer offset, not from the element's values as they change.
                                if (parts[0] == "TopView")
                                {
                                    dragData.SetData("X", viewElement.X);
                                    dragData.SetData("Z", viewElement.Z);
                                    dragData.SetData("RealX", viewElement.RealX);
                                    dragData.SetData("RealZ", viewElement.RealZ);
                                }
                                // DoDragDrop blocks until the drag ends, and DragOver and Drop run
                                // inside it. A result of None means nothing was dropped (an Escape
                                // cancel included), and the live preview is then undone. XYZ gets
                                // its saved string back, because RevertViewElementPreDragValue
                                // writes a double.
                                if (e.OriginalSource is DependencyObject dob && DragDrop.DoDragDrop(dob, dragData, DragDropEffects.Move) == DragDropEffects.None)
                                {
                                    // The drag-and-drop operation did not happen, so restore the property to its original value.
                                    if (parts[1] == "XYZ")
                                        prop.SetValue(viewElement, dragData.GetData("Previous"));
                                    else
                                        RevertViewElementPreDragValue(viewElement);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Gives live feedback while dragging: on every move the offset from dragStartPoint is
        /// converted to room units and written into the element, so bindings redraw it before
        /// anything is posted. Each drag-data entry is type-checked first, and a scale that is not
        /// positive skips the update.
        /// </summary>
        private void Grid_Drag_DragOver(object sender, DragEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(dragWhat))
                {
                    if (e.Data is DataObject dragData)
                    {
                        string[] parts = dragWhat.Split(" ");
                        string partTwo = parts[1];
                        string partOne = parts[0];
                        FrameworkElement? frameworkElement = null;
                        switch (partOne)
                        {
                            case "Floor":
                                frameworkElement = Canvas_FloorDrag; break;
                            case "LeftWall":
                                frameworkElement = Canvas_LeftWallDrag; break;
                            case "RightWall":
                                frameworkElement = Canvas_RightWallDrag; break;
                            case "FrontWall":
                                frameworkElement = Canvas_FrontWallDrag; break;
                            case "BackWall":
                                frameworkElement = Canvas_BackWallDrag; break;
                            case "TopView":
                                frameworkElement = Rectangle_TopView_Resizer; break;
                        }
                        // The canvas must be the same one used at mouse-down, or the offset from
                        // dragStartPoint would mix two coordinate spaces.
                        if (frameworkElement is not null && dragData.GetData("ViewElement") is object vObj && dragData.GetData("Property") is object pObj)
                        {
                            if (vObj is ViewElement viewElement)
                            {
                                if (pObj is System.Reflection.PropertyInfo prop)
                                {
                                    if (dragData.GetData("Scale") is double scale)
                                    {
                                        if (scale > 0)
                                        {
                                            Point currentPoint = e.GetPosition(frameworkElement);
                                            // Pixel offsets are divided by pixels per unit; for
                                            // example, a 120-pixel move at scale 40 is 3 room
                                            // units. A positive deltaY means the pointer moved
                                            // down.
                                            double deltaX = (currentPoint.X - dragStartPoint.X) / scale;
                                            double deltaY = (currentPoint.Y - dragStartPoint.Y) / scale;

                                            // Top-view drags rotate through RY or move through
                                            // RealX/RealZ. Every other area writes NewVal's result
                                            // into the dragged property by reflection.
                                            if (partOne == "TopView")
                                            {
                                                if (dragData.GetData("X") is object oX && dragData.GetData("Z") is object oZ && oX is double X && oZ is double Z)
                                                {
                                                    if (dragData.GetData("RealX") is object oRealX && oRealX is double RealX)
                                                    {
                                                        if (dragData.GetData("RealZ") is object oRealZ && oRealZ is double RealZ)
                                                        {
                                                            // Rotation follows the pointer around the element.
                                                            // Offsets from the rectangle's centre are shifted by
                                                            // (scale·Z, −scale·X), which puts the element at the
                                                            // centre moved −Z·scale across and +X·scale down;
                                                            // this is the same mapping the move branch uses.
                                                            // Atan2 takes the horizontal part first, so the
                                                            // angle is measured from the downward screen axis.
                                                            if (partTwo == "RY")
                                                            {
                                                                double relativeCenterX = Rectangle_TopView_Resizer.ActualWidth / 2;
                                                                double relativeCenterY = Rectangle_TopView_Resizer.ActualHeight / 2;
                                                                double RelativeIndicatorX = currentPoint.X - relativeCenterX;
                                                                double RelativeIndicatorY = currentPoint.Y - relativeCenterY;
                                                                double xDelta = RelativeIndicatorX + (scale * Z);
                                                                double yDelta = RelativeIndicatorY - (scale * X);
                                                                double angle = Math.Atan2(xDelta, yDelta) * (180 / Math.PI);
                                                                // Snaps the angle to 15-degree steps. For example,
                                                                // 37° gives 37/15 = 2.47, which rounds to 2, so 30°;
                                                                // 38° gives 2.53, which rounds to 3, so 45°. Exact
                                                                // halves go to the even step, so 22.5° gives 1.5,
                                                                // which rounds to 2, so 30°.
                                                                angle = 15 * Math.Round((angle / 15));
                                                                viewElement.RY = angle;
                                                            }
                                                            else
                                                            {
                                                                // Moving the pointer down raises RealX, and moving
                                                                // it right lowers RealZ. Both start from the
                                                                // snapshot, so the result depends only on the total
                                                                // offset, not on how many DragOver events fired.
                                                                viewElement.RealX = RealX + deltaY;
                                                                viewElement.RealZ = RealZ - deltaX;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                                prop.SetValue(viewElement, NewVal(viewElement, partTwo, deltaX, deltaY));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }

        }
        #endregion

        //  Process and Post Drag
        #region Process and Post Drag
        private double NewVal(ViewElement viewElement, string propertyName, double deltaX, double deltaY)
        {
            // Turns an offset in room units into a new bound, starting from preDragValue or, when
            // that is NaN, from the room edge that NaN stands for. Results on the outer edge,
            // within 0.01 of it, or past it become NaN. A lower bound is kept at least 0.01 below
            // its upper partner (Z under RZ, X under RX, Y under RY), and the reverse holds for
            // upper bounds. A property name outside these six returns 0.
            double newPropertyValue = 0;
            switch (propertyName)
            {
                // The sign flips for right walls so the bound follows the pointer in that
                // projection. For example, with Depth 10, a NaN start on a left wall and deltaX
                // 1.5, the result is 5 − 1.5 = 3.5; with Z at 4, the clamp raises it to 4.01.
                case "RZ":
                    if (double.IsNaN(preDragValue))
                    {
                        newPropertyValue = (VRView.Depth / 2) + (viewElement.Type == "Wall-Right" ? deltaX : -deltaX);
                    }
                    else
                        newPropertyValue = preDragValue + ((viewElement.Type == "Wall-Right" ? deltaX : -deltaX));
                    // Values at or beyond half the depth, or less than 0.01 short of it (for
                    // example 4.995 with Depth 10), become NaN. When the partner Z is NaN, the
                    // comparison is false and no clamp applies.
                    if (newPropertyValue >= VRView.Depth / 2 || (VRView.Depth / 2 - newPropertyValue) < 0.01)
                        newPropertyValue = double.NaN;
                    if (!double.IsNaN(newPropertyValue))
                        if (newPropertyValue < viewElement.Z + 0.01)
                            newPropertyValue = viewElement.Z + 0.01;
                    break;
                // Mirrors RZ at the near edge −Depth/2. Values at or below it, or within 0.01
                // above it, become NaN, and a number is kept at least 0.01 under RZ.
                case "Z":
                    if (double.IsNaN(preDragValue))
                    {
                        newPropertyValue = (-VRView.Depth / 2) + (viewElement.Type == "Wall-Right" ? deltaX : -deltaX);
                    }
                    else
                        newPropertyValue = preDragValue + ((viewElement.Type == "Wall-Right" ? deltaX : -deltaX));
                    if (newPropertyValue <= -VRView.Depth / 2 || (newPropertyValue + VRView.Depth / 2) < 0.01)
                        newPropertyValue = double.NaN;
                    if (!double.IsNaN(newPropertyValue))
                        if (newPropertyValue > viewElement.RZ - 0.01)
                            newPropertyValue = viewElement.RZ - 0.01;
                    break;
                // Walls move width bounds with horizontal offsets, flipped for the back wall.
                // Floors move them with vertical offsets, because the floor canvas's vertical axis
                // spans the room width.
                case "RX":
                    if (viewElement.Type.Contains("Wall"))
                    {
                        if (double.IsNaN(preDragValue))
                            newPropertyValue = (VRView.Width / 2) + (viewElement.Type == "Wall-Back" ? -deltaX : deltaX);
                        else
                            newPropertyValue = preDragValue + (viewElement.Type == "Wall-Back" ? -deltaX : deltaX);
                        if (newPropertyValue >= VRView.Width / 2 || (VRView.Width / 2 - newPropertyValue) < 0.01)
                            newPropertyValue = double.NaN;
                    }
                    else
                    {
                        if (double.IsNaN(preDragValue))
                            newPropertyValue = (VRView.Width / 2) + deltaY;
                        else
                            newPropertyValue = preDragValue + deltaY;
                        if (newPropertyValue >= VRView.Width / 2 || (VRView.Width / 2 - newPropertyValue) < 0.01)
                            newPropertyValue = double.NaN;
                    }
                    if (!double.IsNaN(newPropertyValue))
                        if (newPropertyValue < viewElement.X + 0.01)
                            newPropertyValue = viewElement.X + 0.01;
                    break;
                // Mirrors RX at −Width/2: the same axis choice per type, NaN at or near the edge,
                // and a clamp to at least 0.01 below RX.
                case "X":
                    if (viewElement.Type.Contains("Wall"))
                    {
                        if (double.IsNaN(preDragValue))
                            newPropertyValue = (-VRView.Width / 2) + (viewElement.Type == "Wall-Back" ? -deltaX : deltaX);
                        else
                            newPropertyValue = preDragValue + (viewElement.Type == "Wall-Back" ? -deltaX : deltaX);
                        if (newPropertyValue <= -VRView.Width / 2 || (newPropertyValue + VRView.Width / 2) < 0.01)
                            newPropertyValue = double.NaN;
                    }
                    else
                    {
                        if (double.IsNaN(preDragValue))
                            newPropertyValue = (-VRView.Width / 2) + deltaY;
                        else
                            newPropertyValue = preDragValue + deltaY;
                        if (newPropertyValue <= -VRView.Width / 2 || (newPropertyValue + VRView.Width / 2) < 0.01)
                            newPropertyValue = double.NaN;
                    }
                    if (!double.IsNaN(newPropertyValue))
                        if (newPropertyValue > viewElement.RX - 0.01)
                            newPropertyValue = viewElement.RX - 0.01;
                    break;
                // Height bounds use −deltaY because screen Y grows downward. A NaN start means RY
                // at full height or Y at 0; for example, Height 3 with a NaN RY start and deltaY
                // 0.5 gives 2.5.
                case "RY":
                case "Y":
                    if (double.IsNaN(preDragValue))
                    {
                        newPropertyValue = (propertyName == "RY" ? VRView.Height : 0) - deltaY;
                    }
                    else
                        newPropertyValue = preDragValue - deltaY;
                    // Values at or above the height, or under 0.01, become NaN for both Y and RY,
                    // so dragging Y down to the floor stores NaN rather than 0.
                    if (newPropertyValue >= VRView.Height || newPropertyValue < 0.01)
                        newPropertyValue = double.NaN;
                    if (!double.IsNaN(newPropertyValue) && propertyName == "RY")
                        if (newPropertyValue < viewElement.Y + 0.01)
                            newPropertyValue = viewElement.Y + 0.01;
                    if (!double.IsNaN(newPropertyValue) && propertyName == "Y")
                        if (newPropertyValue > viewElement.RY - 0.01)
                            newPropertyValue = viewElement.RY - 0.01;
                    break;
            }
            return newPropertyValue;
        }

        private void Grid_Drag_Drop(object sender, DragEventArgs e)
        {
            // Finishes a drag by recomputing the final value from the drop point and sending it to
            // the server. PostDragUpdate and TopViewPostDragXYZ are started without being awaited,
            // so this handler returns before the server answers, and any undo happens later
            // through the dispatcher.
            try
            {
                if (e.Data is DataObject dragData)
                {
                    string[] parts = dragWhat.Split(" ");
                    string partTwo = parts[1];
                    string partOne = parts[0];
                    // Drop reads the same three entries MouseMove stored; if any is missing,
                    // nothing is posted and the live value from DragOver stays.
                    if (dragData.GetData("ViewElement") is object vObj && dragData.GetData("Property") is object pObj && dragData.GetData("Scale") is object sObj)
                    {
                        FrameworkElement? frameworkElementX = null;
                        switch (partOne)
                        {
                            case "Floor":
                                frameworkElementX = Canvas_FloorDrag; break;
                            case "LeftWall":
                                frameworkElementX = Canvas_LeftWallDrag; break;
                            case "RightWall":
                                frameworkElementX = Canvas_RightWallDrag; break;
                            case "FrontWall":
                                frameworkElementX = Canvas_FrontWallDrag; break;
                            case "BackWall":
                                frameworkElementX = Canvas_BackWallDrag; break;
                            case "TopView":
                                frameworkElementX = Rectangle_TopView_Resizer; break;
                        }
                        if (frameworkElementX is not null)
                        {
                            if (vObj is ViewElement viewElement)
                            {
                                if (pObj is System.Reflection.PropertyInfo prop)
                                {
                                    if (sObj is double scale)
                                    {
                                        if (scale > 0)
                                        {
                                            Point currentPoint = e.GetPosition(frameworkElementX);
                                            double deltaX = (currentPoint.X - dragStartPoint.X) / scale;
                                            double deltaY = (currentPoint.Y - dragStartPoint.Y) / scale;
                                            if (partOne == "TopView")
                                            {
                                                object? oX = dragData.GetData("X");
                                                object? oZ = dragData.GetData("Z");
                                                object? oRealX = dragData.GetData("RealX");
                                                object? oRealZ = dragData.GetData("RealZ");
                                                // A rotation posts the angle DragOver already stored
                                                // in RY, with no recomputation from the drop point.
                                                if(partTwo == "RY")
                                                {
                                                    PostDragUpdate(viewElement, partTwo, viewElement.RY);
                                                }
                                                else
                                                {
                                                    // A move re-applies snapshot plus offset, so the
                                                    // final position matches the drop point even if the
                                                    // last DragOver saw a different one.
                                                    if (oX is not null && oZ is not null && oX is double X && oZ is double Z)
                                                    {
                                                        if (oRealX is not null && oRealX is double RealX)
                                                        {
                                                            if (oRealZ is not null && oRealZ is double RealZ)
                                                            {
                                                                viewElement.RealX = RealX + deltaY;
                                                                viewElement.RealZ = RealZ - deltaX;
                                                            }
                                                        }
                                                    }
                                                    // When the saved "Previous" value is a string, it is
                                                    // handed over as the XYZ value to restore if the
                                                    // post fails.
                                                    object? oXYZ = dragData.GetData("Previous");
                                                    if (oXYZ is not null)
                                                        if (oXYZ is string oldXYZ)
                                                            TopViewPostDragXYZ(viewElement, oldXYZ);
                                                }
                                               
                                            }
                                            else
                                            {
                                                // Nothing is posted when the value has not changed:
                                                // both NaN, or both numbers within 0.005, such as a
                                                // start of 2.000 and a drop of 2.004. The element is
                                                // then set back exactly to preDragValue, which
                                                // removes any drift left by DragOver.
                                                var d = NewVal( viewElement,  partTwo,  deltaX,  deltaY);
                                                if ((double.IsNaN(d) && double.IsNaN(preDragValue)) 
                                                    || (!double.IsNaN(d) && !double.IsNaN(preDragValue) && Math.Abs(d - preDragValue) <= 0.005))
                                                    RevertViewElementPreDragValue(viewElement);
                                                else
                                                    PostDragUpdate(viewElement, partTwo, d);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private async Task TopViewPostDragXYZ(ViewElement viewElement, string preXYZ)
        {
            // X, Y and Z are narrowed to 32-bit floats of 4 bytes each in the machine's byte
            // order. The 12 bytes encode to 16 Base64 characters, and '/' and '+' are swapped for
            // '_' and '-' with any '=' removed, giving the URL-safe form.
            var floats = new List<double> { viewElement.X, viewElement.Y, viewElement.Z }.Select(d => Convert.ToSingle(d)).ToList();
            string newXYZ = Convert.ToBase64String(floats.SelectMany(f => BitConverter.GetBytes(f)).ToArray()).Replace("/", "_").Replace("+", "-").Replace("=", string.Empty);

            // The outcome is taken from the success field as it stands after the await. The
            // restore runs through the dispatcher so the bound property changes on the UI thread.
            await ChangeViewElementValue(viewElement, "XYZ", newXYZ);
            if(!success)
                Application.Current.Dispatcher.Invoke(() => viewElement!.XYZ = preXYZ);

        }
        private async Task PostDragUpdate(ViewElement viewElement, string propertyName, double newValue)
        {
            // Posts a dimension change and undoes it on failure; any exception here is swallowed
            // without being reported. The undo reads dragWhat and preDragValue as they are when
            // the reply arrives, so a drag begun in the meantime changes which property and value
            // it restores.
            try 
            {
                await ChangeFloorCeilingWallDimension(viewElement, propertyName, newValue);
                if(!success)
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        RevertViewElementPreDragValue(viewElement);
                    });
            } 
            catch { }
        }

        private void RevertViewElementPreDragValue(ViewElement viewElement)
        {
            // Writes preDragValue back into the property named by the second word of dragWhat,
            // found by reflection, and a NaN start is restored as NaN. A one-word dragWhat or an
            // unknown name does nothing. A property that cannot take a double, such as the XYZ
            // string, throws and is reported through ProcessError.
            try
            {
                if (viewElement is not null)
                {
                    string[] parts = dragWhat.Split(" ");
                    if (parts.Length > 1)
                    {
                        var prop = typeof(ViewElement).GetProperty(parts[1]);
                        if (prop is not null)
                        {
                            prop.SetValue(viewElement, preDragValue);
                        }
                    }
                }
            }
            catch (Exception ex)
            { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void Grid_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            // Runs repeatedly inside DoDragDrop. Escape cancels the drag, and floor and ceiling
            // drags are reverted here first. The cancel makes DoDragDrop return None, after which
            // MouseMove undoes the preview again.
            try
            {
                if (e.EscapePressed)
                {
                    if (!string.IsNullOrEmpty(dragWhat))
                    {
                        var parts = dragWhat.Split(" ");
                        if (parts.Length > 1)
                        {
                            switch (parts[0])
                            {
                                case "Floor":
                                    if (SelectedFloor is not null)
                                        RevertViewElementPreDragValue(selectedFloor!);
                                    break;
                                case "Ceiling":
                                    if (SelectedCeiling is not null)
                                        RevertViewElementPreDragValue(selectedCeiling!);
                                    break;
                            }
                        }
                    }
                    e.Action = DragAction.Cancel;
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }


        #endregion Process and Post Drag

        //  CollectionViewSource Filter
        #region CollectionViewSource Filter
        private void CollectionViewSource_LeftWalls_Filter(object sender, FilterEventArgs e)
        {
            // Each wall filter accepts only ViewElements whose Type equals its wall name exactly,
            // case included. Any other item is rejected, and exceptions are swallowed.
            try
            {
                e.Accepted = e.Item is ViewElement viewElement && viewElement.Type == "Wall-Left";
            }
            catch { }
        }

        private void CollectionViewSource_RightWalls_Filter(object sender, FilterEventArgs e)
        {
            // Accepts right walls only.
            try
            {
                e.Accepted = e.Item is ViewElement viewElement && viewElement.Type == "Wall-Right";
            }
            catch { }
        }

        private void CollectionViewSource_FrontWalls_Filter(object sender, FilterEventArgs e)
        {
            // Accepts front walls only.
            try
            {
                e.Accepted = e.Item is ViewElement viewElement && viewElement.Type == "Wall-Front";
            }
            catch { }
        }

        private void CollectionViewSource_BackWalls_Filter(object sender, FilterEventArgs e)
        {
            // Accepts back walls only.
            try
            {
                e.Accepted = e.Item is ViewElement viewElement && viewElement.Type == "Wall-Back";
            }
            catch { }
        }

        #endregion CollectionViewSource Filter

        //  Rectangle Size Changed
        #region Rectangle Size Changed
        private void Rectangle_FrontBackWall_Resizer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // For front and back walls, canvas width maps to room width and canvas height to room
            // height. For example, 600×300 for a room 10 wide and 3 high gives min(60, 100) = 60.
            try
            {
                if (sender is Rectangle rectangle && rectangle.ActualHeight > 0 && rectangle.ActualWidth > 0)
                    FrontBackWallScaleFactor = Math.Min(rectangle.ActualWidth / VRView.Width, rectangle.ActualHeight / VRView.Height);
            }
            catch { }
        }
        #endregion

        //  Hyperlink
        #region Hyperlink
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Opens the link's absolute URI through the shell's default handler. The event is
                // marked handled so it is not routed further.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        #endregion Hyperlink

    }
}
