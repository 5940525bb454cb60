/*
 * Builds the facing layout and 3D models for a position. PalletFacingIndices produces {facing
 * type, x, y, z} index lists that place each facing according to the fitting's flow pattern. The
 * ThreeDFacingModel overloads turn one index into a ThreeDModelObj, add it to threeDModels and
 * place it with Update3DModelPosition. Face geometry is cached in threeDFaces by facing type and
 * merch style, so later facings reuse it. Max3DModelFacings reads the largest index back from
 * threeDModels, and SingleVerticalFacingObject gives the footprint of one vertical stack of
 * facings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    public partial class PositionObj : PhysicalObj, INotifyPropertyChanged
    {
        /// <summary>
        /// Each entry is {facing type, x, y, z}, with 1-based indices; type 0 is a main facing and
        /// type 2 a side-cap facing. Each entry is its own list object, which lets the Brick branch
        /// edit entries in place.
        /// </summary>
        public List<List<int>> PalletFacingIndices()
        {
            List<List<int>> result;

            if (fitting.Flow == "Brick")
            {
                result = new List<List<int>>();
            }
            else
            {
                // Full grid of main facings, x outermost, then y, then z. For example, 2 linear, 1
                // vertical and 3 rear facings give 6 entries, from {0,1,1,1} to {0,2,1,3}. A count
                // of zero or less gives no entries.
                result = Enumerable.Range(1, linearFacings).SelectMany(lin => Enumerable.Range(1, verticalFacings).SelectMany(vert => Enumerable.Range(1, rearFacings).Select(rear => new List<int> { 0, lin, vert, rear }))).ToList();
                result.AddRange(Enumerable.Range(1, sideCapLinearFacings).SelectMany(lin => Enumerable.Range(1, sideCapVerticalFacings).SelectMany(vert => Enumerable.Range(1, sideCapRearFacings).Select(rear => new List<int> { 2, lin, vert, rear }))));
            }
            switch (fitting.Flow)
            {
                case "Row/Column":
                    // Alternates layers: main facings stay on odd vertical layers (1, 3, ...) and
                    // side caps stay on even ones.
                    result = result.Where(pfi => (pfi[0] == 0 && pfi[2] % 2 == 1) || (pfi[0] == 2 && pfi[2] % 2 == 0)).ToList();
                    break;
                case "Brick":
                    // Brick builds its own layout from an empty list. For each depth row zi, main
                    // facings fill linearFacings - zi + 1 columns, and side caps fill one column
                    // fewer when rearFacings is odd. With 3 linear facings, row 1 has 3 main
                    // columns, row 2 has 2 and row 3 has 1.
                    for (int zi = 1; zi <= linearFacings; zi++)
                    {
                        for (int xi = 1; xi <= linearFacings - zi + 1; xi++)
                        {
                            result.AddRange(Enumerable.Range(1, verticalFacings).Select(yi => new List<int> { 0, xi, yi, zi }));
                        }
                        for (int xi = 1; xi <= linearFacings - (zi) + 1 - rearFacings % 2; xi++)
                        {
                            result.AddRange(Enumerable.Range(1, verticalFacings).Select(yi => new List<int> { 2, xi, yi, zi }));
                        }
                    }
                    // Adds side caps across 2 × linearFacings columns. Each column gets
                    // ceil(rearFacings / 2) rows, less its distance from the nearer end. Example:
                    // linearFacings 2 and rearFacings 4 start at 2, so columns 1 to 4 get 1, 0, 0
                    // and 1 rows.
                    for (int xi = 1; xi <= linearFacings * 2; xi++)
                    {
                        int zFac = rearFacings % 2 == 0 ? (rearFacings / 2) : (rearFacings / 2 + 1);
                        if (xi > linearFacings)
                        {
                            zFac -= (2 * linearFacings - xi + 1);
                        }
                        else
                        {
                            zFac -= xi;
                        }
                        for (int zi = 1; zi <= zFac; zi++)
                        {
                            result.AddRange(Enumerable.Range(1, verticalFacings).Select(yi => new List<int> { 2, xi, yi, zi }));
                        }
                    }
                    if (sideCapLinearFacings > 0)
                    {
                        // Adds an extra side-cap column at x = 2 × linearFacings + 1. The loop
                        // then shifts every entry on an even layer, of either type, one column
                        // right, with that extra column wrapping to 1, so alternate layers are
                        // offset.
                        result.AddRange(Enumerable.Range(1, verticalFacings).SelectMany(yi => Enumerable.Range(1, sideCapRearFacings).Select(zi => new List<int> { 2, linearFacings * 2 + 1, yi, zi })));
                        foreach (var item in result)
                        {
                            if (item[2] % 2 == 0)
                            {
                                if (item[1] == linearFacings * 2 + 1)
                                {
                                    item[1] = 1;
                                }
                                else
                                {
                                    item[1]++;
                                }
                            }
                        }
                    }
                    else if (linearFacings * 2 == rearFacings)
                    {
                        // When the pallet is exactly twice as deep as it is wide, even layers turn
                        // each facing: types 0 and 2 trade places and x swaps with z.
                        foreach (var item in result)
                        {
                            if (item[2] % 2 == 0)
                            {
                                item[0] = item[0] == 0 ? 2 : 0;
                                var temp = item[1];
                                item[1] = item[3];
                                item[3] = temp;
                            }
                        }
                    }
                    else
                    {
                        // Otherwise, even layers rotate main facings one row in depth: z 1 moves
                        // to rearFacings and every other z drops by one. With 3 rear facings, z 1,
                        // 2 and 3 become 3, 1 and 2. Side caps are left unchanged.
                        foreach (var item in result)
                        {
                            if (item[2] % 2 == 0)
                            {
                                if (item[0] == 0 && item[3] == 1)
                                {
                                    item[3] = rearFacings;
                                }
                                else if (item[0] == 0)
                                {
                                    item[3] -= 1;
                                }
                            }
                        }
                    }
                    break;
                case "Pinwheel":
                    // Adds a copy of each entry shifted by one block in x and z, using the main or
                    // side-cap counts according to type. For example, main {0,1,1,1} with 2 linear
                    // and 3 rear facings gains {0,3,1,4}. The copy is built with ToList before
                    // AddRange, so the list is not read while it grows. Flows not named here
                    // return the full grid unchanged.
                    result.AddRange(result.Select(pfi => new List<int> { pfi[0], pfi[1] + (pfi[0] == 0 ? linearFacings : sideCapLinearFacings), pfi[2], pfi[3] + (pfi[0] == 0 ? rearFacings : sideCapRearFacings) }).ToList());
                    break;
            }
            return result;
        }

        /// <summary>
        /// Registers and places a new model whose Model3DGroup is empty, copying facing type and
        /// merch from the base model. It returns the base group's child collection with it, for the
        /// caller to supply geometry. baseModel.ui3D.Model must be a Model3DGroup, or the cast
        /// throws.
        /// </summary>
        public Tuple<ThreeDModelObj, Model3DCollection> ThreeDFacingModelTuple(int xIndex, int yIndex, int zIndex, ThreeDModelObj baseModel)
        {
            var model = new System.Windows.Media.Media3D.Model3DGroup();

            var result = new ThreeDModelObj
            {
                facingType = baseModel.facingType,
                merch = baseModel.merch,
                objectOf = this,
                ui3D = new System.Windows.Media.Media3D.ModelUIElement3D { Model = model },
                xIndex = xIndex,
                yIndex = yIndex,
                zIndex = zIndex
            };

            threeDModels.Add(result);

            Update3DModelPosition(result);

            return new Tuple<ThreeDModelObj, Model3DCollection>(result, ((Model3DGroup)baseModel.ui3D.Model).Children);
        }

        public ThreeDModelObj ThreeDFacingModel(int xIndex, int yIndex, int zIndex, ThreeDModelObj baseModel)
        {
            var model = new System.Windows.Media.Media3D.Model3DGroup();

            // Unlike the tuple variant, the new group is given the base group's child collection
            // directly.
            model.Children = ((Model3DGroup)baseModel.ui3D.Model).Children;

            var result = new ThreeDModelObj
            {
                facingType = baseModel.facingType,
                merch = baseModel.merch,
                objectOf = this,
                ui3D = new System.Windows.Media.Media3D.ModelUIElement3D { Model = model, AllowDrop = true },
                xIndex = xIndex,
                yIndex = yIndex,
                zIndex = zIndex
            };

            // The element also accepts drops and sends mouse-down to the application's handler.
            result.ui3D.MouseDown += Planogram.Doc.App.ModelUIElement3D_MouseDown;

            threeDModels.Add(result);

            Update3DModelPosition(result);

            return result;
        }

        /// <summary>
        /// Builds a model from cached faces. facingType -1 is an edge model with empty merch; 0
        /// uses MerchStyle, 1 uses CapMerchStyle and any other value uses SideCapMerchStyle.
        /// Returns null when the style matches none of the four shape names or the product's shape
        /// for it is null.
        /// </summary>
        public ThreeDModelObj ThreeDFacingModel(int facingType, int xIndex, int yIndex, int zIndex)
        {
            if (facingType == -1)
            {
                // All -1 models share one cached face list. It is created once, holding a single
                // face, and stored in threeDFaces for reuse.
                var fedge = threeDFaces.FirstOrDefault(fn => fn.Any(f2 => f2.facingType == -1));

                if (fedge == null)
                {
                    fedge = new List<ThreeDFaceObj> { new ThreeDFaceObj(this, 1, -1) };

                    threeDFaces.Add(fedge);
                }

                var ui3D = Planogram.Doc.App.MakeModelFromFaces(fedge);

                var result = new ThreeDModelObj
                {
                    facingType = facingType,
                    merch = string.Empty,
                    objectOf = this,
                    ui3D = ui3D,
                    xIndex = xIndex,
                    yIndex = yIndex,
                    zIndex = zIndex
                };

                threeDModels.Add(result);

                Update3DModelPosition(result);

                return result;
            }
            else
            {
                var faceMerchStyle = facingType == 0 ? MerchStyle : (facingType == 1 ? CapMerchStyle : SideCapMerchStyle);
                var faceMerchStyleIndex = MerchStyleIndex(faceMerchStyle);

                ShapeObj shp = null;

                switch (faceMerchStyle) //"Unit", "Tray", "Case", "Other"
                {
                    case "Unit":
                        shp = product.Shape;
                        break;
                    case "Tray":
                        shp = product.TrayShape;
                        break;
                    case "Case":
                        shp = product.CaseShape;
                        break;
                    case "Other":
                        shp = product.OtherShape;
                        break;
                }

                if (shp != null)
                {
                    // Face lists are cached by merch style index and facing type. A missing list
                    // is built with one face for each side of the shape.
                    if (!threeDFaces.Any(fn => fn.Any(f2 => f2.side >= 0 && f2.merchType == faceMerchStyleIndex && f2.facingType == facingType)))  //3DFace not found
                    {
                        var fedges = new List<ThreeDFaceObj>();
                        for (int i = 0; i < shp.sides.Count; i++)
                        {
                            fedges.Add(new ThreeDFaceObj(this, shp.sides[i].sideIndex, facingType));
                        }
                        threeDFaces.Add(fedges);
                    }

                    var fns = threeDFaces.First(fn => fn.Any(f2 => f2.side >= 0 && f2.merchType == faceMerchStyleIndex && f2.facingType == facingType));

                    // Brushes are updated on every call, so cached faces are re-brushed before the
                    // model is built.
                    fns.ForEach(mf => UpdateFaceBrush(mf));

                    var ui3D = Planogram.Doc.App.MakeModelFromFaces(fns);

                    var result = new ThreeDModelObj
                    {
                        facingType = facingType,
                        merch = faceMerchStyle,
                        objectOf = this,
                        ui3D = ui3D,
                        xIndex = xIndex,
                        yIndex = yIndex,
                        zIndex = zIndex
                    };

                    threeDModels.Add(result);

                    Update3DModelPosition(result);

                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the highest index along the given axis among models of that facing type, or 0
        /// when there are none. Y and Z match in either case; any other direction string reads
        /// xIndex.
        /// </summary>
        public int Max3DModelFacings(string direction, int facingType)  //"X", "Y", "Z"
        {
            if (threeDModels.Count == 0)
            {
                return 0;
            }
            if (!threeDModels.Any(fn => fn.facingType == facingType))
            {
                return 0;
            }
            switch (direction)
            {
                case "y":
                case "Y":
                    return threeDModels.Where(fn => fn.facingType == facingType).Max(fn => fn.yIndex);
                case "z":
                case "Z":
                    return threeDModels.Where(fn => fn.facingType == facingType).Max(fn => fn.zIndex);
            }
            return threeDModels.Where(fn => fn.facingType == facingType).Max(fn => fn.xIndex);
        }

        public PhysicalObj SingleVerticalFacingObject()
        {
            // Copies the position's placement, width, depth and type index into a new PhysicalObj
            // whose height is that of one facing.
            var singleObj = new PhysicalObj
            {
                AngleDown = AngleDown,
                X = X,
                Width = Width,
                Y = Y,
                Depth = Depth,
                typeIndex = TypeIndexPosition,
                Z = Z
            };

            if (sideCapLinearFacings > 0)
            {
                // With side caps, the taller of the side-cap and main facing heights is used.
                singleObj.Height = Math.Max(FacingHeight(2), FacingHeight(0));
            }
            else
            {
                singleObj.Height = FacingHeight(0);
            }

            // The encapsulate object is created only after every dimension, Height included, has
            // been assigned.
            singleObj.encapsulate = new EncapsulateObj(singleObj);

            return singleObj;
        }
    }
}
