/*
 * Exports every physical object of a planogram into a SharpGLTF model, turning each object's WPF
 * 3D models into textured meshes. Objects are visited in typeIndex order so that bays and fittings
 * get nodes before the positions and point-of-sale objects placed under them; per-call
 * dictionaries keep those parent nodes. For each mesh, the distinct face images are packed into
 * one collage texture, and each face's texture coordinates are remapped into it. Positions build
 * one mesh per facing group and attach it once per facing transform, while other objects build one
 * mesh per model. Opacity-boundary outlines are cached on the product or point-of-sale object, so
 * they persist between exports.
 */
using MadWorldNL.EarCut.Logic;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using SharpGLTF.Transforms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;


namespace Spanner2
{
    public static partial class GLTFfunctions
    {
        /// <summary>
        /// Adds one subtree per top-level object to scene. The meshes are created in modelRoot.
        /// nodesAdded and denom only drive the progress bar; nodesAdded is a value parameter, so
        /// its increments stay local. maxImageDimension caps the longest side of each collage
        /// image. cutOutTransparency value 1 trims transparent images to their opaque outline with
        /// new geometry, while other values keep the geometry and use an alpha mask where images
        /// are transparent. materialStyle is passed through to ApplyMaterialStyle, and
        /// convertToUnits lets non-unit merchandising be redrawn as individual units.
        /// </summary>
        public static void AddPlanogramObjectsToExport(PlanogramObj planogram, ModelRoot modelRoot, Scene scene,
int nodesAdded, double denom, int maxImageDimension, int cutOutTransparency, int materialStyle, ProgressBar progressBar, bool convertToUnits)
        {
            // Bay to node map. A fitting whose bay is registered here becomes a child of the bay's
            // node and inherits its transform.
            Dictionary<BayObj, SharpGLTF.Schema2.Node> bayGLTFs = new Dictionary<BayObj, SharpGLTF.Schema2.Node>();
            // Fitting to node map, filled by fittings that produced a mesh and by positions whose
            // fitting did not. Every position node hangs under an entry here.
            Dictionary<FittingObj, SharpGLTF.Schema2.Node> fittingGLTFs = new Dictionary<FittingObj, SharpGLTF.Schema2.Node>();
            // Point-of-sale to node map, so that a second model of the same object becomes a child
            // of the first model's node instead of a new root.
            Dictionary<PointOfSaleObj, SharpGLTF.Schema2.Node> posGLTFs = new Dictionary<PointOfSaleObj, SharpGLTF.Schema2.Node>();

            // Only process top-level physical objects (positions are added to their fittings)
            if (!planogram.Is3DInitialised == true) // This should be unncecessary here, but is done for peace of mind
            {
                // The flag is set before MakeMissing3D runs, so a later export of the same
                // planogram skips this block.
                planogram.Is3DInitialised = true;
                planogram.MakeMissing3D(); // Needed for fitting.LocationCodes to be accurate - margin space depends the 3D of nearby objects.
            }

            // Ordering by typeIndex is what makes the parent lookups work: bays (1) come before
            // fittings (2), fittings before positions (3), and point-of-sale objects (4) come
            // last. If the order changes, positions get a bare node for their fitting instead of
            // the fitting's meshed node.
            foreach (PhysicalObj pObj in planogram.PlanogramPhysicalObjects().OrderBy(fn => fn.typeIndex).ToList())
            {
                // Position branch: one mesh is built per facing type and then instanced once per
                // facing transform.
                if (pObj.typeIndex == PhysicalObj.TypeIndexPosition) // Position
                {
                    // The cast relies on typeIndex matching the concrete type, as in the other
                    // branches.
                    PositionObj po = (PositionObj)pObj;
                    // One child node per facing transform is added to this list at the end of each
                    // facing group.
                    List<SharpGLTF.Schema2.Node> repeatedPositionNodes = new List<SharpGLTF.Schema2.Node>();

                    // If the position's fitting produced no mesh, the fitting is never added to
                    // fittingGLTFs, so a bare node is registered for it here.
                    if (!fittingGLTFs.ContainsKey(po.Fitting))
                    {
                        // Under a registered bay the bare node inherits the bay's rotation, so it
                        // needs none of its own. The else branch puts it at the scene root and
                        // applies the planogram rotations directly.
                        if (po.Fitting.Bay() != null && bayGLTFs.ContainsKey(po.Fitting.Bay())) fittingGLTFs.Add(po.Fitting, bayGLTFs[po.Fitting.Bay()].CreateNode());
                        else
                        {
                            fittingGLTFs.Add(po.Fitting, scene.CreateNode());
                            ApplyRotations(po.Fitting, fittingGLTFs[po.Fitting], planogram.Rotations);
                        }
                    }
                    // Every mesh instance for this position becomes a child of this node, which is
                    // named by the position's short description.
                    var poNode = fittingGLTFs[po.Fitting].CreateNode(po.ShortDescription);
                    // The extras become glTF node extras: position details plus a fixed font size
                    // of 0.2.
                    poNode.Extras = JsonSerializer.SerializeToNode(new
                    {
                        PositionDetails = PositionInfo(po),
                        fontSize = 0.2,
                    });

                    // Builds one group per facingType from models with yIndex of at least 0 whose
                    // Model3DGroup holds at least one face painted with a bitmap ImageBrush. Every
                    // model in a group is therefore a Model3DGroup, which the casts further down
                    // depend on. A position with main facings and caps gives two groups, for
                    // facingType 0 and 1.
                    List<List<ThreeDModelObj>> uiMdlFnts = po.threeDModels
                .Where(mdl => mdl.yIndex >= 0 && mdl.ui3D.Model is Model3DGroup && ((Model3DGroup)mdl.ui3D.Model).Children.OfType<GeometryModel3D>()
                    .Any(g3 => g3.Material is DiffuseMaterial diffuseMat && diffuseMat.Brush is ImageBrush imageBrush && imageBrush.ImageSource is BitmapSource))
                .GroupBy(mdl => mdl.facingType)
                .Select(g => g.ToList())
                .ToList();

                    // Sometimes there isn't an image for the front facing, so this next step deals with it.
                    if (!(planogram.Doc.ShowImages && po.FrontImageAvailable()))
                    {
                        // The colour-block model, with facingType -1, is used only when images are
                        // hidden or the front image is missing.
                        var justYIndex = po.threeDModels.FirstOrDefault(mdl => mdl.facingType == -1); // wasn't previously added
                        // The Model3DGroup check keeps the invariant that every model in a group
                        // can be cast to Model3DGroup.
                        if (justYIndex != null && justYIndex.ui3D.Model is Model3DGroup && !string.IsNullOrEmpty(po.Label)) // Don't add the colour block if there is no position label
                        {
                            uiMdlFnts.Add(new List<ThreeDModelObj> { justYIndex }); // Don't need a clone as still only one copy of the material
                        }
                    }
                    foreach (List<ThreeDModelObj> f in uiMdlFnts)
                    {
                        // Units in one merchandised block along each axis. They are read from the
                        // case, other or tray dimensions of the product, and feed the scale
                        // factors and the unit matrices.
                        int unitsWide = 1, unitsHigh = 1, unitsDeep = 1;

                        bool boxesFormedNicely = false;
                        // Side numbers of the oriented shape for this facing type. They are
                        // compared with the side inferred from each face's positions.
                        int frontSide = po.FrontSide(f[0].facingType);
                        int topSide = po.TopSide(f[0].facingType);
                        int leftSide = po.LeftSide(f[0].facingType);
                        // The box tiling below puts side 2 at the far X column and side 5 at X =
                        // 0. So a left side of 5 gives a right side of 7 - 5 = 2.
                        int rightSide = 7 - leftSide; // Only valid for box shape positions
                        // Facing counts by facing type: -1 gives 1, 0 gives the main counts, 1
                        // gives the cap counts, and any other value gives the side-cap counts. The
                        // same rule applies to height and depth on the next two lines.
                        var initialWide = f[0].facingType == -1 ? 1 : f[0].facingType == 0 ? po.LinearFacings : f[0].facingType == 1 ? po.CapLinearFacings : po.SideCapLinearFacings; // 1 based
                        var initialHigh = f[0].facingType == -1 ? 1 : f[0].facingType == 0 ? po.VerticalFacings : f[0].facingType == 1 ? po.CapVerticalFacings : po.SideCapVerticalFacings; // 1 based
                        var initialDeep = f[0].facingType == -1 ? 1 : f[0].facingType == 0 ? po.RearFacings : f[0].facingType == 1 ? po.CapRearFacings : po.SideCapRearFacings; // 1 based
                        // These keep the counts from before any unit conversion. Comparing them
                        // with the converted counts shows whether conversion happened, and nesting
                        // uses the original height count.
                        var origCountsW = initialWide;
                        var origCountsH = initialHigh;
                        var origCountsD = initialDeep;
                        // Squeezed size of one merchandised facing in Spanner units. Dividing by
                        // 1000 gives geometry units, and the vertex conversion divides by 1000
                        // again to give metres.
                        long merchFacingWidth = po.UnOrientedSqueezedFacingWidth(f[0].facingType);
                        long merchFacingHeight = po.UnOrientedSqueezedFacingHeight(f[0].facingType);
                        long merchFacingDepth = po.UnOrientedSqueezedFacingDepth(f[0].facingType);

                        // Facing sizes used for tiling and the block matrix. The unit branch swaps
                        // in the unit sizes.
                        long origMFnW = merchFacingWidth;
                        long origMFnH = merchFacingHeight;
                        long origMFnD = merchFacingDepth;
                        // Unit facing values might be zero at this stage, hence the additional safeguards later on:
                        long unitFacingHeight = po.UnOrientedSqueezedFacingHeight("Unit", f[0].facingType);
                        long unitFacingWidth = po.UnOrientedSqueezedFacingWidth("Unit", f[0].facingType);
                        long unitFacingDepth = po.UnOrientedSqueezedFacingDepth("Unit", f[0].facingType);

                        // Scale factors stay at 1 unless the box tiling finds counts raised by
                        // unit conversion.
                        double scaleWidth = 1, scaleHeight = 1, scaleDepth = 1;
                        // These stay 0 unless the orientation switch in the box tiling matches.
                        // Any zero stops the tiling.
                        int countW = 0;
                        int countH = 0;
                        int countD = 0;

                        // Chooses which product block dimensions give the units per block. Only
                        // the listed spellings of Case and Other match; every other string,
                        // including Tray, Pallet or an empty one, uses the tray dimensions.
                        string displayOrUnit = po.FacingTypeMerchStyle(f[0].facingType);
                        switch (displayOrUnit)
                        {
                            case "Case" or "case" or "Cases" or "cases":
                                unitsWide = po.Product.CaseWide;
                                unitsHigh = po.Product.CaseHigh;
                                unitsDeep = po.Product.CaseDeep;
                                break;
                            case "Other" or "other":
                                unitsWide = po.Product.OtherWide;
                                unitsHigh = po.Product.OtherHigh;
                                unitsDeep = po.Product.OtherDeep;
                                break;
                            default: // Probably "Tray", but also includes "Pallet" and "misc"
                                unitsWide = po.Product.TrayWide;
                                unitsHigh = po.Product.TrayHigh;
                                unitsDeep = po.Product.TrayDeep;
                                break;
                        }


                        // The model with the most bitmap-image faces supplies the geometry for the
                        // whole group. On a tie, OrderBy keeps the input order and Last takes the
                        // later model. The other models in the group contribute only their
                        // transforms.
                        var mdlWthMax3DPolys = f.OrderBy(gm => ((Model3DGroup)gm.ui3D.Model).Children.OfType<GeometryModel3D>()
                            .Count(g3 => g3.Material is DiffuseMaterial diffuseMat && diffuseMat.Brush is ImageBrush imageBrush && imageBrush.ImageSource is BitmapSource))
                            .Last();

                        // The mesh is named after the chosen model's ModelID.
                        MeshBuilder<VertexPosition, VertexTexture1> mBuilder = new MeshBuilder<VertexPosition,
VertexTexture1>(ModelID(mdlWthMax3DPolys));
                        // Each tuple holds copied positions, texture coordinates, triangle
                        // indices, the face bitmap, and [SizeX, SizeY, Z of the bounds location].
                        // Faces are sorted by that Z. Because ToList copies the collections, later
                        // in-place edits never change the WPF meshes. A face whose geometry is not
                        // a MeshGeometry3D gets empty lists.
                        var geometries = ((Model3DGroup)mdlWthMax3DPolys.ui3D.Model).Children.OfType<GeometryModel3D>()
                            .Where(g3 => g3.Material is DiffuseMaterial diffusedMaterial
                                && diffusedMaterial.Brush is ImageBrush imageBrush
                                && imageBrush.ImageSource is BitmapSource)
                            .OrderBy(g3 => g3.Geometry.Bounds.Z)
                            .Select(g3 => new Tuple<List<Point3D>, List<System.Windows.Point>, List<int>, BitmapSource, List<double>>
                                (
                                g3.Geometry is MeshGeometry3D meshesP ? meshesP.Positions.ToList() : new List<Point3D>(),
                                g3.Geometry is MeshGeometry3D meshesT ? meshesT.TextureCoordinates.ToList() : new List<System.Windows.Point>(),
                                g3.Geometry is MeshGeometry3D meshesI ? meshesI.TriangleIndices.ToList() : new List<int>(),
                                g3.Material is DiffuseMaterial differMat && differMat.Brush is ImageBrush imgBrush ? (BitmapSource)imgBrush.ImageSource : new BitmapImage(),
                                new List<double> { g3.Geometry.Bounds.SizeX, g3.Geometry.Bounds.SizeY, g3.Geometry.Bounds.Z }
                                ))
                            .ToList();

                        // For the colour block the bitmap faces are discarded, and only faces
                        // painted with a DrawingImage are used, rendered to bitmaps.
                        if (f[0].facingType == -1) // NOT the Y TGM, as that is the text image. If colour blocks cause problems, just hide the Y TGM from GLTF export in future.
                        {
                            geometries = new List<Tuple<List<Point3D>, List<System.Windows.Point>, List<int>, BitmapSource, List<double>>>();
                            foreach (GeometryModel3D g3 in ((Model3DGroup)mdlWthMax3DPolys.ui3D.Model).Children.OfType<GeometryModel3D>()
                            .Where(g3 => g3.Material is DiffuseMaterial diffuseMaterial
                                && diffuseMaterial.Brush is ImageBrush imageBrush
                                && imageBrush.ImageSource is DrawingImage))
                            {
                                // A face whose rendering returns null is left out.
                                BitmapSource bms = ImageManipulation.RenderDrawingImageToBitmapSource((DrawingImage)((ImageBrush)(((DiffuseMaterial)(g3.Material)).Brush)).ImageSource);

                                // Original formatting says assign each value to list. This enables the double/line breaks without disruption.
                                // Hopefully the following collection intializer works equally well!

                                if (bms is not null) geometries.Add(new Tuple<List<Point3D>, List<System.Windows.Point>, List<int>, BitmapSource, List<double>>(
                                g3.Geometry is MeshGeometry3D meshesP ? meshesP.Positions.ToList() : new List<Point3D>(),
                                g3.Geometry is MeshGeometry3D meshesT ? meshesT.TextureCoordinates.ToList() : new List<System.Windows.Point>(),
                                g3.Geometry is MeshGeometry3D meshesI ? meshesI.TriangleIndices.ToList() : new List<int>(),
                                bms,
                                new() { g3.Geometry.Bounds.SizeX, g3.Geometry.Bounds.SizeY, g3.Geometry.Bounds.Z }
                                ));
                            }
                        }

                        // One matrix per model in the group whose transform is a Transform3DGroup
                        // with at least one TranslateTransform3D child. The whole group transform
                        // is converted, not just the translation. Models are ordered from highest
                        // to lowest zIndex. Each matrix later becomes one node instance of the
                        // shared mesh, so a model without such a transform is not drawn.
                        var translateOrder = f
                    .OrderByDescending(fn => fn.zIndex)
                    .Where(mdl =>
                    {
                        // A model with no transform, or a transform that is not a group, is
                        // filtered out here.
                        if (((Model3D)((Model3DGroup)mdl.ui3D.Model)).Transform != null)
                        {
                            var m3dtr = ((Model3D)((Model3DGroup)mdl.ui3D.Model)).Transform as Transform3DGroup;
                            if (m3dtr is not null)
                            {
                                return m3dtr.Children.Any(kid => kid is TranslateTransform3D);
                            }
                        }
                        return false;
                    })
                    .Select(mdl => Matrix4x4FromTransform3DGroup(((Model3DGroup)(mdl.ui3D.Model)).Transform.Value))
                    .ToList();

                        // Shape ID of the merchandised shape. Only box and box-solid shapes get
                        // the cut-out or tiling treatment below.
                        string nameH = po.MerchandisedShape(f[0].facingType).ID;
                        // Unit conversion needs all of these: the export flag, unit dimensions on
                        // the product, a real facing type rather than the colour block, a merch
                        // style not already starting with Unit, and a fitting that is neither a
                        // curved shelf nor a table.
                        if (convertToUnits && po.Product.HasUnitDimensions && f.Count > 0 && f[0].facingType > -1
                            && !f[0].merch.StartsWith("Unit", StringComparison.OrdinalIgnoreCase)
                            && po.Fitting.FittingType != "Curved Shelf" && po.Fitting.FittingType != "Table")
                        {
                            // From here on the product's own shape is used, and the three counts
                            // become unit counts through UnitLinFacings, UnitVFacings and
                            // UnitRFacings.
                            nameH = po.Product.Shape.ID;
                            initialWide = po.UnitLinFacings(po.FacingTypeOrientation(f[0].facingType), po.FacingTypeMerchStyle(f[0].facingType), initialWide); // counts
                            initialHigh = po.UnitVFacings(po.FacingTypeOrientation(f[0].facingType), po.FacingTypeMerchStyle(f[0].facingType), initialHigh);
                            initialDeep = po.UnitRFacings(po.FacingTypeOrientation(f[0].facingType), po.FacingTypeMerchStyle(f[0].facingType), initialDeep);

                            // The tiling dimensions become the single-unit sizes, to match the
                            // unit counts.
                            origMFnW = unitFacingWidth; // dimensions
                            origMFnH = unitFacingHeight;
                            origMFnD = unitFacingDepth;
                            // The group's geometry is rebuilt from the product shape's sides
                            // instead of the WPF faces.
                            geometries = new List<Tuple<List<Point3D>, List<System.Windows.Point>, List<int>, BitmapSource, List<double>>>();
                            // Generate the sides of the box instead, in the correct units
                            foreach (SideObj side in po.Product.Shape.sides)
                            {
                                // A side is drawn when any of its image indices has a product
                                // image keyed Unit plus that index, when its indices include 0, or
                                // when it is the front side.
                                bool anyUnitInIndices = side.imageIndices.Any(indx => po.Product.Images.ContainsKey("Unit" + indx.ToString()));
                                var ptFrontSide = po.FrontSide(f[0].facingType);
                                if (anyUnitInIndices || side.imageIndices.Contains(0) || side.sideIndex == ptFrontSide)
                                {
                                    // Image key: Unit plus the first index that has a Unit image,
                                    // or Unit plus the side index. For example, side 3 with
                                    // indices [2, 3] where only Unit3 exists gives Unit3.
                                    string sdKey = "Unit" + (anyUnitInIndices ? side.imageIndices.First(indx => po.Product.Images.ContainsKey("Unit" + indx.ToString())) : side.sideIndex).ToString();
                                    BitmapSource sdBms;
                                    // Bitmap priority: the product's Unit image, then the
                                    // position's U side brush if it holds a BitmapSource, then the
                                    // Unit side brush of the position.
                                    if (anyUnitInIndices) sdBms = po.Product.Images[sdKey]; // Either Unit1, Unit2, or Unit3
                                    else if (po.SideBrushes.ContainsKey("U" + side.sideIndex.ToString()) && po.SideBrushes["U" + side.sideIndex.ToString()].ImageSource is BitmapSource bmSource) // Product main image, and there could be multiple facings
                                        sdBms = bmSource;
                                    else sdBms = (BitmapSource)po.SideBrush("Unit", side.sideIndex).ImageSource;
                                    // While a highlight is active, the coloured grey image for the
                                    // key replaces the side image. It comes from the position's
                                    // highlight when the group is Position, and from the product's
                                    // otherwise.
                                    if (po.Product.Doc.Highlight.Type != "None")
                                    {
                                        if (po.Product.Doc.Highlight.TypeGroup == "Position")
                                        {
                                            sdBms = po.highlight.ColouredGrayImage(sdKey);
                                        }
                                        else
                                        {
                                            sdBms = po.Product.highlight.ColouredGrayImage(sdKey);
                                        }
                                    }
                                    // Side proportions are scaled by the unit facing sizes and
                                    // divided by 1000. For example, a proportion X of 0.5 with
                                    // unitFacingWidth 80000 gives X = 40.
                                    var pdWtdSd = side.proportions.Select(p => new Point3D() { X = p.X * unitFacingWidth / 1000, Y = p.Y * unitFacingHeight / 1000, Z = p.Z * unitFacingDepth / 1000 }).ToList();
                                    // Here the third entry is the largest Z of the side, not a
                                    // bounds location as for WPF faces.
                                    var boxDims = new List<double> { pdWtdSd.Max(p => p.X), pdWtdSd.Max(p => p.Y), pdWtdSd.Max(p => p.Z) };
                                    geometries.Add(new Tuple<List<Point3D>, List<System.Windows.Point>, List<int>, BitmapSource, List<double>>(pdWtdSd, side.textures.ToList(), side.triangles.ToList(), sdBms, boxDims));
                                }
                            }
                            // Each facing matrix is replaced by the list MatricesForUnits returns
                            // for it. The list is built from the units per block and the unit and
                            // merchandised facing sizes.
                            translateOrder = translateOrder.SelectMany(mm => MatricesForUnits(mm, unitsWide, unitsHigh, unitsDeep, unitFacingWidth, unitFacingHeight, unitFacingDepth, merchFacingWidth, merchFacingHeight, merchFacingDepth)).ToList();
                        } // End of go for Units instead


                        // The side number for each geometry, in the same order, with -1 for a face
                        // that has no positions. The tiling loop reads this list by index.
                        List<int> sideIndices = new List<int>();
                        foreach (Tuple<List<Point3D>, List<System.Windows.Point>, List<int>, BitmapSource, List<double>> side in geometries)
                        {
                            if (side.Item1.Count > 0)
                            {
                                sideIndices.Add(InferSideIndexFromPositions(side.Item1));
                            }
                            else sideIndices.Add(-1);
                        }
                        double imgTransp = 0;
                        // The shape names are compared ignoring case.
                        if (string.Equals(nameH, "box", StringComparison.OrdinalIgnoreCase) || string.Equals(nameH, "box-solid", StringComparison.OrdinalIgnoreCase))
                        {
                            // Two cases qualify: a single face while a highlight is active, or
                            // exactly two faces whose bitmaps are the same object (== compares
                            // references here).
                            if ((geometries.Count == 1 && planogram.Doc.Highlight.Type != "None") || (geometries.Count == 2 && geometries[0].Item4 == geometries[1].Item4)) // One face, or same image on two faces. This overwrites regardless
                            {
                                // With two faces and a back separation under 1000, the first face
                                // whose stored Z is 0 is dropped before cutting.
                                if (geometries.Count == 2 && po.Fitting.BackSeparation < 1000) // Just remove the back face
                                {
                                    var itemToRemove = geometries.FirstOrDefault(tpl => tpl.Item5[2] == 0); // Zero depth must be back face.
                                    if (itemToRemove != null) geometries.Remove(itemToRemove);
                                }
                                foreach (Tuple<List<Point3D>, List<System.Windows.Point>, List<int>, BitmapSource, List<double>> geometry in geometries)
                                {
                                    BitmapSource bms = geometry.Item4;
                                    // A face is cut out only when its bitmap is over 20 by 20
                                    // pixels, more than 1% transparent, cutOutTransparency is 1,
                                    // and the group is not the colour block.
                                    imgTransp = ImageManipulation.TransparencyProportion(bms);
                                    if (bms.PixelWidth > 20 && bms.PixelHeight > 20 && imgTransp > 0.01 && cutOutTransparency == 1 && f[0].facingType > -1)
                                    {
                                        List<Tuple<double, double>> textures = null;
                                        // Outlines are cached in the first
                                        // Dictionary<BitmapSource, ...> in the product's objects
                                        // list, keyed by bitmap reference. A hit skips tracing and
                                        // jumps straight to rebuilding the face.
                                        if (po.Product.objects != null && po.Product.objects.Any(obj => obj is Dictionary<BitmapSource, List<Tuple<double, double>>>))
                                        {
                                            if (((Dictionary<BitmapSource, List<Tuple<double, double>>>)po.Product.objects.First(obj => obj is Dictionary<BitmapSource, List<Tuple<double, double>>>)).ContainsKey(bms))
                                            {
                                                textures = ((Dictionary<BitmapSource, List<Tuple<double, double>>>)po.Product.objects.First(obj => obj is Dictionary<BitmapSource, List<Tuple<double, double>>>))[bms];
                                                goto StartCombine;
                                            }
                                        }
                                        // Large images are traced from a scaled-down copy with
                                        // factor LargeImagePixels / pixel count. For example, a
                                        // limit of 1,000,000 and a 2000 by 1000 image give 0.5.
                                        if (bms.PixelHeight * bms.PixelWidth > Spanner2.Properties.Settings.Default.LargeImagePixels) // Only scale large ones down
                                        {
                                            textures = SpannerFunctions.BMSOpacityBoundaryTextures(ImageManipulation.ScaleDown(bms, (Convert.ToDouble(Spanner2.Properties.Settings.Default.LargeImagePixels) / Convert.ToDouble(bms.PixelHeight * bms.PixelWidth))));
                                        }
                                        else textures = SpannerFunctions.BMSOpacityBoundaryTextures(bms);
                                        // A null outline is not cached, so the face keeps its
                                        // original geometry.
                                        if (textures is not null) // (Force PreCondition)
                                        {
                                            // The product's objects list and the outline
                                            // dictionary are created on first use.
                                            if (po.Product.objects == null) po.Product.objects = new List<object>();
                                            Dictionary<BitmapSource, List<Tuple<double, double>>> tDict;
                                            if (po.Product.objects.Any(obj => obj is Dictionary<BitmapSource, List<Tuple<double, double>>>))
                                            {
                                                tDict = ((Dictionary<BitmapSource, List<Tuple<double, double>>>)po.Product.objects.First(obj => obj is Dictionary<BitmapSource, List<Tuple<double, double>>>));
                                            }
                                            else
                                            {
                                                tDict = new Dictionary<BitmapSource, List<Tuple<double, double>>>();
                                                po.Product.objects.Add(tDict);
                                            }

                                            // Add is reached only after the lookup above missed
                                            // for this bitmap, so the key is new.
                                            tDict.Add(bms, textures);
                                        }

                                    // Each outline point (u, v) becomes (dX·u, dY - dY·v, dZ), a
                                    // flat polygon with v flipped because image rows run downward.
                                    // For example, u 0.25, v 0.2, dX 80 and dY 100 give (20, 80).
                                    // EarCut then triangulates the polygon in 2D with no holes.
                                    // The face's three lists are replaced in place only when
                                    // triangulation returns indices.
                                    StartCombine: if (textures is not null)
                                        {
                                            double dX = geometry.Item5[0];
                                            double dY = geometry.Item5[1];
                                            double dZ = geometry.Item5[2];
                                            List<Point3D> positions = textures.Select(tpl => new Point3D(dX * tpl.Item1, dY - (dY * tpl.Item2), dZ)).ToList();
                                            List<System.Windows.Point> newTextures = textures.Select(tpl => new System.Windows.Point(tpl.Item1, tpl.Item2)).ToList();
                                            // The returned indices point into positions, and so
                                            // also into newTextures, which has the same length and
                                            // order.
                                            List<int> newTriangles = MadWorldNL.EarCut.Logic.EarCut.Tessellate(positions.SelectMany(p3D => new List<double> { p3D.X, p3D.Y }).ToArray(), null, 2);
                                            if (newTriangles is not null)
                                            {
                                                geometry.Item1.Clear();
                                                geometry.Item1.AddRange(positions);
                                                geometry.Item2.Clear();
                                                geometry.Item2.AddRange(newTextures);
                                                geometry.Item3.Clear();
                                                geometry.Item3.AddRange(newTriangles);
                                            }
                                        }
                                    }
                                }
                            }
                            else if (geometries.Count > 3 && po.Fitting.BackSeparation == 0 && po.Fitting.spreadFacingsGap == 0 && po.Fitting.FittingType != "Pallet"
                                && po.Fitting.FittingType != "Curved Shelf" && po.Fitting.FittingType != "Table" && sideIndices.Contains(frontSide) && sideIndices.Contains(topSide) && sideIndices.Contains(leftSide) && sideIndices.Contains(rightSide))
                            { // Only for 'box' positions
                                // The flag is cleared again if any of the four visible sides has
                                // an image that is 3% or more transparent.
                                boxesFormedNicely = true;

                                for (int m = 0; m < sideIndices.Count; m++)
                                {
                                    if (sideIndices[m] == frontSide || sideIndices[m] == leftSide || sideIndices[m] == rightSide || sideIndices[m] == topSide)
                                    {
                                        if (ImageManipulation.TransparencyProportion(geometries[m].Item4) >= 0.03) // Exclude empty positions
                                        {
                                            boxesFormedNicely = false;
                                            break;
                                        }
                                    }
                                }

                                if (boxesFormedNicely)
                                {
                                    // Maps the wide, high and deep counts onto the block's width,
                                    // height and depth axes for each orientation code. A code not
                                    // listed leaves the counts at 0, which skips tiling.
                                    var orientation = po.FacingTypeOrientation(f[0].facingType);

                                    // Height is consistent here (no 'squash'), so can then remove duplicated positions further into the box.
                                    // Also includes new logic for the relationships between the dimensions - N.B. facing types here relate to tray height only; breadth depends on the orientation.
                                    switch (orientation)
                                    {
                                        case 4:
                                        case 6:
                                        case 24:
                                        case 26:
                                            countW = initialWide;
                                            countH = initialHigh;
                                            countD = initialDeep;
                                            break;
                                        case 5:
                                        case 7:
                                        case 25:
                                        case 27:
                                            countW = initialHigh; // Squash
                                            countH = initialWide;
                                            countD = initialDeep;
                                            break;
                                        case 8:
                                        case 10:
                                        case 20:
                                        case 22:
                                            countW = initialDeep; // Squash
                                            countH = initialHigh;
                                            countD = initialWide;
                                            break;
                                        case 9:
                                        case 11:
                                        case 21:
                                        case 23:
                                            countW = initialDeep;
                                            countH = initialWide; // Squash
                                            countD = initialHigh; // Squash
                                            break;
                                        case 12:
                                        case 14:
                                        case 16:
                                        case 18:
                                            countW = initialWide;
                                            countH = initialDeep;
                                            countD = initialHigh;
                                            break;
                                        case 13:
                                        case 15:
                                        case 17:
                                        case 19:
                                            countW = initialHigh;
                                            countH = initialDeep; // Squash
                                            countD = initialWide; // Squash
                                            break;
                                    }
                                    // Tiling redraws the whole block as one mesh, so the
                                    // per-facing instances are replaced by one matrix below.
                                    if (countW > 0 && countH > 0 && countD > 0)
                                    { // (don't actually draw the display, just the squashed height profile if applicable - as opposed to "Pallet")
                                        // Scale factors are computed only when unit conversion
                                        // raised some count. Each is unit size times units per
                                        // block divided by the merchandised size. For example,
                                        // 50000 × 4 / 210000 ≈ 0.952.
                                        if (initialWide > origCountsW || initialHigh > origCountsH || initialDeep > origCountsD)
                                            { // Includes square display stands, btw.
                                            scaleWidth = Convert.ToDouble(unitFacingWidth * unitsWide) / Convert.ToDouble(merchFacingWidth);
                                            scaleHeight = Convert.ToDouble(unitFacingHeight * unitsHigh) / Convert.ToDouble(merchFacingHeight);
                                            scaleDepth = Convert.ToDouble(unitFacingDepth * unitsDeep) / Convert.ToDouble(merchFacingDepth);
                                        }
                                        // Recombine the textures
                                        double prodNest = po.FacingTypeNest(f[0].facingType) / 1000000d;

                                        // The only matrix left for the group. ArrayMatrix receives
                                        // the block's overall height, width and depth, the
                                        // orientation, the first facing's X, Y and Z, and the
                                        // fitting's AngleDown. For example, countH 3, origMFnH
                                        // 100000, scale 1 and no nest give a height of 0.3.
                                        translateOrder = new List<Matrix4x4>{ArrayMatrix(Convert.ToSingle(scaleHeight * countH * origMFnH / 1000000 - (prodNest * (origCountsH - 1))),
                                            Convert.ToSingle(scaleWidth * countW * origMFnW / 1000000),
                                            Convert.ToSingle(scaleDepth * countD * origMFnD / 1000000),
                                            po.FacingTypeOrientation(f[0].facingType),
                                            po.FacingX(f[0].facingType, 1) / 1000000f, po.FacingY(f[0].facingType, 1, origCountsD, false) / 1000000f, po.FacingZ(f[0].facingType, 1, origCountsD) / 1000000f, po.Fitting.AngleDown)};

                                        // Each visible face is copied across the two axes it
                                        // spans, offset by whole facing sizes. Faces on the far
                                        // planes (sides 1, 2, 3) sit at the last row, column or
                                        // layer, and faces on the near planes (sides 4, 5, 6) are
                                        // flattened to 0. Only the outer surface of the block is
                                        // produced, with no inner facings.
                                        for (int s = 0; s < geometries.Count; s++)
                                        {
                                            Tuple<List<Point3D>, List<System.Windows.Point>, List<int>, BitmapSource, List<double>> geometry = geometries[s];
                                            int geomSide = sideIndices[s];
                                            List<Point3D> newPositions = new List<Point3D>();
                                            List<System.Windows.Point> newTextures = new List<System.Windows.Point>();
                                            List<int> newTriangles = new List<int>();
                                            switch (geomSide)
                                            {
                                                // Side 1 covers width by height at depth index
                                                // countD - 1. For example, w = 2, origMFnW 70000,
                                                // p.X 10 and scale 1 give X = 140 + 10 = 150.
                                                case 1:
                                                    for (int w = 0; w < countW; w++)
                                                    {
                                                        for (int h = 0; h < countH; h++)
                                                        {
                                                            // Each copy's indices are offset by the vertex count
                                                            // before the copy is added. A quad with indices
                                                            // 0,1,2,0,2,3 gives 4,5,6,4,6,7 for its second copy.
                                                            newTriangles.AddRange(geometry.Item3.Select(i => newPositions.Count + i));
                                                            foreach (Point3D p in geometry.Item1)
                                                            {
                                                                newPositions.Add(new Point3D(scaleWidth * (origMFnW * w / 1000d + p.X), scaleHeight * (origMFnH * h / 1000d + p.Y) - h * prodNest, scaleDepth * (origMFnD * (countD - 1) / 1000d + p.Z)));
                                                            }
                                                            newTextures.AddRange(geometry.Item2);
                                                        }
                                                    }
                                                    break;
                                                // Side 2 covers depth by height at the last width
                                                // column.
                                                case 2:
                                                    for (int d = 0; d < countD; d++)
                                                    {
                                                        for (int h = 0; h < countH; h++)
                                                        {
                                                            newTriangles.AddRange(geometry.Item3.Select(i => newPositions.Count + i));
                                                            foreach (Point3D p in geometry.Item1)
                                                            {
                                                                newPositions.Add(new Point3D(scaleWidth * (origMFnW * (countW - 1) / 1000d + p.X), scaleHeight * (origMFnH * h / 1000d + p.Y) - h * prodNest, scaleDepth * (origMFnD * d / 1000d + p.Z)));
                                                            }
                                                            newTextures.AddRange(geometry.Item2);
                                                        }
                                                    }
                                                    break;
                                                // Side 3 covers width by depth at the top row,
                                                // lowered by the nest of every row below it.
                                                case 3:
                                                    for (int w = 0; w < countW; w++)
                                                    {
                                                        for (int d = 0; d < countD; d++)
                                                        {
                                                            newTriangles.AddRange(geometry.Item3.Select(i => newPositions.Count + i));
                                                            foreach (Point3D p in geometry.Item1)
                                                            {
                                                                newPositions.Add(new Point3D(scaleWidth * (origMFnW * w / 1000d + p.X), scaleHeight * (origMFnH * (countH - 1) / 1000d + p.Y) - (countH - 1) * prodNest, scaleDepth * (origMFnD * d / 1000d + p.Z)));
                                                            }
                                                            newTextures.AddRange(geometry.Item2);
                                                        }
                                                    }
                                                    break;
                                                // Side 4 covers width by depth with Y forced to 0.
                                                case 4:
                                                    for (int w = 0; w < countW; w++)
                                                    {
                                                        for (int d = 0; d < countD; d++)
                                                        {
                                                            newTriangles.AddRange(geometry.Item3.Select(i => newPositions.Count + i));
                                                            foreach (Point3D p in geometry.Item1)
                                                            {
                                                                newPositions.Add(new Point3D(scaleWidth * (origMFnW * w / 1000d + p.X), 0, scaleDepth * (origMFnD * d / 1000d + p.Z)));
                                                            }
                                                            newTextures.AddRange(geometry.Item2);
                                                        }
                                                    }
                                                    break;
                                                // Side 5 covers depth by height with X forced to 0.
                                                case 5:
                                                    for (int d = 0; d < countD; d++)
                                                    {
                                                        for (int h = 0; h < countH; h++)
                                                        {
                                                            newTriangles.AddRange(geometry.Item3.Select(i => newPositions.Count + i));
                                                            foreach (Point3D p in geometry.Item1)
                                                            {
                                                                newPositions.Add(new Point3D(0, scaleHeight * (origMFnH * h / 1000d + p.Y) - h * prodNest, scaleDepth * (origMFnD * d / 1000d + p.Z)));
                                                            }
                                                            newTextures.AddRange(geometry.Item2);
                                                        }
                                                    }
                                                    break;
                                                // Side 6 covers width by height with Z forced to 0.
                                                case 6:
                                                    for (int w = 0; w < countW; w++)
                                                    {
                                                        for (int h = 0; h < countH; h++)
                                                        {
                                                            newTriangles.AddRange(geometry.Item3.Select(i => newPositions.Count + i));
                                                            foreach (Point3D p in geometry.Item1)
                                                            {
                                                                newPositions.Add(new Point3D(scaleWidth * (origMFnW * w / 1000d + p.X), scaleHeight * (origMFnH * h / 1000d + p.Y) - h * prodNest, 0));
                                                            }
                                                            newTextures.AddRange(geometry.Item2);
                                                        }
                                                    }
                                                    break;
                                            }
                                            // A face with a side number outside 1 to 6, including
                                            // -1, produces nothing here and keeps its original
                                            // lists.
                                            if (newPositions.Count > 0 && newTextures.Count > 0 && newTriangles.Count > 0)
                                            {
                                                geometry.Item1.Clear();
                                                geometry.Item1.AddRange(newPositions);
                                                geometry.Item2.Clear();
                                                geometry.Item2.AddRange(newTextures);
                                                geometry.Item3.Clear();
                                                geometry.Item3.AddRange(newTriangles);
                                            }
                                        }
                                    }
                                }


                            }
                        }
                        // Generate the image codes now, before re-assigning geometries.


                        var origCollage = geometries.Select(sd => sd.Item4) // whichever sides.
                            .Select(b => new { bms = b, key = ImageManipulation.RepeatableImageCode(b) })
                            .GroupBy(fn => fn.key) // Avoid duplicates, because each face of the box is a separate geometry
                            .Select(g => new { key = g.Key, bms = g.First().bms, scale =
                                (g.First().bms.PixelWidth <= maxImageDimension && g.First().bms.PixelHeight <= maxImageDimension) ? g.First().bms
                                : ImageManipulation.ScaleDown(g.First().bms, (Convert.ToDouble(maxImageDimension) / Math.Max(g.First().bms.PixelHeight, g.First().bms.PixelWidth))) })
                            .ToList();

                        // One transparency proportion per distinct image in the deduplicated
                        // collage list built above, measured on the scaled copy. These proportions
                        // decide the encoding and the alpha mode.
                        var transparencies = origCollage.Select(bms => ImageManipulation.TransparencyProportion(bms.scale))
                            .ToList();



                        // Make materials - there's only one for the whole sprite, so the images are combined.
                        // But then they need to be broken up again for the exceptions! Both ended up clockwise.
                        var collages = CalculatePOTPacking(origCollage.Select(fn => fn.scale).ToList()); // (Not-quite-succesful) Attempt Power Of Two packing increases efficiency
                        // Packs the scaled images into one bitmap. collages.Item1 holds each
                        // image's pixel offset, in the same order as the collage list, and Item2
                        // and Item3 hold the packed width and height.
                        BitmapSource combo = ImageManipulation.CombineBitmapsSafe(collages.Item2, collages.Item3, origCollage.Select(fn => fn.scale).ToList(), collages.Item1);
                        byte[] imageAsBytes;
                        // PNG, which keeps alpha, is used only when cut-out is off and some image
                        // is at least 1% transparent. Otherwise JPG is used, since a cut-out face
                        // already follows the opaque outline.
                        if (cutOutTransparency != 1) // Apply alpha channel if appropriate
                        {
                            if (transparencies.Any(t => t >= 0.01)) imageAsBytes = ImageManipulation.ConvertBitmapSourceToPngBytes(combo);
                            else imageAsBytes = ImageManipulation.ConvertBitmapSourceToJpgBytes(combo);
                        }
                        else imageAsBytes = ImageManipulation.ConvertBitmapSourceToJpgBytes(combo);

                        // materialStyle:
                        // 1 - Flat (up to 100%)
                        // 2 - Compromise (i.e. Glossy (up to 40%)) - Just in case there are currently any rounding errors in my code...
                        // 3 - Very Glossy (up to 20%)
                        // 4 - Matt (up to 100%)
                        // 5 - Idiosyncratic (varying 0-40%)

                        MemoryImage ins = new MemoryImage(imageAsBytes);
                        // The alpha mode is MASK with a 0.5 cutoff under the same condition that
                        // chose PNG, so texture and material agree.
                        SharpGLTF.Materials.MaterialBuilder matB;
                        if (cutOutTransparency != 1 && !transparencies.All(t => t < 0.01))
                        {
                            matB = new MaterialBuilder().WithChannelImage(KnownChannel.BaseColor, ins).WithAlpha(SharpGLTF.Materials.AlphaMode.MASK, 0.5f);
                        }
                        else
                        {
                            matB = new MaterialBuilder().WithChannelImage(KnownChannel.BaseColor, ins);
                        }

                        // Applies one of the numbered styles listed above to the base material.
                        var styledMaterial = ApplyMaterialStyle(matB, materialStyle);

                        // The 3 requests a triangle primitive for this material.
                        var primitives = mBuilder.UsePrimitive(styledMaterial, 3);

                        // Each face looks up its atlas entry by recomputing the image code. This
                        // depends on RepeatableImageCode returning the same code for the same
                        // bitmap, because First throws when no entry matches.
                        for (int s = 0; s < geometries.Count; s++)
                        {
                            Tuple<List<Point3D>, List<System.Windows.Point>, List<int>, BitmapSource, List<double>> geometry = geometries[s];

                            int geomSide = sideIndices[s];
                            var imageCode = ImageManipulation.RepeatableImageCode(geometry.Item4);
                            var origCollageCode = origCollage.First(fn => fn.key == imageCode);
                            int bmsIndex = origCollage.IndexOf(origCollageCode);
                            List<VertexPosition> converted = new();
                            foreach (Point3D v in geometry.Item1) // Just reverting back to metres and centred at origin, now
                            {
                                // Geometry units are divided by 1000 to give metres.
                                converted.Add(new VertexPosition(Convert.ToSingle(v.X / 1000), Convert.ToSingle(v.Y / 1000), Convert.ToSingle(v.Z / 1000)));
                            }

                            List<VertexTexture1> newCoords = new();
                            foreach (System.Windows.Point tex in geometry.Item2)
                            {
                                // Remaps UVs into the atlas: (offset + u × scaled width) / atlas
                                // width, and likewise for V. For example, offset 512, u 0.5, width
                                // 256 and atlas width 1024 give 640 / 1024 = 0.625.
                                newCoords.Add(new Vector2(Convert.ToSingle((collages.Item1[bmsIndex].X + tex.X * origCollageCode.scale.PixelWidth) / collages.Item2), Convert.ToSingle((collages.Item1[bmsIndex].Y + tex.Y * origCollageCode.scale.PixelHeight) / collages.Item3)));
                            }

                            // Indices are read in threes. A trailing group of fewer than three is
                            // ignored by the loop bound.
                            for (int t = 0; t < geometry.Item3.Count - 2; t += 3)
                            {
                                int j = geometry.Item3[t];
                                int k = geometry.Item3[t + 1];
                                int l = geometry.Item3[t + 2];
                                VertexPosition p0 = converted[j];
                                VertexPosition p1 = converted[k];
                                VertexPosition p2 = converted[l];
                                VertexTexture1 t0 = newCoords[j];
                                VertexTexture1 t1 = newCoords[k];
                                VertexTexture1 t2 = newCoords[l];
                                VertexBuilder<VertexPosition, VertexTexture1, VertexEmpty> primVFP0 = new VertexBuilder<VertexPosition, VertexTexture1, VertexEmpty>(p0, t0);
                                VertexBuilder<VertexPosition, VertexTexture1, VertexEmpty> primVFP1 = new VertexBuilder<VertexPosition, VertexTexture1, VertexEmpty>(p1, t1);
                                VertexBuilder<VertexPosition, VertexTexture1, VertexEmpty> primVFP2 = new VertexBuilder<VertexPosition, VertexTexture1, VertexEmpty>(p2, t2);

                                primitives.AddTriangle(primVFP0, primVFP1, primVFP2);
                            }
                        }

                        // Add them to the model!
                        var meshes = modelRoot.CreateMeshes(mBuilder);

                        // Every matrix gets its own child node under the position node, and all of
                        // them share the first mesh. After box tiling there is just one.
                        if (meshes.Count > 0)
                        {
                            foreach (Matrix4x4 translateFacing in translateOrder) // These might be more for facings, so best to not use "Translate1", so as to avoid confusion within this class.
                            {
                                repeatedPositionNodes.Add(
                                    poNode.CreateNode().WithMesh(meshes.First()).WithLocalTransform(translateFacing)
                                    );
                            }
                        }
                    }
                }
                else
                {
                    // Bays, fittings and point-of-sale objects: each model with yIndex of at least
                    // 0 becomes its own mesh, and models are visited from highest yIndex down.
                    foreach (ThreeDModelObj f in pObj.threeDModels.OrderByDescending(m => m.yIndex)) //All others have one model per item
                    {
                        if (f.ui3D.Model is Model3DGroup model3D && f.yIndex >= 0) // TGM helps to keep it all in the right places.
                        {
                            // Only MeshGeometry3D faces painted with a bitmap ImageBrush are
                            // exported.
                            List<GeometryModel3D> mFaces = model3D.Children.OfType<GeometryModel3D>().Where(gm3d => gm3d.Material is DiffuseMaterial diffuseMat && diffuseMat.Brush is ImageBrush imageBrush
                                                       && imageBrush.ImageSource is BitmapSource && gm3d.Geometry is MeshGeometry3D).ToList();
                            SharpGLTF.Schema2.Node fsx;

                            // Bay() is called only for its effect on the fitting; its result is
                            // discarded.
                            if (pObj.typeIndex == PhysicalObj.TypeIndexFitting && pObj.AngleDown == 0) ((FittingObj)pObj).Bay(); // initialise AngleRotation if necessary

                            // Distinct face images keyed by RepeatableImageCode, each with a copy
                            // scaled down to fit maxImageDimension on its longer side.
                            var origCollage = mFaces.Select(kid => (BitmapSource)((System.Windows.Media.ImageBrush)(((DiffuseMaterial)(kid.Material)).Brush)).ImageSource)
                                .Select(b => new { bms = b, key = ImageManipulation.RepeatableImageCode(b) })
                                .GroupBy(fn => fn.key)
                                .Select(g => new { key = g.Key, bms = g.First().bms, scale =
                                    (g.First().bms.PixelWidth <= maxImageDimension && g.First().bms.PixelHeight <= maxImageDimension) ? g.First().bms
                                : ImageManipulation.ScaleDown(g.First().bms, (Convert.ToDouble(maxImageDimension) / Math.Max(g.First().bms.PixelHeight, g.First().bms.PixelWidth))) })
                                .ToList();
                            // Maps each exported face to its image code, so the face can find its
                            // atlas entry.
                            Dictionary<GeometryModel3D, string> modelsCondensed = new();

                            // A point-of-sale object with no bitmap faces exports its DrawingImage
                            // faces instead, rendered to bitmaps. The jump skips the loop below,
                            // which would otherwise add the same faces to the dictionary twice.
                            // With no DrawingImage faces either, execution falls through with
                            // nothing to export.
                            if (mFaces.Count == 0 && pObj.typeIndex == 4) // Draw the prompts if no images. Compatible with both ScannerPromtper and CombinedLabeler
                            {
                                if (model3D.Children.OfType<GeometryModel3D>().Any(gm3d => gm3d.Material is DiffuseMaterial diffuseMat && diffuseMat.Brush is ImageBrush imageBrush
                                                       && imageBrush.ImageSource is DrawingImage && gm3d.Geometry is MeshGeometry3D))
                                {
                                    foreach (GeometryModel3D gm3d in model3D.Children.OfType<GeometryModel3D>().Where(gm3d => gm3d.Material is DiffuseMaterial diffuseMat && diffuseMat.Brush is ImageBrush imageBrush
                                                       && imageBrush.ImageSource is DrawingImage && gm3d.Geometry is MeshGeometry3D))
                                    {
                                        BitmapSource kid = ImageManipulation.RenderDrawingImageToBitmapSource((DrawingImage)(((ImageBrush)(((DiffuseMaterial)(gm3d.Material)).Brush)).ImageSource));
                                        if (kid is not null)
                                        {
                                            var imageCode = ImageManipulation.RepeatableImageCode(kid);
                                            BitmapSource kidBMSp = (kid.PixelWidth <= maxImageDimension && kid.PixelHeight <= maxImageDimension) ? kid
                                                            : ImageManipulation.ScaleDown(kid, (Convert.ToDouble(maxImageDimension) / Math.Max(kid.PixelHeight, kid.PixelWidth)));
                                            // mFaces, the collage list and the dictionary grow
                                            // together, so each rendered face has both an atlas
                                            // entry and a code.
                                            mFaces.Add(gm3d);
                                            origCollage.Add(new { key = imageCode, bms = kid, scale = kidBMSp });
                                            modelsCondensed.Add(gm3d, imageCode);
                                        }
                                    }
                                    goto PackCollage;
                                }
                            }
                            foreach (GeometryModel3D kid in mFaces)
                            {
                                var imageCode = ImageManipulation.RepeatableImageCode((BitmapSource)(((ImageBrush)(((DiffuseMaterial)(kid.Material)).Brush)).ImageSource));

                                modelsCondensed.Add(kid, imageCode);
                            }

                        // Both paths meet here with matching face, collage and code lists.
                        PackCollage: var transparencies = origCollage.Select(bms => ImageManipulation.TransparencyProportion(bms.scale))
                                .ToList();

                            var collages = CalculatePOTPacking(origCollage.Select(fn => fn.scale).ToList());
                            // With no faces there is no combined image, so the image bytes are
                            // null and the material gets a default MemoryImage.
                            BitmapSource combo = mFaces == null || mFaces.Count == 0 ? null : ImageManipulation.CombineBitmapsSafe(collages.Item2, collages.Item3, origCollage.Select(fn => fn.scale).ToList(), collages.Item1);
                            MeshBuilder<VertexPosition, VertexTexture1> mBuilder = new MeshBuilder<VertexPosition, VertexTexture1>(ModelID(f));

                            byte[] imageAsBytes = combo == null ? null : ((cutOutTransparency != 1 && transparencies.Any(t => t >= 0.01)) ? ImageManipulation.ConvertBitmapSourceToPngBytes(combo) : ImageManipulation.ConvertBitmapSourceToJpgBytes(combo));
                            MemoryImage ins = imageAsBytes is not null ? new MemoryImage(imageAsBytes) : default;
                            MemoryImage memoryIm = ins;
                            SharpGLTF.Materials.MaterialBuilder matB;

                            // Same alpha rule as for positions: MASK at 0.5 only when cut-out is
                            // off and some image is at least 1% transparent.
                            if (cutOutTransparency != 1 && !transparencies.All(t => t < 0.01))
                            {
                                matB = new MaterialBuilder().WithChannelImage(KnownChannel.BaseColor, memoryIm).WithAlpha(SharpGLTF.Materials.AlphaMode.MASK, 0.5f);
                            }
                            else
                            {
                                matB = new MaterialBuilder().WithChannelImage(KnownChannel.BaseColor, memoryIm);
                            }

                            var styledMaterial = ApplyMaterialStyle(matB, materialStyle);
                            var primitives = mBuilder.UsePrimitive(styledMaterial, 3);

                            foreach (GeometryModel3D child in mFaces)
                            {
                                // A face with hasImage false is skipped when triangles are
                                // emitted.
                                bool hasImage = true;
                                string codeV = modelsCondensed[child];

                                var origCollageCode = origCollage.First(fn => fn.key == codeV);
                                int bmsIndex = origCollage.IndexOf(origCollageCode);

                                List<Point3D> converted = ((MeshGeometry3D)(child.Geometry)).Positions.ToList();
                                List<System.Windows.Point> newCoords = ((MeshGeometry3D)(child.Geometry)).TextureCoordinates.ToList();
                                List<int> newTriangles = ((MeshGeometry3D)(child.Geometry)).TriangleIndices.ToList();
                                // Transparency is measured on the unscaled bitmap. At 99% or more
                                // the face counts as empty.
                                double transp = ImageManipulation.TransparencyProportion(origCollageCode.bms);

                                if (transp >= 0.99) hasImage = false; // EmptyImage.png
                                // Trimming for tall point-of-sale objects applies only with
                                // cut-out value 2 and no rotation. The object must be deeper and
                                // taller than it is wide, at most 10000 wide, and at Y no higher
                                // than 10000.
                                if (pObj.typeIndex == 4 && cutOutTransparency == 2 && pObj.AngleDown == 0 && pObj.AngleRight == 0)
                                {
                                    PointOfSaleObj pos = (PointOfSaleObj)pObj;
                                    // The left image is used only when the object sits at X of 0
                                    // or less and its image is at least 20 by 20 pixels.
                                    if (pos.PointOfSaleLeftImage != null && pos.PointOfSaleLeftImage.PixelWidth > 19 && pos.PointOfSaleLeftImage.PixelHeight > 19 && pos.X <= 0 && pos.Depth > pos.Width && pos.Height > pos.Width && pos.Width <= 10000 && pos.Y <= 10000)
                                    {
                                        // Trims when the returned m is positive and c is at most
                                        // 0.1, using c + m. For example, m 0.3 and c 0.05 trim
                                        // 0.35.
                                        var (m, c) = TopTransparencyTriangleGradientIntercept(pos.PointOfSaleLeftImage);
                                        if (m > 0 && c <= 0.1)
                                        {
                                            double removeToLeft = c + m;
                                            // The side is inferred against the whole model's
                                            // bounds, which are passed on to the adjustment as
                                            // well.
                                            int side = InferSideIndexFromPositions(converted, f.ui3D.Model.Bounds);
                                            AdjustFSDUPositionsAndTextures(converted,
                                                newCoords, removeToLeft, side, f.ui3D.Model.Bounds);
                                        }
                                    }
                                    else if (pos.PointOfSaleRightImage != null && pos.PointOfSaleRightImage.PixelWidth > 19 && pos.PointOfSaleRightImage.PixelHeight > 19 && pos.Depth > pos.Width && pos.Height > pos.Width && pos.Width <= 10000 && pos.Y <= 10000)
                                    {
                                        // The right image is used only when the object's X2 is
                                        // within 10000 of the largest X2 in the planogram.
                                        bool lastOnFittingOrE10K = Math.Abs(planogram.PlanogramPhysicalObjects().Max(fn => fn.X2) - pos.X2) <= 10000;
                                        if (lastOnFittingOrE10K)
                                        {
                                            var (m, c) = TopTransparencyTriangleGradientIntercept(pos.PointOfSaleRightImage);
                                            // Trims when m is negative, c + m is at most 0.1 and c
                                            // is positive, using c.
                                            if (m < 0 && c + m <= 0.1 && c > 0)
                                            {
                                                double removeToRight = c;
                                                int side = InferSideIndexFromPositions(converted, f.ui3D.Model.Bounds);
                                                AdjustFSDUPositionsAndTextures(converted,
                                                    newCoords, removeToRight, side, f.ui3D.Model.Bounds);
                                            }
                                        }

                                    }
                                }

                                // Point-of-sale outlines are cached in glbTextures, keyed by the
                                // unscaled bitmap. With ?. and ?? true, a missing dictionary
                                // counts as not found.
                                if (pObj.typeIndex == 4) // See if there's already a mesh creation made, otherwise, create one
                                {
                                    if (!((PointOfSaleObj)pObj).glbTextures?.ContainsKey(origCollageCode.bms) ?? true) // AKA not found
                                    {
                                        // An outline is traced only with cut-out value 1,
                                        // transparency between 1% and 99%, and a periphery index
                                        // under 0.95.
                                        if (transp > 0.01 && cutOutTransparency == 1 && transp < 0.99
                                            && ImageManipulation.PeripheryTransparencyIndex(origCollageCode.bms) < 0.95)
                                        {
                                            List<Tuple<double, double>> textures;
                                            if (origCollageCode.bms.PixelHeight * origCollageCode.bms.PixelWidth > Spanner2.Properties.Settings.Default.LargeImagePixels)
                                            {
                                                textures = SpannerFunctions.BMSOpacityBoundaryTextures(ImageManipulation.ScaleDown(origCollageCode.bms, (Convert.ToDouble(Spanner2.Properties.Settings.Default.LargeImagePixels) / Convert.ToDouble(origCollageCode.bms.PixelHeight * origCollageCode.bms.PixelWidth))));
                                            }
                                            else textures = SpannerFunctions.BMSOpacityBoundaryTextures(origCollageCode.bms);

                                            if (((PointOfSaleObj)pObj).glbTextures == null) ((PointOfSaleObj)pObj).glbTextures = new Dictionary<BitmapSource, List<Tuple<double, double>>>();
                                            // A null outline is not stored, so the next export
                                            // traces again. The HasGlbTextures notification is
                                            // raised either way.
                                            if (textures is not null) ((PointOfSaleObj)pObj).glbTextures.Add(origCollageCode.bms, textures);
                                            ((PointOfSaleObj)pObj).CallPropertyChanged("HasGlbTextures");
                                        }
                                    }
                                    // With a cached outline, the outline points become the texture
                                    // coordinates. An empty outline hides the face.
                                    if (pObj.typeIndex == 4 && ((PointOfSaleObj)pObj).glbTextures is not null && ((PointOfSaleObj)pObj).glbTextures.ContainsKey(origCollageCode.bms))
                                    {
                                        newCoords = ((PointOfSaleObj)pObj).glbTextures[origCollageCode.bms].Select(tpl => new System.Windows.Point(tpl.Item1, tpl.Item2)).ToList();
                                        if (newCoords.Count == 0) hasImage = false;
                                        else
                                        {
                                            // The face object is found among the owning object's
                                            // face lists by reference to this geometry. Its side
                                            // number decides which plane the outline is laid on.
                                            var ptMatch = f.objectOf.threeDFaces.FirstOrDefault(fcs => fcs.Any(fc => fc.faceGeometry == child));
                                            if (ptMatch != null)
                                            {
                                                ThreeDFaceObj ptMFonF = ptMatch.FirstOrDefault(fc => fc.faceGeometry == child);
                                                if (ptMFonF != null)
                                                {
                                                    // Unrotated: the outline is laid on the chosen plane
                                                    // of the face's bounds. On side 1, with location
                                                    // (0,0,0), size (80,120,40) and t = (0.25, 0.5), the
                                                    // point is (20, 60, 40).
                                                    if (pObj.AngleDown == 0 && pObj.AngleRight == 0)
                                                    {
                                                        var (locationX, locationY, locationZ, sizeX, sizeY, sizeZ) =
                                                            (((MeshGeometry3D)(child.Geometry)).Bounds.Location.X,
                                                           ((MeshGeometry3D)(child.Geometry)).Bounds.Location.Y,
                                                           ((MeshGeometry3D)(child.Geometry)).Bounds.Location.Z,
                                                           ((MeshGeometry3D)(child.Geometry)).Bounds.SizeX,
                                                           ((MeshGeometry3D)(child.Geometry)).Bounds.SizeY,
                                                           ((MeshGeometry3D)(child.Geometry)).Bounds.SizeZ);
                                                        switch (ptMFonF.side)
                                                        {
                                                            case 1:
                                                                converted = newCoords.Select(t => new Point3D(locationX + (t.X * sizeX), locationY + ((1 - t.Y) * sizeY), locationZ + sizeZ)).ToList();
                                                                break;
                                                            case 2:
                                                                converted = newCoords.Select(t => new Point3D(locationX + sizeX, locationY + ((1 - t.Y) * sizeY), locationZ + ((1 - t.X) * sizeZ))).ToList();
                                                                break;
                                                            case 3:
                                                                converted = newCoords.Select(t => new Point3D(locationX + (t.X * sizeX), locationY + sizeY, locationZ + (t.Y * sizeZ))).ToList();
                                                                break;
                                                            case 4:
                                                                converted = newCoords.Select(t => new Point3D(locationX + (t.X * sizeX), locationY, locationZ + ((1 - t.Y) * sizeZ))).ToList();
                                                                break;
                                                            case 5:
                                                                converted = newCoords.Select(t => new Point3D(locationX, locationY + ((1 - t.Y) * sizeY), locationZ + (t.X * sizeZ))).ToList();
                                                                break;
                                                            case 6:
                                                                converted = newCoords.Select(t => new Point3D(locationX + ((1 - t.X) * sizeX), locationY + ((1 - t.Y) * sizeY), locationZ)).ToList();
                                                                break;
                                                        }
                                                    }
                                                    else if (pObj.AngleRight == 0) // Simple X rotation
                                                    {
                                                        converted.Clear();
                                                        foreach (System.Windows.Point t in newCoords)
                                                        {
                                                            switch (ptMFonF.side)
                                                            {
                                                                case 1:
                                                                    converted.Add(new Point3D { X = pObj.X / 1000d + t.X * pObj.Width / 1000d, Y = pObj.Y / 1000d + (1 - t.Y) * pObj.Height * pObj.cosAngleDown / 1000d - pObj.sinAngleDown * pObj.Depth / 1000d, Z = pObj.Z / 1000d + pObj.Depth * pObj.cosAngleDown / 1000d + t.Y * pObj.Height * pObj.sinAngleDown / 1000d });
                                                                    break;
                                                                case 2:
                                                                    converted.Add(new Point3D { X = pObj.X / 1000d + pObj.Width / 1000d, Y = pObj.Y / 1000d + (1 - t.Y) * pObj.Height * pObj.cosAngleDown / 1000d - (1 - t.X) * pObj.sinAngleDown * pObj.Depth / 1000d, Z = pObj.Z / 1000d + (1 - t.X) * pObj.Depth * pObj.cosAngleDown / 1000d + (1 - t.Y) * pObj.Height * pObj.sinAngleDown / 1000d });
                                                                    break;
                                                                case 3:
                                                                    converted.Add(new Point3D { X = pObj.X / 1000d + t.X * pObj.Width / 1000d, Y = pObj.Y / 1000d + pObj.Height * pObj.cosAngleDown / 1000d - t.Y * pObj.sinAngleDown * pObj.Depth / 1000d, Z = pObj.Z / 1000d + t.Y * pObj.Depth * pObj.cosAngleDown / 1000d + pObj.Height * pObj.sinAngleDown / 1000d });
                                                                    break;
                                                                case 4:
                                                                    converted.Add(new Point3D { X = pObj.X / 1000d + t.X * pObj.Width / 1000d, Y = pObj.Y / 1000d - (1 - t.Y) * pObj.sinAngleDown * pObj.Depth / 1000d, Z = pObj.Z / 1000d + (1 - t.Y) * pObj.Depth * pObj.cosAngleDown / 1000d });
                                                                    break;
                                                                case 5:
                                                                    converted.Add(new Point3D { X = pObj.X / 1000d, Y = pObj.Y / 1000d + (1 - t.Y) * pObj.Height * pObj.cosAngleDown / 1000d - t.X * pObj.sinAngleDown * pObj.Depth / 1000d, Z = pObj.Z / 1000d + t.X * pObj.Depth * pObj.cosAngleDown / 1000d + (1 - t.Y) * pObj.Height * pObj.sinAngleDown / 1000d });
                                                                    break;
                                                                case 6:
                                                                    converted.Add(new Point3D { X = pObj.X / 1000d + (1 - t.X) * pObj.Width / 1000d, Y = pObj.Y / 1000d + (1 - t.Y) * pObj.Height * pObj.cosAngleDown / 1000d, Z = pObj.Z / 1000d + (1 - t.Y) * pObj.Height * pObj.sinAngleDown / 1000d });
                                                                    break;
                                                            }
                                                        }
                                                    }
                                                    else // Need to add Y rotation, too.
                                                    {
                                                        converted.Clear();
                                                        foreach (System.Windows.Point t in newCoords)
                                                        {
                                                            switch (ptMFonF.side)
                                                            {
                                                                case 1:
                                                                    converted.Add(new Point3D { X = pObj.X / 1000d + t.X * pObj.Width * pObj.cosAngleRight / 1000d - pObj.Depth * pObj.sinAngleRight / 1000d, Y = pObj.Y / 1000d + (1 - t.Y) * pObj.Height / 1000d, Z = pObj.Z / 1000d + pObj.Depth * pObj.cosAngleRight / 1000d + t.X * pObj.Width * pObj.sinAngleRight / 1000d });
                                                                    break;
                                                                case 2:
                                                                    converted.Add(new Point3D { X = pObj.X / 1000d + pObj.Width * pObj.cosAngleRight / 1000d - (1 - t.X) * pObj.Depth * pObj.sinAngleRight / 1000d, Y = pObj.Y / 1000d + (1 - t.Y) * pObj.Height / 1000d, Z = pObj.Z / 1000d + (1 - t.X) * pObj.Depth * pObj.cosAngleRight / 1000d + pObj.Width * pObj.sinAngleRight / 1000d });
                                                                    break;
                                                                case 3:
                                                                    converted.Add(new Point3D { X = pObj.X / 1000d + t.X * pObj.Width * pObj.cosAngleRight / 1000d - t.Y * pObj.Depth * pObj.sinAngleRight / 1000d, Y = pObj.Y / 1000d + pObj.Height / 1000d, Z = pObj.Z / 1000d + t.Y * pObj.Depth * pObj.cosAngleRight / 1000d + t.X * pObj.Width * pObj.sinAngleRight / 1000d });
                                                                    break;
                                                                case 4:
                                                                    converted.Add(new Point3D { X = pObj.X / 1000d + t.X * pObj.Width * pObj.cosAngleRight / 1000d - (1 - t.Y) * pObj.Depth * pObj.sinAngleRight / 1000d, Y = pObj.Y / 1000d, Z = pObj.Z / 1000d + (1 - t.Y) * pObj.Depth * pObj.cosAngleRight / 1000d + t.X * pObj.Width * pObj.sinAngleRight / 1000d });
                                                                    break;
                                                                case 5:
                                                                    converted.Add(new Point3D { X = pObj.X / 1000d - t.X * pObj.Depth * pObj.sinAngleRight / 1000d, Y = pObj.Y / 1000d + (1 - t.Y) * pObj.Height / 1000d, Z = pObj.Z / 1000d + t.X * pObj.Depth * pObj.cosAngleRight / 1000d });
                                                                    break;
                                                                case 6:
                                                                    converted.Add(new Point3D { X = pObj.X / 1000d + (1 - t.X) * pObj.Width * pObj.cosAngleRight / 1000d, Y = pObj.Y / 1000d + (1 - t.Y) * pObj.Height / 1000d, Z = pObj.Z / 1000d + (1 - t.X) * pObj.Width * pObj.sinAngleRight / 1000d });
                                                                    break;
                                                            }
                                                        }
                                                    }
                                                    // The outline is triangulated in texture space
                                                    // scaled to 0–100 with V flipped. The indices refer
                                                    // to newCoords and converted, which were built from
                                                    // it with the same length and order.
                                                    newTriangles = MadWorldNL.EarCut.Logic.EarCut.Tessellate(newCoords.SelectMany(t => new List<double> { t.X * 100, 100 - t.Y * 100 }).ToArray(), null, 2);
                                                }
                                            }
                                        }
                                    }
                                }

                                // Positions are divided by 1000 to give metres, and UVs are
                                // remapped into the atlas in the same way as for positions.
                                if (hasImage)
                                {
                                    List<VertexPosition> converted2 = new();
                                    foreach (Point3D v in converted) // Just reverting back to metres and centred at origin, now
                                    {
                                        converted2.Add(new VertexPosition(Convert.ToSingle(v.X / 1000), Convert.ToSingle(v.Y / 1000), Convert.ToSingle(v.Z / 1000)));
                                    }

                                    List<VertexTexture1> newCoords2 = new();
                                    foreach (System.Windows.Point tex in newCoords)
                                    {
                                        newCoords2.Add(new Vector2(Convert.ToSingle((collages.Item1[bmsIndex].X + tex.X * origCollageCode.scale.PixelWidth) / collages.Item2), Convert.ToSingle((collages.Item1[bmsIndex].Y + tex.Y * origCollageCode.scale.PixelHeight) / collages.Item3)));
                                    }

                                    // Indices are read in threes. A trailing group of fewer than
                                    // three is ignored.
                                    for (int t = 0; t < newTriangles.Count - 2; t += 3)
                                    {
                                        int j = newTriangles[t];
                                        int k = newTriangles[t + 1];
                                        int l = newTriangles[t + 2];
                                        VertexPosition p0 = converted2[j];
                                        VertexPosition p1 = converted2[k];
                                        VertexPosition p2 = converted2[l];
                                        VertexTexture1 t0 = newCoords2[j];
                                        VertexTexture1 t1 = newCoords2[k];
                                        VertexTexture1 t2 = newCoords2[l];
                                        VertexBuilder<VertexPosition, VertexTexture1, VertexEmpty> primVFP0 = new VertexBuilder<VertexPosition, VertexTexture1, VertexEmpty>(p0, t0);
                                        VertexBuilder<VertexPosition, VertexTexture1, VertexEmpty> primVFP1 = new VertexBuilder<VertexPosition, VertexTexture1, VertexEmpty>(p1, t1);
                                        VertexBuilder<VertexPosition, VertexTexture1, VertexEmpty> primVFP2 = new VertexBuilder<VertexPosition, VertexTexture1, VertexEmpty>(p2, t2);

                                        primitives.AddTriangle(primVFP0, primVFP1, primVFP2);
                                    }
                                }
                            }

                            // Add them to the model!
                            var meshes = modelRoot.CreateMeshes(mBuilder);
                            // Only a model that produced a mesh gets a node. An object's first
                            // node is registered, and the object's later models become children of
                            // it.
                            if (meshes.Count > 0)
                            {
                                // A fitting with no bay, or whose bay has no node, goes under its
                                // own registered node or a new scene-root node with the planogram
                                // rotations. Otherwise it goes under its bay's node and inherits
                                // the bay's transform.
                                if (pObj.typeIndex == PhysicalObj.TypeIndexFitting)
                                {
                                    FittingObj fn = (FittingObj)pObj;
                                    if (fn.Bay() == null || !(bayGLTFs.ContainsKey(fn.Bay())))
                                    {
                                        if (fittingGLTFs.ContainsKey(fn)) fsx = fittingGLTFs[fn].CreateNode().WithMesh(meshes.First());
                                        else
                                        {
                                            fsx = scene.CreateNode().WithMesh(meshes.First());
                                            fittingGLTFs.Add(fn, fsx);
                                            ApplyRotations(pObj, fsx, planogram.Rotations);
                                        }
                                    }
                                    else if (fittingGLTFs.ContainsKey(fn)) fsx = fittingGLTFs[fn].CreateNode().WithMesh(meshes.First());
                                    else
                                    {
                                        fsx = bayGLTFs[fn.Bay()].CreateNode().WithMesh(meshes.First());
                                        fittingGLTFs.Add(fn, fsx);
                                    }

                                    // Shown in the viewer's extras: the fitting type, plus index,
                                    // overlapping fitting count and bay index when it has a bay;
                                    // then position count, X and Y, width and depth, and available
                                    // space, each converted to physical measurements.
                                    List<string> fittingDetails = new List<string> { string.Concat(fn.FittingType, fn.Bay() == null ? string.Empty :
                                    $" {fn.FittingIndex} {SpannerLanguage.of} {fn.Bay().OverlappingFittings().Count()} {SpannerLanguage._in} {SpannerLanguage.Bay} {fn.Bay().BayIndex}"),
                                    $"{SpannerLanguage.Positions}: {fn.Positions.Count}",
                                    "x: " + planogram.Doc.App.SpannerMeasurementToPhysicalMeasurement(fn.X) + ", y: " + planogram.Doc.App.SpannerMeasurementToPhysicalMeasurement(fn.Y),
                                    $"{SpannerLanguage.Width}: " + planogram.Doc.App.SpannerMeasurementToPhysicalMeasurement(fn.Width)
                                        + $", {SpannerLanguage.Depth}: " + planogram.Doc.App.SpannerMeasurementToPhysicalMeasurement(fn.Depth),
                                    $"{SpannerLanguage.Available} {SpannerLanguage.Space}: " + planogram.Doc.App.SpannerMeasurementToPhysicalMeasurement(fn.AvailableSpace)};
                                    fsx.Extras = JsonSerializer.SerializeToNode(new
                                    {
                                        FittingDetails = fittingDetails,
                                        fontSize = 0.2,
                                    });
                                }
                                else if (pObj.typeIndex == PhysicalObj.TypeIndexBay)
                                {
                                    // A bay's first node is at the scene root with the planogram
                                    // rotations. Any later model of the same bay becomes its
                                    // child.
                                    BayObj bayObj = (BayObj)pObj;
                                    if (bayGLTFs.ContainsKey(bayObj)) fsx = bayGLTFs[bayObj].CreateNode().WithMesh(meshes.First());
                                    else
                                    {
                                        fsx = scene.CreateNode().WithMesh(meshes.First());
                                        bayGLTFs.Add(bayObj, fsx);
                                        ApplyRotations(pObj, fsx, planogram.Rotations);
                                    }
                                    // Bay index out of the planogram's bay count, overlapping
                                    // fitting count, X and height, then width and depth.
                                    List<string> bayDetails = new List<string> { $"{SpannerLanguage.Bay} {bayObj.BayIndex} {SpannerLanguage.of} {bayObj.Planogram.Bays.Count()}",
                                        $"{SpannerLanguage.Fittings}: {bayObj.OverlappingFittings().Count()}",
                                        $"x: {planogram.Doc.App.SpannerMeasurementToPhysicalMeasurement(bayObj.X)}, {SpannerLanguage.Height}: "
                                            + planogram.Doc.App.SpannerMeasurementToPhysicalMeasurement(bayObj.Height),
                                        $"{SpannerLanguage.Width}: " + planogram.Doc.App.SpannerMeasurementToPhysicalMeasurement(bayObj.Width)
                                            + $", {SpannerLanguage.Depth}: " + planogram.Doc.App.SpannerMeasurementToPhysicalMeasurement(bayObj.Depth) };
                                     // The font size grows with bay depth. For example, a depth of
                                     // 600000 gives 0.2 + 0.6 = 0.8.
                                     fsx.Extras = JsonSerializer.SerializeToNode(new
                                    {
                                        BayDetails = bayDetails,
                                        fontSize = 0.2 + (bayObj.Depth)/1000000d,
                                    });
                                }
                                else
                                {
                                    // Any object reaching here that is neither a fitting nor a bay
                                    // is cast to PointOfSaleObj. No extras are attached to it.
                                    PointOfSaleObj posObj = (PointOfSaleObj)pObj;
                                    if (posGLTFs.ContainsKey(posObj)) fsx = posGLTFs[posObj].CreateNode().WithMesh(meshes.First());
                                    else
                                    {
                                        fsx = scene.CreateNode().WithMesh(meshes.First());
                                        posGLTFs.Add(posObj, fsx);
                                        ApplyRotations(pObj, fsx, planogram.Rotations);
                                    }

                                }
                            }
                        }
                    }
                }
                // Runs once per physical object. The bar is updated for the first four objects and
                // then every fifth, each time adding the running count over denom. With denom 100,
                // objects 1 to 4 add 0.01 to 0.04, and object 10 adds 0.10. Dispatcher.Invoke
                // waits until the UI thread has run the update.
                if (++nodesAdded < 5 || nodesAdded % 5 == 0) progressBar.Dispatcher.Invoke(new Action(() =>
                {
                    progressBar.Value += (nodesAdded / denom);
                }), DispatcherPriority.Background);
            }
            // Multiply by the ratio of objects done (divided by denominator provided) for the progress bar
        }
    }
}
