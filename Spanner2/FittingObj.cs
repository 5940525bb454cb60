/*
 * Holds a fitting's editable settings: corner radii, leg display, offsets, separations and the
 * pegboard hole grid. Each setter checks the new value, stores it, and then rebuilds whatever
 * depends on it: the 3D face geometry, the front-on drawings, the merchandise layout via
 * Merchandise(true), or the pegboard image. It then raises PropertyChanged. Each Change...AddUndo
 * method wraps a setter and records the old and new values as an undo step only if the setter
 * accepted the value. The pegboard image is drawn in two passes: a small bitmap built at once, and
 * a full image queued on the dispatcher, with AssignPegboardImage putting the image onto the
 * front-on drawing and the side-1 3D faces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Spanner2
{
    public partial class FittingObj : PhysicalObj
    {
        /// <summary>
        /// Raised by the setters below with explicit names. Some are names of derived values
        /// ("RadiusChangeIndex", "LegDisplayIndex") rather than of the property that was set.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The CallerMemberName default would supply the calling member's name, but every call in
        /// this part passes a name explicitly.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Public entry point so code outside the class can raise a notification for any property
        /// name, such as a derived value it has just changed.
        /// </summary>
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }
        /// <summary>
        /// The front-right radius may reach the full Depth when both back radii are zero, and
        /// otherwise is limited to half of Depth and half of Width. For example, with Depth 40000,
        /// Width 60000 and both back radii 0, a value of 35000 passes both clauses. If a back
        /// radius is 1000, the same value fails because it exceeds Depth / 2 = 20000.
        /// </summary>
        public long FrontRightRadius
        {
            get
            {
                return frontRightRadius;
            }
            set
            {
                if (value >= 0L
                    && (value <= Depth / 2L || (backLeftRadius == 0L && backRightRadius == 0L && value <= Depth))
                    && (value <= Width / 2L || (backLeftRadius == 0L && backRightRadius == 0L && value <= Depth)))
                {
                    frontRightRadius = value;
                    // Only face lists holding at least one face with facingType >= 0 are rebuilt,
                    // and every face in such a list is updated. Points are recomputed before the
                    // brush, and the brush only once the planogram's 3D view is initialised.
                    foreach (List<ThreeDFaceObj> faces in threeDFaces.Where(fcs => fcs.Any(fc => fc.facingType >= 0)))
                        if (faces != null)
                            foreach (ThreeDFaceObj face in faces)
                            {
                                UpdateFacePoints(face);
                                if (Planogram != null && Planogram.Is3DInitialised)
                                    UpdateFaceBrush(face);
                            }
                }
                // Raised whether or not the value was accepted, so a bound editor re-reads the
                // stored radius and a rejected entry snaps back.
                NotifyPropertyChanged("RadiusChangeIndex");
            }
        }
        /// <summary>
        /// Back radii have the strict limit in every case: 0 to half of both Depth and Width. With
        /// Width 30000 and Depth 40000 the largest accepted value is 15000.
        /// </summary>
        public long BackLeftRadius
        {
            get
            {
                return backLeftRadius;
            }
            set
            {
                if (value >= 0L && value <= Depth / 2L && value <= Width / 2L)
                {
                    backLeftRadius = value;
                    foreach (List<ThreeDFaceObj> faces in threeDFaces.Where(fcs => fcs.Any(fc => fc.facingType >= 0)))
                        if (faces != null)
                            foreach (ThreeDFaceObj face in faces)
                            {
                                UpdateFacePoints(face);
                                if (Planogram != null && Planogram.Is3DInitialised)
                                    UpdateFaceBrush(face);
                            }
                }
                NotifyPropertyChanged("RadiusChangeIndex");
            }
        }
        /// <summary>
        /// Same rule and rebuild as BackLeftRadius, applied to the back-right corner.
        /// </summary>
        public long BackRightRadius
        {
            get
            {
                return backRightRadius;
            }
            set
            {
                if (value >= 0L && value <= Depth / 2L && value <= Width / 2L)
                {
                    backRightRadius = value;
                    foreach (List<ThreeDFaceObj> faces in threeDFaces.Where(fcs => fcs.Any(fc => fc.facingType >= 0)))
                        if (faces != null)
                            foreach (ThreeDFaceObj face in faces)
                            {
                                UpdateFacePoints(face);
                                if (Planogram != null && Planogram.Is3DInitialised)
                                    UpdateFaceBrush(face);
                            }
                }
                NotifyPropertyChanged("RadiusChangeIndex");
            }
        }

        /// <summary>
        /// Returns the largest of the four corner radii, clamped to half the width and half the
        /// depth using integer division. For example, radii 0, 0, 0, 25000 with Width 40000 and
        /// Depth 60000 give min(20000, min(30000, 25000)) = 20000.
        /// </summary>
        public long CornerRadii
        {
            get
            {
                return Math.Min(Width / 2, Math.Min(Depth / 2, Math.Max(frontLeftRadius, Math.Max(backLeftRadius, Math.Max(backRightRadius, frontRightRadius)))));
            }
        }

        /// <summary>
        /// Returns the larger front radius, capped by the full Width and Depth rather than their
        /// halves, matching the wider limit FrontRightRadius allows when the back corners are
        /// square.
        /// </summary>
        public long FrontCornerRadii
        {
            get
            {
                return Math.Min(Width, Math.Min(Depth, Math.Max(frontLeftRadius, frontRightRadius)));
            }
        }

        /// <summary>
        /// The getter reports null or empty as "None". The setter stores the raw string and then
        /// brings the front-on drawings for sides 0 and 2 into line. "None" removes both sides,
        /// "Block" keeps side 0 only, and any other value keeps both sides.
        /// </summary>
        public string LegDisplay
        {
            get
            {
                if (string.IsNullOrEmpty(legDisplay))
                    return "None";
                else
                    return legDisplay;
            }
            set
            {
                legDisplay = value;
                if (legDisplay == "None")
                {
                    // Removes one matching planogram drawing per pass until none remain, so
                    // duplicate entries for this object are all cleared. The local frontOnDrawings
                    // slots are left as they are and get reused if legs are shown again.
                    if (Planogram != null)
                        while (Planogram.FrontOnDrawings.Any(fod => fod.ObjectOf == this && (fod.side == 0 || fod.side == 2)))
                            Planogram.FrontOnDrawings.Remove(Planogram.FrontOnDrawings.First(fod => fod.ObjectOf == this && (fod.side == 0 || fod.side == 2)));
                }
                else if (legDisplay == "Block")
                {
                    // The slot index equals the side number given to the constructor, so slot 0 is
                    // always the side-0 drawing. It is created lazily, then added to the planogram
                    // and resized.
                    if (frontOnDrawings[0] == null)
                    {
                        frontOnDrawings[0] = new FrontOnDrawingObj(this, 0);
                    }
                    frontOnDrawings[0].AddToPlanogram();
                    frontOnDrawings[0].UpdateWidth();
                    // Block display keeps a single leg drawing, so any side-2 drawing for this
                    // object is removed from the planogram.
                    if (Planogram != null)
                        while (Planogram.FrontOnDrawings.Any(fod => fod.ObjectOf == this && fod.side == 2))
                            Planogram.FrontOnDrawings.Remove(Planogram.FrontOnDrawings.First(fod => fod.ObjectOf == this && fod.side == 2));
                }
                else
                {
                    // Reached for "Sides" and for any other string that is not "None" or "Block":
                    // both side drawings are created if needed, added and resized.
                    if (frontOnDrawings[0] == null)
                    {
                        frontOnDrawings[0] = new FrontOnDrawingObj(this, 0);
                    }
                    frontOnDrawings[0].AddToPlanogram();
                    frontOnDrawings[0].UpdateWidth();
                    if (frontOnDrawings[2] == null)
                    {
                        frontOnDrawings[2] = new FrontOnDrawingObj(this, 2);
                    }
                    frontOnDrawings[2].AddToPlanogram();
                    frontOnDrawings[2].UpdateWidth();
                }
                // LegDisplayIndex is derived from LegDisplay, so both names are announced.
                NotifyPropertyChanged("LegDisplay");
                NotifyPropertyChanged("LegDisplayIndex");
            }
        }
        /// <summary>
        /// Maps the display mode to an index: "None" (including empty) gives 0, "Block" 2, "Sides"
        /// 3, and any other string 1.
        /// </summary>
        public int LegDisplayIndex
        {
            get
            {
                switch (LegDisplay)
                {
                    case "None":
                        return 0;
                    case "Block":
                        return 2;
                    case "Sides":
                        return 3;
                    default:
                        return 1;
                }
            }
        }
        /// <summary>
        /// Accepted when 0 &lt;= value &lt; half the smaller of Width and Depth. For example, Width
        /// 50000 and Depth 30000 give a limit of 15000, so 14999 is accepted and 15000 rejected.
        /// The side-0 drawing is moved and resized, the side-2 drawing only moved, and then the
        /// face points are recomputed.
        /// </summary>
        public long LegOffset
        {
            get
            {
                return legOffset;
            }
            set
            {
                if (value >= 0L && value < Math.Min(Width, Depth) / 2)
                {
                    legOffset = value;
                    if (frontOnDrawings[0] != null)
                    {
                        frontOnDrawings[0].UpdateX();
                        frontOnDrawings[0].UpdateWidth();
                    }
                    if (frontOnDrawings[2] != null)
                    {
                        frontOnDrawings[2].UpdateX();
                    }
                    UpdateFacePoints();
                }
                NotifyPropertyChanged("LegOffset");
            }
        }

        /// <summary>
        /// Undo pattern shared by every Change...AddUndo method: the old value is captured before
        /// the property setter runs. The step is pushed only if the field then equals newValue, so
        /// a value the setter rejected leaves no undo entry. Planogram must be set, since
        /// Planogram.Doc is read.
        /// </summary>
        public void ChangeRiserAddUndo(long newValue)
        {
            if (riser != newValue)
            {
                DoingObj action = new DoingObj(Planogram.Doc) { doingAction = "Change Dimension", long1 = riser, long2 = newValue, targetObject = this };
                action.doingReference = "Riser";
                Riser = newValue;
                if (riser == newValue)
                    Planogram.Doc.AddUndo(action);
            }
        }

        /// <summary>
        /// Accepted when less than Depth. Merchandise(true) runs only when the stored value
        /// actually changes.
        /// </summary>
        public long ZOffset
        {
            get
            {
                return zOffset;
            }
            set
            {
                if (value < Depth)
                {
                    // manage maxMerchDepth first, if it is equal to Depth.
                    if (maxMerchDepth + zOffset == Depth)
                        maxMerchDepth = Depth - value;

                    if (zOffset != value)
                    {
                        zOffset = value;
                        Merchandise(true);
                    }
                }
                NotifyPropertyChanged("ZOffset");
            }
        }
        /// <summary>
        /// Records a "Z Offset" undo step only if ZOffset accepted the value, which requires it to
        /// be below Depth.
        /// </summary>
        public void ChangeZOffsetAddUndo(long newValue)
        {
            if (zOffset != newValue)
            {
                DoingObj action = new DoingObj(Planogram.Doc) { doingAction = "Change Dimension", long1 = zOffset, long2 = newValue, targetObject = this };
                action.doingReference = "Z Offset";
                ZOffset = newValue;
                if (zOffset == newValue)
                    Planogram.Doc.AddUndo(action);
            }
        }
        /// <summary>
        /// Non-negative values only. Re-merchandises only on an actual change, but always notifies
        /// so the editor refreshes.
        /// </summary>
        public long MinimumSeparation
        {
            get
            {
                return minimumSeparation;
            }
            set
            {
                if (value >= 0 && minimumSeparation != value)
                {
                    minimumSeparation = value;
                    Merchandise(true);
                }
                NotifyPropertyChanged("MinimumSeparation");
            }
        }
        /// <summary>
        /// Undo step is pushed only if MinimumSeparation stored the value, so negative entries
        /// leave no history.
        /// </summary>
        public void ChangeMinimumSeparationAddUndo(long newValue)
        {
            if (minimumSeparation != newValue)
            {
                DoingObj action = new DoingObj(Planogram.Doc) { doingAction = "Change Dimension", long1 = minimumSeparation, long2 = newValue, targetObject = this };
                action.doingReference = "Minimum Separation";
                MinimumSeparation = newValue;
                if (minimumSeparation == newValue)
                    Planogram.Doc.AddUndo(action);
            }
        }
        /// <summary>
        /// Same rule as MinimumSeparation: non-negative, re-merchandise on change, always notify.
        /// </summary>
        public long MinimumFacingWidth
        {
            get
            {
                return minimumFacingWidth;
            }
            set
            {
                if (value >= 0 && minimumFacingWidth != value)
                {
                    minimumFacingWidth = value;
                    Merchandise(true);
                }
                NotifyPropertyChanged("MinimumFacingWidth");
            }
        }
        public void ChangeMinimumFacingWidthAddUndo(long newValue)
        {
            if (minimumFacingWidth != newValue)
            {
                DoingObj action = new DoingObj(Planogram.Doc) { doingAction = "Change Dimension", long1 = minimumFacingWidth, long2 = newValue, targetObject = this };
                action.doingReference = "Minimum Facing Width";
                MinimumFacingWidth = newValue;
                if (minimumFacingWidth == newValue)
                    Planogram.Doc.AddUndo(action);
            }
        }

        /// <summary>
        /// Non-negative values only. A change re-runs Merchandise(true).
        /// </summary>
        public long BackSeparation
        {
            get
            {
                return backSeparation;
            }
            set
            {
                if (value >= 0 && backSeparation != value)
                {
                    backSeparation = value;
                    Merchandise(true);
                }
                NotifyPropertyChanged("BackSeparation");
            }
        }
        public void ChangeBackSeparationAddUndo(long newValue)
        {
            if (backSeparation != newValue)
            {
                DoingObj action = new DoingObj(Planogram.Doc) { doingAction = "Change Dimension", long1 = backSeparation, long2 = newValue, targetObject = this };
                action.doingReference = "Back Separation";
                BackSeparation = newValue;
                if (backSeparation == newValue)
                    Planogram.Doc.AddUndo(action);
            }
        }
        /// <summary>
        /// Must be 0 or more and strictly below half the width. For example, Width 100000 accepts
        /// at most 49999. Rejected values still raise the notification.
        /// </summary>
        public long EdgeSeparation
        {
            get
            {
                return edgeSeparation;
            }
            set
            {
                if (value >= 0 && value < Width / 2 && edgeSeparation != value)
                {
                    edgeSeparation = value;
                    Merchandise(true);
                }
                NotifyPropertyChanged("EdgeSeparation");
            }
        }
        /// <summary>
        /// SetCurvedShelfEdgeAndZoffsetFromRadii reaches this through ChangeDimensionAddUndo, so
        /// computed edge separations pass the same Width / 2 check.
        /// </summary>
        public void ChangeEdgeSeparationAddUndo(long newValue)
        {
            if (edgeSeparation != newValue)
            {
                DoingObj action = new DoingObj(Planogram.Doc) { doingAction = "Change Dimension", long1 = edgeSeparation, long2 = newValue, targetObject = this };
                action.doingReference = "Edge Separation";
                EdgeSeparation = newValue;
                if (edgeSeparation == newValue)
                    Planogram.Doc.AddUndo(action);
            }
        }
        /// <summary>
        /// Any value is accepted. Only a real change triggers Merchandise(true).
        /// </summary>
        public long YOffset
        {
            get
            {
                return yOffset;
            }
            set
            {
                if (yOffset != value)
                {
                    yOffset = value;
                    Merchandise(true);
                }
                NotifyPropertyChanged("YOffset");
            }
        }
        public void ChangeYOffsetAddUndo(long newValue)
        {
            if (yOffset != newValue)
            {
                DoingObj action = new DoingObj(Planogram.Doc) { doingAction = "Change Dimension", long1 = yOffset, long2 = newValue, targetObject = this };
                action.doingReference = "Y Offset";
                YOffset = newValue;
                if (yOffset == newValue)
                    Planogram.Doc.AddUndo(action);
            }
        }
        /// <summary>
        /// Setting the flag refreshes the product report when the app's suppress flag is off. With
        /// no Planogram the refresh is skipped.
        /// </summary>
        public Boolean ExcludeProductReport
        {
            get
            {
                return excludeProductReport;
            }
            set
            {
                excludeProductReport = value;
                NotifyPropertyChanged("ExcludeProductReport");
                if (Planogram != null)
                    if (!Planogram.Doc.App.suppress)
                        Planogram.Doc.App.RefreshReportIfShown();
            }
        }
        /// <summary>
        /// String form used for "Y"/"N" columns. Only an exact "Y" sets true, so "y", empty or null
        /// all clear the flag.
        /// </summary>
        public string ExcludeProductReportString
        {
            get
            {
                if (excludeProductReport)
                    return "Y";
                else
                    return "N";
            }
            set
            {
                ExcludeProductReport = value == "Y";
            }
        }
        /// <summary>
        /// Hole offsets and separations must be at least 5000, the same minimum CreatePegboardImage
        /// checks before drawing. Re-merchandising happens only on a change, but the pegboard image
        /// is rebuilt on every accepted value, even an unchanged one.
        /// </summary>
        public long XHoleOffset
        {
            get
            {
                return xHoleOffset;
            }
            set
            {
                if (value >= 5000L)
                {
                    if (xHoleOffset != value)
                    {
                        xHoleOffset = value;
                        Merchandise(true);
                    }
                    CreatePegboardImage();
                }
                NotifyPropertyChanged("XHoleOffset");
            }
        }
        public void ChangeXHoleOffsetAddUndo(long newValue)
        {
            if (xHoleOffset != newValue)
            {
                DoingObj action = new DoingObj(Planogram.Doc) { doingAction = "Change Dimension", long1 = xHoleOffset, long2 = newValue, targetObject = this };
                action.doingReference = "X Hole Offset";
                XHoleOffset = newValue;
                if (xHoleOffset == newValue)
                    Planogram.Doc.AddUndo(action);
            }
        }
        /// <summary>
        /// Same 5000 minimum and image rebuild as XHoleOffset, for the vertical offset of the first
        /// hole row.
        /// </summary>
        public long YHoleOffset
        {
            get
            {
                return yHoleOffset;
            }
            set
            {
                if (value >= 5000L)
                {
                    if (yHoleOffset != value)
                    {
                        yHoleOffset = value;
                        Merchandise(true);
                    }
                    CreatePegboardImage();
                }
            }
        }
        public void ChangeYHoleOffsetAddUndo(long newValue)
        {
            if (yHoleOffset != newValue)
            {
                DoingObj action = new DoingObj(Planogram.Doc) { doingAction = "Change Dimension", long1 = yHoleOffset, long2 = newValue, targetObject = this };
                action.doingReference = "Y Hole Offset";
                YHoleOffset = newValue;
                if (yHoleOffset == newValue)
                    Planogram.Doc.AddUndo(action);
            }
        }
        /// <summary>
        /// Horizontal spacing between hole columns. It is the divisor for the column count in
        /// CreateSmallPegboardImage, so the 5000 minimum also keeps that count finite.
        /// </summary>
        public long XHoleSeparation
        {
            get
            {
                return xHoleSeparation;
            }
            set
            {
                if (value >= 5000L)
                {
                    if (xHoleSeparation != value)
                    {
                        xHoleSeparation = value;
                        Merchandise(true);
                    }
                    CreatePegboardImage();
                }
                NotifyPropertyChanged("XHoleSeparation");
            }
        }
        public void ChangeXHoleSeparationAddUndo(long newValue)
        {
            if (xHoleSeparation != newValue)
            {
                DoingObj action = new DoingObj(Planogram.Doc) { doingAction = "Change Dimension", long1 = xHoleSeparation, long2 = newValue, targetObject = this };
                action.doingReference = "X Hole Separation";
                XHoleSeparation = newValue;
                if (xHoleSeparation == newValue)
                    Planogram.Doc.AddUndo(action);
            }
        }
        /// <summary>
        /// Vertical spacing between hole rows. It is the divisor for the row count in
        /// CreateSmallPegboardImage.
        /// </summary>
        public long YHoleSeparation
        {
            get
            {
                return yHoleSeparation;
            }
            set
            {
                if (value >= 5000L)
                {
                    if (yHoleSeparation != value)
                    {
                        yHoleSeparation = value;
                        Merchandise(true);
                    }
                    CreatePegboardImage();
                }
                NotifyPropertyChanged("YHoleSeparation");
            }
        }
        public void ChangeYHoleSeparationAddUndo(long newValue)
        {
            if (yHoleSeparation != newValue)
            {
                DoingObj action = new DoingObj(Planogram.Doc) { doingAction = "Change Dimension", long1 = yHoleSeparation, long2 = newValue, targetObject = this };
                action.doingReference = "Y Hole Separation";
                YHoleSeparation = newValue;
                if (yHoleSeparation == newValue)
                    Planogram.Doc.AddUndo(action);
            }
        }
        // Used by pegboard LX and LY columns
        public string XDESC
        {
            // Converts the internal X into the app's display measurement. This reads
            // Planogram.Doc.App, so a Planogram must be set.
            get
            {
                return Planogram.Doc.App.SpannerMeasurementToPhysicalMeasurement(X);
            }
        }
        // Used by pegboard LX and LY columns
        public string YDESC
        {
            // Same conversion as XDESC, applied to Y.
            get
            {
                return Planogram.Doc.App.SpannerMeasurementToPhysicalMeasurement(Y);
            }
        }
        /// <summary>
        /// The "2" hole settings describe a second hole grid. CreateSmallPegboardImage draws it
        /// only when FittingType is "Pegboard Multi" and all four of these values are at least
        /// 5000.
        /// </summary>
        public long X2HoleOffset
        {
            get
            {
                return x2HoleOffset;
            }
            set
            {
                if (value >= 5000L)
                {
                    if (x2HoleOffset != value)
                    {
                        x2HoleOffset = value;
                        Merchandise(true);
                    }
                    CreatePegboardImage();
                }
                NotifyPropertyChanged("X2HoleOffset");
            }
        }
        public void ChangeX2HoleOffsetAddUndo(long newValue)
        {
            if (x2HoleOffset != newValue)
            {
                DoingObj action = new DoingObj(Planogram.Doc) { doingAction = "Change Dimension", long1 = x2HoleOffset, long2 = newValue, targetObject = this };
                action.doingReference = "X2 Hole Offset";
                X2HoleOffset = newValue;
                if (x2HoleOffset == newValue)
                    Planogram.Doc.AddUndo(action);
            }
        }
        /// <summary>
        /// Vertical offset of the second grid's first row, with the same 5000 minimum and image
        /// rebuild.
        /// </summary>
        public long Y2HoleOffset
        {
            get
            {
                return y2HoleOffset;
            }
            set
            {
                if (value >= 5000L)
                {
                    if (y2HoleOffset != value)
                    {
                        y2HoleOffset = value;
                        Merchandise(true);
                    }
                    CreatePegboardImage();
                }
                NotifyPropertyChanged("Y2HoleOffset");
            }
        }
        public void ChangeY2HoleOffsetAddUndo(long newValue)
        {
            if (y2HoleOffset != newValue)
            {
                DoingObj action = new DoingObj(Planogram.Doc) { doingAction = "Change Dimension", long1 = y2HoleOffset, long2 = newValue, targetObject = this };
                action.doingReference = "Y2 Hole Offset";
                Y2HoleOffset = newValue;
                if (y2HoleOffset == newValue)
                    Planogram.Doc.AddUndo(action);
            }
        }
        /// <summary>
        /// Column spacing of the second grid. It divides the second grid's column count.
        /// </summary>
        public long X2HoleSeparation
        {
            get
            {
                return x2HoleSeparation;
            }
            set
            {
                if (value >= 5000L)
                {
                    if (x2HoleSeparation != value)
                    {
                        x2HoleSeparation = value;
                        Merchandise(true);
                    }
                    CreatePegboardImage();
                }
                NotifyPropertyChanged("X2HoleSeparation");
            }
        }
        public void ChangeX2HoleSeparationAddUndo(long newValue)
        {
            if (x2HoleSeparation != newValue)
            {
                DoingObj action = new DoingObj(Planogram.Doc) { doingAction = "Change Dimension", long1 = x2HoleSeparation, long2 = newValue, targetObject = this };
                action.doingReference = "X2 Hole Separation";
                X2HoleSeparation = newValue;
                if (x2HoleSeparation == newValue)
                    Planogram.Doc.AddUndo(action);
            }
        }
        /// <summary>
        /// Row spacing of the second grid. It divides the second grid's row count.
        /// </summary>
        public long Y2HoleSeparation
        {
            get
            {
                return y2HoleSeparation;
            }
            set
            {
                if (value >= 5000L)
                {
                    if (y2HoleSeparation != value)
                    {
                        y2HoleSeparation = value;
                        Merchandise(true);
                    }
                    CreatePegboardImage();
                }
                NotifyPropertyChanged("Y2HoleSeparation");
            }
        }
        public void ChangeY2HoleSeparationAddUndo(long newValue)
        {
            if (y2HoleSeparation != newValue)
            {
                DoingObj action = new DoingObj(Planogram.Doc) { doingAction = "Change Dimension", long1 = y2HoleSeparation, long2 = newValue, targetObject = this };
                action.doingReference = "Y2 Hole Separation";
                Y2HoleSeparation = newValue;
                if (y2HoleSeparation == newValue)
                    Planogram.Doc.AddUndo(action);
            }
        }

        /// <summary>
        /// Drawing needs both dimensions above 10000 and all four first-grid values at least 5000.
        /// Otherwise nothing is drawn and the current image is left alone.
        /// </summary>
        public void CreatePegboardImage()
        {
            if (Height > 10000L && Width > 10000L && xHoleOffset >= 5000L && xHoleSeparation >= 5000L && yHoleOffset >= 5000L && yHoleSeparation >= 5000L)
            {
                CreateSmallPegboardImage();
                // The small image is built at once so something shows immediately. The full image
                // is queued at ApplicationIdle on the current thread's dispatcher, so it runs only
                // after pending higher-priority work. Each call queues another build.
                Dispatcher dispatch = Dispatcher.CurrentDispatcher;
                dispatch.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => CreateFullPegboardImage()));
            }
        }

        /// <summary>
        /// Draws one pixel per 5000 units, rounded. For example, Width 120000 and Height 60000 give
        /// a 24 x 12 bitmap. Bgr24 uses 3 bytes per pixel, so the stride is width * 3.
        /// </summary>
        public void CreateSmallPegboardImage()
        {
            int width = (int)Math.Round(Width / 5000.0);
            int height = (int)Math.Round(Height / 5000.0);
            if (height > 0 && width > 0)
            {
                int stride = width * PixelFormats.Bgr24.BitsPerPixel / 8;

                // First try a colour from the colour catalogue.
                List<byte> bgr;
                try
                {
                    // The colour string is parsed by WPF's ColorConverter, which accepts named
                    // colours and hex forms. Any parse failure, including a null Colour, falls
                    // through to the fixed grey below.
                    var brushColour = (Color)ColorConverter.ConvertFromString(Colour);  // This is a user friendly colour - usually the name of the
                                                                                        // colour from the colour catalogue.
                    bgr = new List<byte> { brushColour.B, brushColour.G, brushColour.R };
                }
                catch
                {
                    // Try the current bulit in default colours
                    bgr = new List<byte> { 184, 192, 200 };
                }
                // One row is the colour's three bytes repeated across the width. The whole buffer
                // is that row repeated height times, giving a solid fill that the holes are
                // punched into.
                List<byte> row = Enumerable.Repeat(0, width).SelectMany(fn => bgr).ToList();
                while (row.Count < stride)
                    row.Add(0);
                byte[] pixels = Enumerable.Repeat(0, height).SelectMany(fn => row).ToArray();
                // Collects the byte offsets within a row of every hole column, three per pixel.
                // These same offsets are then blackened in each hole row, so holes land at the
                // grid intersections.
                var holeIndexes = new List<int>();
                // Column count is floor((Width - offset) / separation). For example, Width 120000,
                // xHoleOffset 10000 and xHoleSeparation 25000 give floor(4.4) = 4 columns. Their
                // centres fall at pixels round(2 + xx * 5) = 2, 7, 12, 17, which gives byte
                // offsets 6-8, 21-23, 36-38 and 51-53.
                for (int xx = 0, roundedITo = (int)Math.Floor((Width - 1.0 * xHoleOffset) / xHoleSeparation); xx < roundedITo; xx++)
                {
                    double xCentre = Math.Round(xHoleOffset / 5000.0 + xx * (xHoleSeparation / 5000.0));
                    if (xCentre >= 0.0)
                    {
                        int xx_positive = -1;
                        // A column whose centre falls outside the bitmap width is skipped, leaving
                        // xx_positive at -1.
                        if ((int)Math.Round(xCentre) < width)
                            xx_positive = (int)Math.Round(xCentre);
                        else if ((int)Math.Floor(xCentre) < width)
                            xx_positive = (int)Math.Floor(xCentre);
                        if (xx_positive > -1)
                        {
                            holeIndexes.Add(xx_positive * 3);
                            holeIndexes.Add(xx_positive * 3 + 1);
                            holeIndexes.Add(xx_positive * 3 + 2);
                        }
                    }
                }

                // Row count follows the same formula. For example, Height 60000, yHoleOffset 5000
                // and yHoleSeparation 25000 give floor(2.2) = 2 rows at pixel rows 1 and 6. Each
                // row's start byte is row * stride, and every hole column byte in that row is set
                // to 0 (black).
                for (int yy = 0, roundedJTo = (int)Math.Floor((Height - 1.0 * yHoleOffset) / yHoleSeparation); yy < roundedJTo; yy++)
                {
                    double yCentre = Math.Round(yHoleOffset / 5000.0 + yy * (yHoleSeparation / 5000.0));
                    if (yCentre >= 0.0)
                    {
                        if ((int)Math.Round(yCentre) < height)
                        {
                            int ys = (int)Math.Round(yCentre) * stride;
                            holeIndexes.ForEach((int i) =>
                            {
                                pixels[ys + i] = 0;
                            });
                        }
                        else if ((int)Math.Floor(yCentre) < width)
                        {
                            int ys = (int)Math.Floor(yCentre) * stride;
                            holeIndexes.ForEach((int i) =>
                            {
                                pixels[ys + i] = 0;
                            });
                        }
                    }
                }

                // The second grid is added to the same bitmap only for "Pegboard Multi" and only
                // when all four of its values are at least 5000. Its columns are appended to
                // holeIndexes, which still holds the first grid's columns.
                if (FittingType == "Pegboard Multi" && x2HoleOffset >= 5000L && x2HoleSeparation >= 5000L && y2HoleOffset >= 5000L && y2HoleSeparation >= 5000L)
                {
                    // draw in second pegboard pattern
                    for (int xx = 0, roundedITo = (int)Math.Floor((Width - 1.0 * x2HoleOffset) / x2HoleSeparation); xx < roundedITo; xx++)
                    {
                        double xCentre = Math.Round(x2HoleOffset / 5000.0 + xx * (x2HoleSeparation / 5000.0));
                        if (xCentre >= 0.0)
                        {
                            int xx_positive = -1;
                            if ((int)Math.Round(xCentre) < width)
                                xx_positive = (int)Math.Round(xCentre);
                            else if ((int)Math.Floor(xCentre) < width)
                                xx_positive = (int)Math.Floor(xCentre);
                            if (xx_positive > -1)
                            {
                                holeIndexes.Add(xx_positive * 3);
                                holeIndexes.Add(xx_positive * 3 + 1);
                                holeIndexes.Add(xx_positive * 3 + 2);
                            }
                        }
                    }

                    // Rows of the second grid, computed the same way as the first from
                    // y2HoleOffset and y2HoleSeparation.
                    for (int yy = 0, roundedJTo = (int)Math.Floor((Height - 1.0 * y2HoleOffset) / y2HoleSeparation); yy < roundedJTo; yy++)
                    {
                        double yCentre = Math.Round(y2HoleOffset / 5000.0 + yy * (y2HoleSeparation / 5000.0));
                        if (yCentre >= 0.0)
                        {
                            if ((int)Math.Round(yCentre) < height)
                            {
                                int ys = (int)Math.Round(yCentre) * stride;
                                holeIndexes.ForEach((int i) =>
                                {
                                    pixels[ys + i] = 0;
                                });
                            }
                            else if ((int)Math.Floor(yCentre) < width)
                            {
                                int ys = (int)Math.Floor(yCentre) * stride;
                                holeIndexes.ForEach((int i) =>
                                {
                                    pixels[ys + i] = 0;
                                });
                            }
                        }
                    }
                }

                // Wraps the finished buffer as a 96 dpi Bgr24 bitmap with no palette and hands it
                // straight to the drawing and 3D faces.
                pegboardImage = BitmapSource.Create(width, height, 96.0, 96.0, PixelFormats.Bgr24, null, pixels, stride);
                AssignPegboardImage();
            }
        }
        /// <summary>
        /// For "Curved Shelf" fittings only. It derives Z offset and edge separation from the
        /// corner radii as r - r/sqrt(2), the inset of a radius-r arc's 45-degree point. For
        /// example, r = 20000 gives 20000 - 14142 = 5858, since Convert.ToInt64 rounds to the
        /// nearest integer.
        /// </summary>
        public void SetCurvedShelfEdgeAndZoffsetFromRadii()
        {
            if (fittingType == "Curved Shelf" && Planogram != null)
            {
                // Find Zoffset and Edge Separation
                long maximumRadius = Math.Max(frontLeftRadius, Math.Max(frontRightRadius, Math.Max(backLeftRadius, backRightRadius)));
                long frontEdgeRadius = Math.Max(frontLeftRadius, frontRightRadius);
                double root2 = Math.Sqrt(2);
                long newZoffset = frontEdgeRadius - Convert.ToInt64(frontEdgeRadius / root2);
                // The Z offset is capped at half the depth, so a very large front radius cannot
                // push the merchandise start past the middle.
                if (newZoffset > Depth / 2)
                    newZoffset = Depth / 2;
                long newEdgeSep = maximumRadius - Convert.ToInt64(maximumRadius / root2);
                // An edge separation at or beyond half the width (or negative) would be rejected
                // by EdgeSeparation, so the current value is kept and no change is made.
                if (newEdgeSep >= Width / 2 || newEdgeSep < 0)
                    newEdgeSep = edgeSeparation;
                // Both changes go through ChangeDimensionAddUndo, so each becomes its own undo
                // step, and the property setters' own checks still apply.
                if (newZoffset != ZOffset)
                    ChangeDimensionAddUndo("Z Offset", newZoffset);
                if (newEdgeSep != edgeSeparation)
                    ChangeDimensionAddUndo("Edge Separation", newEdgeSep);
            }
        }
        /// <summary>
        /// Applies pegboardImage to the front-on drawing in slot 1, and to every 3D face whose side
        /// is 1 across all face lists. Targets showing their own image are left alone, and the 3D
        /// faces are set only once 3D is initialised.
        /// </summary>
        private void AssignPegboardImage()
        {
            // Note that the pegboardImage can be unassigned if the pegboardImage is still being created by Dispatcher.
            if (pegboardImage != null)
            {
                if (frontOnDrawings.Count > 1 && frontOnDrawings[1] != null)
                {
                    if (!frontOnDrawings[1].ShowImage)
                    {
                        frontOnDrawings[1].FillBrush = new ImageBrush(pegboardImage);
                    };
                }
                if (Planogram.Is3DInitialised)
                {
                    foreach (var face in threeDFaces.SelectMany(lst => lst).Where(fc => fc.side == 1))
                    {
                        if (!face.ShowImage)
                        {
                            face.faceGeometry.Material = new System.Windows.Media.Media3D.DiffuseMaterial(new ImageBrush(pegboardImage));
                        };
                    }
                }
            }
        }
    }
}
