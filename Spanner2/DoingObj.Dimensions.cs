/*
 * Applies and reverts single undoable edits on planogram objects: moving objects, resizing
 * fittings and bays, leg display, product-report exclusion, and substitute lists. Every handler
 * takes asUndo and reads the shared DoingObj state: doingReference names the property or carries a
 * string value, targetObject is the edited object, and long1/long2 (or index1/index2,
 * referenceObject1/referenceObject2) hold the before and after values. On a do, the
 * single-property handlers copy the current value into long1 while it still equals -7993, then
 * write long2; an undo writes long1 back. After a write, the handlers refresh bindings, drawings
 * and planogram layout, and the composite handlers replay a list of child DoingObj through
 * DoingDo.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Spanner2 {

    public partial class DoingObj {

        /// <summary>
        /// Sets one coordinate (X, Y, Z or top of fitting) on targetObject to long2, or back to
        /// long1 on undo. When the target is a fitting, it also moves that fitting's positions by
        /// the same amount. It then re-lays out the planogram and refreshes the UI. The snapshot in
        /// positionsDetails lets an undo restore position details that the re-layout may have
        /// changed.
        /// </summary>
        public void ChangePosition(bool asUndo) {
            // An empty or null doingReference makes the whole call do nothing, including the
            // refreshes at the end.
            if (!string.IsNullOrEmpty(doingReference)) {
                // On undo, the saved position details are restored before the coordinate is
                // written back and the positions are shifted.
                if (asUndo) {
                    RevertPositionsDetails();
                } else {
                    // The snapshot is taken only when positionsDetails is still null. A redo after
                    // an undo therefore keeps the layout from the first do. No snapshot is taken
                    // when the object has no planogram or when ReportPasting() returns true.
                    if (positionsDetails == null && targetObject is PhysicalObj obj1){
                        if (obj1.Planogram != null  && positionsDetails == null && !ReportPasting()) {
                            positionsDetails = obj1.Planogram.PositionsDetails();
                        }
                    }
                }
                // Each case writes long1 on undo and long2 on do. When the target has the wrong
                // type, nothing changes here, but the binding and refresh steps below still run
                // for any PhysicalObj.
                switch (doingReference) {
                    case "X":
                        if (targetObject is PhysicalObj physicalObjX) {
                            if (asUndo) {
                                physicalObjX.X = long1;
                            } else {
                                // When long1 still equals -7993, it is replaced by the live value
                                // before the write. Example: long1 = -7993, X = 120 and long2 =
                                // 200. The first do stores 120 in long1 and sets X to 200, and
                                // undo sets X back to 120. Later redos leave long1 alone.
                                if (long1 == -7993) {
                                    long1 = physicalObjX.X;
                                }
                                physicalObjX.X = long2;
                            }
                        }
                        break;
                    case "Y":
                        if (targetObject is PhysicalObj physicalObjY) {
                            if (asUndo) {
                                physicalObjY.Y = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = physicalObjY.Y;
                                }
                                physicalObjY.Y = long2;
                            }
                        }
                        break;
                    case "Z":
                        // Z is written like X and Y, but the position shift further down has no Z
                        // case, so a fitting's positions keep their Z.
                        if (targetObject is PhysicalObj physicalObjZ) {
                            if (asUndo) {
                                physicalObjZ.Z = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = physicalObjZ.Z;
                                }
                                physicalObjZ.Z = long2;
                            }
                        }
                        break;
                    // Three spellings of the name are accepted for the same property. The shift of
                    // positions further down matches all three, so the positions move with the
                    // fitting.
                    case "TopOfFitting":
                    case "Top Of Fitting":
                    case "Top of Fitting":
                        // This property exists only on FittingObj, so for any other target this
                        // case changes nothing.
                        if (targetObject is FittingObj fitting) {
                            if (asUndo) {
                                fitting.TopOfFitting = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting.TopOfFitting;
                                }
                                fitting.TopOfFitting = long2;
                            }
                        }
                        break;
                }
                // These steps run after the switch, so long1 already holds the captured old value
                // when the shift amount is computed from it.
                if (targetObject is PhysicalObj obj2){
                    doc.App.Main.UpdateBinding(obj2, doingReference);
                    if (targetObject is FittingObj fitting2) {
                        // The shift is the signed difference between the two values. Example:
                        // long1 = 100 and long2 = 150 gives +50 on do and -50 on undo, so each
                        // position keeps its offset from the fitting.
                        var incre = asUndo ? long1 - long2 : long2 - long1;
                        switch (doingReference) {
                            case "X":
                                foreach (PositionObj posObj in fitting2.Positions) {
                                    posObj.X += incre;
                                }
                                break;
                            case "Y":
                            case "TopOfFitting":
                            case "Top Of Fitting":
                            case "Top of Fitting":
                                foreach (PositionObj posObj in fitting2.Positions) {
                                    posObj.Y += incre;
                                }
                                break;
                        }
                        // The planogram is re-merchandised and resized only after the positions
                        // have been moved, so the layout sees their final coordinates.
                        fitting2.Planogram.ReMerch();
                        fitting2.Planogram.ReSize();
                    } else if (targetObject is PositionObj posObj2) {
                        posObj2.Fitting.Merchandise(true);
                    }
                }
                // The edit template is refreshed only when four conditions all hold: this document
                // is the selected one, it has a selected planogram, exactly one object is
                // selected, and that object is the target. Otherwise the template is left
                // untouched.
                if (doc.App.SelectedDocument is DocumentObj doc2 && doc == doc2 && doc2.SelectedPlanogram is PlanogramObj planogram && planogram.SelectedObject.Count == 1 && planogram.SelectedObject[0] == targetObject) {
                    doc.App.Main.RefreshEditTemplateDescribeObject();
                }
            }
        }

        /// <summary>
        /// Toggles a fitting's exclusion from the product report. doingReference holds the string
        /// value to apply on do. Targets that are not a FittingObj are ignored.
        /// </summary>
        public void ExcludeFromProductReport(bool asUndo) {
            if (targetObject is FittingObj fitting)
            {
                if (asUndo)
                {
                    // Undo sets the boolean, not the string: it is true exactly when
                    // doingReference is "N" and false for any other value. Example: doingReference
                    // "N" gives true on undo.
                    fitting.ExcludeProductReport = doingReference == "N" ? true : false;
                }
                else {
                    fitting.ExcludeProductReportString = doingReference;
                }
            }
        }

        /// <summary>
        /// Switches a fitting's leg display between the start string in referenceObject1 and the
        /// end string in referenceObject2. Nothing happens unless the target is a FittingObj and
        /// both references are strings.
        /// </summary>
        public void ChangeLegDisplay(bool asUndo) {
            if (targetObject is FittingObj fitting && referenceObject1 is string sta && referenceObject2 is string end) {
                fitting.LegDisplay = asUndo ? sta : end;
                // Face points are recomputed after every change, so the fitting's geometry follows
                // the new leg display.
                fitting.UpdateFacePoints();
            }
        }

        /// <summary>
        /// Applies several size or coordinate changes at once as additive deltas. doingReference is
        /// a space-separated list of names, and referenceObject1 is a List&lt;long&gt; of deltas in
        /// the same order. Undo subtracts each delta instead of adding it.
        /// </summary>
        public void ChangeDimensions(bool asUndo) {
            if (!string.IsNullOrEmpty(doingReference) && targetObject is PhysicalObj && referenceObject1 is List<long>) {
                var phys = targetObject as PhysicalObj;
                // Example: "Width & Height" splits into Width, &, Height, and the loop below
                // removes the "&" so names line up with the deltas.
                var nameList = doingReference.Split(" ").ToList();
                var valueList = referenceObject1 as List<long>;
                // Removal goes from the end so that removing an item does not shift the indexes
                // still to be checked.
                for (int i = nameList.Count - 1; i >= 0; i--) {
                    if (nameList[i] == "&") {
                        nameList.RemoveAt(i);
                    }
                }
                // The loop stops at the shorter of the two lists, so extra names or extra deltas
                // are ignored.
                for (int i = 0; i < nameList.Count && i < valueList.Count; i++) {
                    var valueValue = valueList[i];
                    // Negating a local copy leaves the stored delta unchanged, so the same list
                    // serves every later do and undo. Example: [10, -5] gives Width -10 and Height
                    // +5 on undo.
                    if (asUndo) {
                        valueValue *= -1;
                    }
                    // Names outside these six cases change no property, but drawings and bindings
                    // are still updated for them below.
                    switch (nameList[i]) {
                        case "Width":
                            phys.Width += valueValue;
                            break;
                        case "Depth":
                            phys.Depth += valueValue;
                            break;
                        case "Height":
                            phys.Height += valueValue;
                            break;
                        case "X":
                            phys.X += valueValue;
                            break;
                        case "Y":
                            phys.Y += valueValue;
                            break;
                        case "Z":
                            phys.Z += valueValue;
                            break;
                    }
                    // Drawings and the UI binding are updated once per name, right after that
                    // name's property has changed.
                    phys.UpdateDrawings(nameList[i]);
                    doc.App.Main.UpdateBinding(phys, nameList[i]);
                }
                // Merchandising and resizing run once for the whole set, after all deltas are
                // applied. Unlike the single-property handlers, this one takes no position-details
                // snapshot.
                phys.Planogram.ReMerch();
                phys.Planogram.ReSize();
            }
        }

        /// <summary>
        /// Undoes or redoes a grouped corner-radius change by replaying each child DoingObj stored
        /// in targetObject.
        /// </summary>
        public void ChangeCornerRadii(bool asUndo) {
            if (targetObject is List<DoingObj> doingList) {
                // The children run in list order for both undo and redo, each receiving the same
                // asUndo flag.
                doingList.ForEach(doing => doing.DoingDo(asUndo));
            }
        }

        /// <summary>
        /// Sets one named dimension on a fitting, bay or physical object to long2, or back to long1
        /// on undo. It follows the same snapshot and -7993 capture pattern as ChangePosition, then
        /// refreshes bindings, drawings and layout once.
        /// </summary>
        public void ChangeDimension(bool asUndo) {
            if (!string.IsNullOrEmpty(doingReference)) {
                if (asUndo) {
                    RevertPositionsDetails();
                } else {
                    // Unlike ChangePosition, the snapshot here is taken whether or not
                    // ReportPasting() is true.
                    if (positionsDetails == null && targetObject is PhysicalObj phyObj){
                        if (phyObj.Planogram != null) {
                            positionsDetails = phyObj.Planogram.PositionsDetails();
                        }
                    }
                }
                // Most names are accepted with and without spaces. Each case applies only when the
                // target has the type that owns the property: BayObj, PhysicalObj or FittingObj.
                // On a type mismatch nothing changes.
                switch (doingReference) {
                    case "Arm Depth":
                    case "ArmDepth":
                        if (targetObject is FittingObj fitting5) {
                            if (asUndo) {
                                fitting5.ArmDepth = long1;
                            } else {
                                // The first do stores the current ArmDepth in long1 when long1
                                // still equals -7993, so undo can restore it. Every case below
                                // repeats this step for its own property.
                                if (long1 == -7993) {
                                    long1 = fitting5.ArmDepth;
                                }
                                fitting5.ArmDepth = long2;
                            }
                        }
                        break;
                    case "Back Left Radius":
                    case "BackLeftRadius":
                        if (targetObject is FittingObj fitting38) {
                            if (asUndo) {
                                fitting38.BackLeftRadius = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting38.BackLeftRadius;
                                }
                                fitting38.BackLeftRadius = long2;
                            }
                        }
                        break;
                    case "Back Right Radius":
                    case "BackRightRadius":
                        if (targetObject is FittingObj fitting37) {
                            if (asUndo) {
                                fitting37.BackRightRadius = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting37.BackRightRadius;
                                }
                                fitting37.BackRightRadius = long2;
                            }
                        }
                        break;
                    case "Back Wall":
                    case "BackWall":
                        if (targetObject is FittingObj fitting6) {
                            if (asUndo) {
                                fitting6.BackWall = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting6.BackWall;
                                }
                                fitting6.BackWall = long2;
                            }
                        }
                        break;
                    case "BaseHeight":
                    case "Base Height":
                        // Base height belongs to BayObj, so this edit has no effect on fittings or
                        // other objects.
                        if (targetObject is BayObj bay1) {
                            if (asUndo) {
                                bay1.BaseHeight = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = bay1.BaseHeight;
                                }
                                bay1.BaseHeight = long2;
                            }
                        }
                        break;
                    case "Border Thickness":
                    case "BorderThickness":
                        // Border thickness, depth, height and width are taken from PhysicalObj, so
                        // they apply to any physical target rather than to fittings only.
                        if (targetObject is PhysicalObj phys56) {
                            if (asUndo) {
                                phys56.BorderThickness = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = phys56.BorderThickness;
                                }
                                phys56.BorderThickness = long2;
                            }
                        }
                        break;
                    case "Depth":
                        if (targetObject is PhysicalObj physDepth) {
                            if (asUndo) {
                                physDepth.Depth = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = physDepth.Depth;
                                }
                                physDepth.Depth = long2;
                            }
                        }
                        break;
                    case "EdgeSeparation":
                    case "Edge Separation":
                        if (targetObject is FittingObj fitting47) {
                            if (asUndo) {
                                fitting47.EdgeSeparation = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting47.EdgeSeparation;
                                }
                                fitting47.EdgeSeparation = long2;
                            }
                        }
                        break;
                    case "FloorHeight":
                    case "Floor Height":
                        if (targetObject is FittingObj fitting13) {
                            if (asUndo) {
                                fitting13.FloorHeight = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting13.FloorHeight;
                                }
                                fitting13.FloorHeight = long2;
                            }
                        }
                        break;
                    case "Front Left Radius":
                    case "FrontLeftRadius":
                        if (targetObject is FittingObj fitting36) {
                            if (asUndo) {
                                fitting36.FrontLeftRadius = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting36.FrontLeftRadius;
                                }
                                fitting36.FrontLeftRadius = long2;
                            }
                        }
                        break;
                    case "FrontRightRadius":
                    case "Front Right Radius":
                        if (targetObject is FittingObj fitting35) {
                            if (asUndo) {
                                fitting35.FrontRightRadius = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting35.FrontRightRadius;
                                }
                                fitting35.FrontRightRadius = long2;
                            }
                        }
                        break;
                    case "FrontWall":
                    case "Front Wall":
                        if (targetObject is FittingObj fitting7) {
                            if (asUndo) {
                                fitting7.FrontWall = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting7.FrontWall;
                                }
                                fitting7.FrontWall = long2;
                            }
                        }
                        break;
                    case "Height":
                        if (targetObject is PhysicalObj physHeight) {
                            if (asUndo) {
                                physHeight.Height = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = physHeight.Height;
                                }
                                physHeight.Height = long2;
                            }
                        }
                        break;
                    case "Left Wall":
                    case "LeftWall":
                        if (targetObject is FittingObj fitting8) {
                            if (asUndo) {
                                fitting8.LeftWall = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting8.LeftWall;
                                }
                                fitting8.LeftWall = long2;
                            }
                        }
                        break;
                    case "LegOffset":
                    case "Leg Offset":
                        if (targetObject is FittingObj fitting12) {
                            if (asUndo) {
                                fitting12.LegOffset = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting12.LegOffset;
                                }
                                fitting12.LegOffset = long2;
                            }
                        }
                        break;
                    case "MaxMerchHeight":
                    case "Maximum Merchandising Height":
                        if (targetObject is FittingObj fitting42) {
                            if (asUndo) {
                                fitting42.MaxMerchHeight = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting42.MaxMerchHeight;
                                }
                                fitting42.MaxMerchHeight = long2;
                            }
                        }
                        break;
                    case "MaxMerchDepth":
                    case "Maximum Merchandising Depth":
                        if (targetObject is FittingObj fitting43) {
                            if (asUndo) {
                                fitting43.MaxMerchDepth = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting43.MaxMerchDepth;
                                }
                                fitting43.MaxMerchDepth = long2;
                            }
                        }
                        break;
                    case "BackSeparation":
                    case "Back Separation":
                        if (targetObject is FittingObj fitting501) {
                            if (asUndo) {
                                fitting501.BackSeparation = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting501.BackSeparation;
                                }
                                fitting501.BackSeparation = long2;
                            }
                        }
                        break;
                    case "MinimumFacingWidth":
                    case "Minimum Facing Width":
                        if (targetObject is FittingObj fitting45) {
                            if (asUndo) {
                                fitting45.MinimumFacingWidth = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting45.MinimumFacingWidth;
                                }
                                fitting45.MinimumFacingWidth = long2;
                            }
                        }
                        break;
                    case "MinimumSeparation":
                    case "Minimum Separation":
                        if (targetObject is FittingObj fitting46) {
                            if (asUndo) {
                                fitting46.MinimumSeparation = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting46.MinimumSeparation;
                                }
                                fitting46.MinimumSeparation = long2;
                            }
                        }
                        break;
                    case "NotchOffset":
                    case "Notch Offset":
                        if (targetObject is BayObj bay3) {
                            if (asUndo) {
                                bay3.NotchOffset = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = bay3.NotchOffset;
                                }
                                bay3.NotchOffset = long2;
                            }
                        }
                        break;
                    case "Notch Separation":
                    case "NotchSeparation":
                        if (targetObject is BayObj bay4) {
                            if (asUndo) {
                                bay4.NotchSeparation = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = bay4.NotchSeparation;
                                }
                                bay4.NotchSeparation = long2;
                            }
                        }
                        break;
                    // Position Cover keeps its before and after values in index1 and index2
                    // instead of long1 and long2.
                    case "Position Cover":
                        if (targetObject is FittingObj fitting0066) {
                            if (asUndo) {
                                fitting0066.PositionCover = index1;
                            } else {
                                if (long1 == -7993) {
                                    index1 = fitting0066.PositionCover;
                                }
                                fitting0066.PositionCover = index2;
                            }
                        }
                        break;
                    case "RightWall":
                    case "Right Wall":
                        if (targetObject is FittingObj fitting9) {
                            if (asUndo) {
                                fitting9.RightWall = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting9.RightWall;
                                }
                                fitting9.RightWall = long2;
                            }
                        }
                        break;
                    case "Riser":
                        if (targetObject is FittingObj fitting17) {
                            if (asUndo) {
                                fitting17.Riser = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting17.Riser;
                                }
                                fitting17.Riser = long2;
                            }
                        }
                        break;
                    case "Thickness":
                        // Thickness is handled only for BayObj targets.
                        if (targetObject is BayObj bay5) {
                            if (asUndo) {
                                bay5.Thickness = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = bay5.Thickness;
                                }
                                bay5.Thickness = long2;
                            }
                        }
                        break;
                    case "Width":
                        if (targetObject is PhysicalObj phys6) {
                            if (asUndo) {
                                phys6.Width = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = phys6.Width;
                                }
                                phys6.Width = long2;
                            }
                        }
                        break;
                    case "XHoleOffset":
                    case "X Hole Offset":
                        if (targetObject is FittingObj fitting59) {
                            if (asUndo) {
                                fitting59.XHoleOffset = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting59.XHoleOffset;
                                }
                                fitting59.XHoleOffset = long2;
                            }
                        }
                        break;
                    case "X Hole Separation":
                    case "XHoleSeparation":
                        if (targetObject is FittingObj fitting48) {
                            if (asUndo) {
                                fitting48.XHoleSeparation = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting48.XHoleSeparation;
                                }
                                fitting48.XHoleSeparation = long2;
                            }
                        }
                        break;
                    case "X2 Hole Offset":
                    case "X2HoleOffset":
                        if (targetObject is FittingObj fitting57) {
                            if (asUndo) {
                                fitting57.X2HoleOffset = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting57.X2HoleOffset;
                                }
                                fitting57.X2HoleOffset = long2;
                            }
                        }
                        break;
                    case "X2HoleSeparation":
                    case "X2 Hole Separation":
                        if (targetObject is FittingObj fitting50) {
                            if (asUndo) {
                                fitting50.X2HoleSeparation = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting50.X2HoleSeparation;
                                }
                                fitting50.X2HoleSeparation = long2;
                            }
                        }
                        break;
                    case "YHoleOffset":
                    case "Y Hole Offset":
                        if (targetObject is FittingObj fitting60) {
                            if (asUndo) {
                                fitting60.YHoleOffset = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting60.YHoleOffset;
                                }
                                fitting60.YHoleOffset = long2;
                            }
                        }
                        break;
                    case "Y Hole Separation":
                    case "YHoleSeparation":
                        if (targetObject is FittingObj fitting53) {
                            if (asUndo) {
                                fitting53.YHoleSeparation = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting53.YHoleSeparation;
                                }
                                fitting53.YHoleSeparation = long2;
                            }
                        }
                        break;
                    case "Y2 Hole Offset":
                    case "Y2HoleOffset":
                        if (targetObject is FittingObj fitting58) {
                            if (asUndo) {
                                fitting58.Y2HoleOffset = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting58.Y2HoleOffset;
                                }
                                fitting58.Y2HoleOffset = long2;
                            }
                        }
                        break;
                    case "Y2HoleSeparation":
                    case "Y2 Hole Separation":
                        if (targetObject is FittingObj fitting54) {
                            if (asUndo) {
                                fitting54.Y2HoleSeparation = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting54.Y2HoleSeparation;
                                }
                                fitting54.Y2HoleSeparation = long2;
                            }
                        }
                        break;
                    case "Y Offset":
                    case "YOffset":
                        if (targetObject is FittingObj fitting55) {
                            if (asUndo) {
                                fitting55.YOffset = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting55.YOffset;
                                }
                                fitting55.YOffset = long2;
                            }
                        }
                        break;
                    case "Z Offset":
                    case "ZOffset":
                        if (targetObject is FittingObj fitting56) {
                            if (asUndo) {
                                fitting56.ZOffset = long1;
                            } else {
                                if (long1 == -7993) {
                                    long1 = fitting56.ZOffset;
                                }
                                fitting56.ZOffset = long2;
                            }
                        }
                        break;
                }
                // These refreshes run for every name, even one that matched no case. Unlike
                // ChangePosition, no positions are shifted after a dimension change.
                if (targetObject is PhysicalObj phys) {
                    doc.App.Main.UpdateBinding(phys, doingReference);
                    phys.UpdateDrawings(doingReference);
                    phys.Planogram.ReMerch();
                    phys.Planogram.ReSize();
                }
            }
        }

        /// <summary>
        /// Replays the child DoingObj list stored in targetObject, each in list order with the same
        /// asUndo flag, so the grouped edit is applied or reverted together.
        /// </summary>
        public void EncloseShelvesWithPointOfSale(bool asUndo) {
            if (targetObject is List<DoingObj> doingList) {
                doingList.ForEach(dng => dng.DoingDo(asUndo));
            }
        }

        /// <summary>
        /// Removes a named substitute from the document and from each listed product, or puts it
        /// back on undo. referenceObject1 pairs each product with the substitution it loses.
        /// doingReference is the substitute name, and index1 is its slot in the document and
        /// product lists.
        /// </summary>
        public void DeleteSubstituteData(bool asUndo) {
            if (referenceObject1 is List<Tuple<ProductObj, SubstitutionObj>> dels) {
                if (asUndo) {
                    // Undo puts each product's substitution back at index1, the same slot it is
                    // taken to have held in that product's list.
                    dels.ForEach(tpl => tpl.Item1.Substitutes.Insert(index1, tpl.Item2));
                    // Undo adds the name back only when it is not already present, which prevents
                    // a duplicate entry. The range allows index1 to equal Count, since inserting
                    // at Count appends, while removal below needs index1 < Count.
                    if (!doc.Substitutes.Contains(doingReference) && index1 > -1 && index1 <= doc.Substitutes.Count) {
                        doc.Substitutes.Insert(index1, doingReference);
                        // The unmatched entry saved on do is restored at the same index, but only
                        // when index1 is within the list and the saved value has the expected
                        // List<List<string>> type.
                        if (index1 <= doc.unmatchedSubstitutes.Count && referenceObject2 is List<List<string>> umsst) {
                            doc.unmatchedSubstitutes.Insert(index1, umsst);
                        }
                    }
                } else {
                    // Each product's own substitution object is removed by value, independent of
                    // the document-level index check below.
                    dels.ForEach(tpl => tpl.Item1.Substitutes.Remove(tpl.Item2));
                    // The document entry is removed only when the slot at index1 still holds this
                    // exact name. If the list has shifted, the document entries are left alone.
                    if (index1 > -1 && index1 < doc.Substitutes.Count && doc.Substitutes[index1] == doingReference) {
                        doc.Substitutes.RemoveAt(index1);
                        if (index1 < doc.unmatchedSubstitutes.Count) {
                            // The unmatched data is saved into referenceObject2 before removal so
                            // that undo can put back the same entry.
                            referenceObject2 = doc.unmatchedSubstitutes[index1];
                            doc.unmatchedSubstitutes.RemoveAt(index1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the substitution at slot index1 of each listed product. On do, the third item
        /// of each (product, old, new) triple is written; on undo, the second. All products use the
        /// same index.
        /// </summary>
        public void ClearSubstituteData(bool asUndo) {
            if (referenceObject1 is List<Tuple<ProductObj, SubstitutionObj, SubstitutionObj>> clrs) {
                clrs.ForEach(tpl => tpl.Item1.Substitutes[index1] = asUndo ? tpl.Item2 : tpl.Item3);
            }
        }
    }
}
