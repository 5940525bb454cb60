/*
 * Builds and styles WPF 3D face meshes for planogram objects. ThreeDModelObj keeps a model's grid
 * indices and derives a sorting depth from the object it belongs to. ThreeDFaceObj wraps one
 * face's GeometryModel3D, and its property setters re-pick the material each time a brush, an
 * image or the image flag changes. The constructors create geometry for each kind of owner, then
 * hand the face to the owner's UpdateFacePoints, UpdateFaceBrush and UpdateFaceImageSource, in
 * that order. Position meshes are cached in the position's SideGeometries, so faces with the same
 * key share one MeshGeometry3D.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    /// <summary>
    /// Pairs a UI element with the physical object it draws, plus the indices and merch string used
    /// to tell its models apart.
    /// </summary>
    public class ThreeDModelObj
    {
        public int facingType;
        public string merch;
        public int xIndex;
        public int yIndex;
        public int zIndex;
        public double sortingZ;
        public PhysicalObj objectOf;
        public ModelUIElement3D ui3D;

        /// <summary>
        /// Leaves sortingZ unchanged when objectOf is null, when the type matches no case, or when
        /// a needed encapsulate is null. Each value is divided by 1000. For example, a bay
        /// Thickness of 25000 gives 25.
        /// </summary>
        public void SetSortingZ()
        {
            if (objectOf is null) return;

            switch (objectOf.typeIndex)
            {
                case PhysicalObj.TypeIndexBay:
                    {
                        sortingZ = (objectOf as BayObj).Thickness / 1000.0;
                        break;
                    }
                case PhysicalObj.TypeIndexFitting:
                    {
                        // yIndex 1 sorts a fitting by the far edge of its encapsulate. Any other
                        // index sorts a chest by its depth less half its front wall. For example,
                        // Depth 600000 and FrontWall 20000 give 600 - 10 = 590. Other fitting
                        // types sort at 0.
                        if (yIndex == 1)
                        {
                            if (objectOf.encapsulate is not null) sortingZ = objectOf.encapsulate.Z2 / 1000.0;
                        }
                        else
                        {
                            var fittingObj = objectOf as FittingObj;
                            if (fittingObj.FittingType == "Chest") sortingZ = fittingObj.Depth / 1000.0 - fittingObj.FrontWall / 2000.0;
                            else sortingZ = 0;
                        }
                        break;
                    }
                case 4:
                    {
                        // The +1 places these models ahead of a fitting at the same depth. A
                        // facingType of -1 uses Z2. Other facings use the midpoint of Z and Z2, so
                        // Z 0 and Z2 400000 give 200 + 1 = 201.
                        if (facingType == -1)
                        {
                            if (objectOf.encapsulate is not null) sortingZ = objectOf.encapsulate.Z2 / 1000.0 + 1;
                        }
                        else if (objectOf.encapsulate is not null) sortingZ = objectOf.encapsulate.Z / 2000.0 + objectOf.encapsulate.Z2 / 2000.0 + 1;
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// One face mesh plus the brushes that compete to be its material. Precedence is an image when
    /// shown, then the picture brush, then a fallback colour. Negative side values (-1, -2) are
    /// selector faces.
    /// </summary>
    public class ThreeDFaceObj
    {
        public int side;
        public int facingType;
        public int merchType;
        public int xIndex;
        public int yIndex;
        public int zIndex;
        /// <summary>
        /// These three record the size and text from the last time LabelFace drew a label bitmap.
        /// They are written only when a bitmap is actually drawn.
        /// </summary>
        public long lastWidth;
        public long lastHeight;
        public string lastText;

        public PhysicalObj objectOf;

        /// <summary>
        /// Set by each constructor before the owner's UpdateFacePoints receives this face. Cached
        /// position meshes leave it unset.
        /// </summary>
        public Point3DCollection proportions;
        public GeometryModel3D faceGeometry;

        private bool showImage;
        /// <summary>
        /// For positions, the flag is stored and PositionObj.UpdateFaceBrush chooses the material.
        /// For other owners, showImage ends up true only when an image was really applied, so
        /// setting true with no faceImage reads back false. Selector faces with no brush keep their
        /// material and flag. Without geometry, the flag is always false.
        /// </summary>
        public bool ShowImage
        {
            get { return showImage; }
            set
            {
                if (faceGeometry is not null)
                {
                    if (objectOf.typeIndex == PhysicalObj.TypeIndexPosition)
                    {
                        showImage = value;
                        (objectOf as PositionObj).UpdateFaceBrush(this);
                    }
                    else
                    {
                        if (!value || faceImage is null)
                        {
                            // A pegboard fitting's side 1 shows the pegboard picture whenever no
                            // face image is to be shown, ahead of faceBrush.
                            if (side == 1 && objectOf.typeIndex == PhysicalObj.TypeIndexFitting && !string.IsNullOrEmpty((objectOf as FittingObj).FittingType) && (objectOf as FittingObj).FittingType.StartsWith("Pegboard") && (objectOf as FittingObj).pegboardImage is not null)
                            {
                                faceGeometry.Material = new DiffuseMaterial(new ImageBrush((objectOf as FittingObj).pegboardImage));
                                showImage = false;
                                return;
                            }
                        }

                        if (value && faceImage is not null)
                        {
                            showImage = true;
                            faceGeometry.Material = new DiffuseMaterial(faceImage);
                        }
                        else if (faceBrush is not null)
                        {
                            faceGeometry.Material = new DiffuseMaterial(faceBrush);
                            showImage = false;
                        }
                        else if (side >= 0)
                        {
                            faceGeometry.Material = new DiffuseMaterial(Brushes.SlateGray);
                            showImage = false;
                        }
                    }
                }
                else showImage = false;
            }
        }
        private SolidColorBrush colourBrush;
        /// <summary>
        /// The colour is stored even when null, but it only replaces the material when no image is
        /// on show, so a visible image wins.
        /// </summary>
        public SolidColorBrush ColourBrush
        {
            get { return colourBrush; }
            set
            {
                colourBrush = value;
                if (faceGeometry is not null && value is not null)
                {
                    if (!showImage || faceImage is null) faceGeometry.Material = new DiffuseMaterial(value);
                }
            }
        }
        private ImageBrush faceBrush;
        /// <summary>
        /// Positions test the document-wide ShowImages setting, while other owners test this face's
        /// own showImage flag. A null brush is stored without touching the material.
        /// </summary>
        public ImageBrush FaceBrush
        {
            get { return faceBrush; }
            set
            {
                faceBrush = value;
                if (faceGeometry is not null)
                {
                    if (objectOf.typeIndex == PhysicalObj.TypeIndexPosition)
                    {
                        if (value is not null && (!objectOf.Planogram.Doc.ShowImages || faceImage is null)) faceGeometry.Material = new DiffuseMaterial(value);
                    }
                    else
                    {
                        if (value is not null && (!showImage || faceImage is null)) faceGeometry.Material = new DiffuseMaterial(value);
                    }
                }
            }
        }
        /// <summary>
        /// Renders the owner's label as text in a drawing sized to the face and installs it through
        /// FaceBrush. An empty label, or a face too small for a bitmap, makes the face transparent.
        /// </summary>
        public void LabelFace()
        {
            if (string.IsNullOrEmpty(objectOf.Label))
            {
                faceGeometry.Material = new DiffuseMaterial(Brushes.Transparent);
            }
            else
            {
                long depth;
                // A chest position's selector face uses Depth as the text area's height. Every
                // other face uses Height.
                if (facingType == -1 && objectOf.typeIndex == PhysicalObj.TypeIndexPosition && (objectOf as PositionObj).Fitting.FittingType == "Chest") depth = objectOf.Depth;
                else depth = objectOf.Height;
                // Chooses the wrapping width from a 48-unit character height. Short labels get the
                // face width. Medium labels get width/666.7, about 1.5 times wider, when a line
                // fits vertically. Otherwise the square-root rule balances lines against height.
                // For example, 20 characters, Width 100000 and depth 50000 give 192 > 100 and 192
                // > 150, so maxWidth = 38.4 * sqrt(80) ≈ 343.5.
                double maxWidth;
                double charHeight = 48;
                if (objectOf.Label.Length * charHeight / 5 < objectOf.Width / 1000.0) maxWidth = objectOf.Width / 1000.0; //unlimited heights
                else if (objectOf.Label.Length * charHeight / 5 < objectOf.Width / 666.7 && charHeight * 0.7 < depth / 1000.0) maxWidth = objectOf.Width / 666.7;
                else if (depth > 0) maxWidth = 0.8 * charHeight * System.Math.Sqrt(2.0 * objectOf.Label.Length * objectOf.Width / depth);
                else maxWidth = objectOf.Width / 1000.0;
                // Positions default to white text unless their highlight asks for black. Other
                // objects default to black unless they ask for white.
                Brush txtColour;
                if (objectOf.typeIndex == PhysicalObj.TypeIndexPosition)
                {
                    if ((objectOf as PositionObj).highlight.LabelColour == "Black") txtColour = Brushes.Black;
                    else txtColour = Brushes.White;
                }
                else
                {
                    if (objectOf.LabelColour == "White") txtColour = Brushes.White;
                    else txtColour = Brushes.Black;
                }
                FormattedText formattedText;
                if (objectOf.Planogram is not null)
                {
                    // Pixels-per-dip comes from the document's main window. Without a planogram,
                    // it comes from the first open MainWindow, and First throws if there is none.
                    formattedText = new FormattedText(objectOf.Label, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new System.Windows.Media.Typeface("Segoe UI"), charHeight, txtColour, VisualTreeHelper.GetDpi(objectOf.Planogram.Doc.App.Main).PixelsPerDip);
                }
                else
                {
                    formattedText = new FormattedText(objectOf.Label, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new System.Windows.Media.Typeface("Segoe UI"), charHeight, txtColour, VisualTreeHelper.GetDpi(Application.Current.Windows.OfType<MainWindow>().First()).PixelsPerDip);
                }
                // The border is subtracted from the wrap width, and the result is clamped so
                // MaxTextWidth is never negative.
                formattedText.MaxTextWidth = System.Math.Max(0, maxWidth - objectOf.BorderThickness / 1000.0);
                formattedText.LineHeight = 1.1 * charHeight;

                // A bitmap is made only when both sides exceed 1000, so each bitmap dimension,
                // taken as value/1000, is at least 1. For example, Width 1500 gives bitmapWidth 1.
                if (objectOf.Width > 1000 && depth > 1000)
                {
                    lastHeight = depth;
                    lastWidth = objectOf.Width;
                    lastText = objectOf.Label;

                    //create CPU-bound drawing image
                    DrawingVisual drawingVisual = new DrawingVisual();
                    using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                    {
                        //create background image
                        int bitmapWidth = (int)(objectOf.Width / 1000);
                        // Row length in bytes for 32-bit pixels. Since 32 divides bitmapWidth*32,
                        // this equals bitmapWidth*4, so 100 pixels give 400 bytes.
                        int stride = ((bitmapWidth * 32 + 31) / 32) * 4;
                        int bitmapHeight = (int)(depth / 1000);
                        // The zero-filled Bgra32 pixels have alpha 0, so the background is fully
                        // transparent.
                        byte[] bitmapBits = new byte[stride * bitmapHeight];
                        // Drawing this blank image fixes the drawing's bounds to the full face
                        // size, so the resulting ImageBrush spans the whole face instead of just
                        // the text.
                        drawingContext.DrawImage(BitmapSource.Create(bitmapWidth, bitmapHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, bitmapBits, stride), new System.Windows.Rect(0, 0, bitmapWidth, bitmapHeight));

                        //add image text in the middle
                        if (formattedText.Width < bitmapWidth && formattedText.Height < bitmapHeight) drawingContext.DrawText(formattedText, new System.Windows.Point(bitmapWidth / 2.0 - formattedText.Width / 2, bitmapHeight / 2.0 - formattedText.Height / 2));
                        else if (formattedText.Width < bitmapWidth) drawingContext.DrawText(formattedText, new System.Windows.Point(bitmapWidth / 2.0 - formattedText.Width / 2, objectOf.BorderThickness / 500.0));
                        else if (formattedText.Height < bitmapHeight) drawingContext.DrawText(formattedText, new System.Windows.Point(objectOf.BorderThickness / 500.0, bitmapHeight / 2.0 - formattedText.Height / 2));
                        else drawingContext.DrawText(formattedText, new System.Windows.Point(objectOf.BorderThickness / 500.0, objectOf.BorderThickness / 500.0));
                    }

                    //set
                    FaceBrush = new ImageBrush(new DrawingImage(drawingVisual.Drawing));
                    // The setter above has already applied the brush as the material. Freezing
                    // afterwards makes it unmodifiable.
                    FaceBrush.Freeze();
                }
                else faceGeometry.Material = new DiffuseMaterial(Brushes.Transparent);
            }
        }
        private BitmapSource faceImageSource;
        /// <summary>
        /// Routes every change through FaceImage, wrapping a non-null source in a new ImageBrush,
        /// so the material is re-picked.
        /// </summary>
        public BitmapSource FaceImageSource
        {
            get { return faceImageSource; }
            set
            {
                faceImageSource = value;
                if (value is null) FaceImage = null;
                else FaceImage = new ImageBrush(value);
            }
        }
        private ImageBrush faceImage;
        /// <summary>
        /// Selector faces always revert to their gold or navy colour, matching the selector
        /// constructor. Positions show the image when the document's ShowImages is set, and other
        /// owners when this face's showImage is. Otherwise faceBrush is used, then SlateGray.
        /// </summary>
        public ImageBrush FaceImage
        {
            get { return faceImage; }
            set
            {
                faceImage = value;
                if (side == -1) faceGeometry.Material = new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(192, 255, 215, 0))); //gold
                else if (side == -2) faceGeometry.Material = new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(208, 0, 0, 128))); //navy
                else if (faceGeometry is not null && value is not null && objectOf.typeIndex == PhysicalObj.TypeIndexPosition && objectOf.Planogram.Doc.ShowImages) faceGeometry.Material = new DiffuseMaterial(faceImage);
                else if (faceGeometry is not null && value is not null && showImage) faceGeometry.Material = new DiffuseMaterial(faceImage);
                else if (faceBrush is not null) faceGeometry.Material = new DiffuseMaterial(faceBrush);
                else faceGeometry.Material = new DiffuseMaterial(Brushes.SlateGray);
            }
        }

        /// <summary>
        /// Tray holder face. Side 0 is the gold outer shell and any other side is the black inner
        /// part. objectOf stays null.
        /// </summary>
        public ThreeDFaceObj(PlanogramObj planogram, int sideIndex) //tray holder
        {
            side = sideIndex;
            if (sideIndex == 0)
            {
                proportions = ThreeDInsert.OuterProportions();
                faceGeometry = new GeometryModel3D()
                {
                    Geometry = new MeshGeometry3D
                    {
                        Positions = ThreeDInsert.OuterProportions(),
                        TriangleIndices = ThreeDInsert.OuterTriangles()
                    },
                    Material = new DiffuseMaterial(Brushes.Gold)
                };
            }
            else
            {
                proportions = ThreeDInsert.InnerProportions();
                faceGeometry = new GeometryModel3D()
                {
                    Geometry = new MeshGeometry3D
                    {
                        Positions = ThreeDInsert.InnerProportions(),
                        TriangleIndices = ThreeDInsert.InnerTriangles()
                    },
                    Material = new DiffuseMaterial(Brushes.Black)
                };
            }
        }

        /// <summary>
        /// Position face. merchType is resolved from the merch style for this facing type.
        /// </summary>
        public ThreeDFaceObj(PositionObj position, int sideIndex, int facingTypeIndex) //position
        {
            objectOf = position;
            side = sideIndex;
            facingType = facingTypeIndex;
            merchType = position.MerchStyleIndex(position.FacingTypeMerchStyle(facingTypeIndex));

            // Facing type -1 builds a cube selector face. The flag is written to the field
            // directly, bypassing the setter, so UpdateFaceBrush makes the only material choice.
            if (facingTypeIndex == -1)
            {
                proportions = ThreeDCube.CubeProportions(1); //selector
                faceGeometry = new GeometryModel3D()
                {
                    Geometry = new MeshGeometry3D
                    {
                        Positions = ThreeDCube.CubeProportions(1),
                        TriangleIndices = ThreeDCube.CubeFaceTriangles(),
                        TextureCoordinates = ThreeDCube.CubeFaceTextures()
                    }
                };
                showImage = position.Planogram.Doc.ShowImages;

                position.UpdateFacePoints(this);
                position.UpdateFaceBrush(this);
            }
            else
            {
                string merchStyle;

                // Facing 0 uses the main merch style, 1 uses the cap style, and any other facing
                // uses the side-cap style.
                switch (facingTypeIndex)
                {
                    case 0: { merchStyle = position.MerchStyle; break; }
                    case 1: { merchStyle = position.CapMerchStyle; break; }
                    default: { merchStyle = position.SideCapMerchStyle; break; }
                }

                // The cache key is facing type, the first letter of the merch style and side
                // index, so facing 1, "Tray", side 3 gives "1T3". A hit reuses the shared mesh
                // as-is, with no proportions or point update. The Substring call needs a non-empty
                // merch style.
                if (position.SideGeometries.ContainsKey(facingTypeIndex.ToString() + merchStyle.Substring(0, 1) + sideIndex.ToString()))
                {
                    faceGeometry = new GeometryModel3D()
                    {
                        Geometry = position.SideGeometries[facingTypeIndex.ToString() + merchStyle.Substring(0, 1) + sideIndex.ToString()]
                    };
                    showImage = position.Planogram.Doc.ShowImages;

                    position.UpdateFaceBrush(this);
                }
                else
                {
                    // Picks the product shape matching the merch style. An unlisted style, or a
                    // shape with no side of this index, leaves hasSide null and falls back to an
                    // empty cube.
                    SideObj hasSide = null;
                    switch (merchStyle)
                    {
                        case "Unit": { hasSide = position.Product.Shape.sides.FirstOrDefault(fn => fn.sideIndex == sideIndex); break; }
                        case "Tray": { hasSide = position.Product.TrayShape.sides.FirstOrDefault(fn => fn.sideIndex == sideIndex); break; }
                        case "Case": { hasSide = position.Product.CaseShape.sides.FirstOrDefault(fn => fn.sideIndex == sideIndex); break; }
                        case "Other": { hasSide = position.Product.OtherShape.sides.FirstOrDefault(fn => fn.sideIndex == sideIndex); break; }
                    }

                    if (hasSide is not null)
                    {
                        proportions = hasSide.proportions;
                        faceGeometry = new GeometryModel3D()
                        {
                            Geometry = new MeshGeometry3D
                            {
                                TriangleIndices = hasSide.triangles,
                                TextureCoordinates = hasSide.textures
                            }
                        };
                        // Points are filled in before the mesh is cached, so later faces with the
                        // same key receive a finished mesh. Because the instance is shared,
                        // changing its points affects every face using that key.
                        position.UpdateFacePoints(this);
                        position.SideGeometries.Add(facingTypeIndex.ToString() + merchStyle.Substring(0, 1) + sideIndex.ToString(), (MeshGeometry3D)faceGeometry.Geometry);
                        showImage = position.Planogram.Doc.ShowImages;

                        position.UpdateFaceBrush(this);
                    }
                    else
                    {
                        // The fallback cube takes its proportions from this face's side index.
                        proportions = ThreeDCube.CubeProportions(side); //empty cube
                        faceGeometry = new GeometryModel3D()
                        {
                            Geometry = new MeshGeometry3D
                            {
                                TriangleIndices = ThreeDCube.CubeFaceTriangles(),
                                TextureCoordinates = ThreeDCube.CubeFaceTextures()
                            }
                        };
                        position.UpdateFacePoints(this);
                        position.SideGeometries.Add(facingTypeIndex.ToString() + merchStyle.Substring(0, 1) + sideIndex.ToString(), (MeshGeometry3D)faceGeometry.Geometry);
                        showImage = position.Planogram.Doc.ShowImages;

                        position.UpdateFaceBrush(this);
                    }
                }
            }
        }

        /// <summary>
        /// Selector, bay, fitting or point-of-sale face. Owners of any other type get no geometry,
        /// leaving faceGeometry null.
        /// </summary>
        public ThreeDFaceObj(PhysicalObj obj, int sideIndex, int x, int y, int z) //selector, bay or fitting
        {
            objectOf = obj;
            side = sideIndex;
            xIndex = x;
            yIndex = y;
            zIndex = z;

            if (sideIndex < 0)
            {
                proportions = ThreeDCube.SelectorProportions(sideIndex);
                faceGeometry = new GeometryModel3D()
                {
                    Geometry = new MeshGeometry3D
                    {
                        TriangleIndices = ThreeDCube.SelectorTriangles()
                    }
                };
                obj.UpdateSelectorFacePoints(this);
                // ColourBrush is set after faceGeometry exists, so its setter applies the colour
                // at once.
                if (sideIndex == -1) ColourBrush = new SolidColorBrush(Color.FromArgb(192, 255, 215, 0)); //gold
                else ColourBrush = new SolidColorBrush(Color.FromArgb(208, 0, 0, 128)); //navy
            }
            else
            {
                if (obj is BayObj)
                {
                    var sideBay = obj as BayObj;

                    proportions = ThreeDCube.CubeProportions(sideIndex);
                    faceGeometry = new GeometryModel3D()
                    {
                        Geometry = new MeshGeometry3D
                        {
                            Positions = ThreeDCube.CubeProportions(sideIndex),
                            TriangleIndices = ThreeDCube.CubeFaceTriangles(),
                            TextureCoordinates = ThreeDCube.CubeFaceTextures()
                        }
                    };

                    // Points, then brush, then image source. Applying the image last lets the
                    // FaceImage setter fall back on the brush already set.
                    sideBay.UpdateFacePoints(this);
                    sideBay.UpdateFaceBrush(this);
                    sideBay.UpdateFaceImageSource(this);

                }
                else if (obj is FittingObj)
                {
                    FittingObj sideFitting = obj as FittingObj;

                    proportions = ThreeDCube.CubeProportions(sideIndex);
                    faceGeometry = new GeometryModel3D()
                    {
                        Geometry = new MeshGeometry3D
                        {
                            TriangleIndices = ThreeDCube.CubeFaceTriangles(),
                            TextureCoordinates = ThreeDCube.CubeFaceTextures()
                        }
                    };

                    sideFitting.UpdateFacePoints(this);
                    sideFitting.UpdateFaceBrush(this);
                    sideFitting.UpdateFaceImageSource(this);
                }
                else if (obj is PointOfSaleObj)
                {
                    PointOfSaleObj sideItem = obj as PointOfSaleObj;

                    proportions = ThreeDCube.CubeProportions(sideIndex);
                    faceGeometry = new GeometryModel3D()
                    {
                        Geometry = new MeshGeometry3D
                        {
                            TriangleIndices = ThreeDCube.CubeFaceTriangles(),
                            TextureCoordinates = ThreeDCube.CubeFaceTextures()
                        }
                    };

                    sideItem.UpdateFacePoints(this);
                    sideItem.UpdateFaceBrush(this);
                    sideItem.UpdateFaceImageSource(this);
                }
            }
        }
        /// <summary>
        /// Moving block face, drawn blue with cube proportions for the given side. xIndex is set to
        /// -3 and objectOf stays null.
        /// </summary>
        public ThreeDFaceObj(PlanogramObj planogram, int sideIndex, bool isMovingBlock) //moving block face
        {
            side = sideIndex;
            xIndex = -3;
            proportions = ThreeDCube.CubeProportions(sideIndex);
            faceGeometry = new GeometryModel3D()
            {
                Geometry = new MeshGeometry3D
                {
                    Positions = ThreeDCube.CubeProportions(sideIndex),
                    TriangleIndices = ThreeDCube.CubeFaceTriangles(),
                    TextureCoordinates = ThreeDCube.CubeFaceTextures()
                },
                Material = new DiffuseMaterial(Brushes.Blue)
            };
        }
        /// <summary>
        /// Resizes the moving block to the dragged object. Type 4 is treated as a point-of-sale
        /// item and positions use their peg-drag points. Other types leave the face unchanged.
        /// </summary>
        public void UpdateMovingBlockSize(PhysicalObj obj)
        {
            if (obj.typeIndex == 4) (obj as PointOfSaleObj).UpdateFacePoints(this);
            else if (obj.typeIndex == PhysicalObj.TypeIndexFitting) (obj as FittingObj).UpdateFacePoints(this);
            else if (obj.typeIndex == PhysicalObj.TypeIndexPosition) (obj as PositionObj).UpdatePegDragFacePoints(this);
        }
        /// <summary>
        /// MemberwiseClone shares the brushes, proportions and the mesh itself. Only the
        /// GeometryModel3D is new, and it gets its material from objectOf.UpdateFaceBrush, so
        /// objectOf must be set.
        /// </summary>
        public ThreeDFaceObj Clone()
        {
            ThreeDFaceObj obj = (ThreeDFaceObj)MemberwiseClone();
            obj.faceGeometry = new GeometryModel3D()
            {
                Geometry = faceGeometry.Geometry
            };
            objectOf.UpdateFaceBrush(obj);

            return obj;
        }
    }
}
