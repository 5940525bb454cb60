/*
 * Handles the end of a drag-and-drop onto a fitting, and the live preview rectangle shown while a
 * point of sale is resized or moved in the 2D plan. DropPosition reads keyed values from the WPF
 * DataObject and picks a case by target index, fitting type and flow. It turns the drop into a
 * DoingObj action that is either run through Doc.AddAndDo or, when the positions were already
 * inserted here, only registered with Doc.AddUndo. The two drag methods convert mouse offsets from
 * 96-per-inch screen units into model units at 25400 per inch. They write the derived amounts back
 * into the same DataObject and set the Doc.App rectangle properties that draw the preview. The
 * move and resize paths act on the current selection lists, so those must already hold the dragged
 * objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;

namespace Spanner2
{
    public partial class PlanogramObj : INotifyPropertyChanged
    {
        // Drops, Drags and selecting
        public void DropPosition(DataObject dataObject)
        {
            // Every input arrives as a loosely typed entry in the data object. Each is
            // type-checked below before use, and a missing key yields null and ends the drop
            // without change.
            object targetIndexObj = dataObject.GetData("Target Index");
            object targetObj = dataObject.GetData("Target Fitting");
            object actionObj = dataObject.GetData("Action");

            // Fitting, integer index and string action must all be present and correctly typed;
            // otherwise the whole drop, including the redraw check at the end, is skipped.
            if (targetObj != null && targetObj is FittingObj && targetIndexObj != null && targetIndexObj is int && actionObj is string)
            {
                FittingObj targetFitting = targetObj as FittingObj;
                int targetIndex = (int)targetIndexObj;
                string Action = (string)actionObj;
                // A non-negative index is an insertion slot in the fitting's ordered Positions
                // list. Any negative index instead routes the drop to the grid-based pegboard or
                // chest handling further down.
                if (targetIndex > -1)
                {
                    // EndsWith accepts any action name ending in Move, whereas the pegboard branch
                    // below requires the exact string "Move".
                    if (Action.EndsWith("Move"))
                    {
                        // One selected object is moved on its own, several go through the
                        // multi-position action, and an empty selection does nothing.
                        if (SelectedObjects.Count == 1)
                        {
                            PositionObj positionDropped = SelectedObjects[0] as PositionObj;
                            // A fitting whose flow is not Manual places positions by index alone.
                            // A Manual fitting also needs the dropped X coordinate, which is
                            // handled in the else branch.
                            if (targetFitting.Flow != "Manual")
                            {
                                // Dropping a position back onto its own fitting at its own index
                                // changes nothing, so no action is recorded for it.
                                if (targetFitting != positionDropped.Fitting || targetIndex != positionDropped.Fitting.Positions.IndexOf(positionDropped))
                                {
                                    // index2 compensates for the position leaving its old slot:
                                    // within the same fitting, a move to a later slot shifts the
                                    // target down by one. For example, a position at index 2
                                    // dropped on slot 5 of its own fitting gets index2 = 4, while
                                    // a drop on slot 1 keeps index2 = 1. positionsDetails is taken
                                    // here, before AddAndDo is called, so it reflects the source
                                    // fitting before the move.
                                    DoingObj moveToDo = new(doc)
                                    {
                                        doingAction = "Move Position",
                                        targetObject = positionDropped,
                                        index1 = positionDropped.Fitting.Positions.IndexOf(positionDropped),
                                        index2 = targetIndex - (targetFitting == positionDropped.Fitting && targetIndex > positionDropped.Fitting.Positions.IndexOf(positionDropped) ? 1 : 0),
                                        referenceObject1 = positionDropped.Fitting,
                                        referenceObject2 = targetFitting,
                                        positionsDetails = positionDropped.Fitting.PositionsDetails()
                                    };
                                    // The move itself is left to Doc.AddAndDo; on this path the
                                    // method does not touch the fitting's Positions list.
                                    Doc.AddAndDo(moveToDo);
                                }
                            }
                            else
                            {
                                // A Manual fitting without a long SpannerX value gets no action at
                                // all. SpannerY and SpannerZ below are optional, and long2 and
                                // long3 are left unassigned here when they are absent.
                                object com1Obj = dataObject.GetData("SpannerX");
                                if (com1Obj != null && com1Obj is long)
                                {
                                    // Uses the same index arithmetic as the non-Manual case, plus
                                    // the dropped X in long1 and "Manual" in doingReference. The
                                    // action is built first so the optional Y and Z can be
                                    // attached before it is handed over.
                                    DoingObj moveToDo = new(doc)
                                    {
                                        doingAction = "Move Position",
                                        targetObject = positionDropped,
                                        index1 = positionDropped.Fitting.Positions.IndexOf(positionDropped),
                                        index2 = targetIndex - (targetFitting == positionDropped.Fitting && targetIndex > positionDropped.Fitting.Positions.IndexOf(positionDropped) ? 1 : 0),
                                        referenceObject1 = positionDropped.Fitting,
                                        referenceObject2 = targetFitting,
                                        long1 = (long)com1Obj,
                                        doingReference = "Manual",
                                        positionsDetails = positionDropped.Fitting.PositionsDetails()
                                    };

                                    object com2Obj = dataObject.GetData("SpannerY");
                                    if (com2Obj != null && com2Obj is long)
                                    {
                                        moveToDo.long2 = (long)com2Obj;
                                    }

                                    object com3Obj = dataObject.GetData("SpannerZ");
                                    if (com3Obj != null && com3Obj is long)
                                    {
                                        moveToDo.long3 = (long)com3Obj;
                                    }
                                    Doc.AddAndDo(moveToDo);
                                }
                            }

                        }
                        else if (SelectedObjects.Count > 1)
                        {
                            // Only the PositionObj entries of the selection are moved; any other
                            // selected objects are left out of the list.
                            List<PositionObj> positionsDropped = SelectedObjects.OfType<PositionObj>().ToList();
                            object com1Obj = dataObject.GetData("SpannerX");
                            // The multi-position move needs an X value even for fittings whose
                            // flow is not Manual. Without a long SpannerX, nothing happens.
                            if (com1Obj != null && com1Obj is long)
                            {
                                // Here index1 is the raw target slot, with no same-fitting
                                // adjustment. referenceObject1 snapshots each position's original
                                // fitting, index and X. positionsDetails gathers details once per
                                // distinct source fitting, via Distinct, rather than once per
                                // position.
                                DoingObj moveToDo = new(doc)
                                {
                                    doingAction = "Move Positions",
                                    targetObject = positionsDropped,
                                    index1 = targetIndex,
                                    referenceObject1 = positionsDropped.Select(psn => new Tuple<PositionObj, FittingObj, int, long>(psn, psn.Fitting, psn.Fitting.Positions.IndexOf(psn), psn.X)).ToList(),
                                    referenceObject2 = targetFitting,
                                    long1 = (long)com1Obj,
                                    doingReference = targetFitting.Flow,

                                    positionsDetails = positionsDropped.Select(psn => psn.Fitting).Distinct().SelectMany(ft => ft.PositionsDetails()).ToList()
                                };
                                Doc.AddAndDo(moveToDo);
                            }
                        }
                    }
                    else if (Action == "AddProduct")
                    {
                        // The dragged product travels in the data object. A value that is not a
                        // ProductObj ends the drop without the focus change at the end.
                        object productObj = dataObject.GetData("Product");
                        if (productObj != null && productObj is ProductObj)
                        {
                            ProductObj product = (ProductObj)productObj;
                            // When more than one product is selected in the product list, all of
                            // them are added together. Otherwise only the dragged product is
                            // added.
                            if (product.Doc.Products.Where(pr => pr.SelectedInList).Count() > 1)
                            {
                                int indx = targetIndex;
                                // Only selected products that also have dimensions are kept, so
                                // this list can be shorter than the count tested above. Each
                                // product gets a consecutive slot through the post-increment of
                                // indx. With targetIndex 3 and three products, they go to slots 3,
                                // 4 and 5, and because each insert lands after the previous one
                                // they keep the product list's order.
                                List<Tuple<int, ProductObj>> sels = product.Doc.Products.Where(pr => pr.SelectedInList && pr.HasDimensions).Select(pr => new Tuple<int, ProductObj>(indx++, pr)).ToList();
                                // The old selection is cleared before insertion, so only the new
                                // positions end up selected at the end.
                                DeSelectAll();
                                List<PositionObj> addedPositions = new List<PositionObj>();
                                // This snapshot is captured before any position is inserted, so it
                                // describes the fitting as it was before the add.
                                List<Tuple<PositionObj, List<Tuple<PropertyInfo, object>>>>itemPositionDetails = targetFitting.PositionsDetails();
                                foreach (Tuple<int, ProductObj> prod in sels)
                                {
                                    // This path builds and inserts the positions itself and only
                                    // registers the action afterwards with AddUndo. Every new
                                    // position starts with one facing in each direction.
                                    PositionObj newPosition = new PositionObj(targetFitting, prod.Item2);
                                    newPosition.LinearFacings = 1;
                                    newPosition.VerticalFacings = 1;
                                    newPosition.RearFacings = 1;
                                    // The position is linked both ways: into the product's
                                    // Positions and into the fitting's ordered Positions at its
                                    // assigned slot. The product then raises a change for
                                    // OnSelectedPlanogram.
                                    prod.Item2.Positions.Add(newPosition);
                                    targetFitting.Positions.Insert(prod.Item1, newPosition);
                                    addedPositions.Add(newPosition);

                                    prod.Item2.CallPropertyChanged("OnSelectedPlanogram");
                                }

                                if (targetFitting.Flow == "Manual")
                                {
                                    object posXObj = dataObject.GetData("SpannerX");
                                    if (posXObj is long posX)
                                    {
                                        // On a Manual fitting the new positions get X values
                                        // counting up by one from SpannerX. With SpannerX 12000
                                        // and three products they become 12000, 12001 and 12002.
                                        // Without a long SpannerX, their X is left as the
                                        // constructor set it.
                                        addedPositions.ForEach(psn => psn.X = posX++);
                                    }
                                }
                                // The action is built after the positions already exist. index1 is
                                // the first slot used, and positionsDetails is the snapshot taken
                                // before insertion.
                                DoingObj moveToDo = new(doc)
                                {
                                    doingAction = "Add Positions",
                                    targetObject = addedPositions,
                                    index1 = targetIndex,
                                    positionsDetails = itemPositionDetails,
                                    referenceObject2 = targetFitting
                                };
                                // On a Table fitting every added position gets Y = TopOfFitting +
                                // YOffset of the fitting.
                                if (targetFitting.FittingType == "Table")
                                {
                                    addedPositions.ForEach(psn => psn.Y = targetFitting.TopOfFitting + targetFitting.YOffset);
                                }
                                // The order here is: register the action, calculate each position,
                                // run the fitting's Merchandise pass, and only then select the new
                                // positions.
                                Doc.AddUndo(moveToDo);
                                addedPositions.ForEach(psn => psn.Calculate());
                                targetFitting.Merchandise(true);
                                addedPositions.ForEach(psn => SelectObject(psn));

                                // The highlight is refreshed only when a highlight type other than
                                // None is active.
                                if (Doc.Highlight.Type != "None")
                                {
                                    Doc.Highlight.UpdateHighlight(Doc);
                                }
                            }
                            else
                            {
                                // Single-product add: the position is calculated before it is
                                // inserted at targetIndex. As in the multi-product path, the
                                // action is only recorded afterwards with AddUndo.
                                PositionObj newPosition = new PositionObj(targetFitting, product);
                                newPosition.LinearFacings = 1;
                                newPosition.VerticalFacings = 1;
                                newPosition.RearFacings = 1;
                                newPosition.Calculate();
                                product.Positions.Add(newPosition);
                                product.CallPropertyChanged("OnSelectedPlanogram");
                                targetFitting.Positions.Insert(targetIndex, newPosition);

                                // Unlike the multi-product path, positionsDetails here is read
                                // after the new position has already been inserted into the
                                // fitting.
                                DoingObj moveToDo = new(doc)
                                {
                                    doingAction = "Add Position",
                                    targetObject = newPosition,
                                    index1 = targetIndex,
                                    positionsDetails = targetFitting.PositionsDetails()
                                };

                                // On a Table fitting the position is also placed in X, Y and Z,
                                // and those values are copied into long1 to long3 of the action. X
                                // is taken from SpannerX only when that key holds a long;
                                // otherwise long1 and X stay unchanged.
                                if (targetFitting.FittingType == "Table")
                                {
                                    newPosition.Y = targetFitting.TopOfFitting + targetFitting.YOffset;

                                    object com1Obj = dataObject.GetData("SpannerX");
                                    if (com1Obj != null && com1Obj is long)
                                    {
                                        moveToDo.long1 = (long)com1Obj;
                                        newPosition.X = moveToDo.long1;
                                    }
                                    moveToDo.long2 = newPosition.Y;

                                    // Without a long SpannerZ, Z is the fitting's Z plus its Depth
                                    // minus the third value of the product's
                                    // NewPlacementDimensions. For example, a fitting at Z 0 with
                                    // Depth 60000 and a third value of 20000 gives Z 40000.
                                    object Com3Obj = dataObject.GetData("SpannerZ");
                                    if (Com3Obj != null && Com3Obj is long Com3)
                                    {
                                        moveToDo.long3 = Com3;
                                        newPosition.Z = Com3;
                                    }
                                    else
                                    {
                                        moveToDo.long3 = targetFitting.Z + targetFitting.Depth - product.NewPlacementDimensions().Item3;  // To offset missed close in Dragging with Action.Copy
                                        newPosition.Z = moveToDo.long3;
                                    }
                                }

                                // Here Merchandise runs before AddUndo, the reverse of the
                                // multi-product path. The highlight refresh below follows the same
                                // rule as there.
                                targetFitting.Merchandise(true);
                                Doc.AddUndo(moveToDo);

                                DeSelectAll();
                                SelectObject(newPosition);

                                if (Doc.Highlight.Type != "None")
                                {
                                    Doc.Highlight.UpdateHighlight(Doc);
                                }
                            }
                            // Focus returns to the planogram after either add path, but only when
                            // a ProductObj was supplied.
                            Doc.App.Main.FocusOnPlanogram();
                        }
                    }
                }
                else if (targetFitting.FittingType.StartsWith("Pegboard"))
                {
                    // A negative index on a pegboard fitting means the drop targets a grid cell.
                    // Column index, row index and a Normal Row flag must all be present with the
                    // right types, or nothing happens.
                    object targetXIndexObj = dataObject.GetData("Target XIndex");
                    object targetYIndexObj = dataObject.GetData("Target YIndex");
                    object targetNormalRowObj = dataObject.GetData("Normal Row");

                    if (targetXIndexObj != null && targetYIndexObj != null && targetNormalRowObj != null &&
                        targetXIndexObj is int targetXIndex && targetYIndexObj is int targetYIndex && targetNormalRowObj is bool targetNormalRow)
                    {
                        if (Action == "Move")
                        {
                            // With several selected objects, the move proceeds only if every one
                            // is a position; a single non-position in the selection blocks the
                            // whole move.
                            if (SelectedObjects.Count > 1)
                            {
                                if (this.SelectedObjects.All(obj => obj.typeIndex == PhysicalObj.TypeIndexPosition))
                                {

                                    // referenceObject1 pairs each position with its current
                                    // fitting, and positionsDetails collects details once per
                                    // distinct source fitting. Both are built before AddAndDo is
                                    // called.
                                    DoingObj moveToDo = new(doc)
                                    {
                                        doingAction = "Move Positions Pegboard",
                                        targetObject = SelectedObjects.ToList(),
                                        index1 = targetXIndex,
                                        index2 = targetYIndex,
                                        referenceObject1 = SelectedObjects.OfType<PositionObj>().Select(psn => new Tuple<PositionObj, FittingObj>(psn, psn.Fitting)).ToList(),
                                        referenceObject2 = targetFitting,
                                        referenceObject3 = targetNormalRow,
                                        positionsDetails = SelectedObjects.OfType<PositionObj>().Select(psn => psn.Fitting).Distinct().SelectMany(ft => ft.PositionsDetails()).ToList()
                                    };
                                    Doc.AddAndDo(moveToDo);
                                }
                            }
                            else if (SelectedObjects.Count == 1)
                            {
                                // A single selection is moved only when it is a position; other
                                // object types are ignored.
                                if (SelectedObjects[0].typeIndex == PhysicalObj.TypeIndexPosition)
                                {
                                    DoingObj moveToDo = new(doc)
                                    {
                                        doingAction = "Move Position Pegboard",
                                        targetObject = SelectedObjects[0],
                                        index1 = targetXIndex,
                                        index2 = targetYIndex,
                                        referenceObject1 = (SelectedObjects[0] as PositionObj).Fitting,
                                        referenceObject2 = targetFitting,
                                        referenceObject3 = targetNormalRow,
                                        positionsDetails = (SelectedObjects[0] as PositionObj).Fitting.PositionsDetails()
                                    };

                                    Doc.AddAndDo(moveToDo);
                                }
                            }
                        }
                        else if (Action == "AddProduct")
                        {
                            object productObj = dataObject.GetData("Product");
                            if (productObj != null)
                            {
                                if (productObj is ProductObj product)
                                {
                                    // The pegboard add goes entirely through AddAndDo with the
                                    // product itself as target, so this method creates no position
                                    // here.
                                    DoingObj moveToDo = new(doc)
                                    {
                                        doingAction = "Add Position Pegboard",
                                        targetObject = product,
                                        index1 = targetXIndex,
                                        index2 = targetYIndex,
                                        referenceObject1 = targetFitting,
                                        referenceObject2 = targetNormalRow,
                                        positionsDetails = targetFitting.PositionsDetails()
                                    };
                                    Doc.AddAndDo(moveToDo);

                                    // After the action, the last of the product's positions on
                                    // this fitting is selected. If the product has none there, the
                                    // selection is left empty.
                                    DeSelectAll();
                                    if (product.Positions.Any(psn => psn.Fitting == targetFitting))
                                    {
                                        SelectObject(product.Positions.Last(psn => psn.Fitting == targetFitting));
                                    }
                                }
                            }
                        }
                    }
                }
                else if (targetFitting.FittingType == "Chest" && targetFitting.Flow == "Manual")
                {
                    // Manual chest fittings use a row grid, so an Add Type string and integer row
                    // X and row Y indexes are required. SpannerX is passed through unchecked, so
                    // referenceObject3 may hold null or any type.
                    object addTypeObj = dataObject.GetData("Add Type");
                    object targetXIndexObj = dataObject.GetData("Target RowX Index");
                    object targetYIndexObj = dataObject.GetData("Target RowY Index");
                    object spannerXObj = dataObject.GetData("SpannerX");

                    string addType = addTypeObj as string;

                    if (addType != null && targetXIndexObj is int targetXIndex && targetYIndexObj is int targetYIndex)
                    {
                        // Only the first selected object is moved, and only when it is a position;
                        // any further selections are ignored.
                        if (SelectedObjects.Count > 0 && SelectedObjects[0] is PositionObj)
                        {

                            // doingReference rewrites the add type: each Y becomes " Z" and then
                            // each X becomes " X". So a value "AY" turns into "A Z" and "BX" into
                            // "B X".
                            DoingObj moveToDo = new(doc)
                            {
                                doingAction = "Move Position Chest",
                                targetObject = SelectedObjects[0],
                                index1 = targetXIndex,
                                index2 = targetYIndex,
                                referenceObject1 = (SelectedObjects[0] as PositionObj).Fitting,
                                referenceObject2 = targetFitting,
                                referenceObject3 = spannerXObj,
                                doingReference = addType.Replace("Y", " Z").Replace("X", " X")
                            };

                            Doc.AddAndDo(moveToDo);
                        }
                    }
                }
                // This check runs after every branch, even when no action was taken. A redraw is
                // triggered when some point of sale flagged DisAppear reaches at least the
                // fitting's Z2 and overlaps it horizontally. For a fitting spanning X 1000 to
                // 2000, a point of sale spanning 1500 to 2500 overlaps. One spanning 2000 to 3000
                // does not, because its X must be below the fitting's X2.
                if (PointsOfSale.Any(ps => ps.DisAppear && ps.encapsulate.Z2 >= targetFitting.encapsulate.Z2 && ps.encapsulate.X2 > targetFitting.X && ps.encapsulate.X < targetFitting.X2))
                {
                    ReDraw();
                }
            }
        }
        /// <summary>
        /// Called on each drag step while a selected point of sale is being resized in 2D. It turns
        /// the mouse offset from the drag start into model distances and stores them, with a resize
        /// recipe, in the data object. It then sizes the preview rectangle for the dragged edge.
        /// Unless the data object holds a direction string and a start Point and the first selected
        /// object is a PointOfSaleObj, only the rectangle's visibility and fill change.
        /// </summary>
        public void DragPointOfSaleReSize2D(DataObject dataObject, Point mousePosition)
        {
            // Visibility and fill are written only when they differ from the current value, so
            // repeated drag steps leave them untouched.
            if (Doc.App.DragRectangleVisibility != "Visible")
            {
                Doc.App.DragRectangleVisibility = "Visible";
            }
            if (Doc.App.DragRectangleFill != "#38000000")
            {
                Doc.App.DragRectangleFill = "#38000000";
            }

            // The direction names the dragged edge. Values other than Bottom, Top, Left and Right
            // fall to the default case, which leaves the ReSize values unchanged before they are
            // copied to the rectangle.
            object resizeJob = dataObject.GetData("ReSizeDirection");
            object dragStart = dataObject.GetData("DragStartPoint");

            if (resizeJob is string && dragStart is Point && SelectedObject.Count > 0 && SelectedObject[0] is PointOfSaleObj)
            {
                PointOfSaleObj pOS = SelectedObject[0] as PointOfSaleObj;
                string Job = (string)resizeJob;

                // dragBy is start minus current, so its Y is positive when the mouse moves up the
                // screen and its X is positive when it moves left. vert keeps that sign, while
                // horiz is negated so it is positive for a rightward move. Both are multiplied by
                // 25400/96, so a 96-unit move becomes 25400.
                Vector dragBy = (Point)dragStart - mousePosition;
                double vert = dragBy.Y * 25400d / 96d;
                double horiz = (0 - dragBy.X) * 25400d / 96d;

                dataObject.SetData("Move Vertical", vert);
                dataObject.SetData("Move Horizontal", horiz);

                // Each case picks one of frontOnDrawings 0 to 4 from the AngleDown and AngleRight
                // bands. Both within ±4500 uses drawing 1; AngleDown above 4500 uses 2, and below
                // -4500 uses 0. The remaining case picks a side drawing: 4 or 3 by AngleRight for
                // Bottom and Top, and 2 or 0 by AngleDown for Left and Right. The Resizing string
                // names the properties and signs with which the vertical or horizontal amount is
                // to be applied.
                switch (Job)
                {
                    case "Bottom":
                        if (pOS.AngleDown >= -4500 && pOS.AngleDown <= 4500 && pOS.AngleRight >= -4500 && pOS.AngleRight <= 4500)
                        {
                            if (pOS.AngleDown == 0)
                            {
                                dataObject.SetData("Resizing", "Y+Vertical Height-Vertical");
                            }
                            else
                            {
                                dataObject.SetData("Resizing", "Y+Vertical Height-Vertical/CosDown");
                            }

                            // Moving the bottom edge up by vert shortens the object, and the
                            // preview shrinks only while more than 1000 units would remain. At
                            // AngleDown 0 with Height 30000, a 100-unit upward drag gives vert
                            // 26458.3; since 27458.3 < 30000, the bottom rises and the height
                            // drops by 100 times PlanScale. A 120-unit drag gives vert 31750, so
                            // the rectangle collapses to zero height at the drawing's top edge.
                            if (vert + 1000 < pOS.Height * (pOS.AngleDown == 0 ? 1 : pOS.cosAngleDown))
                            {
                                // ReSizeBottom and ReSizeLeft carry a 4-unit offset, which is
                                // added back when the drag rectangle is set at the end.
                                Doc.App.ReSizeBottom = ((bottomOffset + pOS.frontOnDrawings[1].Y + dragBy.Y) * PlanScale) - 4;
                                Doc.App.ReSizeHeight = (pOS.frontOnDrawings[1].Height - dragBy.Y) * PlanScale;
                            }
                            else
                            {
                                Doc.App.ReSizeBottom = (bottomOffset + pOS.frontOnDrawings[1].Y + pOS.frontOnDrawings[1].Height) * PlanScale - 4;
                                Doc.App.ReSizeHeight = 0;
                            }
                        }
                        else if (pOS.AngleDown > 4500)
                        {
                            if (pOS.AngleDown == 9000)
                            {
                                dataObject.SetData("Resizing", "Depth-Vertical");
                            }
                            else
                            {
                                dataObject.SetData("Resizing", "Depth-Vertical/CosDown");
                            }

                            // For AngleDown above 4500, the limit for the 1000-unit margin is
                            // Depth times sinAngleDown instead of Height, and drawing 2 is used.
                            if (vert + 1000 < pOS.Depth * pOS.sinAngleDown)
                            {
                                Doc.App.ReSizeBottom = ((bottomOffset + pOS.frontOnDrawings[2].Y + dragBy.Y) * PlanScale) - 4;
                                Doc.App.ReSizeHeight = (pOS.frontOnDrawings[2].Height - dragBy.Y) * PlanScale;
                            }
                            else
                            {
                                Doc.App.ReSizeBottom = (bottomOffset + pOS.frontOnDrawings[2].Y + pOS.frontOnDrawings[2].Height) * PlanScale - 4;
                                Doc.App.ReSizeHeight = 0;
                            }
                        }
                        else if (pOS.AngleDown < -4500)
                        {
                            if (pOS.AngleDown == -9000)
                            {
                                dataObject.SetData("Resizing", "Depth-Vertical Y+Vertical");
                            }
                            else
                            {
                                dataObject.SetData("Resizing", "Z+Vertical*TanDown Depth+Vertical/SinDown Y+Vertical");
                            }

                            // For AngleDown below -4500, the limit uses the negated product of
                            // Depth and sinAngleDown, and drawing 0 is used.
                            if (vert + 1000 < -pOS.Depth * pOS.sinAngleDown)
                            {
                                Doc.App.ReSizeBottom = ((bottomOffset + pOS.frontOnDrawings[0].Y + dragBy.Y) * PlanScale) - 4;
                                Doc.App.ReSizeHeight = (pOS.frontOnDrawings[0].Height - dragBy.Y) * PlanScale;
                            }
                            else
                            {
                                Doc.App.ReSizeBottom = (bottomOffset + pOS.frontOnDrawings[0].Y + pOS.frontOnDrawings[0].Height) * PlanScale - 4;
                                Doc.App.ReSizeHeight = 0;
                            }
                        }
                        else
                        {
                            // This branch is reached when AngleDown is within ±4500 but AngleRight
                            // is not. The recipe then has no trig term, and the preview uses side
                            // drawing 4 for AngleRight above 4500, otherwise 3.
                            dataObject.SetData("Resizing", "Y+Vertical Height-Vertical");

                            FrontOnDrawingObj sideDrawing;
                            if (pOS.AngleRight > 4500)
                            {
                                sideDrawing = pOS.frontOnDrawings[4];
                            }
                            else
                            {
                                sideDrawing = pOS.frontOnDrawings[3];
                            }

                            if (vert + 1000 < pOS.Height * (pOS.AngleDown == 0 ? 1 : pOS.cosAngleDown))
                            {
                                Doc.App.ReSizeBottom = ((bottomOffset + sideDrawing.Y + dragBy.Y) * PlanScale) - 4;
                                Doc.App.ReSizeHeight = (sideDrawing.Height - dragBy.Y) * PlanScale;
                            }
                            else
                            {
                                Doc.App.ReSizeBottom = (bottomOffset + sideDrawing.Y + sideDrawing.Height) * PlanScale - 4;
                                Doc.App.ReSizeHeight = 0;
                            }
                        }
                        break;
                    // Top changes only the height and leaves ReSizeBottom where it already is. A
                    // downward drag makes vert negative, and once it reaches the full height
                    // (times cosAngleDown when tilted) the height collapses to zero. Unlike
                    // Bottom, there is no 1000-unit margin.
                    case "Top":
                        if (pOS.AngleDown >= -4500 && pOS.AngleDown <= 4500 && pOS.AngleRight >= -4500 && pOS.AngleRight <= 4500)
                        {
                            if (pOS.AngleDown == 0)
                            {
                                dataObject.SetData("Resizing", "Height+Vertical");
                            }
                            else
                            {
                                dataObject.SetData("Resizing", "Height+Vertical/CosDown");
                            }

                            if (vert > pOS.Height * (pOS.AngleDown == 0 ? -1 : -pOS.cosAngleDown))
                            {
                                Doc.App.ReSizeHeight = (pOS.frontOnDrawings[1].Height + dragBy.Y) * PlanScale;
                            }
                            else
                            {
                                Doc.App.ReSizeHeight = 0;
                            }
                        }
                        else if (pOS.AngleDown > 4500)
                        {
                            if (pOS.AngleDown == 9000)
                            {
                                dataObject.SetData("Resizing", "Depth+Vertical Y+Vertical");
                            }
                            else
                            {
                                dataObject.SetData("Resizing", "Depth+Vertical/CosDown Y+Vertical Z-Vertical/TanDown");
                            }

                            // With AngleDown above 4500 the height grows while vert stays above
                            // -Depth times sinAngleDown; below -4500 the limit is Depth times
                            // sinAngleDown.
                            if (vert > -pOS.Depth * pOS.sinAngleDown)
                            {
                                Doc.App.ReSizeHeight = (pOS.frontOnDrawings[2].Height + dragBy.Y) * PlanScale;
                            }
                            else
                            {
                                Doc.App.ReSizeHeight = 0;
                            }
                        }
                        else if (pOS.AngleDown < -4500)
                        {
                            if (pOS.AngleDown == -9000)
                            {
                                dataObject.SetData("Resizing", "Depth+Vertical");
                            }
                            else
                            {
                                dataObject.SetData("Resizing", "Depth+Vertical/CosDown");
                            }

                            if (vert > pOS.Depth * pOS.sinAngleDown)
                            {
                                Doc.App.ReSizeHeight = (pOS.frontOnDrawings[0].Height + dragBy.Y) * PlanScale;
                            }
                            else
                            {
                                Doc.App.ReSizeHeight = 0;
                            }
                        }
                        else
                        {
                            FrontOnDrawingObj sideDrawing;
                            if (pOS.AngleRight > 4500)
                            {
                                sideDrawing = pOS.frontOnDrawings[4];
                            }
                            else
                            {
                                sideDrawing = pOS.frontOnDrawings[3];
                            }

                            dataObject.SetData("Resizing", "Height+Vertical");
                            if (vert > pOS.Height * (pOS.AngleDown == 0 ? -1 : -pOS.cosAngleDown))
                            {
                                Doc.App.ReSizeHeight = (sideDrawing.Height + dragBy.Y) * PlanScale;
                            }
                            else
                            {
                                Doc.App.ReSizeHeight = 0;
                            }
                        }
                        break;
                    // Left mirrors Bottom horizontally: the rectangle's left moves by -dragBy.X
                    // and its width shrinks by the same amount. Once horiz reaches the width
                    // (times cosAngleRight when turned), the rectangle collapses to zero width at
                    // the drawing's right edge, with no 1000-unit margin.
                    case "Left":
                        if (pOS.AngleDown >= -4500 && pOS.AngleDown <= 4500 && pOS.AngleRight >= -4500 && pOS.AngleRight <= 4500)
                        {
                            if (pOS.AngleRight == 0)
                            {
                                dataObject.SetData("Resizing", "X+Horizontal Width-Horizontal");
                            }
                            else
                            {
                                dataObject.SetData("Resizing", "X+Horizontal Width-Horizontal/CosRight Z+Horizontal*TanRight");
                            }
                            if (horiz < pOS.Width * (pOS.AngleRight == 0 ? 1 : pOS.cosAngleRight))
                            {
                                Doc.App.ReSizeLeft = ((LeftOffset + pOS.frontOnDrawings[1].X - dragBy.X) * PlanScale) - 4;
                                Doc.App.ReSizeWidth = (pOS.frontOnDrawings[1].Width + dragBy.X) * PlanScale;
                            }
                            else
                            {
                                Doc.App.ReSizeLeft = (LeftOffset + pOS.frontOnDrawings[1].X + pOS.frontOnDrawings[1].Width) * PlanScale - 4;
                                Doc.App.ReSizeWidth = 0;
                            }
                        }
                        else if (pOS.AngleRight > 4500)
                        {
                            if (pOS.AngleRight == 9000)
                            {
                                dataObject.SetData("Resizing", "Depth-Horizontal");
                            }
                            else
                            {
                                dataObject.SetData("Resizing", "Depth-Horizontal/SinRight");
                            }

                            // For AngleRight above 4500 the limit is Depth times sinAngleRight and
                            // drawing 4 is used. Below -4500, the negated product applies and
                            // drawing 3 is used.
                            if (horiz < pOS.Depth * pOS.sinAngleRight)
                            {
                                Doc.App.ReSizeLeft = ((LeftOffset + pOS.frontOnDrawings[4].X - dragBy.X) * PlanScale) - 4;
                                Doc.App.ReSizeWidth = (pOS.frontOnDrawings[4].Width + dragBy.X) * PlanScale;
                            }
                            else
                            {
                                Doc.App.ReSizeLeft = (LeftOffset + pOS.frontOnDrawings[4].X + pOS.frontOnDrawings[4].Width) * PlanScale - 4;
                                Doc.App.ReSizeWidth = 0;
                            }
                        }
                        else if (pOS.AngleRight < -4500)
                        {
                            if (pOS.AngleRight == -9000)
                            {
                                dataObject.SetData("Resizing", "Depth-Horizontal X+Horizontal");
                            }
                            else
                            {
                                dataObject.SetData("Resizing", "Depth+Horizontal/SinRight X+Horizontal Z-Horizontal/TanRight");
                            }

                            if (horiz < -pOS.Depth * pOS.sinAngleRight)
                            {
                                Doc.App.ReSizeLeft = ((LeftOffset + pOS.frontOnDrawings[3].X - dragBy.X) * PlanScale) - 4;
                                Doc.App.ReSizeWidth = (pOS.frontOnDrawings[3].Width + dragBy.X) * PlanScale;
                            }
                            else
                            {
                                Doc.App.ReSizeLeft = (LeftOffset + pOS.frontOnDrawings[3].X + pOS.frontOnDrawings[3].Width) * PlanScale - 4;
                                Doc.App.ReSizeWidth = 0;
                            }
                        }
                        else
                        {
                            // This branch is reached when AngleRight is within ±4500 but AngleDown
                            // is not. The width then comes from drawing 2 when AngleDown is above
                            // 4500, otherwise from drawing 0.
                            dataObject.SetData("Resizing", "X+Horizontal Width-Horizontal");
                            FrontOnDrawingObj sideDrawing;
                            if (pOS.AngleDown > 4500)
                            {
                                sideDrawing = pOS.frontOnDrawings[2];
                            }
                            else
                            {
                                sideDrawing = pOS.frontOnDrawings[0];
                            }
                            if (horiz < pOS.Width * (pOS.AngleRight == 0 ? 1 : pOS.cosAngleRight))
                            {
                                Doc.App.ReSizeLeft = ((LeftOffset + sideDrawing.X - dragBy.X) * PlanScale) - 4;
                                Doc.App.ReSizeWidth = (sideDrawing.Width + dragBy.X) * PlanScale;
                            }
                            else
                            {
                                Doc.App.ReSizeLeft = (LeftOffset + sideDrawing.X + sideDrawing.Width) * PlanScale - 4;
                                Doc.App.ReSizeWidth = 0;
                            }
                        }
                        break;
                    // Right changes only the width and leaves ReSizeLeft as it is. A leftward drag
                    // makes horiz negative, and the width collapses to zero once horiz reaches the
                    // full width.
                    case "Right":
                        if (pOS.AngleDown >= -4500 && pOS.AngleDown <= 4500 && pOS.AngleRight >= -4500 && pOS.AngleRight <= 4500)
                        {
                            if (pOS.AngleRight == 0)
                            {
                                dataObject.SetData("Resizing", "Width+Horizontal");
                            }
                            else
                            {
                                dataObject.SetData("Resizing", "Width+Horizontal/CosRight");
                            }

                            if (horiz > pOS.Width * (pOS.AngleRight == 0 ? -1 : -pOS.cosAngleRight))
                            {
                                Doc.App.ReSizeWidth = (pOS.frontOnDrawings[1].Width - dragBy.X) * PlanScale;
                            }
                            else
                            {
                                Doc.App.ReSizeWidth = 0;
                            }
                        }
                        else if (pOS.AngleRight > 4500)
                        {
                            if (pOS.AngleRight == 9000)
                            {
                                dataObject.SetData("Resizing", "Depth+Horizontal X+Horizontal");
                            }
                            else
                            {
                                dataObject.SetData("Resizing", "Depth+Horizontal/SinRight X+Horizontal Z-Horizontal/TanRight");
                            }

                            if (horiz > -pOS.Depth * pOS.sinAngleRight)
                            {
                                Doc.App.ReSizeWidth = (pOS.frontOnDrawings[4].Width - dragBy.X) * PlanScale;
                            }
                            else
                            {
                                Doc.App.ReSizeWidth = 0;
                            }
                        }
                        else if (pOS.AngleRight < -4500)
                        {
                            if (pOS.AngleRight == -9000)
                            {
                                dataObject.SetData("Resizing", "Depth+Horizontal");
                            }
                            else
                            {
                                dataObject.SetData("Resizing", "Depth-Horizontal/SinRight");
                            }

                            if (horiz > pOS.Depth * pOS.sinAngleRight)
                            {
                                Doc.App.ReSizeWidth = (pOS.frontOnDrawings[3].Width - dragBy.X) * PlanScale;
                            }
                            else
                            {
                                Doc.App.ReSizeWidth = 0;
                            }
                        }
                        else
                        {
                            dataObject.SetData("Resizing", "Width+Horizontal");
                            FrontOnDrawingObj sideDrawing;
                            if (pOS.AngleDown > 4500)
                            {
                                sideDrawing = pOS.frontOnDrawings[2];
                            }
                            else
                            {
                                sideDrawing = pOS.frontOnDrawings[0];
                            }
                            if (horiz > pOS.Width * (pOS.AngleRight == 0 ? -1 : -pOS.cosAngleRight))
                            {
                                Doc.App.ReSizeWidth = (sideDrawing.Width - dragBy.X) * PlanScale;
                            }
                            else
                            {
                                Doc.App.ReSizeWidth = 0;
                            }
                        }
                        break;
                    default:
                        break;
                }
                // The drag rectangle mirrors the resize values and adds back the 4-unit offset on
                // left and bottom. For Top and Right, ReSizeLeft and ReSizeBottom were not set in
                // this call, so the rectangle keeps whatever position they already held.
                Doc.App.DragRectangleLeft = Doc.App.ReSizeLeft + 4;
                Doc.App.DragRectangleBottom = Doc.App.ReSizeBottom + 4;
                Doc.App.DragRectangleHeight = Doc.App.ReSizeHeight;
                Doc.App.DragRectangleWidth = Doc.App.ReSizeWidth;
            }
        }
        /// <summary>
        /// Called on each drag step while a point of sale is moved in 2D. It measures the mouse
        /// position in plan coordinates and subtracts the drag start stored in the data object.
        /// Shift can lock the move to one axis, and the resulting deltas are stored back in the
        /// data object. A semi-transparent blue preview rectangle, the size of the first selected
        /// object's bounds, is placed at the offset position.
        /// </summary>
        public void DragPointOfSaleMove2D(DataObject dataObject, Point mousePosition)
        {
            object gOffsetXObj = dataObject.GetData("GridOffsetX");
            object gOffsetYObj = dataObject.GetData("GridOffsetY");
            object startXObj = dataObject.GetData("SpannerStartX");
            object startYObj = dataObject.GetData("SpannerStartY");

            // The two start values and both grid offsets must be doubles and the selection must be
            // non-empty; otherwise the preview rectangle is collapsed.
            if (startXObj != null && startXObj is double && startYObj != null && startYObj is double &&
                gOffsetXObj != null && gOffsetYObj != null && gOffsetXObj is double && gOffsetYObj is double &&
                SelectedObject.Count > 0)
            {

                if (Doc.App.DragRectangleVisibility != "Visible")
                {
                    Doc.App.DragRectangleVisibility = "Visible";
                }
                if (Doc.App.DragRectangleFill != "#800000FF")
                {
                    Doc.App.DragRectangleFill = "#800000FF";
                }

                // Model size is converted back to screen units: times 96, divided by 25400, then
                // times PlanScale. For example, a 25400-unit-wide object at PlanScale 1 gives a
                // 96-unit-wide rectangle.
                Doc.App.DragRectangleHeight = PlanScale * 96 * SelectedObject[0].encapsulate.Height / 25400;
                Doc.App.DragRectangleWidth = PlanScale * 96 * SelectedObject[0].encapsulate.Width / 25400;

                double SpannerStartX = (double)startXObj;
                double SpannerStartY = (double)startYObj;
                // Screen X grows rightward from left64. Screen Y grows downward, so it is
                // subtracted from top64 to give a plan Y that grows upward.
                double currentX = 25400 * mousePosition.X / 96 + left64;
                double currentY = top64 - 25400 * mousePosition.Y / 96;

                double deltaSpannerX = currentX - SpannerStartX;
                double deltaSpannerY = currentY - SpannerStartY;
                // Holding either Shift key keeps only the larger of the two deltas. With deltas
                // 5000 and -8000, X is zeroed; when they are equal in size, Y is zeroed.
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    if (Math.Abs(deltaSpannerX) < Math.Abs(deltaSpannerY))
                    {
                        deltaSpannerX = 0;
                    }
                    else
                    {
                        deltaSpannerY = 0;
                    }
                }
                dataObject.SetData("DeltaSpannerX", deltaSpannerX);
                dataObject.SetData("DeltaSpannerY", deltaSpannerY);

                // For a non-negative AngleRight the rectangle starts at the bounding box's left
                // edge; for a negative one it starts at the object's own X. Left is measured from
                // left64 and bottom from bottom64.
                if (SelectedObject[0].AngleRight >= 0)
                {
                    Doc.App.DragRectangleLeft = PlanScale * 96 * ((SelectedObject[0].encapsulate.X + deltaSpannerX) - left64) / 25400;
                }
                else
                {
                    Doc.App.DragRectangleLeft = PlanScale * 96 * ((SelectedObject[0].X + deltaSpannerX) - left64) / 25400;
                }
                Doc.App.DragRectangleBottom = PlanScale * 96 * ((SelectedObject[0].encapsulate.Y + deltaSpannerY) - bottom64) / 25400;
            }
            else
            {
                if (Doc.App.DragRectangleVisibility != "Collapsed")
                {
                    Doc.App.DragRectangleVisibility = "Collapsed";
                }
            }
        }
    }
}
