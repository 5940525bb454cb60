/*
 * Turns imported field strings into this position's size, placement, facing counts and orientation
 * codes, then uses those values to place and shape the WPF 3D models that draw its facings.
 * UpdateSpanner1Value writes the shared state (Width, Height, Depth, X, Y, orientation codes,
 * merch style), and the 3D methods read it later. Update3DModelPositions sends each model through
 * Update3DModelPosition, which joins the rotations from Orient3D, an optional AngleDown tilt and a
 * final translation into one transform. Several steps branch on fitting.FittingType ("Pallet",
 * "Chest", "Shelf"), and facing type -1 gets its own rules throughout.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml.Linq;

namespace Spanner2
{
    public partial class PositionObj : PhysicalObj, INotifyPropertyChanged
    {
        // This function takes fieldName and fieldValue strings and updates the PositionObj accordingly
        public void UpdateSpanner1Value(string fieldName, string fieldValue)
        {
            // The match on fieldName is exact and case-sensitive, and an unknown name leaves the
            // object unchanged. Each numeric case parses first and breaks on failure, so text that
            // does not parse keeps the previous value.
            switch (fieldName)
            {
                case "width":
                    // Dimensions and X/Y are stored as 100 times the parsed integer, so "12"
                    // becomes 1200. The text is parsed as a long, so "12.5" fails and Width stays
                    // as it was.
                    if (!long.TryParse(fieldValue, out long dValue)) { break; } Width = dValue * 100;
                    break;
                case "height":
                    if (!long.TryParse(fieldValue, out long dValue3)) { break; } Height = dValue3 * 100;
                    break;
                case "depth":
                    // A failed parse here does not skip the next line. For a Shelf fitting, Z is
                    // still recomputed from whatever Depth now holds.
                    if (long.TryParse(fieldValue, out long dValue4)) { Depth = dValue4 * 100; }
                    // Z is the fitting depth minus this depth. For example, fitting.Depth 50000
                    // and text "30" give Depth 3000 and Z 47000.
                    if (fitting.FittingType == "Shelf") { Z = fitting.Depth - Depth; }
                    break;
                case "X":
                    if (!long.TryParse(fieldValue, out long dValue5)) { break; } X = dValue5 * 100;
                    break;
                case "Y":
                    if (!long.TryParse(fieldValue, out long dValue2)) { break; } Y = dValue2 * 100;
                    break;
                case "orientation":
                    // Only codes 4 through 27 are accepted, the same range Orient3D has cases for.
                    // "3" or "28" leaves orientation unchanged.
                    if (!int.TryParse(fieldValue, out int dValue6) || dValue6 < 4 || dValue6 > 27) { break; } orientation = dValue6;
                    break;
                case "bacwardsFacings":
                    // The value of the key "bacwardsFacings" goes into rearFacings. The facing
                    // counts here and below are not range-checked, so zero or negative numbers are
                    // stored as given.
                    if (!int.TryParse(fieldValue, out int dValue7)) { break; } rearFacings = dValue7;
                    break;
                case "verticalFacings":
                    if (!int.TryParse(fieldValue, out int dValue8)) { break; } verticalFacings = dValue8;
                    break;
                case "linearFacings":
                    if (!int.TryParse(fieldValue, out int dValue9)) { break; } linearFacings = dValue9;
                    break;
                case "capOrientation":
                    // Cap orientation uses the same 4 to 27 range as orientation, so both feed the
                    // same Orient3D cases.
                    if (!int.TryParse(fieldValue, out int dValue10) || dValue10 < 4 || dValue10 > 27) { break; } capOrientation = dValue10;
                    break;
                case "caps":
                    if (!int.TryParse(fieldValue, out int dValue11)) { break; } capVerticalFacings = dValue11;
                    break;
                case "capsBack":
                    if (!int.TryParse(fieldValue, out int dValue12)) { break; } capRearFacings = dValue12;
                    break;
                case "capsLin":
                    if (!int.TryParse(fieldValue, out int dValue13)) { break; } capLinearFacings = dValue13;
                    break;
                case "maxCaps":
                    if (!int.TryParse(fieldValue, out int dValue14)) { break; } maxCaps = dValue14;
                    break;
                case "maxStack":
                    if (!int.TryParse(fieldValue, out int dValue15)) { break; } maxStack = dValue15;
                    break;
                case "merchStyle":
                    // Any text other than "0", "1" or "2", including empty text, falls back to
                    // "Unit". This path never leaves merchStyle unset and never sets "Other".
                    if (fieldValue == "0") { merchStyle = "Unit"; }
                    else if (fieldValue == "1") { merchStyle = "Tray"; }
                    else if (fieldValue == "2") { merchStyle = "Case"; }
                    else { merchStyle = "Unit"; }
                    break;
                case "stockOnShelf":
                    break;
            }
        }

        // This function iterates through all 3D models and updates their locations/rotations
        public void Update3DModelPositions()
        {
            // Each model is repositioned on its own. Models that fail the guard in
            // Update3DModelPosition keep their current transform.
            threeDModels.ForEach((tdm =>
            {
                Update3DModelPosition(tdm);
            }));

        }

        // This function updates the individual 3D model passed in as a parameter, it's location/rotation.
        public void Update3DModelPosition(ThreeDModelObj threeDModel)
        {
            // Only models whose content is a Model3DGroup and whose yIndex is not -1 or lower are
            // moved. Any others are left exactly as they were.
            if (threeDModel.ui3D.Model is Model3DGroup && threeDModel.yIndex > -1)
            {
                Model3DGroup model = threeDModel.ui3D.Model as Model3DGroup;
                // A new group is built on every call and assigned at the end. It replaces the old
                // transform, so repeated calls do not pile up rotations.
                Transform3DGroup transform = new Transform3DGroup();

                TranslateTransform3D translate = new TranslateTransform3D();

                // Pallet fittings take X and Z from the pallet helpers, which use all three grid
                // indexes. The other branches take X from the x index alone and Z from the y and z
                // indexes.
                if (fitting.FittingType == "Pallet")
                {
                    // The helper results are divided by 1000 to get scene offsets. For example, a
                    // facing X of 2500 becomes an OffsetX of 2.5.
                    translate.OffsetX = PalletFacingX(threeDModel.facingType, threeDModel.xIndex, threeDModel.yIndex, threeDModel.zIndex) / 1000d;
                    if (threeDModel.facingType == -1)
                    {
                        // Facing type -1 is pushed one extra unit along Z, and its sortingZ is
                        // that offset.
                        translate.OffsetZ = 1 + PalletFacingZ(threeDModel.facingType, threeDModel.xIndex, threeDModel.yIndex, threeDModel.zIndex) / 1000d;
                        threeDModel.sortingZ = translate.OffsetZ;
                    }
                    else
                    {
                        translate.OffsetZ = (PalletFacingZ(threeDModel.facingType, threeDModel.xIndex, threeDModel.yIndex, threeDModel.zIndex) / 1000d);
                        // Other facings sort by their middle in depth. FacingDepth over 2000 is
                        // half of the depth over 1000, so FacingZ 3000 and FacingDepth 800 give
                        // OffsetZ 3.0 and sortingZ 3.4.
                        threeDModel.sortingZ = translate.OffsetZ + FacingDepth(threeDModel.facingType) / 2000d;
                    }
                    translate.OffsetY = (FacingY(threeDModel.facingType, threeDModel.yIndex, threeDModel.zIndex) / 1000d);
                }
                // Chest facings are in a different order than normal
                else if (threeDModel.facingType == -1 && fitting.FittingType == "Chest")
                {
                    // For a chest, facing type -1 is raised one unit in Y and set at this
                    // position's own Z. Its sort key is its far side: Z 2000 and Depth 3000 give
                    // OffsetZ 2.0 and sortingZ 6.0.
                    translate.OffsetX = FacingX(threeDModel.facingType, threeDModel.xIndex) / 1000d;
                    translate.OffsetY = 1 + FacingY(threeDModel.facingType, threeDModel.yIndex, threeDModel.zIndex) / 1000d;
                    translate.OffsetZ = (Z / 1000d);
                    threeDModel.sortingZ = 1 + (Z + Depth) / 1000d;

                }
                else
                {
                    // This is the default placement for every fitting that is not a pallet, and
                    // for chest facings other than -1.
                    translate.OffsetX = FacingX(threeDModel.facingType, threeDModel.xIndex) / 1000d;
                    if (threeDModel.facingType == -1)
                    {
                        translate.OffsetZ = 1 + FacingZ(threeDModel.facingType, threeDModel.yIndex, threeDModel.zIndex) / 1000d;
                        threeDModel.sortingZ = translate.OffsetZ;
                    }
                    else
                    {
                        translate.OffsetZ = (FacingZ(threeDModel.facingType, threeDModel.yIndex, threeDModel.zIndex) / 1000d);
                        threeDModel.sortingZ = translate.OffsetZ + FacingDepth(threeDModel.facingType) / 2000d;
                    }
                    translate.OffsetY = (FacingY(threeDModel.facingType, threeDModel.yIndex, threeDModel.zIndex) / 1000d);
                }

                // Add orientation rotations if necessary
                if (FacingTypeOrientation(threeDModel.facingType) != 4)
                {
                    // Orientation 4 gets no rotations from Orient3D, so the check only saves a
                    // call. The returned rotations are added in list order.
                    foreach (RotateTransform3D rt in Orient3D(threeDModel.facingType))
                    {
                        transform.Children.Add(rt);
                    }
                }
                // Apply AngleDown rotation if necesary
                if (AngleDown != 0)
                {
                    // AngleDown is held in hundredths of a degree and turns the model about the X
                    // axis through its local origin. For example, 1500 gives a 15 degree tilt.
                    AxisAngleRotation3D axisAngleRotation3d = new AxisAngleRotation3D(
                        new Vector3D(1, 0, 0), AngleDown / 100.0);
                    Point3D centerPoint = new Point3D(0.0, 0.0, 0.0);
                    RotateTransform3D rt = new RotateTransform3D(axisAngleRotation3d, centerPoint);
                    transform.Children.Add(rt);
                }

                // Transform3DGroup applies its children in order, so the translation must come
                // last. The rotations then pivot about centres near the model's local origin, and
                // only afterwards is the result moved into place.
                transform.Children.Add(translate);
                model.Transform = transform;
            }
        }

        // Maps a PSA orientation index to the internal orientation value.
        public int OreintationFromPSA(int psaInt)
        {
            // The table is a one-to-one map from indexes 0 to 23 onto codes 4 to 27. For example,
            // index 2 gives 20 and index 8 gives 8, and any index of 24 or more gives 4.
            if (psaInt < 24) { return new List<int> { 4, 5, 20, 21, 12, 13, 24, 25, 8, 9, 16, 17, 6, 7, 22, 23, 14, 15, 26, 27, 10, 11, 18, 19 }[psaInt]; }
            return 4;
        }

        // Returns the rotations needed to show a facing in its orientation.
        public List<RotateTransform3D> Orient3D(int threeDModelFacingType)
        {
            // Each case adds one or two rotations, and they are applied in list order. Centres are
            // half of an unoriented dimension (value divided by 2000), chosen so the turned box
            // still starts at the local origin. The translation added later can then place it as
            // if unrotated.
            List<RotateTransform3D> result = new List<RotateTransform3D>();
            // Codes 4 and any value outside 5 to 27 leave the list empty, so the model keeps its
            // modelled pose.
            int modelOrientation = FacingTypeOrientation(threeDModelFacingType);

            switch (modelOrientation)
            {
                case 4:
                    break;
                case 5:
                    long stackedSidesLeft = UnOrientedFacingWidth(threeDModelFacingType);
                    // Example: width 300 and height 500 give a centre of (0.15, 0.15). A -90
                    // degree turn about Z moves the box from x 0 to 0.3, y 0 to 0.5, to x 0 to
                    // 0.5, y 0 to 0.3, so its corner stays at the origin.
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), -90),
                        new Point3D(stackedSidesLeft / 2000d,
                        stackedSidesLeft / 2000d,
                        0)));
                    break;
                case 6:
                    long showcasesRYIWidth = UnOrientedFacingWidth(threeDModelFacingType);
                    long showcasesRYIHeight = UnOrientedFacingHeight(threeDModelFacingType);
                    // A half turn about the middle of the width and height footprint maps the box
                    // onto its own outline. It is therefore turned in place without being shifted.
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 180),
                        new Point3D(showcasesRYIWidth / 2000d,
                        showcasesRYIHeight / 2000d,
                        0)));
                    break;
                case 7:
                    long stdRev = UnOrientedFacingHeight(threeDModelFacingType);
                    // A +90 degree turn centred on half the height keeps the corner at the origin.
                    // For example, height 500 turns x 0 to 0.3, y 0 to 0.5, into x 0 to 0.5, y 0
                    // to 0.3.
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 90),
                        new Point3D(stdRev / 2000d,
                        stdRev / 2000d,
                        0)));
                    break;
                case 8:
                    long stackedEndsLeftD = UnOrientedFacingDepth(threeDModelFacingType);
                    // A -90 degree turn about Y, centred on half the depth, swaps width and depth.
                    // The box ends at x from 0 to depth and z from 0 to width.
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), -90),
                        new Point3D(stackedEndsLeftD / 2000d,
                        0,
                        stackedEndsLeftD / 2000d)));
                    break;
                case 9:
                    long stackedEndsDepth9 = UnOrientedFacingDepth(threeDModelFacingType);
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), -90),
                        new Point3D(stackedEndsDepth9 / 2000d,
                        0,
                        stackedEndsDepth9 / 2000d)));
                    // The second turn is centred on half the depth, because after the first turn
                    // the depth lies along X. This is the same rule as case 5, with depth in place
                    // of width.
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), -90),
                        new Point3D(stackedEndsDepth9 / 2000d,
                        stackedEndsDepth9 / 2000d,
                        0)));
                    break;
                case 10:
                    long stackedEndsLeftWithSidesH = UnOrientedFacingHeight(threeDModelFacingType);
                    long stackedEndsLeftWithSidesD = UnOrientedFacingDepth(threeDModelFacingType);
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), -90),
                        new Point3D(stackedEndsLeftWithSidesD / 2000d,
                        0,
                        stackedEndsLeftWithSidesD / 2000d)));
                    // After the Y turn, X spans the depth and Y still spans the height, so this
                    // half turn is centred on the middle of that footprint.
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 180),
                        new Point3D(stackedEndsLeftWithSidesD / 2000d,
                        stackedEndsLeftWithSidesH / 2000d,
                        0)));
                    break;
                case 11:
                    long stackedEndsLeftWithSidesH11 = UnOrientedFacingHeight(threeDModelFacingType);
                    long stackedEndsLeftWithSidesD11 = UnOrientedFacingDepth(threeDModelFacingType);
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), -90),
                        new Point3D(stackedEndsLeftWithSidesD11 / 2000d,
                        0,
                        stackedEndsLeftWithSidesD11 / 2000d)));
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 90),
                        new Point3D(stackedEndsLeftWithSidesH11 / 2000d,
                        stackedEndsLeftWithSidesH11 / 2000d,
                        0)));

                    break;
                case 12:
                    long flipFB = UnOrientedFacingDepth(threeDModelFacingType);
                    // A +90 degree turn about X, centred on half the depth, swaps height and
                    // depth. The box ends at y from 0 to depth and z from 0 to height.
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), 90),
                        new Point3D(0,
                        flipFB / 2000d,
                        flipFB / 2000d)));
                    break;
                case 13:
                    long showcaseFlipFBWidth = UnOrientedFacingWidth(threeDModelFacingType);
                    long showcaseFlipFBDepth = UnOrientedFacingDepth(threeDModelFacingType);
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), 90),
                        new Point3D(0,
                        showcaseFlipFBDepth / 2000d,
                        showcaseFlipFBDepth / 2000d)));
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), -90),
                        new Point3D(showcaseFlipFBWidth / 2000d,
                        showcaseFlipFBWidth / 2000d,
                        0)));
                    break;
                case 14:
                    long showcaseFlipFBRYIWidth = UnOrientedFacingWidth(threeDModelFacingType);
                    long showcaseFlipFBRYIDepth = UnOrientedFacingDepth(threeDModelFacingType);
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), 90),
                        new Point3D(0,
                        showcaseFlipFBRYIDepth / 2000d,
                        showcaseFlipFBRYIDepth / 2000d)));
                    // After the X turn, Y spans the depth, so the half turn's centre uses width
                    // and depth.
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 180),
                        new Point3D(showcaseFlipFBRYIWidth / 2000d,
                        showcaseFlipFBRYIDepth / 2000d,
                        0)));
                    break;
                case 15:
                    long showcaseFlipFBRYIWidth3 = UnOrientedFacingWidth(threeDModelFacingType);
                    long showcaseFlipFBRYIDepth3 = UnOrientedFacingDepth(threeDModelFacingType);
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), 90),
                        new Point3D(0,
                        showcaseFlipFBRYIDepth3 / 2000d,
                        showcaseFlipFBRYIDepth3 / 2000d)));
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 90),
                        new Point3D(showcaseFlipFBRYIDepth3 / 2000d,
                        showcaseFlipFBRYIDepth3 / 2000d,
                        0)));
                    break;
                case 16:
                    long upsideDown = UnOrientedFacingHeight(threeDModelFacingType);
                    // A -90 degree turn about X, centred on half the height, also ends with y from
                    // 0 to depth and z from 0 to height. It reaches that position from the
                    // opposite side to case 12.
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -90),
                        new Point3D(0,
                        upsideDown / 2000d,
                        upsideDown / 2000d)));
                    break;
                case 17:
                    long upsideDownFrontBack = UnOrientedFacingHeight(threeDModelFacingType);
                    long upsideDownFrontBackWidth = UnOrientedFacingWidth(threeDModelFacingType);
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -90),
                        new Point3D(0,
                        upsideDownFrontBack / 2000d,
                        upsideDownFrontBack / 2000d)));
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), -90),
                        new Point3D(upsideDownFrontBackWidth / 2000d,
                        upsideDownFrontBackWidth / 2000d,
                        0)));
                    break;
                case 18:
                    long upsideDownEndsRight = UnOrientedFacingHeight(threeDModelFacingType);
                    long upsideDownEndsRightWidth18 = UnOrientedFacingWidth(threeDModelFacingType);
                    long upsideDownEndsRightDepth = UnOrientedFacingDepth(threeDModelFacingType);
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -90),
                        new Point3D(0,
                        upsideDownEndsRight / 2000d,
                        upsideDownEndsRight / 2000d)));
                    // The Y extent after the first turn is the depth, which is why this centre
                    // pairs width with depth.
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 180),
                        new Point3D(upsideDownEndsRightWidth18 / 2000d,
                        upsideDownEndsRightDepth / 2000d,
                        0)));
                    break;
                case 19:
                    long upsideDownEndsLeft = UnOrientedFacingHeight(threeDModelFacingType);
                    long upsideDownEndsLeftDepth = UnOrientedFacingDepth(threeDModelFacingType);
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -90),
                        new Point3D(0,
                        upsideDownEndsLeft / 2000d,
                        upsideDownEndsLeft / 2000d)));
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 90),
                        new Point3D(upsideDownEndsLeftDepth / 2000d,
                        upsideDownEndsLeftDepth / 2000d,
                        0)));
                    break;
                case 20:
                    long stackedEndsRightWithSidesW = UnOrientedFacingWidth(threeDModelFacingType);
                    // A +90 degree turn about Y, centred on half the width, ends with x from 0 to
                    // depth and z from 0 to width.
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), 90),
                        new Point3D(stackedEndsRightWithSidesW / 2000d,
                        0,
                        stackedEndsRightWithSidesW / 2000d)));
                    break;
                case 21:
                    long stackedEndsRightFlipFBWidth = UnOrientedFacingWidth(threeDModelFacingType);
                    long stackedEndsRightFlipFBDepth = UnOrientedFacingDepth(threeDModelFacingType);
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), 90),
                        new Point3D(stackedEndsRightFlipFBWidth / 2000d,
                        0,
                        stackedEndsRightFlipFBWidth / 2000d)));
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), -90),
                        new Point3D(stackedEndsRightFlipFBDepth / 2000d,
                        stackedEndsRightFlipFBDepth / 2000d,
                        0)));
                    break;
                case 22:
                    long stackedEndsLeftFlipFBW22 = UnOrientedFacingHeight(threeDModelFacingType);
                    long stackedEndsLeftFlipFBD22 = UnOrientedFacingWidth(threeDModelFacingType);
                    long stackedEndsLeftFlipFBD220 = UnOrientedFacingDepth(threeDModelFacingType);
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), 90),
                        new Point3D(stackedEndsLeftFlipFBD22 / 2000d,
                        0,
                        stackedEndsLeftFlipFBD22 / 2000d)));
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 180),
                        new Point3D(stackedEndsLeftFlipFBD220 / 2000d,
                        stackedEndsLeftFlipFBW22 / 2000d,
                        0)));
                    break;
                case 23:
                    long stackedEndsLeftFlipFBW23 = UnOrientedFacingHeight(threeDModelFacingType);
                    long stackedEndsLeftFlipFBD23 = UnOrientedFacingWidth(threeDModelFacingType);
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), 90),
                        new Point3D(stackedEndsLeftFlipFBD23 / 2000d,
                        0,
                        stackedEndsLeftFlipFBD23 / 2000d)));
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 90),
                        new Point3D(stackedEndsLeftFlipFBW23 / 2000d,
                        stackedEndsLeftFlipFBW23 / 2000d,
                        0)));
                    break;
                case 24:
                    long turnedFlippedFB = UnOrientedFacingWidth(threeDModelFacingType);
                    long turnedFlippedFBWidth = UnOrientedFacingDepth(threeDModelFacingType);
                    // A half turn about Y, centred on the middle of the width and depth footprint,
                    // reverses the box front to back in place.
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), 180),
                        new Point3D(turnedFlippedFB / 2000d,
                        0,
                        turnedFlippedFBWidth / 2000d)));
                    break;
                case 25:
                    long turnedFlippedFB3W = UnOrientedFacingWidth(threeDModelFacingType);
                    long turnedFlippedFB3Depth = UnOrientedFacingDepth(threeDModelFacingType);
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), 180),
                        new Point3D(turnedFlippedFB3W / 2000d,
                        0,
                        turnedFlippedFB3Depth / 2000d)));
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), -90),
                        new Point3D(turnedFlippedFB3W / 2000d,
                        turnedFlippedFB3W / 2000d,
                        0)));
                    break;
                case 26:
                    long turnedFlippedRight = UnOrientedFacingHeight(threeDModelFacingType);
                    long turnedFlippedRightDepth = UnOrientedFacingDepth(threeDModelFacingType);
                    // A half turn about X, centred on the middle of the height and depth, turns
                    // the box upside down in place.
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), 180),
                        new Point3D(0,
                        turnedFlippedRight / 2000d,
                        turnedFlippedRightDepth / 2000d)));
                    break;
                case 27:
                    long turnedFlippedFBU27H = UnOrientedFacingHeight(threeDModelFacingType);
                    long turnedFlippedFBU27W = UnOrientedFacingWidth(threeDModelFacingType);
                    long turnedFlippedFBU27D = UnOrientedFacingDepth(threeDModelFacingType);
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), 180),
                        new Point3D(turnedFlippedFBU27W / 2000d,
                        0,
                        turnedFlippedFBU27D / 2000d)));
                    result.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 90),
                        new Point3D(turnedFlippedFBU27H / 2000d,
                        turnedFlippedFBU27H / 2000d,
                        0)));
                    break;
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the mesh corner points of a face box from proportion points and this position's
        /// sizes, then replaces the face geometry's Positions. The geometry must be a
        /// MeshGeometry3D for the final cast.
        /// </summary>
        public void UpdateFacePoints(ThreeDFaceObj face)
        {
            Point3DCollection points = new Point3DCollection();

            // Facing type -1 uses this position's own Width and Height. Other facing types use the
            // squeezed unoriented facing sizes.
            long height = face.facingType == -1 ? Height : UnOrientedSqueezedFacingHeight(face.facingType);
            long width = face.facingType == -1 ? Width : UnOrientedSqueezedFacingWidth(face.facingType);
            // For facing type -1, the depth is fixed at 40 rather than read from Depth.
            long depth = face.facingType == -1 ? 40 : UnOrientedSqueezedFacingDepth(face.facingType);

            // Chest Facings are on the z, not the facings normal y, also needs to have all sides proportioned, not just width and height
            if (face.facingType == -1 && fitting.FittingType == "Chest")
            {
                // A chest facing of type -1 uses only proportion set 3. It scales by the full
                // Width, Height and Depth fields instead of the locals above.
                foreach (Point3D p in ThreeDCube.CubeProportions(3))
                {
                    points.Add(new Point3D { X = p.X * Width / 1000f, Y = p.Y * Height / 1000f, Z = p.Z * Depth / 1000f });
                }
            }
            else if (face.proportions == null)
            {
                // With no custom proportions, sets 1 through 6 are joined in order, so the points
                // of all six are listed one after another.
                for (int i = 1; i <= 6; i++)
                {
                    foreach (Point3D p in ThreeDCube.CubeProportions(i))
                    {
                        points.Add(new Point3D { X = p.X * width / 1000f, Y = p.Y * (height) / 1000f, Z = p.Z * depth / 1000f });
                    }
                }
            }
            else
            {
                // Custom proportions are scaled the same way. For example, a point (1, 0.5, 1)
                // with width 400 and height 600 becomes (0.4, 0.3, depth/1000).
                foreach (Point3D p in face.proportions)
                {
                    points.Add(new Point3D { X = p.X * width / 1000f, Y = p.Y * (height) / 1000f, Z = p.Z * depth / 1000f });
                }
            }



            ((MeshGeometry3D)face.faceGeometry.Geometry).Positions = points;
        }

        /// <summary>
        /// Picks the product shape for a facing from its merch style string.
        /// </summary>
        public ShapeObj MerchandisedShape(int facingTypeIndex)
        {
            // Index 1 reads capMerchStyle, index 0 reads merchStyle, and any other index reads
            // SideCapMerchStyle.
            switch (facingTypeIndex == 1 ? capMerchStyle : facingTypeIndex == 0 ? merchStyle : SideCapMerchStyle)
            {
                case "Unit":
                    return product.Shape;
                case "Tray":
                    return product.TrayShape;
                case "Case":
                    return product.CaseShape;
                case "Other":
                    return product.OtherShape;
                // A style outside the four names, including a null string, returns null, so
                // callers get no shape.
                default:
                    return null;
            }
        }
    }
}
