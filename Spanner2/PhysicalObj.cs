/*
 * Holds the geometry, angles, colours and drawings shared by bays, fittings, positions and points
 * of sale (type index 4), and keeps a planogram's extents, 2D front-on drawings and 3D faces in
 * step whenever one of them changes. Property setters are the main path: each checks the value,
 * writes the backing field, updates the planogram's Left64, Right64, Top64, Bottom64 or Front64
 * bound, then refreshes drawings, face points and brushes, selectors and bindings, handing
 * subclass work to the class picked by typeIndex or runtime type. Undo entry points such as
 * ChangeDimensionAddUndo and ChangeAngleDownAddUndo call those setters and record a DoingObj only
 * when the field afterwards holds the requested value. Angles are kept in hundredths of a degree,
 * with sines and cosines cached for the helpers that build selector meshes and the side and plan
 * outlines used by the enclosure tests. With planogram null, most of each setter's cascade is
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    /// <summary>
    /// Most members pick behaviour by typeIndex and then cast this to the matching subclass, so
    /// typeIndex must agree with the object's class: 1 with BayObj, 2 with FittingObj, 3 with
    /// PositionObj and 4 with PointOfSaleObj.
    /// </summary>
    public class PhysicalObj
    {
        public EncapsulateObj encapsulate;
        /// <summary>
        /// Owning planogram, null until the Planogram setter stores it; many setters skip their
        /// planogram-wide work while it is null, and positions read it through their fitting in the
        /// Planogram getter.
        /// </summary>
        private PlanogramObj planogram;
        /// <summary>
        /// Values 1 to 3 match the constants below; 4 is handled as a point of sale throughout, and
        /// TypeIndexSort places any other value last.
        /// </summary>
        public int typeIndex;
        // The typeIndex of each kind of object: a bay, a fitting, a position.
        public const int TypeIndexBay = 1, TypeIndexFitting = 2, TypeIndexPosition = 3;
        /// <summary>
        /// Slot i holds the 2D drawing for side i, as each is built with new
        /// FrontOnDrawingObj(this, i): slot 1 is the front, 0 and 2 are created by upward and
        /// downward tilts, 3 and 4 by left and right turns. Empty slots hold null, which is why
        /// NonNullDrawings filters them.
        /// </summary>
        public List<FrontOnDrawingObj> frontOnDrawings;
        /// <summary>
        /// Groups of 3D faces; a group whose faces have facingType -1 is the label, and the colour
        /// setters re-brush only groups holding a face with some other facingType.
        /// </summary>
        public List<List<ThreeDFaceObj>> threeDFaces;
        /// <summary>
        /// 3D models of this object; selector models are those with yIndex -1 and the label model
        /// has facingType -1.
        /// </summary>
        public List<ThreeDModelObj> threeDModels;

        private string label;
        /// <summary>
        /// Sizes and coordinates in stored units: the 3D code divides them by 1000, and AreaCm2
        /// divides width times height by 100,000,000.
        /// </summary>
        private long height;
        private long width;
        private long depth;
        private long borderThickness;
        private long x;
        private long y;
        private long z;
        /// <summary>
        /// Cached front-most depth coordinate, refreshed from FrontZ through the Front setter,
        /// which also maintains planogram.Front64.
        /// </summary>
        private long front;
        /// <summary>
        /// Radian value and cached sine and cosine of angleDown, written only by the AngleDown
        /// setter so the geometry code reads them without recomputing.
        /// </summary>
        public double angleDownRadians;
        public double sinAngleDown;
        public double cosAngleDown;
        /// <summary>
        /// Downward tilt in hundredths of a degree: 9000 is 90 degrees, since the setter converts
        /// with value * PI / 18000.
        /// </summary>
        private int angleDown;
        /// <summary>
        /// Right turn in the same hundredths of a degree, with radians, sine and cosine cached by
        /// the AngleRight setter.
        /// </summary>
        public double angleRightRadians;
        public double sinAngleRight;
        public double cosAngleRight;
        private int angleRight;
        /// <summary>
        /// Stored label colour; fittings and positions use it only when their display mode is not
        /// 1, 2 or 3.
        /// </summary>
        private string labelColour;
        private string colour;
        private string borderColour;

        /// <summary>
        /// Raises the change through the subclass's CallPropertyChanged, chosen by runtime type;
        /// CallerMemberName makes a call from a setter pass that setter's own property name. An
        /// object of no listed subclass raises nothing.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (this is BayObj)
            {
                ((BayObj)this).CallPropertyChanged(propertyName);
            }
            else if (this is FittingObj)
            {
                ((FittingObj)this).CallPropertyChanged(propertyName);
            }
            else if (this is PositionObj)
            {
                ((PositionObj)this).CallPropertyChanged(propertyName);
            }
            else if (this is PointOfSaleObj)
            {
                ((PointOfSaleObj)this).CallPropertyChanged(propertyName);
            }
        }
        /// <summary>
        /// Lets code outside the class raise a change notification under an explicit property name.
        /// </summary>
        public void PhysicalObjectCallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }
        // typeIndex of a fitting, under the name the undo code compares it by.
        public const int fitting = 2;
        //Property Accessors

        public int TypeIndexSort
        {
            get
            {
                // Sort key placing bays first, fittings second, points of sale third and positions
                // fourth: a point of sale (index 4) sorts as 3 and so ahead of a position (index
                // 3), which sorts as 4. Any other index sorts as 5.
                if (typeIndex == 1) { return 1; }
                else if (typeIndex == 2) { return 2; }
                else if (typeIndex == 3) { return 4; }
                else if (typeIndex == 4) { return 3; }
                else { return 5; }
            }
        }
        public bool IsSelectedObject
        {
            get
            {
                // An object not yet in a planogram is never reported as selected; otherwise
                // membership in SelectedObjects decides.
                if (planogram == null)
                {
                    return false;
                }
                else { return planogram.SelectedObjects.Contains(this); }
            }
        }
        public string ID
        {
            get
            {
                // Each cast reads the subclass's own ID member, so every listed subclass must
                // declare ID itself; an object of no listed subclass gets an empty string.
                if (this is BayObj) { return ((BayObj)this).ID; }
                else if (this is FittingObj) { return ((FittingObj)this).ID; }
                else if (this is PositionObj) { return ((PositionObj)this).ID; }
                else if (this is PointOfSaleObj) { return ((PointOfSaleObj)this).ID; }
                else { return string.Empty; }
            }
        }
        public string TypeDescription
        {
            get
            {
                // Builds a display name: a bay gives the localised bay word and its index, such as
                // Bay 3; a fitting gives its language-substituted type and index, followed by the
                // bay word and BayIndex only when BayIndex is above zero, such as Shelf 2 Bay 1
                // for a shelf with index 2 in bay 1; a position gives its label.
                if (typeIndex == TypeIndexBay)
                {
                    return SpannerLanguage.Bay + " " + ((BayObj)this).BayIndex.ToString();
                }
                else if (typeIndex == TypeIndexFitting)
                {
                    // Without a planogram there is no App for language substitution, so only the
                    // generic fitting word is returned.
                    if (planogram != null)
                    {
                        int bayIndex = ((FittingObj)this).BayIndex;

                        return planogram.Doc.App.LanguageSubstitution(((FittingObj)this).FittingType) +
                            " " + ((FittingObj)this).FittingIndex.ToString() + (bayIndex > 0 ? " " + SpannerLanguage.Bay + " " + bayIndex.ToString() : string.Empty);
                    }
                    else { return SpannerLanguage.Fitting; }
                }
                else if (typeIndex == TypeIndexPosition)
                {
                    return label;
                }
                else if (typeIndex == 4)
                {
                    return SpannerLanguage.Point_of_Sale;
                }
                else { return string.Empty; }
            }
        }
        public string SimpleTypeDescription
        {
            get
            {
                // Like TypeDescription but without indexes, and a fitting's type string comes back
                // without language substitution.
                if (typeIndex == TypeIndexBay)
                {
                    return SpannerLanguage.Bay;
                }
                else if (typeIndex == TypeIndexFitting)
                {
                    return ((FittingObj)this).FittingType;
                }
                else if (typeIndex == TypeIndexPosition)
                {
                    return SpannerLanguage.Position;
                }
                else if (typeIndex == 4)
                {
                    return SpannerLanguage.Point_of_Sale;
                }
                else { return string.Empty; }
            }
        }

        /// <summary>
        /// Forwards an image-context change to the subclass; positions have no image dictionary, so
        /// for them the call does nothing.
        /// </summary>
        public void ImageContextPropertyChanged(string imageContext)
        {
            if (typeIndex == TypeIndexBay)
            {
                ((BayObj)this).ImageContextPropertyChanged(imageContext);
            }
            else if (typeIndex == TypeIndexFitting)
            {
                ((FittingObj)this).ImageContextPropertyChanged(imageContext);
            }
            else if (typeIndex == 4)
            {
                ((PointOfSaleObj)this).ImageContextPropertyChanged(imageContext);
            }
        }
        /// <summary>
        /// Same dispatch as the string overload, keyed by image dictionary index instead of context
        /// name.
        /// </summary>
        public void ImageContextPropertyChanged(int indx)
        {
            if (typeIndex == TypeIndexBay)
            {
                ((BayObj)this).ImageContextPropertyChanged(indx);
            }
            else if (typeIndex == TypeIndexFitting)
            {
                ((FittingObj)this).ImageContextPropertyChanged(indx);
            }
            else if (typeIndex == 4)
            {
                ((PointOfSaleObj)this).ImageContextPropertyChanged(indx);
            }
        }

        public PlanogramObj Planogram
        {
            get
            {
                // A position reports the planogram of its fitting, whatever its own field holds;
                // the setter stores the field for every type.
                if (typeIndex == TypeIndexPosition) { return ((PositionObj)this).Fitting.planogram; }
                else { return planogram; }
            }
            set
            {
                planogram = value;
            }
        }
        public int TypeIndex
        {
            get { return typeIndex; }
        }
        public string Label
        {
            get { return label; }
            set
            {
                // Stores the label, then refreshes every non-null label drawing (facingType -1)
                // and its depth order before the 3D label faces are updated per type.
                label = value;

                foreach (var fn in frontOnDrawings.Where(fn => fn != null && fn.facingType == -1))
                {
                    fn.Label = value;
                    fn.UpdateZ();
                }
                // A position's label lives in single-face groups; a face is re-brushed only when
                // the height, width or text it was last drawn with differs, so repeated assignment
                // of the same label does not rebuild the text brush.
                if (typeIndex == TypeIndexPosition)
                {
                    foreach (var fn in threeDFaces.Where(fn => fn.Count == 1))
                    {
                        foreach (var f in fn.Where(fn => fn.facingType == -1))
                        {
                            if (f.lastHeight != height ||
                                f.lastWidth != width ||
                                f.lastText == null ||
                                f.lastText != value)
                            {
                                ((PositionObj)this).UpdateFaceBrush(f);
                            }
                        }
                    }
                }
                else if (typeIndex == 4)
                {
                    // A point of sale builds its 3D label on demand: a missing label face is
                    // created only when it has text, a planogram and an initialised 3D view, and
                    // nothing is created otherwise.
                    PointOfSaleObj pos = (PointOfSaleObj)this;
                    List<ThreeDFaceObj> label3Ds = threeDFaces.FirstOrDefault(
                        fcs => fcs.Any(
                            fc => fc.facingType == -1));
                    if (label3Ds == null)
                    {
                        if (!string.IsNullOrEmpty(pos.Txt) &&
                        planogram != null &&
                        planogram.Is3DInitialised)
                        {
                            // The face is marked as a label (facingType -1) and given its points
                            // before it is wrapped in a model, so the model is made from placed
                            // geometry.
                            ThreeDFaceObj labelFace =
                                new ThreeDFaceObj(this, 1, 0, 0, 0);
                            labelFace.facingType = -1;
                            pos.UpdateFacePoints(labelFace);
                            List<ThreeDFaceObj> label3D = new List<ThreeDFaceObj>()
                            { labelFace };
                            threeDFaces.Add(label3D);
                            ModelUIElement3D newui3D =
                                planogram.Doc.App.MakeModelFromFaces(label3D);
                            // An existing label model is reused by swapping its ui3D; a new model
                            // is stored in threeDModels and also added to the 3D scene only when
                            // this planogram is the document's selected one.
                            if (threeDModels.Any(mdl => mdl.facingType == -1))
                            {
                                threeDModels.First(mdl => mdl.facingType == -1).ui3D = newui3D;
                            }
                            else
                            {
                                ThreeDModelObj threeDModelObj = new ThreeDModelObj()
                                {
                                    facingType = -1,
                                    objectOf = this,
                                    ui3D = newui3D,
                                };
                                threeDModels.Add(threeDModelObj);
                                if (planogram.Doc.SelectedPlanogram != null &&
                                    planogram.Doc.SelectedPlanogram == planogram)
                                {
                                    planogram.Doc.App.AddExisting3D(newui3D);
                                }
                            }
                            pos.UpdateFaceBrush(labelFace);
                            pos.SetSortingZ();
                        }
                    }
                    else
                    {
                        // With a label face already present, its brush is rebuilt only when size
                        // or text changed, but its points are recomputed on every assignment so
                        // the label follows moves and resizes.
                        foreach (var f in label3Ds.Where(fn => fn.facingType == -1))
                        {
                            if (f.lastHeight != height ||
                                f.lastWidth != width ||
                                f.lastText == null ||
                                f.lastText != value)
                            {
                                ((PointOfSaleObj)this).UpdateFaceBrush(f);
                            }
                            ((PointOfSaleObj)this).UpdateFacePoints(f);
                        }
                    }
                }
                // CallerMemberName supplies Label, raised after all drawings and faces are
                // updated.
                NotifyPropertyChanged();
            }
        }
        public void SetLabel()
        {
            // Needs planogram to be set: the App's Labeller builds the text, and the Label setter
            // then refreshes drawings and faces.
            Label = planogram.Doc.App.Labeller(this);
        }
        /// <summary>
        /// Sets a dimension or coordinate by property name through reflection and records an undo
        /// step. The backing field name lower-cases the first letter, so Height gives height, and
        /// is looked up on PhysicalObj, then on FittingObj or BayObj; when no field or property is
        /// found, the name goes to the special cases in the switch. Any exception ends the call
        /// silently.
        /// </summary>
        public void ChangeDimensionAddUndo(string dimensionName, long newValue)
        {
            try
            {
                // Resolved on the runtime type, so subclass properties are found as well as those
                // declared here.
                System.Reflection.PropertyInfo propertyInfo = GetType().GetProperty(dimensionName);

                string fieldName =
                    dimensionName.Substring(0, 1).ToLower() +
                    dimensionName.Substring(1);
                System.Reflection.FieldInfo fieldInfo = typeof(PhysicalObj).GetField(
                    fieldName,
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // Fitting fields may be non-public or public on FittingObj; for bays only
                // non-public BayObj fields are searched.
                if (fieldInfo == null && this is FittingObj)
                {
                    fieldInfo = typeof(FittingObj).GetField(
                    fieldName,
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (fieldInfo == null)
                    {
                        fieldInfo = typeof(FittingObj).GetField(
                            fieldName,
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    }
                }
                else if (fieldInfo == null && this is BayObj)
                {
                    fieldInfo = typeof(BayObj).GetField(
                    fieldName,
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                }
                // Both a property and a field are needed: the property applies the change with all
                // its side effects, while the field is read before and after to learn the old
                // value and whether the setter accepted the new one.
                if (fieldInfo != null && propertyInfo != null)
                {
                    object objOldValue = fieldInfo.GetValue(this);
                    // Only long fields qualify; a field of any other type leaves the object
                    // unchanged and records no undo.
                    if (objOldValue != null && objOldValue is long)
                    {
                        long oldValue = (long)objOldValue;

                        // Unchanged values are skipped, and Height, Width and Depth must be
                        // positive, while coordinates may be zero or negative: Height from 2000 to
                        // 0 is ignored, but X from 100 to -500 goes ahead.
                        if (oldValue != newValue &&
                            (newValue > 0 ||
                            (
                                dimensionName != "Height" &&
                                dimensionName != "Width" &&
                                dimensionName != "Depth")))
                        {
                            // Setters can reject a value, for example a bay height below
                            // BaseHeight, so the field is read again afterwards.
                            propertyInfo.SetValue(this, newValue);

                            object objValue = fieldInfo.GetValue(this);
                            if (objValue is long)
                            {
                                long value = (long)objValue;


                                // Undo is recorded only when the field now equals the requested
                                // value, so a rejected change leaves no undo entry; the step also
                                // stores planogram.PositionsDetails().
                                if (value == newValue && planogram != null)
                                {
                                    string doingAction = "Change Dimension";
                                    // X, Y and Z are recorded as Change Position, every other
                                    // field as Change Dimension.
                                    if (dimensionName == "X" ||
                                        dimensionName == "Y" ||
                                        dimensionName == "Z")
                                    {
                                        doingAction = "Change Position";
                                    }
                                    planogram.Doc.AddUndo(
                                    new DoingObj(planogram.Doc)
                                    {
                                        doingAction = doingAction,
                                        long1 = oldValue,
                                        long2 = newValue,
                                        targetObject = this,
                                        doingReference = dimensionName,
                                        positionsDetails = planogram.PositionsDetails()
                                    });
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Names without a long backing field go to subclass operations that create
                    // their own DoingObj; any other name does nothing.
                    switch (dimensionName)
                    {
                        case "TopOfFitting":
                            if (this is FittingObj)
                            {
                                ((FittingObj)this).ChangeTopOfFittingAddUndo(newValue);
                            }
                            break;
                        case "XFromFittingLeft":
                            if (this is PositionObj)
                            {
                                // The DoingObj returned by the position is handed to the
                                // document's AddAndDo rather than the property being set here.
                                planogram.Doc.AddAndDo(((PositionObj)this).XFromFittingLeftChange(newValue));
                            }
                            break;
                        case "ZFromFittingFront":
                            if (this is PositionObj)
                            {
                                planogram.Doc.AddAndDo(((PositionObj)this).ZFromFittingFrontChange(newValue));
                            }
                            break;
                    }
                }
            }
            catch
            {
            }
        }
        public long Height
        {
            get { return height; }
            set
            {
                // Negative heights are ignored, and a bay cannot go below its BaseHeight; in both
                // cases height keeps its old value, but the selector refresh and notification
                // below still run.
                long oldHeight = height;
                if (value >= 0)
                {
                    if (!(this is BayObj) || value >= ((BayObj)this).BaseHeight)
                    {
                        long oldTop = Top();
                        height = value;
                        // Planogram bounds move only for objects on the plan and while the App is
                        // not suppressing updates.
                        if (planogram != null && !planogram.Doc.App.suppress &&
                            planogram.OnPlan(this))
                        {
                            // A tilted object's front depends on its height, so Front is
                            // recomputed.
                            if (angleDown != 0)
                            {
                                Front = FrontZ();
                            }
                            long newTop = Top();
                            // A top above Top64 simply raises the bound; otherwise this object may
                            // have been the topmost and shrunk, so the whole planogram is scanned
                            // with GetTopmost.
                            if (planogram.Top64 < newTop)
                            {
                                planogram.Top64 = newTop;
                            }
                            else
                            {
                                planogram.Top64 = planogram.GetTopmost();
                            }
                        }
                    }
                }
                if (height != oldHeight)
                {
                    // A bay refreshes only side-1 drawings and side-1 faces and brushes, then the
                    // icon sizes; UpdateDrawings(1) receives Height as its caller name, so those
                    // drawings get UpdateHeight.
                    if (typeIndex == TypeIndexBay)
                    {
                        UpdateDrawings(1);
                        ((BayObj)this).UpdateFacePoints(1);
                        ((BayObj)this).UpdateFaceBrushes(1);
                        ((BayObj)this).CallPropertyChanged("BayIconHeight");
                        ((BayObj)this).CallPropertyChanged("BaseIconHeight");
                        ((BayObj)this).CallPropertyChanged("BayIconWidth");
                    }
                    else if (typeIndex == TypeIndexFitting)
                    {
                        // For fittings and points of sale, UpdateDrawings() also receives Height:
                        // the front slot gets UpdateHeight and every other slot a full
                        // UpdateHeightWidthXY.
                        UpdateDrawings();
                        UpdateFacePoints();
                        if (this is FittingObj)
                        {
                            ((FittingObj)this).UpdateFaceBrushes(0);
                            // Pegboard fittings rebuild their pegboard image on every height
                            // change.
                            if (!string.IsNullOrEmpty(((FittingObj)this).FittingType) &&
                                ((FittingObj)this).FittingType.StartsWith("Pegboard"))
                            {
                                ((FittingObj)this).CreatePegboardImage();
                            }
                            ((FittingObj)this).CallPropertyChanged("TopOfFitting");
                        }
                    }
                    else if (typeIndex == 4)
                    {
                        UpdateDrawings();
                        UpdateFacePoints();
                        UpdateFaceBrushes();
                    }
                }
                if (planogram != null)
                {
                    // A point of sale that is first in SelectedObject calls
                    // FormatPointOfSaleResize after any height assignment, changed or not.
                    if (typeIndex == 4)
                    {
                        if (planogram.SelectedObject.Count > 0 &&
                            planogram.SelectedObject[0] == this)
                        {
                            planogram.FormatPointOfSaleResize();
                        }
                    }

                    // Selectors are refreshed even when the height was rejected.
                    planogram.UpdateSelectors(this);
                }
                NotifyPropertyChanged();
            }
        }
        public long Width
        {
            get { return width; }
            set
            {
                // Negative widths are ignored; zero is accepted here, while ChangeDimensionAddUndo
                // refuses it.
                if (value >= 0)
                {
                    long oldWidth = width;
                    // A right edge past Right64 raises the bound at once. Later bays are shifted
                    // before width is assigned, because value - width is the change only while
                    // width still holds the old size; widening a bay from 1000 to 1200 moves every
                    // bay after it in planogram.Bays right by 200.
                    if (planogram != null && planogram.Right64 < value + x)
                    {
                        planogram.Right64 = value + x;
                        if (this is BayObj && value != width &&
                            planogram.Bays.Contains((BayObj)this))
                        {
                            for(int i = planogram.Bays.IndexOf((BayObj)this) + 1;
                                i < planogram.Bays.Count;
                                i++)
                            {
                                planogram.Bays[i].X += value - width;
                            }
                        }
                        // A right-turned object's front depends on its width, so Front is
                        // recomputed here and again on the on-plan path below.
                        width = value;
                        if (angleRight != 0)
                        {
                            Front = FrontZ();
                        }
                    }
                    else
                    {
                        // Same shift of later bays when the bound does not grow; narrowing a bay
                        // by 150 moves the following bays left by 150.
                        if (this is BayObj && value != width && planogram != null &&
                            planogram.Bays.Contains((BayObj)this))
                        {
                            for (int i = planogram.Bays.IndexOf((BayObj)this) + 1;
                                i < planogram.Bays.Count;
                                i++)
                            {
                                planogram.Bays[i].X += value - width;
                            }
                        }
                        width = value;
                    }
                    // Right64 is then recomputed from all objects, which also lowers it when this
                    // object was the rightmost and got narrower.
                    if (planogram != null && !planogram.Doc.App.suppress &&
                        planogram.OnPlan(this))
                    {
                        if (angleRight != 0)
                        {
                            Front = FrontZ();
                        }
                        planogram.Right64 = planogram.GetRightmost();
                    }
                    // Every fitting with this bay's BayIndex takes the bay's width; the matching
                    // fittings are copied with ToList before the loop, and only this loop is
                    // guarded by the planogram check.
                    if (typeIndex == TypeIndexBay)
                    {
                        if (planogram != null)
                        foreach (FittingObj fitting in Planogram.Fittings.Where(
                            fn => fn.BayIndex == ((BayObj)this).BayIndex).ToList())
                        {
                            fitting.Width = width;
                        }
                        ((BayObj)this).CallPropertyChanged("BayIconWidth");
                    }
                    // Drawings, selectors and faces are refreshed only when the width really
                    // changed, and positions are left out of the face updates here.
                    if (oldWidth != width &&
                        frontOnDrawings != null)
                    {
                        foreach (FrontOnDrawingObj frontOnDrawing in NonNullDrawings)
                        {
                            frontOnDrawing.UpdateWidth();
                        }
                        if (typeIndex == TypeIndexFitting)
                        {
                            // Tables and chests also move their drawings horizontally, not only
                            // resize them.
                            if (((FittingObj)this).FittingType == "Table" ||
                                ((FittingObj)this).FittingType == "Chest")
                            {
                                foreach (FrontOnDrawingObj frontOnDrawing in NonNullDrawings)
                                {
                                    frontOnDrawing.UpdateX();
                                }
                            }
                        }
                        if (planogram != null)
                        {
                            planogram.UpdateSelectors(this);
                        }
                        if (typeIndex != TypeIndexPosition)
                        {
                            UpdateFacePoints();
                        }
                        if (typeIndex != TypeIndexPosition)
                        {
                            UpdateFaceBrushes();
                        }
                    }
                }
                if (planogram != null)
                {
                    if (typeIndex == 4)
                    {
                        if (planogram.SelectedObject.Count > 0 &&
                            planogram.SelectedObject[0] == this)
                        {
                            planogram.FormatPointOfSaleResize();
                        }
                    }
                    else if (typeIndex == TypeIndexFitting)
                    {
                        // Pegboard fittings rebuild their image after every width assignment,
                        // changed or not.
                        if (!string.IsNullOrEmpty(((FittingObj)this).FittingType) &&
                               ((FittingObj)this).FittingType.StartsWith("Pegboard"))
                        {
                            ((FittingObj)this).CreatePegboardImage();
                        }
                    }
                }
                NotifyPropertyChanged();
            }
        }
        public long Depth
        {
            get { return depth; }
            set
            {
                // Depth must be strictly positive; zero or negative values are ignored, though the
                // planogram work and notification below still run.
                if (value > 0)
                {
                    // A bay's depth change carries each fitting lying fully within the bay's x
                    // span whose depth equals the bay's old depth. For a bay at x 1000 and 1000
                    // wide going from 500 to 600 deep, a 500-deep fitting at x 1200 and 800 wide
                    // follows, but one at x 1900 and 200 wide does not, since it ends at 2100.
                    if (planogram != null && typeIndex == TypeIndexBay)
                    {
                        if (depth != value)
                        {
                            foreach (FittingObj fitting in planogram.Fittings)
                            {
                                if (fitting.x >= x && (fitting.x + fitting.width) <= (x + width) &&
                                    fitting.depth == depth)
                                {
                                    fitting.Depth = value;
                                }
                            }
                        }
                    }
                    if (planogram != null && typeIndex == TypeIndexFitting)
                    {
                        if (depth != value)
                        {
                            // MaxMerchDepth is reset to the new depth less ZOffset when it reached
                            // the old depth or would exceed the new one: depth 500, ZOffset 20 and
                            // MaxMerchDepth 480 reach 500, so going to 600 makes it 580;
                            // MaxMerchDepth 300 with a new depth of 400 stays 300.
                            if (((FittingObj)this).MaxMerchDepth + ((FittingObj)this).ZOffset >= depth ||
                                ((FittingObj)this).MaxMerchDepth + ((FittingObj)this).ZOffset > value)
                            {
                                ((FittingObj)this).MaxMerchDepth = value - ((FittingObj)this).ZOffset;
                            }
                        }
                    }
                    // The field is written only after the bay and fitting adjustments above, which
                    // compare against the old depth.
                    if (depth != value)
                    {
                        depth = value;
                        // Front always includes depth, so it is recomputed for on-plan objects.
                        if (planogram != null && !planogram.Doc.App.suppress &&
                            planogram.OnPlan(this))
                        {
                            Front = FrontZ();
                        }
                        // A fitting calls Merchandise(true) so its positions are laid out for the
                        // new depth.
                        if (planogram != null && typeIndex == TypeIndexFitting)
                        {
                            ((FittingObj)this).Merchandise(true);
                        }
                        // A downward-tilted object's front-view height and y depend on depth, as
                        // do a right-turned object's width and x, so those drawings are
                        // recalculated; depth order is refreshed for all non-position drawings.
                        if (angleDown != 0 && frontOnDrawings != null)
                        {
                            foreach (FrontOnDrawingObj frontOnDrawing in NonNullDrawings)
                            {
                                frontOnDrawing.UpdateHeight();
                                frontOnDrawing.UpdateY();
                            }
                        }
                        else if (angleRight != 0 && frontOnDrawings != null)
                        {
                            foreach (FrontOnDrawingObj frontOnDrawing in NonNullDrawings)
                            {
                                frontOnDrawing.UpdateWidth();
                                frontOnDrawing.UpdateX();
                            }
                        }
                        if (typeIndex != TypeIndexPosition && frontOnDrawings != null)
                        {
                            foreach (FrontOnDrawingObj frontOnDrawing in NonNullDrawings)
                            {
                                frontOnDrawing.UpdateZ();
                            }
                        }
                        if (typeIndex != TypeIndexPosition)
                        {
                            UpdateFacePoints();
                        }
                        if (typeIndex != TypeIndexPosition)
                        {
                            UpdateFaceBrushes();
                        }
                    }
                }
                if (planogram != null)
                {
                    if (typeIndex == 4)
                    {
                        if (planogram.SelectedObject.Count > 0 &&
                            planogram.SelectedObject[0] == this)
                        {
                            planogram.FormatPointOfSaleResize();
                        }
                    }
                    else if (typeIndex == TypeIndexFitting)
                    {
                        ((FittingObj)this).SetLabel();
                    }
                    planogram.UpdateSelectors(this);
                }
                NotifyPropertyChanged();
            }
        }
        public long BorderThickness
        {
            get
            {
                // A position's border comes from its product, whatever the field holds.
                if (typeIndex == TypeIndexPosition)
                {
                    return ((PositionObj)this).Product.BorderThickness;
                }
                else { return borderThickness; }
            }
            set
            {
                // A border is applied with a full refresh only inside a planogram and when it is
                // at most half of every dimension: for 100 high, 40 wide and 60 deep, up to 20 is
                // allowed and 25 is not.
                if (
                    (value >= 0) &&
                    planogram != null &&
                    value <= (height / 2) &&
                    value <= (width / 2) &&
                    value <= (depth / 2))
                {
                    if (borderThickness != value)
                    {
                        borderThickness = value;
                        foreach (FrontOnDrawingObj frontOnDrawing in NonNullDrawings)
                        {
                            frontOnDrawing.UpdateBorderThickness();
                        }
                        UpdateFaceBrushes();
                    }
                }
                else if (value >= 0)
                {
                    // Outside those limits the value is still stored when there is no planogram,
                    // or when a position is being set to its product's own border; otherwise it is
                    // ignored.
                    if (planogram == null ||
                        (typeIndex == TypeIndexPosition && value == ((PositionObj)this).Product.BorderThickness))
                    {
                        borderThickness = value;
                    }
                }
                if (planogram != null)
                {
                    if (typeIndex == 4)
                    {
                        if (planogram.SelectedObject.Count > 0 &&
                            planogram.SelectedObject[0] == this)
                        {
                            planogram.FormatPointOfSaleResize();
                        }
                    }
                    else if (typeIndex == TypeIndexFitting)
                    {
                        // Pegboard fittings call CreateFullPegboardImage here, where the colour
                        // and size setters call CreatePegboardImage.
                        if (!string.IsNullOrEmpty(((FittingObj)this).FittingType) &&
                               ((FittingObj)this).FittingType.StartsWith("Pegboard"))
                        {
                            ((FittingObj)this).CreateFullPegboardImage();
                        }
                    }
                }
                NotifyPropertyChanged();
            }
        }
        public double AreaCm2
        {
            // Width times height divided by 100,000,000: 20,000 by 50,000 gives 10.
            get { return (Convert.ToDouble(width) * Convert.ToDouble(height)) / 100000000; }
        }
        /// <summary>
        /// These raw setters write the field only, with none of the bounds, drawing, selector or
        /// notification work the properties do.
        /// </summary>
        public void Set_x(long newValue)
        {
            x = newValue;
        }
        public void Set_y(long newValue)
        {
            y = newValue;
        }
        public void Set_z(long newValue)
        {
            z = newValue;
        }
        public void Set_height(long newValue)
        {
            height = newValue;
        }
        public void Set_width(long newValue)
        {
            width = newValue;
        }
        public void Set_depth(long newValue)
        {
            depth = newValue;
        }
        public long MidX
        {
            // Integer division rounds the half width down: x 100 and width 1001 give 600.
            get { return x + (width / 2); }
        }
        public long X2
        {
            get { return x + width; }
        }
        public long X
        {
            get { return x; }
            set
            {
                // The old x is kept so dependent objects can be moved by the same amount.
                long oldValue = x;
                // A move left of Left64 lowers the bound at once; while updates are not suppressed
                // both horizontal bounds are then recomputed from all objects, here without the
                // OnPlan check used by the other setters.
                if (planogram != null && value < planogram.Left64)
                {
                    planogram.Left64 = value;
                    x = value;
                }
                else
                {
                    x = value;
                }
                if (planogram != null && !planogram.Doc.App.suppress)
                {
                    planogram.Left64 = planogram.GetLeftmost();
                    planogram.Right64 = planogram.GetRightmost();
                }
                // Dependent objects and drawings are updated only when x actually changed.
                if (planogram != null &&
                    oldValue != x &&
                    x == value)
                {
                    switch (typeIndex)
                    {
                        // Moving a bay carries every fitting whose left and right edges matched
                        // the bay's old edges exactly, except during a MoveBay edit: a bay from 0
                        // to 1000 moving to 500 shifts a fitting spanning 0 to 1000 to start at
                        // 500, but not one spanning 0 to 800.
                        case TypeIndexBay:
                            if (planogram.Bays.Contains((BayObj)this) &&
                                planogram.editting != "MoveBay")
                            {
                                foreach (FittingObj fitting in planogram.Fittings.Where(
                                    fn => fn.X == oldValue &&
                                    fn.x + fn.width == oldValue + width).ToList())
                                {
                                    fitting.X += (x - oldValue);
                                }
                            }
                            break;
                        case TypeIndexFitting:

                            // A fitting moves all its positions by the same amount, and each
                            // position's X setter then runs its own refresh.
                            foreach (PositionObj position in ((FittingObj)this).Positions)
                            {
                                position.X += (x - oldValue);
                            }
                            break;
                        case TypeIndexPosition:
                            // On a table, a position's XFromFittingLeft binding is notified as
                            // well.
                            if (((PositionObj)this).Fitting.FittingType == "Table")
                            {
                                ((PositionObj)this).CallPropertyChanged("XFromFittingLeft");
                            }
                            break;
                    }
                    // The drawings get UpdateX, then selectors and, for non-positions, the 3D face
                    // points follow.
                    foreach (FrontOnDrawingObj frontOnDrawing in NonNullDrawings)
                    {
                        frontOnDrawing.UpdateX();
                    }

                    planogram.UpdateSelectors(this);
                    if (typeIndex != TypeIndexPosition)
                    {
                        UpdateFacePoints();
                    }
                }
                if (planogram != null &&
                    typeIndex == 4)
                {
                    if (planogram.SelectedObject.Count > 0 &&
                        planogram.SelectedObject[0] == this)
                    {
                        planogram.FormatPointOfSaleResize();
                    }
                }
                NotifyPropertyChanged();
                // Fittings also announce XDESC and GapAbove, and points of sale XDESC.
                if (planogram != null && typeIndex == TypeIndexFitting)
                {
                    ((FittingObj)this).CallPropertyChanged("XDESC");
                    ((FittingObj)this).CallPropertyChanged("GapAbove");
                }
                else if (this is PointOfSaleObj)
                {
                    ((PointOfSaleObj)this).CallPropertyChanged("XDESC");
                }
            }
        }
        public long Y
        {
            get { return y; }
            set
            {
                long oldValue = y;
                // A move below Bottom64 lowers the bound at once; for on-plan objects both
                // vertical bounds are then recomputed from all objects.
                if (planogram != null && value < planogram.Bottom64)
                {
                    planogram.Bottom64 = value;
                    y = value;
                }
                else
                {
                    y = value;
                }
                if (planogram != null && !planogram.Doc.App.suppress &&
                    planogram.OnPlan(this))
                {
                    planogram.Bottom64 = planogram.GetBottommost();
                    planogram.Top64 = planogram.GetTopmost();
                }
                if (planogram != null && oldValue != y)
                {
                    // The name Y is passed explicitly, so the front slot gets UpdateY and other
                    // slots a full recalculation.
                    UpdateDrawings("Y");
                    planogram.UpdateSelectors(this);
                    if (typeIndex != TypeIndexPosition)
                    {
                        UpdateFacePoints();
                    }
                    // A table's drawings on sides 0 and 2 depend on LegDisplay and on the table
                    // being raised: at y 0 or below they are removed from the planogram's list;
                    // when it rises from 0 or below, side 0 is added unless LegDisplay is None,
                    // and side 2 only when LegDisplay is neither None nor Block.
                    if (typeIndex == TypeIndexFitting &&
                        ((FittingObj)this).FittingType == "Table")
                    {
                        if (y <= 0)
                        {
                            // Each pass removes the first match and queries again, so the loop
                            // ends only when no side-0 or side-2 drawing of this object remains.
                            while (Planogram.NonNullDrawings().Any(
                                fn => fn.ObjectOf == this &&
                                (fn.side == 0 || fn.side == 2)))
                            {
                                Planogram.FrontOnDrawings.Remove(Planogram.NonNullDrawings().First(
                                    fn => fn.ObjectOf == this &&
                                    (fn.side == 0 || fn.side == 2)));
                            }
                        }
                        else if (oldValue <= 0)
                        {
                            if (((FittingObj)this).LegDisplay != "None")
                            {
                                if (frontOnDrawings[0] == null)
                                {
                                    frontOnDrawings[0] =
                                        new FrontOnDrawingObj(this, 0);
                                }
                                frontOnDrawings[0].AddToPlanogram();
                                frontOnDrawings[0].UpdateHeight();
                            }
                            if (((FittingObj)this).LegDisplay != "None" && ((FittingObj)this).LegDisplay != "Block")
                            {
                                if (frontOnDrawings[2] == null)
                                {
                                    frontOnDrawings[2] =
                                        new FrontOnDrawingObj(this, 2);
                                }
                                frontOnDrawings[2].AddToPlanogram();
                                frontOnDrawings[2].UpdateHeight();
                            }
                        }
                    }

                }
                if (planogram != null)
                {
                    if (typeIndex == 4)
                    {
                        if (planogram.SelectedObject.Count > 0 &&
                            planogram.SelectedObject[0] == this)
                        {
                            planogram.FormatPointOfSaleResize();
                        }
                    }
                    else if (typeIndex == TypeIndexFitting)
                    {
                        // Positions move by the same amount as their fitting after its drawings
                        // were updated; an unchanged y gives a zero shift but still calls each
                        // position's setter.
                        foreach (PositionObj position in ((FittingObj)this).Positions)
                        {
                            position.Y += (y - oldValue);
                        }
                    }
                }

                NotifyPropertyChanged();
                // Fittings announce the values derived from y, such as TopOfFitting and
                // NotchIndex, and rebuild their label.
                if (planogram != null && typeIndex == TypeIndexFitting)
                {
                    ((FittingObj)this).CallPropertyChanged("TopOfFitting");
                    ((FittingObj)this).CallPropertyChanged("NotchIndex");
                    ((FittingObj)this).CallPropertyChanged("YDESC");
                    ((FittingObj)this).CallPropertyChanged("GapAbove");
                    ((FittingObj)this).SetLabel();
                }
                else if (this is PointOfSaleObj)
                {
                    ((PointOfSaleObj)this).CallPropertyChanged("YDESC");
                }
            }
        }
        public long MidY
        {
            get
            {
                // Level objects return y plus half the height. Tilted, the middle of the rotated
                // cross-section is used: y 1000, height 200 and depth 400 at 3000 (30 degrees)
                // give 1000 - 0.5 * 400 / 2 + 0.866 * 200 / 2 = 986.6, rounded to 987.
                if (AngleDown == 0)
                {
                    return y + (height / 2);
                }
                else
                {
                    // A fitting tilted upward is measured down from its top edge, y + height,
                    // instead of up from y.
                    if (typeIndex == TypeIndexFitting &&
                        angleDown < 0)
                    {
                        return Convert.ToInt64(y + height - (sinAngleDown * depth / 2) - (cosAngleDown * height / 2));
                    }
                    else
                    {
                        return Convert.ToInt64(y - (sinAngleDown * depth / 2) + (cosAngleDown * height / 2));
                    }
                }
            }
        }
        public long Z
        {
            get { return z; }
            set
            {
                // Z feeds no planogram bound here; only drawings, face points and table positions
                // follow it.
                long oldValue = z;
                z = value;
                if (oldValue != value && planogram != null)
                {
                    UpdateDrawings("Z");
                    if (typeIndex != TypeIndexPosition)
                    {
                        UpdateFacePoints();
                    }
                }
                if (planogram != null)
                {

                    if (typeIndex == 4)
                    {
                        if (planogram.SelectedObject.Count > 0 &&
                            planogram.SelectedObject[0] == this)
                        {
                            planogram.FormatPointOfSaleResize();
                        }
                    }
                    else if (typeIndex == TypeIndexFitting)
                    {
                        // Only positions on a table follow their fitting in depth; positions on
                        // other fittings keep their z.
                        if (((FittingObj)this).FittingType == "Table")
                        {
                            foreach (PositionObj position in ((FittingObj)this).Positions)
                            {
                                position.Z += (z - oldValue);
                            }
                        }
                    }
                    else if (typeIndex == TypeIndexPosition)
                    {
                        if (((PositionObj)this).Fitting.FittingType == "Table")
                        {
                            ((PositionObj)this).CallPropertyChanged("ZFromFittingFront");
                        }
                    }
                }
            }
        }
        public long Front
        {
            get { return front; }
            set
            {
                // Keeps planogram.Front64 as the largest front. A larger value raises it; if this
                // object held the current maximum, its new front is written first and the maximum
                // recomputed with GetFrontMost, so Front64 1200 with this front at 1200 going to
                // 900 lets GetFrontMost decide the new bound.
                if (planogram != null && planogram.Front64 < value)
                {
                    planogram.Front64 = value;
                    front = value;
                }
                else if (planogram != null &&
                    planogram.Front64 == front)
                {
                    front = value;
                    planogram.Front64 = planogram.GetFrontMost();
                }
                else
                {
                    front = value;
                }
            }
        }
        public string AngleDownDesc
        {
            // Shows hundredths as degrees, so 1250 reads 12.5 followed by the degree sign.
            get { return (angleDown / 100.0).ToString() + @"°"; }
            set
            {
                double newValue;
                // The degree sign is optional, so 12.5 with or without it becomes 1250; text that
                // does not parse leaves the angle unchanged, while the notification still runs.
                if (double.TryParse(value.Replace(@"°", string.Empty), out newValue))
                {
                    AngleDown = (int)Math.Round(newValue * 100);
                }
                NotifyPropertyChanged(nameof(AngleDownDesc));
            }
        }
        public int AngleDown
        {
            get { return angleDown; }
            set
            {
                int oldvalue = angleDown;
                // Positions accept any angle, fittings -4500 to 4500 and points of sale -9000 to
                // 9000; bays and other types keep their angle, and only the notification runs.
                if (typeIndex == TypeIndexPosition ||
                    (typeIndex == TypeIndexFitting && value >= -4500 && value <= 4500) ||
                    (typeIndex == 4 && value >= -9000 && value <= 9000))
                {
                    angleDown = value;
                    // Radians come from hundredths of a degree: 1500 gives 1500 * PI / 18000,
                    // about 0.262, with sine 0.259 and cosine 0.966.
                    angleDownRadians = value * Math.PI / 18000;
                    sinAngleDown = Math.Sin(angleDownRadians);
                    cosAngleDown = Math.Cos(angleDownRadians);
                    // Returning to level removes this object's side-0 and side-2 drawings from the
                    // planogram's list and, for non-positions, clears those slots and recreates a
                    // front drawing in slot 1 if none is there.
                    if (value == 0 && oldvalue != 0)
                    {
                        while (Planogram.NonNullDrawings().Any(
                            fn => fn.ObjectOf == this &&
                            (fn.side == 0 || fn.side == 2)))
                        {
                            Planogram.FrontOnDrawings.Remove(Planogram.NonNullDrawings().First(
                                fn => fn.ObjectOf == this &&
                                (fn.side == 0 || fn.side == 2)));
                        }
                        if (typeIndex != TypeIndexPosition)
                        {
                            frontOnDrawings[0] = null;
                            frontOnDrawings[2] = null;
                            if (frontOnDrawings[1] == null)
                            {
                                frontOnDrawings[1] =
                                    new FrontOnDrawingObj(this, 1);
                                frontOnDrawings[1].AddToPlanogram();
                            }
                        }

                    }
                    else if (value > 0)
                    {
                        // A downward tilt adds a side-2 drawing when that slot exists and is
                        // empty; at exactly 9000 the front drawing is removed from the planogram
                        // and its slot cleared.
                        if (frontOnDrawings != null && frontOnDrawings.Count > 2 &&
                            frontOnDrawings[2] == null && planogram != null)
                        {
                            frontOnDrawings[2] =
                                new FrontOnDrawingObj(this, 2);
                            frontOnDrawings[2].AddToPlanogram();
                        }
                        if (value == 9000 && planogram != null &&
                            frontOnDrawings != null && frontOnDrawings.Count > 1)
                        {
                            while (Planogram.NonNullDrawings().Any(
                                fn => fn.ObjectOf == this &&
                                fn.side == 1))
                            {
                                Planogram.FrontOnDrawings.Remove(Planogram.NonNullDrawings().First(
                                    fn => fn.ObjectOf == this &&
                                    fn.side == 1));
                            }
                            frontOnDrawings[1] = null;
                        }
                    }
                    else if (value < 0)
                    {
                        // An upward tilt adds a side-0 drawing when that slot is empty, and at
                        // exactly -9000 removes the front drawing in the same way.
                        if (frontOnDrawings != null && frontOnDrawings.Count > 0 &&
                            frontOnDrawings[0] == null)
                        {
                            frontOnDrawings[0] =
                                new FrontOnDrawingObj(this, 0);
                            frontOnDrawings[0].AddToPlanogram();
                        }
                        if (value == -9000 && planogram != null &&
                            frontOnDrawings != null && frontOnDrawings.Count > 1)
                        {
                            while (Planogram.NonNullDrawings().Any(
                                fn => fn.ObjectOf == this &&
                                fn.side == 1))
                            {
                                Planogram.FrontOnDrawings.Remove(Planogram.NonNullDrawings().First(
                                    fn => fn.ObjectOf == this &&
                                    fn.side == 1));
                            }
                            frontOnDrawings[1] = null;
                        }

                    }
                    // Only a real change refreshes drawings by height and y, the face points and,
                    // for a fitting, each position's angle and the planogram's merchandising.
                    if (oldvalue != value)
                    {
                        UpdateDrawings("Height");
                        UpdateDrawings("Y");
                        UpdateFacePoints();
                        if (typeIndex == TypeIndexFitting)
                        {
                            foreach (PositionObj position in ((FittingObj)this).Positions)
                            {
                                // A position's angle is the fitting's slope plus 9000 minus the
                                // fitting's MerchandiseAngle: slope 1500 with MerchandiseAngle
                                // 9000 gives 1500, and with 10000 gives 500.
                                position.AngleDown = value - ((FittingObj)this).MerchandiseAngle + 9000;
                            }
                            planogram.ReMerch();
                        }
                    }
                    // Down and right angles are exclusive: a non-zero down angle sets AngleRight
                    // to 0, whose setter, seeing 0, does not touch AngleDown in return, and
                    // UpdateBinding is then called for AngleRight.
                    if (value != 0 && angleRight != 0)
                    {
                        AngleRight = 0;
                        if (planogram != null)
                        {
                            planogram.Doc.App.Main.UpdateBinding(this, "AngleRight");
                        }
                    }
                    if (planogram != null)
                    {
                        if (typeIndex == 4)
                        {
                            if (planogram.SelectedObject.Count > 0 &&
                                planogram.SelectedObject[0] == this)
                            {
                                planogram.FormatPointOfSaleResize();
                            }
                        }

                        planogram.UpdateSelectors(this);
                    }
                    // Front is recomputed for any accepted value, changed or not.
                    Front = FrontZ();
                }
                // Only AngleDownDesc is named here; the notification runs even when the value was
                // refused.
                NotifyPropertyChanged(nameof(AngleDownDesc));
            }
        }
        public string ObjectDescription
        {
            get
            {
                // Without a planogram there is no App to describe the object, so ToString is used.
                if (planogram == null)
                {
                    return ToString();
                }
                else
                {
                    return planogram.Doc.App.DescribeObject(this);
                }
            }
        }
        public string ShortDescription
        {
            get
            {
                if (planogram == null)
                {
                    return ToString();
                }
                else
                {
                    if (typeIndex == TypeIndexBay)
                    {
                        return SpannerLanguage.Bay + " " + ((BayObj)this).BayIndex.ToString();
                    }
                    else if (typeIndex == TypeIndexFitting)
                    {
                        return ((FittingObj)this).FittingType + " " + ((FittingObj)this).FittingIndex.ToString();
                    }
                    else if (typeIndex == TypeIndexPosition)
                    {
                        return ((PositionObj)this).Product.Name;
                    }
                    else if (typeIndex == 4)
                    {
                        // A point of sale is identified by its X, Y and Z, each converted from
                        // stored units by the App.
                        return SpannerLanguage.Point_of_Sale + " X=" +
                            planogram.Doc.App.SpannerMeasurementToPhysicalMeasurement(X) +
                            " Y=" + planogram.Doc.App.SpannerMeasurementToPhysicalMeasurement(Y) +
                            " Z=" + planogram.Doc.App.SpannerMeasurementToPhysicalMeasurement(Z);
                    }
                    else { return string.Empty; }
                }
            }
        }
        public void ChangeAngleAddUndo(string propertyName, int newValue)
        {

            // Slope and AngleDown both change the down angle; merchandise and arm angles exist
            // only on fittings, and any other name does nothing.
            if (propertyName == "AngleDown" || propertyName == "Slope")
            {
                ChangeAngleDownAddUndo(newValue);
            }
            else if (propertyName == "AngleRight")
            {
                ChangeAngleRightAddUndo(newValue);
            }
            else if (propertyName == "MerchandiseAngle")
            {
                if (this is FittingObj)
                {
                    ((FittingObj)this).ChangeMerchandiseAngleAddUndo(newValue);
                }
            }
            else if (propertyName == "ArmAngle")
            {
                if (this is FittingObj)
                {
                    ((FittingObj)this).ChangeArmAngleAddUndo(newValue);
                }
            }
        }
        public void ChangeAngleDownAddUndo(int newValue)
        {
            if (planogram != null &&
                            angleDown != newValue)
            {
                // The DoingObj captures the old angle before the setter runs, along with the right
                // angle, which the setter may reset to 0; it is recorded only if the setter
                // accepted newValue, so an out-of-range slope leaves no undo step. Fittings name
                // the step Slope.
                DoingObj doingObj = new DoingObj(planogram.Doc)
                {
                    doingAction = "Change Angle",
                    referenceObject1 = angleDown,
                    referenceObject2 = newValue,
                    referenceObject3 = angleRight,
                    targetObject = this,
                    doingReference = typeIndex == TypeIndexFitting ? "Slope" : "Angle Down"
                };
                AngleDown = newValue;
                if (angleDown == newValue)
                {
                    planogram.Doc.AddUndo(doingObj);
                }
            }
        }
        public string AngleRightDesc
        {
            get { return (angleRight / 100.0).ToString() + @"°"; }
            set
            {
                double newValue;
                if (double.TryParse(value.Replace(@"°", string.Empty), out newValue))
                {
                    AngleRight = (int)Math.Round(newValue * 100);
                }
                NotifyPropertyChanged(nameof(AngleRightDesc));
            }
        }
        public int AngleRight
        {
            get { return angleRight; }
            set
            {
                int oldvalue = angleRight;
                // Every type accepts -9000 to 9000, unlike the type-dependent limits in AngleDown.
                if (value >= -9000 && value <= 9000)
                {
                    angleRight = value;
                    angleRightRadians = value * Math.PI / 18000;
                    sinAngleRight = Math.Sin(angleRightRadians);
                    cosAngleRight = Math.Cos(angleRightRadians);
                    // Squaring up removes this object's side-3 and side-4 drawings, clears slot 3
                    // and, when the list reaches it, slot 4, and recreates a front drawing inside
                    // a planogram if none is there.
                    if (value == 0 && oldvalue != value)
                    {
                        while (Planogram != null && Planogram.NonNullDrawings().Any(
                            fn => fn.ObjectOf == this &&
                            (fn.side == 3 || fn.side == 4)))
                        {
                            Planogram.FrontOnDrawings.Remove(Planogram.NonNullDrawings().First(
                                fn => fn.ObjectOf == this &&
                                (fn.side == 3 || fn.side == 4)));
                        }
                        frontOnDrawings[3] = null;
                        if (frontOnDrawings.Count > 4)
                        {
                            frontOnDrawings[4] = null;
                        }
                        if (frontOnDrawings[1] == null && planogram != null)
                        {
                            frontOnDrawings[1] =
                                new FrontOnDrawingObj(this, 1);
                            frontOnDrawings[1].AddToPlanogram();
                        }
                    }
                    else if (value > 0)
                    {
                        // Turning right pads the list to five slots so side 4 can be stored, adds
                        // that drawing, removes the front at exactly 9000 and takes any side-3
                        // drawing off the planogram.
                        while (frontOnDrawings.Count < 5)
                        {
                            frontOnDrawings.Add(null);
                        }
                        if (frontOnDrawings[4] == null && planogram != null)
                        {
                            frontOnDrawings[4] =
                                new FrontOnDrawingObj(this, 4);
                            frontOnDrawings[4].AddToPlanogram();
                        }
                        if (value == 9000)
                        {
                            while (Planogram != null && Planogram.NonNullDrawings().Any(
                            fn => fn.ObjectOf == this &&
                            fn.side == 1))
                            {
                                Planogram.FrontOnDrawings.Remove(Planogram.NonNullDrawings().First(
                                    fn => fn.ObjectOf == this &&
                                    fn.side == 1));
                            }
                            frontOnDrawings[1] = null;
                        }
                        while (Planogram != null && Planogram.NonNullDrawings().Any(
                        fn => fn.ObjectOf == this &&
                        fn.side == 3))
                        {
                            Planogram.FrontOnDrawings.Remove(Planogram.NonNullDrawings().First(
                                fn => fn.ObjectOf == this &&
                                fn.side == 3));
                        }
                    }
                    else if (value < 0)
                    {
                        // Turning left pads the list to four slots for side 3, adds that drawing,
                        // removes the front at exactly -9000 and takes any side-4 drawing off the
                        // planogram.
                        while (frontOnDrawings.Count < 4)
                        {
                            frontOnDrawings.Add(null);
                        }
                        if (frontOnDrawings[3] == null && planogram != null)
                        {
                            frontOnDrawings[3] =
                                new FrontOnDrawingObj(this, 3);
                            frontOnDrawings[3].AddToPlanogram();
                        }
                        if (value == -9000)
                        {
                            while (Planogram != null && Planogram.FrontOnDrawings.Any(
                            fn => fn.ObjectOf == this &&
                            fn.side == 1))
                            {
                                Planogram.FrontOnDrawings.Remove(
                                    Planogram.FrontOnDrawings.First(
                                    fn => fn.ObjectOf == this &&
                                    fn.side == 1));
                            }
                            frontOnDrawings[1] = null;
                        }
                        while (Planogram != null && Planogram.NonNullDrawings().Any(
                        fn => fn.ObjectOf == this &&
                        fn.side == 4))
                        {
                            Planogram.FrontOnDrawings.Remove(Planogram.NonNullDrawings().First(
                                fn => fn.ObjectOf == this &&
                                fn.side == 4));
                        }
                    }
                    // A real change refreshes drawings by width and x, the face points and, for a
                    // fitting, its merchandising.
                    if (oldvalue != value)
                    {
                        UpdateDrawings("Width");
                        UpdateDrawings("X");

                        UpdateFacePoints();
                        if (typeIndex == TypeIndexFitting)
                        {
                            ((FittingObj)this).Merchandise(true);
                        }
                    }
                    // Mirrors AngleDown: a non-zero right angle resets the down angle to 0 and
                    // calls UpdateBinding for AngleDown.
                    if (value != 0 && angleDown != 0)
                    {
                        AngleDown = 0;
                        if (planogram != null)
                        {
                            planogram.Doc.App.Main.UpdateBinding(this, "AngleDown");
                        }
                    }
                    if (planogram != null)
                    {
                        if (typeIndex == 4)
                        {
                            if (planogram.SelectedObject.Count > 0 &&
                                planogram.SelectedObject[0] == this)
                            {
                                planogram.FormatPointOfSaleResize();
                            }
                        }

                        planogram.UpdateSelectors(this);
                    }
                    Front = FrontZ();
                }
                NotifyPropertyChanged(nameof(AngleRightDesc));
            }
        }
        public void ChangeAngleRightAddUndo(int newValue)
        {
            if (planogram != null &&
                            angleRight != newValue)
            {
                // Same pattern as ChangeAngleDownAddUndo, storing the down angle as the third
                // reference because the setter may clear it; the step is recorded only if the
                // setter accepted newValue.
                DoingObj doingObj = new DoingObj(planogram.Doc)
                {
                    doingAction = "Change Angle",
                    referenceObject1 = angleRight,
                    referenceObject2 = newValue,
                    referenceObject3 = angleDown,
                    targetObject = this,
                    doingReference = "Angle Right"
                };
                AngleRight = newValue;
                if (angleRight == newValue)
                {
                    planogram.Doc.AddUndo(doingObj);
                }
            }
        }
        public string LabelColour
        {
            get
            {
                // A position's label colour is fixed by the app's label display mode (1 and 3
                // black, 2 white), a fitting's by its label display mode. Only other modes use
                // the stored colour.
                if (typeIndex == TypeIndexPosition || typeIndex == TypeIndexFitting)
                {
                    switch (typeIndex == TypeIndexPosition ? planogram.Doc.App.PositionLabelDisplayIndex : planogram.Doc.App.FittingBackgroundDisplayIndex)
                    {
                        case 1:
                            return "Black";
                        case 2:
                            return "White";
                        case 3:
                            return "Black";
                        default:
                            return labelColour;
                    }
                }
                else { return labelColour; }
            }
            set
            {
                // Stores the colour and has every label drawing re-read LabelColour; fittings and
                // positions may still get a mode-fixed colour from the getter.
                labelColour = value;
                foreach (FrontOnDrawingObj frontOnDrawing in
                frontOnDrawings.Where(fn => fn != null && fn.facingType == -1))
                {
                    frontOnDrawing.CallPropertyChanged(nameof(LabelColour));
                }


            }
        }
        public System.Numerics.Vector4 V4Colour
        {
            get
            {
                // Parses Colour with WPF's ColorConverter and scales each byte channel to 0 to 1
                // in R, G, B, A order, so Red gives (1, 0, 0, 1); an unparseable string or a
                // non-Color result gives opaque white.
                try
                {
                    object colour = ColorConverter.ConvertFromString(Colour);
                    if (colour is System.Windows.Media.Color)
                    {
                        System.Windows.Media.Color sysColour = (System.Windows.Media.Color)colour;
                        return new System.Numerics.Vector4(
                            Convert.ToSingle(sysColour.R / 255.0),
                            Convert.ToSingle(sysColour.G / 255.0),
                            Convert.ToSingle(sysColour.B / 255.0),
                            Convert.ToSingle(sysColour.A / 255.0));
                    }
                    return new System.Numerics.Vector4(1f, 1f, 1f, 1f);
                }
                catch
                {
                    return new System.Numerics.Vector4(1f, 1f, 1f, 1f);
                }
            }
        }
        public string Colour
        {
            get { return colour; }
            set
            {
                // Drawing, undo and label work runs only when the colour changes, but the edit
                // mode is cleared and notifications are raised on every assignment.
                string oldColour = colour;
                colour = value;
                if (value != oldColour)
                {
                    switch (typeIndex)
                    {
                        case TypeIndexBay:
                            // A bay colours only its front drawing and its side-1 faces.
                            if (frontOnDrawings[1] != null)
                            {
                                frontOnDrawings[1].Colour = value;
                            }
                            ((BayObj)this).UpdateFaceBrushes(1);
                            break;
                        case TypeIndexFitting:
                            foreach (FrontOnDrawingObj frontOnDrawing in NonNullDrawings)
                            {
                                // A chest's front drawing gets the colour at half opacity:
                                // #FF336699 becomes #7F336699, since 255 / 2 truncates to 127; a
                                // value ColorConverter cannot parse is passed through as given.
                                if (((FittingObj)this).FittingType == "Chest" &&
                                    frontOnDrawing.side == 1)
                                {
                                    try
                                    {

                                        System.Windows.Media.Color colour =
                                            (System.Windows.Media.Color)ColorConverter.ConvertFromString(value);
                                        frontOnDrawing.Colour =
                                            new System.Windows.Media.Color()
                                            {
                                                A = Convert.ToByte(colour.A / 2),
                                                R = colour.R,
                                                G = colour.G,
                                                B = colour.B
                                            }.ToString();
                                    }
                                    catch
                                    {
                                        frontOnDrawing.Colour = value;
                                    }
                                }
                                else
                                {
                                    frontOnDrawing.Colour = value;
                                }
                            }
                            ((FittingObj)this).UpdateFaceBrushes(0);
                            if (!string.IsNullOrEmpty(((FittingObj)this).FittingType) &&
                                ((FittingObj)this).FittingType.StartsWith("Pegboard"))
                            {
                                ((FittingObj)this).CreatePegboardImage();
                            }

                            break;
                        case TypeIndexPosition:

                            ((PositionObj)this).MakeSideBrushes();
                            // A position rebuilds its side brushes, recolours every drawing and
                            // re-brushes each 3D group holding a non-label face; label-only groups
                            // keep their brush.
                            foreach (FrontOnDrawingObj frontOnDrawing in NonNullDrawings)
                            {
                                frontOnDrawing.Colour = value;
                            }
                            foreach (List<ThreeDFaceObj> list in threeDFaces.Where(
                                fn => fn.Any(f2 => f2.facingType != -1)))
                            {
                                foreach (ThreeDFaceObj threeDFaceObj in list)
                                {
                                    ((PositionObj)this).UpdateFaceBrush(threeDFaceObj);
                                }
                            }
                            break;
                        case 4:
                            // A point of sale goes through UpdateDrawings with Colour as the
                            // caller name, so every drawing takes the colour field.
                            UpdateDrawings();
                            UpdateFaceBrushes();
                            break;
                    }
                    // Undo is recorded only while the planogram's editting mode is ColourPicker;
                    // the mode is cleared after every assignment, so each picker edit yields one
                    // undo step.
                    if (planogram != null &&
                        !string.IsNullOrEmpty(planogram.editting) &&
                        planogram.editting == "ColourPicker")
                    {
                        planogram.Doc.AddUndo(new DoingObj(planogram.Doc)
                        {
                            doingAction = "Change Colour",
                            referenceObject1 = oldColour,
                            referenceObject2 = value,
                            targetObject = this,
                            doingReference = "Colour"
                        });
                    }
                    // LabelColour is recomputed from the new fill by SpannerFunctions.LabelColour,
                    // and its setter notifies the label drawings.
                    LabelColour = SpannerFunctions.LabelColour(value);
                }
                if (planogram != null) { planogram.editting = string.Empty; }
                NotifyPropertyChanged();
                if (this is BayObj)
                {
                    ((BayObj)this).CallPropertyChanged("Colour");
                }
                else if (this is FittingObj)
                {
                    ((FittingObj)this).CallPropertyChanged("Colour");
                }
                else if (this is PointOfSaleObj)
                {
                    ((PointOfSaleObj)this).CallPropertyChanged("Colour");
                }
            }
        }
        public string BorderColour
        {
            get { return borderColour; }
            set
            {
                // Same flow as Colour, except that chests get no half opacity and the label colour
                // is left alone.
                string oldColour = borderColour;
                borderColour = value;
                if (value != oldColour)
                {
                    switch (typeIndex)
                    {
                        case TypeIndexBay:
                            if (frontOnDrawings[1] != null)
                            {
                                frontOnDrawings[1].BorderColour = value;
                            }
                            ((BayObj)this).UpdateFaceBrushes(1);
                            break;
                        case TypeIndexFitting:
                            foreach (FrontOnDrawingObj frontOnDrawing in NonNullDrawings)
                            {
                                frontOnDrawing.BorderColour = value;
                            }
                            ((FittingObj)this).UpdateFaceBrushes(0);
                            if (!string.IsNullOrEmpty(((FittingObj)this).FittingType) &&
                                ((FittingObj)this).FittingType.StartsWith("Pegboard"))
                            {
                                ((FittingObj)this).CreatePegboardImage();
                            }
                            break;
                        case TypeIndexPosition:
                            ((PositionObj)this).MakeSideBrushes();

                            foreach (FrontOnDrawingObj frontOnDrawing in NonNullDrawings)
                            {
                                frontOnDrawing.BorderColour = value;
                            }
                            foreach (List<ThreeDFaceObj> list in threeDFaces.Where(
                                fn => fn.Any(f2 => f2.facingType != -1)))
                            {
                                foreach (ThreeDFaceObj threeDFaceObj in list)
                                {
                                    ((PositionObj)this).UpdateFaceBrush(threeDFaceObj);
                                }
                            }
                            break;
                        case 4:
                            UpdateDrawings();
                            UpdateFaceBrushes();
                            break;
                    }
                    if (planogram != null &&
                        !string.IsNullOrEmpty(planogram.editting) &&
                        planogram.editting == "ColourPicker")
                    {
                        planogram.Doc.AddUndo(new DoingObj(planogram.Doc)
                        {
                            doingAction = "Change Colour",
                            referenceObject1 = oldColour,
                            referenceObject2 = value,
                            targetObject = this,
                            doingReference = "Border Colour"
                        });
                    }

                }
                if (planogram != null) { planogram.editting = string.Empty; }
                NotifyPropertyChanged();
                if (this is PointOfSaleObj)
                {
                    ((PointOfSaleObj)this).CallPropertyChanged("BorderColour");
                }
            }
        }
        public long Left()
        {
            // Both read the X and Width properties, so Right is the right edge before any turn.
            return X;
        }
        public long Right()
        {
            return X + Width;
        }
        public long Top()
        {
            // Level objects top out at Y + Height; tilted ones at Y + height * cos - depth * sin,
            // so height 200 and depth 400 at 3000 give Y + 173 - 200, that is Y - 27.
            if (AngleDown == 0)
            {
                return Y + Height;
            }
            else
            {
                return Y + Convert.ToInt64(height * Math.Cos(AngleDown * Math.PI / 18000)) -
                    Convert.ToInt64(Depth * Math.Sin(AngleDown * Math.PI / 18000));
            }
        }
        public long Bottom()
        {
            if (AngleDown == 0)
            {
                return Y;
            }
            else
            {
                // Subtracts depth * sin, so a downward tilt puts the bottom below Y and an upward
                // tilt, with negative sine, above it: depth 400 at 3000 gives Y - 200.
                return Y - Convert.ToInt64(Depth * Math.Sin(angleDown * Math.PI / 18000));
            }
        }
        public long FrontZ()
        {
            // Level objects end at z + depth. A non-fitting tilted down ends at z + cos * depth +
            // sin * height, and tilted up at z + cos * depth: z 100, depth 400 and height 200 at
            // 3000 give 100 + 346 + 100 = 546.
            if (angleDown == 0 && angleRight == 0)
            {
                return z + depth;
            }
            else if (angleRight == 0)
            {
                // For fittings the result is cos * depth + |sin| * height, without z, in line with
                // the fitting outlines in SideViewLines, which also start at depth 0.
                if (typeIndex == TypeIndexFitting)
                {
                    if (angleDown > 0)
                    {
                        return Convert.ToInt64((cosAngleDown * depth) + (sinAngleDown * height));
                    }
                    else
                    {
                        return Convert.ToInt64((cosAngleDown * depth) - (sinAngleDown * height));
                    }
                }
                else
                {
                    if (angleDown > 0)
                    {
                        return z + Convert.ToInt64((cosAngleDown * depth) + (sinAngleDown * height));
                    }
                    else
                    {
                        return z + Convert.ToInt64((cosAngleDown * depth));
                    }
                }
            }
            else
            {
                // Turned right, the front is z + cos * depth + sin * width; turned left, only the
                // depth part counts.
                if (angleRight > 0)
                {
                    return z + Convert.ToInt64((cosAngleRight * depth) + (sinAngleRight * width));
                }
                else
                {
                    return z + Convert.ToInt64((cosAngleRight * depth));
                }
            }
        }
        public IEnumerable<FrontOnDrawingObj> NonNullDrawings
        {
            get
            {
                // A lazy LINQ filter over frontOnDrawings, evaluated again on each enumeration, so
                // callers see the slots as they are at that moment.
                return frontOnDrawings.Where(fn => fn != null);
            }
        }

        /// <summary>
        /// Takes the drawings off the planogram and, when this planogram is the one selected in the
        /// App's selected document, removes the 3D models as well; AddDrawings reverses both steps.
        /// </summary>
        public void RemoveDrawings()
        {
            foreach (FrontOnDrawingObj frontOnDrawing in NonNullDrawings)
            {
                frontOnDrawing.RemoveFromPlanogram();
            }
            if (Planogram.Doc.App.SelectedDocument != null &&
                Planogram.Doc.App.SelectedDocument.SelectedPlanogram != null &&
                Planogram.Doc.App.SelectedDocument.SelectedPlanogram == Planogram)
            {
                Planogram.Doc.App.Remove3D(this);
            }
        }
        public void AddDrawings()
        {
            foreach (FrontOnDrawingObj frontOnDrawing in NonNullDrawings)
            {
                frontOnDrawing.AddToPlanogram();
            }
            if (Planogram.Doc.App.SelectedDocument != null &&
                Planogram.Doc.App.SelectedDocument.SelectedPlanogram != null &&
                Planogram.Doc.App.SelectedDocument.SelectedPlanogram == Planogram)
            {
                Planogram.Doc.App.AddExisting3D(this);
            }
        }
        /// <summary>
        /// Updates only drawings on the given side; CallerMemberName lets the calling setter's name
        /// choose the update, so Height gives UpdateHeight.
        /// </summary>
        public void UpdateDrawings(int sideIndex, [CallerMemberName] string propertyName = "")
        {
            foreach (FrontOnDrawingObj frontOnDrawing in frontOnDrawings.Where(
                fn => fn != null && fn.side == sideIndex))
            {
                UpdateDrawings(frontOnDrawing, propertyName);
            }
        }
        public void UpdateDrawings([CallerMemberName] string propertyName = "")
        {
            if (frontOnDrawings != null)
            {
                string[] newRectSelectors = { "BorderColour", "BorderThickness", "Colour" };
                for (int i = 0; i < frontOnDrawings.Count; i++)
                {
                    if (frontOnDrawings[i] != null)
                    {
                        // The front slot, and any slot during a colour or border change, goes
                        // through the name-based update; other slots are fully recalculated with
                        // UpdateHeightWidthXY, whatever the property.
                        if (i == 1 || newRectSelectors.Contains(propertyName))
                        {
                            UpdateDrawings(frontOnDrawings[i], propertyName);
                        }
                        else
                        {
                            frontOnDrawings[i].UpdateHeightWidthXY();
                        }
                    }
                }
            }
        }
        public void UpdateDrawings(FrontOnDrawingObj frontOnDrawing, string propertyName)
        {
            // Names outside this list, such as Depth, leave the drawing unchanged.
            switch (propertyName)
            {
                case "BorderColour":
                    frontOnDrawing.BorderColour = borderColour;
                    break;
                case "BorderThickness":
                    frontOnDrawing.UpdateBorderThickness();
                    break;
                case "Colour":
                    frontOnDrawing.Colour = colour;
                    break;
                case "Height":
                    frontOnDrawing.UpdateHeight();
                    break;
                case "Width":
                    frontOnDrawing.UpdateWidth();
                    break;
                case "X":
                    frontOnDrawing.UpdateX();
                    break;
                case "Y":
                    frontOnDrawing.UpdateY();
                    break;
                case "Z":
                    frontOnDrawing.UpdateZ();
                    break;
            }
        }

        public void UpdateFacePoints(ThreeDFaceObj face)
        {
            // Faces with a negative side belong to selectors and use the shared selector geometry;
            // all others are placed by the subclass.
            if (face.side < 0)
            {
                UpdateSelectorFacePoints(face);
            }
            else if (typeIndex == TypeIndexBay)
            {
                ((BayObj)this).UpdateFacePoints(face);
            }
            else if (typeIndex == TypeIndexFitting)
            {
                ((FittingObj)this).UpdateFacePoints(face);
            }
            else if (typeIndex == TypeIndexPosition)
            {
                ((PositionObj)this).UpdateFacePoints(face);
            }
            else if (typeIndex == 4)
            {
                ((PointOfSaleObj)this).UpdateFacePoints(face);
            }
        }
        public void UpdateFacePoints()
        {
            // Recomputes every face in every group, selector faces included.
            if (threeDFaces != null)
            {
                foreach (List<ThreeDFaceObj> faceObjs in threeDFaces)

                {
                    foreach (ThreeDFaceObj threeDFaceObj in faceObjs)

                    {
                        UpdateFacePoints(threeDFaceObj);
                    }
                }
            }
        }

        public void UpdateFrontOnImageSources()
        {
            Dictionary<int, BitmapSource> dictionary = ImagesDictionary();
            if (frontOnDrawings != null && dictionary != null)
            {
                foreach (FrontOnDrawingObj frontOnDrawing in frontOnDrawings)
                {
                    if (frontOnDrawing != null)
                    {
                        // Maps each drawing's side to an image index: side 1 shows 0 (backboard)
                        // on a bay and 1 (front) otherwise, side 0 shows 1 on a bay and 4 (bottom)
                        // otherwise, side 2 shows 3 (top), side 3 shows 0 on a fitting and 5
                        // (left) otherwise, and side 4 shows 2 (right), matching
                        // DictionaryIndexDescription.
                        int imageIndex = -1;
                        switch (frontOnDrawing.side)
                        {
                            case 0:
                                imageIndex = typeIndex == TypeIndexBay ? 1 : 4;
                                break;
                            case 1:
                                imageIndex = typeIndex == TypeIndexBay ? 0 : 1;
                                break;
                            case 2:
                                imageIndex = 3;
                                break;
                            case 3:
                                imageIndex = typeIndex == TypeIndexFitting ? 0 : 5;
                                break;
                            case 4:
                                imageIndex = 2;
                                break;
                        }
                        // An image is assigned only when it differs by reference and cleared when
                        // the index has none; a side outside 0 to 4 keeps index -1.
                        if (dictionary.ContainsKey(imageIndex))
                        {
                            if (frontOnDrawing.FillImageSource == null ||
                                frontOnDrawing.FillImageSource != dictionary[imageIndex])
                            {
                                frontOnDrawing.FillImageSource
                                    = dictionary[imageIndex];
                            }
                        }
                        else if (!dictionary.ContainsKey(imageIndex) &&
                            frontOnDrawing.FillImageSource != null)
                        {
                            frontOnDrawing.FillImageSource = null;
                        }
                    }
                }
            }
        }
        public void MakeImageCode()
        {
            // Positions have no dictionary, and an empty dictionary offers nothing, so for both
            // the method does nothing.
            Dictionary<int, BitmapSource> dictionary = ImagesDictionary();
            if (dictionary != null && dictionary.Count > 0)
            {
                List<(int key, BitmapSource img, string desc)> imageCodings =
                    new List<(int key, BitmapSource img, string desc)>(
                        dictionary.Select(kv =>
                            (key: kv.Key, img: kv.Value, desc: DictionaryIndexDescription(kv.Key)))
                            .ToList());

                ComboChoice imageChoice = new ComboChoice(SpannerLanguage.Select + " " + SpannerLanguage.Image,
                    imageCodings.Select(fn => fn.desc).ToList());
                // Copies ImageManipulation's string form of the chosen image to the clipboard; a
                // choice matching no description does nothing, and duplicate descriptions resolve
                // to the first.
                if (imageChoice.ShowDialog() == true && imageCodings.Any(o => o.desc == imageChoice.ChoiceMade))
                {
                    Clipboard.SetText(ImageManipulation.ImageString(
                        imageCodings.First(fn => fn.desc == imageChoice.ChoiceMade).img));
                    MessageBox.Show(SpannerLanguage.Image + " " + SpannerLanguage.Code + " " +
                        SpannerLanguage.Copied + " " + SpannerLanguage.to + " " +
                        SpannerLanguage.Clipboard);
                }
            }
        }
        public bool HasClash
        {
            get
            {
                if (planogram == null)
                {
                    return false;
                }
                else
                {
                    // True when this object is either member of any clash pair in the planogram.
                    return planogram.Clashes.Any(tpl => tpl.Item1 == this || tpl.Item2 == this);
                }
            }
        }
        public bool HasOverhang
        {
            get
            {
                if (planogram == null)
                {
                    return false;
                }
                else
                {
                    // True when the planogram lists this object among its overhangs.
                    return planogram.Overhangs.Any(obj => obj == this);
                }
            }
        }

        public string DictionaryIndexDescription(int index)
        {
            // Builds an image name from a prefix and a side word: a bay's index 0 uses the bay
            // word with Backboard, other bay indexes use the base word, so 1 gives the base word
            // with Front; a fitting prefixes its language-substituted type, with index 0 as Riser.
            // Positions get an empty string.
            if (typeIndex == TypeIndexPosition)
            {
                return string.Empty;
            }
            else
            {
                string preamble;
                if (typeIndex == TypeIndexBay)
                {
                    preamble = index == 0 ?
                        SpannerLanguage.Bay + " " : SpannerLanguage.Base + " ";
                }
                else if (typeIndex == TypeIndexFitting)
                {
                    preamble = planogram.Doc.App.LanguageSubstitution(
                    ((FittingObj)this).FittingType) + " ";
                }
                else { preamble = string.Empty; }

                string ending;
                switch (index)
                {
                    case 0:
                        if (typeIndex == TypeIndexBay)
                        {
                            ending = SpannerLanguage.Backboard;
                        }
                        else if (typeIndex == TypeIndexFitting)
                        {
                            ending = SpannerLanguage.Riser;
                        }
                        else
                        {
                            ending = string.Empty;
                        }
                        break;
                    case 1:
                        ending = SpannerLanguage.Front;
                        break;
                    case 2:
                        ending = SpannerLanguage.Right;
                        break;
                    case 3:
                        ending = SpannerLanguage.Top;
                        break;
                    case 4:
                        ending = SpannerLanguage.Bottom;
                        break;
                    case 5:
                        ending = SpannerLanguage.Left;
                        break;
                    case 6:
                        ending = SpannerLanguage.Back;
                        break;
                    default:
                        ending = string.Empty;
                        break;
                }
                return preamble + ending;
            }
        }
        public Dictionary<int, BitmapSource> ImagesDictionary()
        {
            // Positions and unknown types return null, which each image method here checks before
            // use.
            if (typeIndex == TypeIndexBay)
            {
                return ((BayObj)this).Images;
            }
            else if (typeIndex == TypeIndexFitting)
            {
                return ((FittingObj)this).Images;
            }
            else if (typeIndex == 4)
            {
                return ((PointOfSaleObj)this).Images;
            }
            else { return null; }
        }

        public void Initialise3DDrawings()
        {
            // Bays, fittings and points of sale build their own 3D drawings, while positions
            // rebuild their models with Update3DModels.
            if (typeIndex == TypeIndexBay)
            {
                ((BayObj)this).Initialise3DDrawings();
            }
            else if (typeIndex == TypeIndexFitting)
            {
                ((FittingObj)this).Initialise3DDrawings();
            }
            else if (typeIndex == TypeIndexPosition)
            {
                ((PositionObj)this).Update3DModels(true, false);
            }
            else if (typeIndex == 4)
            {
                ((PointOfSaleObj)this).Initialise3DDrawings();
            }
        }
        public void UpdateFaceImageSources()
        {
            if (typeIndex == TypeIndexBay)
            {
                ((BayObj)this).UpdateFaceImageSources();
            }
            else if (typeIndex == TypeIndexFitting)
            {
                ((FittingObj)this).UpdateFaceImageSources();
            }
            else if (typeIndex == 4)
            {
                ((PointOfSaleObj)this).UpdateFaceImageSources();
            }
        }
        /// <summary>
        /// Faces showing an image get the image-source update and all others the plain brush;
        /// positions always take their own brush update.
        /// </summary>
        public void UpdateFaceBrush(ThreeDFaceObj face)
        {
            if (typeIndex == TypeIndexBay)
            {
                if (face.ShowImage)
                {
                    ((BayObj)this).UpdateFaceImageSource(face);
                }
                else
                {
                    ((BayObj)this).UpdateFaceBrush(face);
                }
            }
            else if (typeIndex == TypeIndexFitting)
            {
                if (face.ShowImage)
                {
                    ((FittingObj)this).UpdateFaceImageSource(face);
                }
                else
                {
                    ((FittingObj)this).UpdateFaceBrush(face);
                }
            }
            else if (typeIndex == TypeIndexPosition)
            {
                ((PositionObj)this).UpdateFaceBrush(face);
            }
            else if (typeIndex == 4)
            {
                if (face.ShowImage)
                {
                    ((PointOfSaleObj)this).UpdateFaceImageSource(face);
                }
                else
                {
                    ((PointOfSaleObj)this).UpdateFaceBrush(face);
                }
            }
        }
        public void UpdateFaceBrushes()
        {
            // Unlike UpdateFaceBrush, this always calls the subclass's plain brush update and
            // never the image-source path.
            if (threeDFaces != null)
            {
                foreach (List<ThreeDFaceObj> list in threeDFaces)
                {
                    foreach (ThreeDFaceObj face in list)
                    {
                        if (typeIndex == TypeIndexBay)
                        {

                            ((BayObj)this).UpdateFaceBrush(face);
                        }
                        else if (typeIndex == TypeIndexFitting)
                        {
                            ((FittingObj)this).UpdateFaceBrush(face);
                        }
                        else if (typeIndex == TypeIndexPosition)
                        {
                            ((PositionObj)this).UpdateFaceBrush(face);
                        }
                        else if (typeIndex == 4)
                        {
                            ((PointOfSaleObj)this).UpdateFaceBrush(face);
                        }
                    }
                }
            }
        }
        public int ImagesDictionaryIndex(string imageContext)
        {
            // Words are tested in a fixed order and the first found wins, so Riser beats Front and
            // Top beats Left. Bay Back and Backboard map to 0, other names ending in Back to 6 and
            // anything else to -1: Shelf Front gives 1, Base Back gives 6.
            if (imageContext.Contains("Riser"))
            {
                return 0;
            }
            else if (imageContext.Contains("Front"))
            {
                return 1;
            }
            else if (imageContext.Contains("Right"))
            {
                return 2;
            }
            else if (imageContext.Contains("Top"))
            {
                return 3;
            }
            else if (imageContext.Contains("Bottom"))
            {
                return 4;
            }
            else if (imageContext.Contains("Left"))
            {
                return 5;
            }
            else if (imageContext == "Bay Back")
            {
                return 0;
            }
            else if (imageContext == "Backboard")
            {
                return 0;
            }
            else if (imageContext.EndsWith("Back"))
            {
                return 6;
            }
            else
            {
                return -1;
            }
        }
        public void EditImage(string imageContext)
        {
            Dictionary<int, BitmapSource> dictionary = ImagesDictionary();
            if (dictionary != null)
            {
                int imageIndex = ImagesDictionaryIndex(imageContext);
                // Only a context whose index has an image opens the editor, which is modal and
                // owned by the main window.
                if (imageIndex >= -1 && dictionary.ContainsKey(imageIndex))
                {
                    BitmapSource oldImage = dictionary[imageIndex];
                    ImageEditor imageEditor = new ImageEditor(oldImage, null, imageContext);
                    imageEditor.Owner = MainWindow.SharedApp.Main;
                    imageEditor.ShowDialog();
                    // The change is applied only for an accepted edit returning a different image
                    // object, as an Edit Image step passed to AddAndDo.
                    if (imageEditor.DialogResult == true &&
                        dictionary[imageIndex] != imageEditor.EditImage)
                    {
                        DoingObj doing = new DoingObj(planogram.Doc)
                        {
                            doingAction = "Edit Image",
                            targetObject = this,
                            referenceObject1 = oldImage,
                            referenceObject2 = imageEditor.EditImage,
                            doingReference = imageContext
                        };
                        planogram.Doc.AddAndDo(doing);
                    }
                }
            }
        }
        public void SaveImage(string imageContext)
        {
            Dictionary<int, BitmapSource> dictionary = ImagesDictionary();
            if (dictionary != null)
            {
                int imageIndex = ImagesDictionaryIndex(imageContext);

                if (dictionary.ContainsKey(imageIndex))
                {
                    MainWindow.SharedApp.SaveImage(dictionary[imageIndex]);
                }
            }
        }

        public void CopyImage(string imageContext)
        {
            Dictionary<int, BitmapSource> dictionary = ImagesDictionary();
            if (dictionary != null)
            {
                int imageIndex = ImagesDictionaryIndex(imageContext);
                if (dictionary.ContainsKey(imageIndex))
                {
                    Clipboard.SetImage(dictionary[imageIndex]);
                    // Besides the clipboard, the image is kept in App.copyBitmapSource so
                    // PasteBitmapSource can recognise the same pixels coming back and reuse it.
                    if(planogram != null && planogram.Doc != null && planogram.Doc.App != null)
                    {
                        planogram.Doc.App.copyBitmapSource = dictionary[imageIndex];
                    }
                }
            }
        }
        public void DeleteImage(string imageContext)
        {
            Dictionary<int, BitmapSource> dictionary = ImagesDictionary();
            if (dictionary != null)
            {
                int imageIndex = ImagesDictionaryIndex(imageContext);
                if (dictionary.ContainsKey(imageIndex))
                {
                    // The step is first recorded with AddUndo and then run with DoingDo(false),
                    // rather than through AddAndDo.
                    DoingObj doing = new DoingObj(planogram.Doc)
                    {
                        doingAction = "Delete Image",
                        targetObject = this,
                        doingReference = imageContext
                    };
                    planogram.Doc.AddUndo(doing);
                    doing.DoingDo(false);
                }
            }
        }

        public void OpenImageFromFile(string imageContext)
        {
            // Needs planogram to be set; a null result from OpenImage is ignored by AddImage.
            BitmapSource newImage =
                planogram.Doc.App.OpenImage();
            AddImage(newImage, imageContext);
        }
        public void AddImage(BitmapSource bitmapSource, string imageContext)
        {
            // Nothing happens for a null image or an empty context.
            if (bitmapSource != null && !string.IsNullOrEmpty(imageContext))
            {
                DoingObj doing = new DoingObj(planogram.Doc)
                {
                    doingAction = "Add Image",
                    targetObject = this,
                    referenceObject2 = bitmapSource,
                    doingReference = imageContext
                };
                planogram.Doc.AddAndDo(doing);
            }
        }

        public void PasteBitmapSource(string imageContext)
        {
            BitmapSource pasteImage =
                ImageManipulation.BitmapSourceFromClipboard();
            // When the clipboard holds the same pixels, compared by ImagesBGREqual, as the last
            // copied image, that stored image is used instead of the clipboard's.
            if (planogram.Doc.App.copyBitmapSource != null &&
                ImageManipulation.ImagesBGREqual(planogram.Doc.App.copyBitmapSource,
                pasteImage))
            {
                AddImage(planogram.Doc.App.copyBitmapSource, imageContext);
            }
            else
            {
                // An image above largeImagePixels may be scaled by the square root of the pixel
                // ratio, which brings its area to the limit: a limit of 4,000,000 and a 4000 by
                // 4000 paste give 0.5, so 2000 by 2000. Declining keeps the full-size image.
                if (pasteImage != null &&
                    (pasteImage.PixelHeight * pasteImage.PixelWidth) >
                    planogram.Doc.App.largeImagePixels)
                {
                    if (MessageBox.Show(SpannerLanguage.High + " " + SpannerLanguage.Resolution + " " + SpannerLanguage.Image + @": " +
                    pasteImage.PixelWidth.ToString() + "x" + pasteImage.PixelHeight.ToString() +
                    "\r\n" + SpannerLanguage.Resize + "?",
                    SpannerLanguage.High + " " + SpannerLanguage.Resolution + " " + SpannerLanguage.Image, MessageBoxButton.YesNo)
                    == MessageBoxResult.Yes)
                    {
                        double scaleFactor = Math.Sqrt(
                            planogram.Doc.App.largeImagePixels / ((double)pasteImage.PixelHeight *
                            pasteImage.PixelWidth));
                        pasteImage = ImageManipulation.ScaleDown(pasteImage, scaleFactor);
                    }
                }

                AddImage(pasteImage, imageContext);
            }
        }

        public void UpdateSelectorFacePoints(ThreeDFaceObj face)
        {
            // Builds a selector face's mesh from its proportions (0 to 1 on each axis), dividing
            // stored units by 1000. border pushes the frame outward by 3 for side -1 faces and 4
            // otherwise, and a bay's back points (Z proportion 0) are also pushed back by its
            // thickness.
            Point3DCollection pts = new Point3DCollection();
            double border = face.side == -1 ? 3 : 4;
            double throughBay = face.objectOf is BayObj ? ((BayObj)face.objectOf).Thickness / 1000.0 : 0;
            double faceBorderLimit = face.side == -1 ? 30000 : 15000;
            // Level, unturned objects, and positions on a fitting whose MerchandiseAngle is 9000,
            // use an axis-aligned frame.
            if (angleDown == 0 && angleRight == 0 &&
                (typeIndex != TypeIndexPosition ||
                ((PositionObj)this).Fitting.MerchandiseAngle == 9000))
            {
                foreach (Point3D p3d in face.proportions)
                {
                    double x = X / 1000.0;
                    // Proportion 0 or 1 puts a point outside the box by border; one strictly
                    // between 0 and 0.5 sets an inner edge at 3 * p * size from the near side,
                    // capped at faceBorderLimit, and one between 0.5 and 1 mirrors that from the
                    // far side. Width 20,000 and p 0.1 give 6,000, 6 units in; width 200,000 would
                    // give 60,000, capped at 30,000 for side -1.
                    if (p3d.X == 0)
                    {
                        x -= border;
                    }
                    else if (p3d.X == 1)
                    {
                        x += (Width / 1000.0) + border;
                    }
                    else if (p3d.X > 0 && p3d.X < 0.5)
                    {
                        x +=
                            Math.Min(3.0 * p3d.X * Width, faceBorderLimit) / 1000.0;

                    }
                    else if (p3d.X < 1 && p3d.X > 0.5)
                    {
                        x += (Width / 1000.0) - (Math.Min(3.0 * (1.0 - p3d.X) * Width, faceBorderLimit) / 1000.0);
                    }
                    double y = Y / 1000.0;
                    if (p3d.Y == 0)
                    {
                        y -= border;
                    }
                    else if (p3d.Y == 1)
                    {
                        y += (Height / 1000.0) + border;
                    }
                    else if (p3d.Y > 0 && p3d.Y < 0.5)
                    {
                        y += Math.Min(3.0 * p3d.Y * Height, faceBorderLimit) / 1000.0;
                    }
                    else if (p3d.Y < 1 && p3d.Y > 0.5)
                    {
                        y += (Height / 1000.0) - (Math.Min(3.0 * (1.0 - p3d.Y) * Height, faceBorderLimit) / 1000.0);
                    }
                    double z = Z / 1000.0;
                    if (p3d.Z == 0)
                    {
                        z -= border + throughBay;
                    }
                    else if (p3d.Z == 1)
                    {
                        z += depth / 1000.0 + border;
                    }
                    else if (p3d.Z > 0 && p3d.Z < 0.5)
                    {
                        z += Math.Min(3.0 * p3d.Z * depth, faceBorderLimit) / 1000.0;
                    }
                    else if (p3d.Z < 1 && p3d.Z > 0.5)
                    {
                        z += (depth / 1000.0) - (Math.Min(3.0 * (1.0 - p3d.Z) * depth, faceBorderLimit) / 1000.0);
                    }
                    pts.Add(new Point3D
                    {
                        X = x,
                        Y = y,
                        Z = z
                    });
                }
            }
            else if (typeIndex == TypeIndexFitting && angleDown < 0)
            {
                // Fittings tilted upward are built down from their top edge y + height, rotating
                // the y and z proportions by the slope and pushing border along both rotated axes.
                foreach (Point3D p3d in face.proportions)
                {
                    pts.Add(new Point3D
                    {
                        X = (X / 1000.0) + ((p3d.X * Width) / 1000.0) +
                        (p3d.X == 0 ? -border : (p3d.X == 1 ? border : 0)),
                        Y = ((Y + Height) / 1000.0) - (sinAngleDown * p3d.Z * depth / 1000.0) -
                        (cosAngleDown * (1.0 - p3d.Y) * Height / 1000.0) +
                        (p3d.Y == 0 ? -cosAngleDown * border : (p3d.Y == 1 ? cosAngleDown * border : 0)) +
                        (p3d.Z == 0 ? -border * Math.Abs(sinAngleDown) : (p3d.Z == 1 ? border * Math.Abs(sinAngleDown) : 0)),
                        Z = (cosAngleDown * p3d.Z * Depth / 1000.0) -
                        (sinAngleDown * (1.0 - p3d.Y) * Height / 1000.0) +
                        (p3d.Z == 0 ? -cosAngleDown * border : (p3d.Z == 1 ? cosAngleDown * border : 0)) +
                        (p3d.Y == 0 ? -Math.Abs(sinAngleDown) * border : (p3d.Y == 1 ? Math.Abs(sinAngleDown) * border : 0))
                    });
                }
            }
            else if (angleRight == 0 && typeIndex == TypeIndexPosition &&
                ((PositionObj)this).Fitting.MerchandiseAngle != 9000)
            {
                // On a fitting whose merchandise angle is not 9000, a position's selector runs
                // from its own y and z at the back (Z proportion 0) to a front point derived from
                // the fitting's slope and offsets; the local z holds the vertical value used for
                // Y, and the local y the depth value used for Z.
                PositionObj pos = ((PositionObj)this);
                double depth = Math.Max(pos.RearFacings * pos.FacingDepth() /
                    pos.Fitting.cosMerchandiseAngle,
                    pos.SideCapRearFacings *
                    pos.FacingDepth(2) / pos.Fitting.cosMerchandiseAngle) / 1000.0;
                double z = pos.Fitting.Y;
                z -= (pos.Fitting.sinAngleDown *
                    (pos.Fitting.Depth - pos.Fitting.ZOffset));
                if (pos.Fitting.AngleDown <= 0)
                {
                    z += (pos.Fitting.Height + (pos.cosAngleDown *
                        pos.Fitting.YOffset));
                }
                else
                {
                    z += (pos.cosAngleDown *
                        (pos.Fitting.Height + pos.Fitting.YOffset));
                }
                double y = pos.Fitting.cosAngleDown *
                    (pos.Fitting.depth - pos.Fitting.ZOffset) +
                    pos.sinAngleDown * pos.Fitting.YOffset;
                if (pos.Fitting.AngleDown > 0)
                {
                    y += pos.Fitting.sinAngleDown * pos.Fitting.Height;
                }
                // Merchandise angles above 9000 move the front point by the first facing depth
                // times (1 / cos - cos), along the fitting's slope.
                if (pos.Fitting.MerchandiseAngle > 9000)
                {


                    double ys = pos.FacingDepth(0) * ((1.0 / pos.Fitting.cosMerchandiseAngle) -
                        pos.Fitting.cosMerchandiseAngle);
                    z -= ys * pos.Fitting.sinAngleDown;
                    y += ys * pos.Fitting.cosAngleDown;
                }
                y /= 1000.0;
                z /= 1000.0;
                // The position's height stretched by 1 / cos of the merchandise angle, in 3D
                // units, which the Y proportion scales along angle azm.
                var x = 0.001 * pos.height / pos.Fitting.cosMerchandiseAngle;
                // azm is 90 degrees less the fitting's slope plus its merchandise angle, all in
                // radians.
                double azm = Math.PI / 2 - pos.Fitting.angleDownRadians +
                    pos.Fitting.merchandiseAngleRadians;
                double sinMerchandiseAngle = Math.Sin(azm);
                double cosMerchandiseAngle = Math.Cos(azm);
                foreach (Point3D p3d in face.proportions)
                {
                    pts.Add(new Point3D
                    {
                        X = (X / 1000.0) + ((p3d.X * Width) / 1000.0) +
                        (p3d.X == 0 ? -border : (p3d.X == 1 ? border : 0)),
                        Y = ((1.0 - p3d.Z) * this.y / 1000.0) +
                                    (p3d.Z * z) +
                                    (p3d.Y * x * sinMerchandiseAngle) +
                                    (p3d.Y == 0 ? -border : (p3d.Y == 1 ? border : 0)),
                        Z = ((1.0 - p3d.Z) * this.z / 1000.0) +
                                    (p3d.Z * y) +
                                    (p3d.Y * x * cosMerchandiseAngle) +
                                    (p3d.Z == 0 ? -border : (p3d.Z == 1 ? border : 0))
                    });
                }
            }
            else if (angleRight == 0)
            {
                // Other tilted objects rotate in the y-z plane: depth runs along (cos, -sin) and
                // height along (sin, cos) in (z, y).
                foreach (Point3D p3d in face.proportions)
                {
                    pts.Add(new Point3D
                    {
                        X = (X / 1000.0) + ((p3d.X * Width) / 1000.0) +
                        (p3d.X == 0 ? -border : (p3d.X == 1 ? border : 0)),
                        Y = (Y / 1000.0) - (sinAngleDown * p3d.Z * depth / 1000.0) +
                        (cosAngleDown * p3d.Y * Height / 1000.0) +
                        (p3d.Y == 0 ? -cosAngleDown * border : (p3d.Y == 1 ? cosAngleDown * border : 0)) +
                        (p3d.Z == 0 ? border * sinAngleDown : (p3d.Z == 1 ? -border * sinAngleDown : 0)),
                        Z = (z / 1000.0) + ((cosAngleDown * p3d.Z * Depth) / 1000.0) +
                        (sinAngleDown * p3d.Y * Height / 1000.0) +
                        (p3d.Z == 0 ? -cosAngleDown * border : (p3d.Z == 1 ? cosAngleDown * border : 0)) +
                        (p3d.Y == 0 ? -sinAngleDown * border : (p3d.Y == 1 ? sinAngleDown * border : 0))
                    });
                }
            }
            else
            {
                // Turned objects rotate in the plan: width runs along (cos, sin) and depth along
                // (-sin, cos) in (x, z).
                foreach (Point3D p3d in face.proportions)
                {
                    pts.Add(new Point3D
                    {
                        X = (X / 1000.0) + (p3d.X * Width * cosAngleRight / 1000.0) -
                        (p3d.Z * Depth * sinAngleRight / 1000.0) +
                        (p3d.X == 0 ? -cosAngleRight * border : (p3d.X == 1 ? cosAngleRight * border : 0)) +
                        (p3d.Z == 0 ? sinAngleRight * border : (p3d.X == 1 ? -sinAngleRight * border : 0)),
                        Y = (Y / 1000.0) + ((p3d.Y * Height) / 1000.0) +
                        (p3d.Y == 0 ? -border : (p3d.Y == 1 ? border : 0)),
                        Z = (Z / 1000.0) + ((p3d.Z * Depth * cosAngleRight) / 1000.0) +
                        (p3d.X * Width * sinAngleRight / 1000.0) +
                        (p3d.Z == 0 ? -cosAngleRight * border : (p3d.Z == 1 ? cosAngleRight * border : 0)) +
                        (p3d.X == 0 ? -sinAngleRight * border : (p3d.Z == 1 ? sinAngleRight * border : 0))
                    });
                }
            }

            ((MeshGeometry3D)face.faceGeometry.Geometry).Positions = pts;

        }
        public void UpdateMovingBlockFacePoints(ThreeDFaceObj face)
        {
            // Only faces with yIndex 0 are placed, so any other face gets an empty point set;
            // depth runs from 0 rather than z, and the slope is applied as in the selector
            // geometry but without borders.
            Point3DCollection pts = new Point3DCollection();
            foreach (Point3D p3d in face.proportions)
            {
                if (face.yIndex == 0)
                {
                    if (AngleDown == 0)
                    {
                        pts.Add(new Point3D
                        {
                            X = (X / 1000.0) + ((p3d.X * Width) / 1000.0),
                            Y = (Y / 1000.0) + ((p3d.Y * Height) / 1000.0),
                            Z = (p3d.Z * Depth) / 1000.0
                        });
                    }
                    else if (AngleDown > 0)
                    {
                        pts.Add(new Point3D
                        {
                            X = (X / 1000.0) + ((p3d.X * Width) / 1000.0),
                            Y = (Y / 1000.0) + ((p3d.Y * Height * cosAngleDown) / 1000.0)
                            - ((p3d.Z * Depth * sinAngleDown) / 1000.0),
                            Z = (p3d.Z * Depth * cosAngleDown) / 1000.0
                            + ((p3d.Y * Height * sinAngleDown) / 1000.0)

                        });
                    }
                    else
                    {
                        pts.Add(new Point3D
                        {
                            X = (X / 1000.0) + ((p3d.X * Width) / 1000.0),
                            Y = ((Y + Height) / 1000.0) - (((1.0 - p3d.Y) * Height * cosAngleDown) / 1000.0)
                            - ((p3d.Z * Depth * sinAngleDown) / 1000.0),
                            Z = (p3d.Z * Depth * cosAngleDown) / 1000.0
                            + (((p3d.Y - 1.0) * Height * sinAngleDown) / 1000.0)

                        });
                    }
                }
            }
            ((MeshGeometry3D)face.faceGeometry.Geometry).Positions = pts;
        }
        public List<ThreeDModelObj> SelectorThreeDModels()
        {
            // Selector models are those with yIndex -1.
            return threeDModels.Where(fn => fn.yIndex == -1).ToList();
        }
        public List<ModelUIElement3D> ThreeDModels(int yIndex)
        {
            // Returns the visuals at the given yIndex whose model is a Model3DGroup with exactly
            // six children; all other models are skipped.
            return threeDModels.Where(fn => fn.yIndex == yIndex &&
                fn.ui3D.Model is Model3DGroup &&
                ((Model3DGroup)fn.ui3D.Model).Children.Count == 6)
                .Select(fn => fn.ui3D).ToList();
        }
        public bool SideViewEnclosed(PhysicalObj physicalObj)
        {
            // True when every point LinePoints yields on each edge of the other object's side-view
            // outline lies inside this object; PlanViewEnclosed does the same in plan.
            return physicalObj.SideViewLines().All(fn => SideLineEnclosed(fn));
        }
        public bool PlanViewEnclosed(PhysicalObj physicalObj)
        {
            return physicalObj.PlanViewLines().All(fn => PlanLineEnclosed(fn));
        }
        public bool SideLineEnclosed(LineObj lineObj)
        {
            return lineObj.LinePoints().All(fn => SidePointEnclosed(fn));
        }
        public bool PlanLineEnclosed(LineObj lineObj)
        {
            return lineObj.LinePoints().All(fn => PlanPointEnclosed(fn));
        }
        public bool SidePointEnclosed(Point point)
        {

            // The side view plots depth across and height up; level objects test a plain
            // rectangle, and at exactly 9000 height and depth swap, with the box hanging below y.
            if (angleDown == 0)
            {
                return point.X >= z && point.X <= (z + depth) &&
                    point.Y >= y && point.Y <= (y + height);
            }
            else if (angleDown == 9000)
            {
                return point.X >= z && point.X <= (z + height) &&
                    point.Y <= y && point.Y >= (y - depth);
            }
            else if (angleDown == -9000)
            {
                // At -9000 a fitting is tested from depth 0 and above its top edge, and any other
                // object behind z.
                if (typeIndex == TypeIndexFitting)
                {
                    return point.X >= 0 && point.X <= (height) &&
                        point.Y >= y + height && point.Y <= (y + height + depth);
                }
                else
                {
                    return point.X >= z - height && point.X <= (z) &&
                        point.Y >= y && point.Y <= (y + depth);
                }
            }
            else if (angleDown > 0)
            {
                // Other angles record which side of each outline edge the point lies on, in the
                // order a-b, b-c, c-d, d-a; inside means RLLR for a downward tilt and LLRR for an
                // upward one.
                return new string(SideViewLines().Select(fn => fn.LeftorRightSideOfLine(point)).ToArray()) == "RLLR";
            }
            else
            {
                return new string(SideViewLines().Select(fn => fn.LeftorRightSideOfLine(point)).ToArray()) == "LLRR";
            }


        }
        public bool PlanPointEnclosed(Point point)
        {

            // The plan view plots x across and -z up, so depth spans from -z down to -z - depth;
            // quarter turns swap width and depth.
            if (angleRight == 0)
            {
                return point.X >= x && point.X <= (x + width) &&
                    point.Y >= -z - depth && point.Y <= -z;
            }
            else if (angleRight == 9000)
            {
                return point.X >= x - depth && point.X <= (x) &&
                    point.Y >= -z - width && point.Y <= -z;
            }
            else if (angleRight == -9000)
            {
                return point.X >= x && point.X <= (x + depth) &&
                    point.Y >= -z && point.Y <= -z + width;
            }
            else if (angleRight > 0)
            {
                return new string(PlanViewLines().Select(fn => fn.LeftorRightSideOfLine(point)).ToArray()) == "RLLR";
            }
            else
            {
                return new string(PlanViewLines().Select(fn => fn.LeftorRightSideOfLine(point)).ToArray()) == "LLRR";
            }


        }
        public List<LineObj> PlanViewLines()
        {
            List<LineObj> lines = new List<LineObj>();
            Point a;
            Point b;
            Point c;
            Point d;
            // Corners a and b are the left and right ends of the edge at z + depth, and c and d
            // the right and left ends of the edge at z.
            if (angleDown == 0 && angleRight == 0)
            {
                a = new Point() { X = x, Y = -z - depth };
                b = new Point() { X = x + width, Y = -z - depth };
                c = new Point() { X = x + width, Y = -z };
                d = new Point() { X = x, Y = -z };
            }
            else if (angleDown != 0)
            {
                // A tilted object's footprint shrinks to cos * depth: 400 deep at 6000 covers 200.
                a = new Point() { X = x, Y = -z - (cosAngleDown * depth) };
                b = new Point() { X = x + width, Y = -z - (cosAngleDown * depth) };
                c = new Point() { X = x + width, Y = -z };
                d = new Point() { X = x, Y = -z };

            }
            else
            {
                // Turned objects rotate about corner d at (x, -z).
                a = new Point(x - (sinAngleRight * depth),
                    -z - (cosAngleRight * depth));
                b = new Point(x - (sinAngleRight * depth) + (cosAngleRight * width),
                    -z - (cosAngleRight * depth) - (sinAngleRight * width));
                c = new Point(x + (cosAngleRight * width),
                    -z - (sinAngleRight * width));
                d = new Point(x, -z);
            }
            lines.Add(new LineObj(a, b));
            lines.Add(new LineObj(b, c));
            lines.Add(new LineObj(c, d));
            lines.Add(new LineObj(d, a));
            return lines;

        }
        public List<LineObj> SideViewLines()
        {
            List<LineObj> lines = new List<LineObj>();
            Point a;
            Point b;
            Point c;
            Point d;
            // Corner a sits at (z, y), b along the depth, c at the far top and d above a, so the
            // four edges go round the box in order.
            if (angleDown == 0 && angleRight == 0)
            {
                a = new Point() { X = z, Y = y };
                b = new Point() { X = z + depth, Y = y };
                c = new Point() { X = z + depth, Y = y + height };
                d = new Point() { X = z, Y = y + height };
            }
            else if (angleDown != 0)
            {
                // Fitting outlines start at depth 0 instead of z; an upward-tilted fitting's
                // corner d sits at (0, y + height).
                if (typeIndex == TypeIndexFitting)
                {
                    if (angleDown > 0)
                    {

                        a = new Point()
                        { X = 0, Y = y };
                        b = new Point()
                        {
                            X = cosAngleDown * depth,
                            Y = y - (sinAngleDown * depth)
                        };
                        c = new Point()
                        {
                            X = (cosAngleDown * depth) + (sinAngleDown * height),
                            Y = y - (sinAngleDown * depth) + (cosAngleDown * height)
                        };
                        d = new Point()
                        {
                            X = sinAngleDown * height,
                            Y = y + (cosAngleDown * height)
                        };
                    }
                    else
                    {
                        a = new Point { X = sinAngleDown * height,
                            Y = y + (height * (1.0 - cosAngleDown))};
                        b = new Point()
                        {
                            X = (sinAngleDown * height) +
                        (cosAngleDown * depth),
                            Y = y + (height * (1.0 - cosAngleDown)) - (sinAngleDown * depth)
                        };
                        c = new Point()
                        {
                            X = cosAngleDown * depth,
                            Y = y + (height * (1.0 - cosAngleDown)) - (sinAngleDown * depth) +
                            (cosAngleDown * height)
                        };
                        d = new Point()
                        {
                            X = 0,
                            Y = y + height
                        };
                    }
                }
                else
                {
                    a = new Point()
                    { X = z, Y = y };
                    b = new Point()
                    {
                        X = z + (cosAngleDown * depth),
                        Y = y - (sinAngleDown * depth)
                    };
                    c = new Point()
                    {
                        X = z + (cosAngleDown * depth) + (sinAngleDown * height),
                        Y = y - (sinAngleDown * depth) + (cosAngleDown * height)
                    };
                    d = new Point()
                    {
                        X = z + sinAngleDown * height,
                        Y = y + (cosAngleDown * height)
                    };
                }
            }
            else
            {
                // A turn only shortens the side-view depth to cos * depth.
                a = new Point() { X = z, Y = y };
                b = new Point() { X = z + (cosAngleRight * depth), Y = y };
                c = new Point() { X = z + (cosAngleRight * depth), Y = y + height };
                d = new Point() { X = z, Y = y + height };
            }
            lines.Add(new LineObj(a, b));
            lines.Add(new LineObj(b, c));
            lines.Add(new LineObj(c, d));
            lines.Add(new LineObj(d, a));
            return lines;

        }
    }
}
