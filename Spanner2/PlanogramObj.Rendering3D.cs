/*
 * Builds the WPF 3D scene for a planogram and renders it to bitmaps. Planogram3DViewport copies
 * every physical object's 3D models into new UI elements and orders them by their sorting depth.
 * When shading is on, it darkens face images by depth, shelf faces and backboards, and it applies
 * the per-bay rotations and shifts in the Rotations list. BackboardShading darkens horizontal
 * bands of a bay backboard image below each overlapping fitting. The two image methods lay out
 * that viewport at a requested size and render it, trimmed or not. ReMerchandiseClashingFittings
 * re-merchandises fittings that clash with a given object and returns position details collected
 * before that call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Spanner2
{
public partial class PlanogramObj : INotifyPropertyChanged
{
    // 3D positions setting and saving
    public Viewport3D Planogram3DViewport(double vx, double vy, double vz, double lx, double ly, double lz, double fov, double shading)
    {
        // An empty planogram yields null, and both image methods repeat this check before they use
        // the viewport.
        if (Bays.Count <= 0 && Fittings.Count <= 0 && PointsOfSale.Count <= 0)
            return null;

        // Ensure missing 3D objects are created the first time the 3D comes into use - no 'upfront' overhead
        if (!is3DInitialised)
        {
            // The flag is set before MakeMissing3D runs, so later calls skip that step even if it
            // throws.
            is3DInitialised = true;
            MakeMissing3D();
        }

        // Create a view port to apply the viewing perspective for the 3D objects
        var viewport3D = new Viewport3D();

        // Each entry holds the source object, the new model group, the UI element that holds that
        // group, and the source 3D model, which supplies the sort key.
        var groups = new List<Tuple<PhysicalObj, Model3DGroup, ModelUIElement3D, ThreeDModelObj>>();

        // Darkening based on position within fitting
        var darkenedBitmaps = new Dictionary<PhysicalObj, Dictionary<(int, BitmapSource), BitmapSource>>();

        // Shelf backboards are common, and so any image darkening is just done once
        var darkenedShelfBitmaps = new Dictionary<string, BitmapSource>();
        // Pairs each copied face geometry with its source face record, for the shelf and backboard
        // shading pass after sorting.
        var darkenedFacesGMF3D = new List<Tuple<GeometryModel3D, ThreeDFaceObj>>();

        // Camera
        var camera = new PerspectiveCamera
        {
            LookDirection = new Vector3D(lx, ly, lz),
            Position = new Point3D(vx, vy, vz),
            FieldOfView = fov
        };

        viewport3D.Camera = camera;

        // Lighting (only ambient)
        var lightDirections = new ModelVisual3D();
        // White ambient light is the only light, so any depth effect in the image comes from the
        // darkened bitmaps and not from the lighting.
        lightDirections.Content = new AmbientLight(Colors.White);
        viewport3D.Children.Add(lightDirections);

        // Add planogram contents
        ContainerUIElement3D plano = new ContainerUIElement3D();

        // SetSortingZ runs on every model before any copy is made, so the sortingZ used after the
        // loop is already up to date.
        List <PhysicalObj> physicalObjects = PlanogramPhysicalObjects();

        foreach (var physicalObject in physicalObjects)
        {
            foreach (var obj in physicalObject.threeDModels)
                obj.SetSortingZ();
        }

        var models = physicalObjects
                     .SelectMany(obj => obj.threeDModels)
                     .ToList();

        // Now create 3D layer for creating drop shadows, and plano layers for the actual models
        foreach (var threeDModelObj in models)
        {
            // Models with a negative yIndex are left out of the scene entirely.
            if (threeDModelObj.yIndex < 0) continue;

            // Only models whose UI element holds a Model3DGroup are copied; any other model
            // content is skipped.
            if (threeDModelObj.ui3D.Model is not Model3DGroup model3DGroup)
                continue;

            // A new group is built for each model, so the transforms and materials changed later
            // apply to these copies and not to the source group.
            var model = new ModelUIElement3D { Model = new Model3DGroup() };

            foreach (var modelGeometry in model3DGroup.Children.OfType<GeometryModel3D>())
            {
                // The geometry is cloned only when shading is on, because only then can its
                // material be replaced. Without shading the source geometry is used as it is.
                var copyModelGeometry = (shading == 0) ? modelGeometry : modelGeometry.Clone();

                if (shading > 0 && threeDModelObj.objectOf.typeIndex < 3)// exclude pallet blocks because they're not included in faces3Ds
                    try
                    {
                        // First throws when no face of the object has this geometry, and the empty
                        // catch then leaves that geometry out of the shading pass.
                        darkenedFacesGMF3D.Add(new Tuple<GeometryModel3D, ThreeDFaceObj>(copyModelGeometry, threeDModelObj.objectOf.threeDFaces.SelectMany(fcs => fcs).First(fc => fc.faceGeometry == modelGeometry)));
                    }
                    catch { }

                ((Model3DGroup)model.Model).Children.Add(copyModelGeometry);
            }

            // Need to transfer any transforms to the new geometries
            if (threeDModelObj.objectOf.typeIndex == PhysicalObj.TypeIndexPosition && model3DGroup.Transform != null)
            {
                // Only a compound transform is copied, and only for positions. A single transform
                // outside a group is not carried over.
                if (model3DGroup.Transform is Transform3DGroup compoundTransform)
                {
                    // Each child is rebuilt from its values, so the copy does not share transform
                    // objects with the source model. Children that are neither translate nor
                    // rotate transforms are dropped.
                    var compoundTransformCopy = new Transform3DGroup();
                    foreach (var transform in compoundTransform.Children)
                    {
                        switch (transform)
                        {
                            case TranslateTransform3D translateTransform:
                                compoundTransformCopy.Children.Add(new TranslateTransform3D { OffsetX = translateTransform.OffsetX, OffsetY = translateTransform.OffsetY, OffsetZ = translateTransform.OffsetZ });
                                break;
                            case RotateTransform3D rotateTransform:
                                {
                                    // The rotation is cast to AxisAngleRotation3D, so a rotate
                                    // transform that uses any other rotation type would throw
                                    // here.
                                    var rotateTransformCopy = new RotateTransform3D { CenterX = rotateTransform.CenterX, CenterY = rotateTransform.CenterY, CenterZ = rotateTransform.CenterZ, Rotation = new AxisAngleRotation3D(new Vector3D(((AxisAngleRotation3D)rotateTransform.Rotation).Axis.X, ((AxisAngleRotation3D)rotateTransform.Rotation).Axis.Y, ((AxisAngleRotation3D)rotateTransform.Rotation).Axis.Z), ((AxisAngleRotation3D)rotateTransform.Rotation).Angle) };

                                    compoundTransformCopy.Children.Add(rotateTransformCopy);
                                    break;
                                }
                        }
                    }

                    ((Model3DGroup)model.Model).Transform = compoundTransformCopy;

                    // Any background shading to implement facing top gap (i.e. pallet load merchandising)?
                    if (shading > 0 && threeDModelObj.zIndex > 1)
                    {
                        // Only facings behind the front row (zIndex above 1) are darkened here,
                        // and only on fittings that have a GapAbove value.
                        var positionObj = (PositionObj)threeDModelObj.objectOf;
                        if (positionObj.Fitting.FittingType != "Chest" && positionObj.Fitting.FittingType != "Table" && positionObj.Fitting.FittingType != "Pallet" && positionObj.Fitting.GapAbove != string.Empty)
                            foreach (var faceGeo in ((Model3DGroup)model.Model).Children.OfType<GeometryModel3D>())
                                if (faceGeo.Material is DiffuseMaterial diffm)
                                    if (diffm.Brush is ImageBrush ib)
                                        if (ib.ImageSource is BitmapSource bms)
                                        {
                                            BitmapSource dark;
                                            // Each darkened image is cached per object, depth
                                            // index and source image, so facings that share a depth
                                            // and image are darkened only once.
                                            if (darkenedBitmaps.ContainsKey(threeDModelObj.objectOf) && darkenedBitmaps[threeDModelObj.objectOf].ContainsKey((threeDModelObj.zIndex, bms)))
                                                dark = darkenedBitmaps[threeDModelObj.objectOf][(threeDModelObj.zIndex, bms)];
                                            else
                                            {
                                                // Darkness depends on the gap from the back of the
                                                // facing to the fitting's back edge (Z2), as a share
                                                // of the fitting depth, clamped to 0..1. For
                                                // example, shading 0.5, Z2 600, facing at 400 and
                                                // 100 deep, fitting depth 600: (600-400-100)/600 is
                                                // about 0.167, times 0.5 gives about 0.083, and the
                                                // square root gives about 0.289.
                                                var xPosition = positionObj.FacingZ(threeDModelObj.facingType, threeDModelObj.yIndex, threeDModelObj.zIndex);
                                                var xDepth = positionObj.FacingDepth(threeDModelObj.facingType);
                                                var doubled = Convert.ToDouble(positionObj.Fitting.encapsulate.Z2 - xPosition - xDepth);
                                                var adarken = System.Math.Sqrt(shading * System.Math.Max(0, System.Math.Min(1, doubled / positionObj.Fitting.encapsulate.Depth)));
                                                dark = ImageManipulation.DarkenBitmapSource(bms, adarken);
                                                // The inner dictionary is created on first use for
                                                // each object.
                                                if (darkenedBitmaps.ContainsKey(threeDModelObj.objectOf))
                                                    darkenedBitmaps[threeDModelObj.objectOf].Add((threeDModelObj.zIndex, bms), dark);
                                                else
                                                {
                                                    var darkenedBits = new Dictionary<(int, BitmapSource), BitmapSource>();
                                                    darkenedBits.Add((threeDModelObj.zIndex, bms), dark);
                                                    darkenedBitmaps.Add(threeDModelObj.objectOf, darkenedBits);
                                                }
                                            }
                                            faceGeo.Material = new DiffuseMaterial(new ImageBrush(dark));
                                        }
                    }
                }
            }

            groups.Add(new Tuple<PhysicalObj, Model3DGroup, ModelUIElement3D, ThreeDModelObj>(threeDModelObj.objectOf, (Model3DGroup)model.Model, model, threeDModelObj));

        }

        // Sort by sortingZ
        groups = [.. groups.OrderBy(om => om.Item4.sortingZ)];
        // Elements are added in ascending sortingZ order, so the sort decides the order in which
        // they sit in the container.
        groups.ForEach(om => plano.Children.Add(om.Item3));

        // Prepare shaded drop shadows
        if (shading > 0.0)
        {
            // Runs after sorting, so the material changes below act on the same geometry objects
            // that are already in the scene.
            foreach (var gmf3D in darkenedFacesGMF3D)
            {

                var faceType = gmf3D.Item2.side;
                var objectType = gmf3D.Item2.objectOf.typeIndex;
                var objectFaceGeometry = gmf3D.Item1;

                if ((objectFaceGeometry.Material is DiffuseMaterial diffuseMaterial) && (diffuseMaterial.Brush is ImageBrush imageBrush) && (imageBrush.ImageSource is BitmapSource imageSource))
                {
                    // Only fitting faces 3 and 4 and bay face 1 are changed. Other pairs keep
                    // their material.
                    switch ((objectType, faceType))
                    {
                        case (PhysicalObj.TypeIndexFitting, >= 3 and <= 4):
                            // Face 3 is shaded only when the fitting has a GapAbove value. Face 4
                            // is always shaded.
                            if ((((FittingObj)gmf3D.Item2.objectOf).GapAbove != string.Empty) || faceType != 3)
                            {
                                // The key joins the image's SHA-256 hash with the face type, so
                                // equal images on the same face type across fittings share one
                                // darkened bitmap.
                                var d = ImageManipulation.GetSha256Hash(imageSource) + "-" + faceType;
                                if (darkenedShelfBitmaps.TryGetValue(d, out var darkenedShelfBms))
                                    gmf3D.Item1.Material = new DiffuseMaterial(new ImageBrush(darkenedShelfBms));
                                else
                                {
                                    var darkenedShelfBits = ImageManipulation.GradientDarkenBitmapSource(imageSource, shading, faceType);
                                    // For face 4 the gradient result is replaced by a flat 0.5
                                    // darkening, and that flat image is what gets cached.
                                    if (faceType == 4)
                                        darkenedShelfBits = ImageManipulation.DarkenBitmapSource(imageSource, 0.5); // vertical face colouring

                                    gmf3D.Item1.Material = new DiffuseMaterial(new ImageBrush(darkenedShelfBits));
                                    darkenedShelfBitmaps.Add(d, darkenedShelfBits);
                                }
                            }
                            break;

                        // Backboards are shaded only on the bay face whose yIndex is 1.
                        case (PhysicalObj.TypeIndexBay, 1):
                            // Back boards
                            if (gmf3D.Item2.yIndex == 1)
                                gmf3D.Item1.Material = new DiffuseMaterial(new ImageBrush(BackboardShading((BayObj)gmf3D.Item2.objectOf, imageSource, shading)));
                            break;
                    }

                }
            }
        }

        // To turn the cameras around views, need to undo and convert camera view to what the new view will be

        var angle = 0.0;
        // rotationAngle accumulates the angles, in degrees, of all active entries so far.
        // rotationCentre follows the hinge point as the run of bays turns.
        var rotationAngle = 0.0;
        var rotationCentre = new Point3D(0, 0, 0);
        var lastActiveIdx = -1;

        foreach (var rotation in Rotations)
        {
            // An entry is active when it has a non-zero angle (index 2) or shift (indexes 3 and
            // 4). Index 0 is an X position in millimetres, and the angle is in hundredths of a
            // degree.
            if (rotation[2] != 0 || rotation[3] != 0 || rotation[4] != 0)
            {
                var rotationAxisY = new Vector3D(0, 1, 0);
                var bayIdx = Rotations.IndexOf(rotation);
                angle = rotation[2] / 100.0;

                // The first active entry hinges at its own X on the floor line. Each later one
                // steps from the previous centre by the bay width along the direction of the angle
                // accumulated so far, plus the previous entry's shift.
                if (lastActiveIdx < 0)
                    rotationCentre = new Point3D(rotation[0] / 1000.00, 0, 0);
                else
                {
                    // Within this branch lastActiveIdx is at least 0, so prevIdx is always the
                    // previous active entry.
                    var prevIdx = lastActiveIdx >= 0 ? lastActiveIdx : bayIdx - 1;
                    var preBay = Rotations[prevIdx][0];
                    var bayWidth = rotation[0] - preBay;
                    var postShiftMaxX = Rotations[prevIdx][3];
                    var postShiftMaxZ = Rotations[prevIdx][4];

                    // Example: the first entry has X 1200 and angle 9000, so the centre is
                    // (1.2,0,0) and the angle 90. If the next has X 2400, then with no shift cos
                    // 90 is 0 and sin 90 is 1, so the centre becomes (1.2,0,-1.2).
                    rotationCentre = new Point3D(rotationCentre.X + (System.Math.Cos((System.Math.PI * rotationAngle) / 180) * bayWidth / 1000.00) + (postShiftMaxX / 1000.00), 0, rotationCentre.Z - (System.Math.Sin((System.Math.PI * rotationAngle) / 180) * bayWidth / 1000.00) + (postShiftMaxZ / 1000.00));
                }

                // The angle is added after the centre is computed, so the centre uses only the
                // earlier turns.
                rotationAngle += angle;
                lastActiveIdx = bayIdx;

                foreach (var group in groups)
                {
                    // Positions are tested by their fitting's MidX, so every product turns
                    // together with the fitting that holds it.
                    if ((group.Item1.typeIndex != PhysicalObj.TypeIndexPosition && group.Item1.MidX > rotation[0]) || (group.Item1.typeIndex == PhysicalObj.TypeIndexPosition && ((PositionObj)group.Item1).Fitting.MidX > rotation[0]))
                    {
                        var group3D = group.Item2;
                        Transform3DGroup compoundTransformCopy;

                        // The transforms are appended to the group's existing Transform3DGroup.
                        // Each later active entry therefore stacks one more rotation and shift on
                        // everything to its right.
                        if (group3D.Transform != null && ((group3D.Transform) is Transform3DGroup))
                            compoundTransformCopy = (group3D.Transform as Transform3DGroup);
                        else
                        {
                            compoundTransformCopy = new Transform3DGroup();
                            group3D.Transform = compoundTransformCopy;
                        }

                        if (compoundTransformCopy != null)
                        {
                            if (rotation[2] != 0)
                            {
                                // The rotation turns about the vertical Y axis through the
                                // computed centre.
                                var rotateTransformCopy = new RotateTransform3D(new AxisAngleRotation3D(rotationAxisY, angle), rotationCentre);
                                compoundTransformCopy.Children.Add(rotateTransformCopy);
                            }

                            if (rotation[3] != 0 || rotation[4] != 0)
                            {
                                // Shifts are stored in millimetres and applied in metres.
                                var translateX = new TranslateTransform3D() { OffsetX = rotation[3] / 1000.00, OffsetZ = rotation[4] / 1000.00 };
                                compoundTransformCopy.Children.Add(translateX);
                            }
                        }
                    }
                }
            }
        }

        // Add the Planogram
        viewport3D.Children.Add(plano);

        return viewport3D;
    }

    //  Shading to whole bay
    public BitmapSource BackboardShading(BayObj bay, BitmapSource bitmapSource, double shading)
    {
        // Fittings whose Y equals BaseHeight are excluded. Those exactly at Height are kept, with
        // a band top of 0.
        var ofts = bay.OverlappingFittings();
        ofts = ofts.Where(ft => ft.Y > bay.BaseHeight && ft.Y <= bay.Height).ToList();  // > y because if overlapping exactly there's no issue
        if (ofts.Count == 0) return bitmapSource;

        var bayHeight = Convert.ToDouble(bay.Height);

        // Each band is a top (y) and length (d), both as fractions of the bay height measured down
        // from the top. The deepest fitting is kept at each y, and the bands are then sorted by
        // ascending y to match the top-down row walk.
        var ysds = ofts.Select(ft => (y: Convert.ToDouble(bay.Height - ft.Y) / bayHeight, d: ft.Depth / bayHeight)).GroupBy(fn => fn.y).Select(g => g.OrderByDescending(fn => fn.d).First()).OrderBy(fn => fn.y).ToList();   // need them in descneding order to be able to pick out apex of overlaps

        var ysdCount = ysds.Count;
        if (ysds.Count < 1) return bitmapSource;
        var ysd = 0;

        // After this conversion every pixel is 4 bytes, B, G, R then A, and the stride arithmetic
        // below relies on that.
        if (bitmapSource.Format != PixelFormats.Bgra32)
            bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);

        var bytesPerPixel = bitmapSource.Format.BitsPerPixel / 8;

        // For whole-pixel widths this works out to exactly PixelWidth × 4 bytes.
        var stride = ((bitmapSource.PixelWidth * 32 + 31) / 32) * 4;

        byte[] bytes = new byte[bitmapSource.PixelHeight * stride];
        bitmapSource.CopyPixels(bytes, stride, 0);

        var width = bitmapSource.PixelWidth;
        var height = bitmapSource.PixelHeight;
        // Offsets 0 to 2 are the colour channels in Bgra32, so alpha at offset 3 is never changed.
        List<int> offsets = [0, 1, 2]; // source is RGB
        var widths = Enumerable.Range(0, width).SelectMany(i => offsets.Select(o => i * bytesPerPixel + o)).ToList();

        var hgt = Convert.ToDouble(height);

        // Limit top darkening - lighten only the height relevant for this band of bitmap
        shading = 0.8 * System.Math.Min(1, System.Math.Max(0, shading));
        // Shading is clamped to 0..1 and scaled to at most 0.8, so clarion, the factor at a band
        // top, never falls below 0.2.
        var clarion = 1 - shading;

        for (var j = 0; j < height; j++)
        {
            if (ysd >= ysdCount) break;  // no more - break out

            var y = j / hgt;
            var rowYStride = j * stride;

            // Moves on at most one band per row, once the row reaches the next band's top.
            if (ysdCount > (ysd + 1) && ysds[ysd + 1].y <= y)
                ysd++;

            // Rows outside the current band are left unchanged.
            if (y >= ysds[ysd].y && y <= ysds[ysd].y + ysds[ysd].d)
            {
                // The factor rises linearly from clarion at the band top to 1 at its bottom. With
                // shading 1, so 0.8 and clarion 0.2, and a band at 0.25 with length 0.1, rows at
                // 0.25, 0.30 and 0.35 get 0.2, 0.6 and 1.0.
                var darken = System.Math.Max(0, System.Math.Min(1, clarion + (shading * (y - ysds[ysd].y) / ysds[ysd].d)));
                widths.ForEach(i => bytes[rowYStride + i] = Convert.ToByte(darken * bytes[rowYStride + i]));
            }
        }

        // The result is always built at 96 DPI, whatever the source DPI was.
        return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bytes, stride);
    }

    /// <summary>
    /// Takes height before width, unlike the WPF size types it builds.
    /// </summary>
    public BitmapSource Planogram3DImage(int hght, int wdth, double vx, double vy, double vz, double lx, double ly, double lz, double fov, double shading)
    {
        if (Bays.Count <= 0 && Fittings.Count <= 0 && PointsOfSale.Count <= 0)
            return null;

        var vwport = Planogram3DViewport(vx, vy, vz, lx, ly, lz, fov, shading);

        // Render size
        vwport.Height = hght;
        vwport.Width = wdth;
        // Measure and Arrange lay out the viewport, which is never shown, so that it has a size
        // before it is rendered.
        vwport.Measure(new Size(wdth, hght));
        vwport.Arrange(new Rect(new Size(wdth, hght)));

        // To trim transparent edges
        var bmp = new RenderTargetBitmap(wdth, hght, 96, 96, PixelFormats.Pbgra32);
        // The render target uses premultiplied BGRA, so transparent background areas stay
        // transparent for the trimming step.
        bmp.Render(vwport); // from viewport

        return ImageManipulation.RenderToBitmapSource(bmp);
    }

    /// <summary>
    /// Same as Planogram3DImage, except that the result keeps the full requested size.
    /// </summary>
    public BitmapSource Planogram3DImageNoTrim(int hght, int wdth, double vx, double vy, double vz, double lx, double ly, double lz, double fov, double shading)
    {

        if (Bays.Count <= 0 && Fittings.Count <= 0 && PointsOfSale.Count <= 0)
            return null;

        var vwport = Planogram3DViewport(vx, vy, vz, lx, ly, lz, fov, shading);

        // Render size
        vwport.Height = hght;
        vwport.Width = wdth;
        vwport.Measure(new Size(wdth, hght));
        vwport.Arrange(new Rect(new Size(wdth, hght)));

        var bmp = new RenderTargetBitmap(wdth, hght, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(vwport); // from viewport

        return ImageManipulation.RenderToBitmapSourceNoTrim(bmp);
    }

    /// <summary>
    /// Joins the details from each fitting in Fittings order.
    /// </summary>
    public List<Tuple<PositionObj, List<Tuple<System.Reflection.PropertyInfo, object>>>> PositionsDetails()
    {
        return Fittings.SelectMany(ft => ft.PositionsDetails()).ToList();
    }

    public List<Tuple<PositionObj, List<Tuple<System.Reflection.PropertyInfo, object>>>> ReMerchandiseClashingFittings(PhysicalObj obj)
    {
        var positionDets = new List<Tuple<PositionObj, List<Tuple<System.Reflection.PropertyInfo, object>>>>();

        PhysicalObj asso = null;   // associated shelf space object
        // For a fitting, its shelf space object is checked as well, so fittings that clash only
        // with that space are found too.
        if (obj.typeIndex == PhysicalObj.TypeIndexFitting) asso = ((FittingObj)obj).MerchandisableShelfSpaceObject();

        var reMerchandiseFittings = new List<FittingObj>();

        // Details are gathered for every fitting before ReMerchandiseMany runs, so they show the
        // positions as they were before re-merchandising.
        foreach (FittingObj ft in Fittings)
        {
            positionDets.AddRange(ft.PositionsDetails());

            if (ft.FittingType.Contains("Shelf"))
            {
                var ssp = ft.MerchandisableShelfSpaceObject();
                // For shelves, both the fitting and its shelf space object are tested against the
                // object and its shelf space.
                if (PhysicalObjectsClash(ssp, obj) || PhysicalObjectsClash(ft, obj) || (asso != null && PhysicalObjectsClash(ssp, asso)) || (asso != null && PhysicalObjectsClash(ft, asso)))
                    reMerchandiseFittings.Add(ft);
            }
            else
            {
                // For other fittings, the clash is tested in both argument orders. A fitting that
                // matches both tests is added twice.
                if (PhysicalObjectsClash(obj, ft))
                    reMerchandiseFittings.Add(ft);
                if (PhysicalObjectsClash(ft, obj) || (asso != null && PhysicalObjectsClash(ft, asso)))
                    reMerchandiseFittings.Add(ft);
            }
        }

        // Re-merchandising runs once for the whole collected list, after the loop ends.
        doc.App.ReMerchandiseMany(reMerchandiseFittings);

        return positionDets;
    }
}
}
