/*
 * Part of the SpannerAnimation window: it applies recorded scene changes to WPF 3D models and
 * overlay elements, and plays the frame sequence as a timed animation. Process3DChange takes one
 * Model3DChangeObj and picks its action from the exact, case-sensitive text of its change field.
 * Those actions translate, scale or fade models, add or remove text blocks, recolour faces for
 * highlighting, or show the legend image. PlayAnimation animates the FrameNo property from 0 to
 * the last index of Ani.Frames. Process3DChange reads Ani.Frames[FrameNo] when it handles a
 * "translate y" change, so both halves work off the same frame index.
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
using System.Windows.Media.Animation;


namespace Spanner2
{
    /// <summary>
    /// Interaction logic for SpannerAnimation.xaml
    /// </summary>
    public partial class SpannerAnimation : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Applies a single change to the scene by comparing changeObj.change against a fixed set
        /// of strings. A string that matches none of them does nothing. Every 3D branch works on
        /// changeObj.threeDModel.ui3D.Model and acts only when that model is a Model3DGroup. Text
        /// and legend branches change children of Grid_Animation and Image_HighlightLegend
        /// directly. The Highlight and NoHighlight branches cache the materials they build on
        /// changeObj.highlightMaterial and the bitmaps they build on the product's
        /// highlight.smallImages, so later calls can reuse them.
        /// </summary>
        private void Process3DChange(Model3DChangeObj changeObj)
        {
            // Any exception goes to ProcessError and the rest of this change is skipped.
            // Assignments made before the failure are not undone.
            try
            {
                #region Sort translations

                // Lowercase axis names set an absolute offset. Uppercase axis names further down
                // add to the current offset instead.
                if (changeObj.change == "translate x")
                {
                    // Translation is applied only to a Model3DGroup. For any other model type this
                    // change is ignored.
                    if (changeObj.threeDModel.ui3D.Model is Model3DGroup)
                    {
                        Model3DGroup group = changeObj.threeDModel.ui3D.Model as Model3DGroup;


                        Transform3DGroup group3Dt;
                        // An existing Transform3DGroup is reused. If the group holds some other
                        // kind of transform, that transform is replaced by a new, empty
                        // Transform3DGroup.
                        if (group.Transform != null && group.Transform is Transform3DGroup)
                            group3Dt = (Transform3DGroup)group.Transform;
                        else
                        {
                            group3Dt = new Transform3DGroup();
                            group.Transform = group3Dt;
                        }
                        // Only the first TranslateTransform3D in the group is used. Reusing it
                        // means repeated changes update one offset rather than stacking new
                        // translations.
                        TranslateTransform3D trans3D = group3Dt.Children.OfType<TranslateTransform3D>().FirstOrDefault();
                        if (trans3D == null)
                        {
                            trans3D = new TranslateTransform3D();
                            group3Dt.Children.Add(trans3D);
                        }

                        // Absolute assignment: the previous X offset is overwritten, so replaying
                        // the same change gives the same position.
                        trans3D.OffsetX = changeObj.d1;


                    }
                }
                else if (changeObj.change == "translate y")
                {
                    if (changeObj.threeDModel.ui3D.Model is Model3DGroup)
                    {
                        Model3DGroup group = changeObj.threeDModel.ui3D.Model as Model3DGroup;


                        Transform3DGroup group3Dt;
                        if (group.Transform != null && group.Transform is Transform3DGroup)
                            group3Dt = (Transform3DGroup)group.Transform;
                        else
                        {
                            group3Dt = new Transform3DGroup();
                            group.Transform = group3Dt;
                        }
                        TranslateTransform3D trans3D = group3Dt.Children.OfType<TranslateTransform3D>().FirstOrDefault();
                        if (trans3D == null)
                        {
                            trans3D = new TranslateTransform3D();
                            group3Dt.Children.Add(trans3D);
                        }

                        // If the current frame also scales this model's height, the Y offset is
                        // divided by that scale value. For example, d1 = 0.6 with a scale height
                        // of 2 gives OffsetY = 0.3. The scale change is located with First, so
                        // only the first matching entry counts.
                        if (Ani.Frames[FrameNo].toChange.Any(c => c.threeDModel == changeObj.threeDModel && c.change == "scale height"))
                            trans3D.OffsetY = changeObj.d1 / Ani.Frames[FrameNo].toChange.First(c => c.threeDModel == changeObj.threeDModel && c.change == "scale height").d1;
                        else
                            trans3D.OffsetY = changeObj.d1;


                    }
                }
                else if (changeObj.change == "translate z")
                {
                    if (changeObj.threeDModel.ui3D.Model is Model3DGroup)
                    {
                        Model3DGroup group = changeObj.threeDModel.ui3D.Model as Model3DGroup;


                        Transform3DGroup group3Dt;
                        if (group.Transform != null && group.Transform is Transform3DGroup)
                            group3Dt = (Transform3DGroup)group.Transform;
                        else
                        {
                            group3Dt = new Transform3DGroup();
                            group.Transform = group3Dt;
                        }
                        TranslateTransform3D trans3D = group3Dt.Children.OfType<TranslateTransform3D>().FirstOrDefault();
                        if (trans3D == null)
                        {
                            trans3D = new TranslateTransform3D();
                            group3Dt.Children.Add(trans3D);
                        }

                        // Same pattern as the X case: the Z offset is replaced, not accumulated.
                        trans3D.OffsetZ = changeObj.d1;


                    }
                }
                else if (changeObj.change == "translate X")
                {
                    if (changeObj.threeDModel.ui3D.Model is Model3DGroup)
                    {
                        Model3DGroup group = changeObj.threeDModel.ui3D.Model as Model3DGroup;


                        Transform3DGroup group3Dt;
                        if (group.Transform != null && group.Transform is Transform3DGroup)
                            group3Dt = (Transform3DGroup)group.Transform;
                        else
                        {
                            group3Dt = new Transform3DGroup();
                            group.Transform = group3Dt;
                        }
                        TranslateTransform3D trans3D = group3Dt.Children.OfType<TranslateTransform3D>().FirstOrDefault();
                        if (trans3D == null)
                        {
                            trans3D = new TranslateTransform3D();
                            group3Dt.Children.Add(trans3D);
                        }

                        // Relative move: the offset grows on every call. For example, OffsetX 0.2
                        // with d1 0.05 becomes 0.25, and applying the same change twice gives 0.3.
                        trans3D.OffsetX += changeObj.d1;


                    }
                }
                else if (changeObj.change == "translate Y")
                {
                    if (changeObj.threeDModel.ui3D.Model is Model3DGroup)
                    {
                        Model3DGroup group = changeObj.threeDModel.ui3D.Model as Model3DGroup;


                        Transform3DGroup group3Dt;
                        if (group.Transform != null && group.Transform is Transform3DGroup)
                            group3Dt = (Transform3DGroup)group.Transform;
                        else
                        {
                            group3Dt = new Transform3DGroup();
                            group.Transform = group3Dt;
                        }
                        TranslateTransform3D trans3D = group3Dt.Children.OfType<TranslateTransform3D>().FirstOrDefault();
                        if (trans3D == null)
                        {
                            trans3D = new TranslateTransform3D();
                            group3Dt.Children.Add(trans3D);
                        }

                        // Adds d1 to the current Y offset. Unlike the absolute "translate y", this
                        // ignores any height scale in the frame.
                        trans3D.OffsetY += changeObj.d1;


                    }
                }
                else if (changeObj.change == "translate Z")
                {
                    if (changeObj.threeDModel.ui3D.Model is Model3DGroup)
                    {
                        Model3DGroup group = changeObj.threeDModel.ui3D.Model as Model3DGroup;


                        Transform3DGroup group3Dt;
                        if (group.Transform != null && group.Transform is Transform3DGroup)
                            group3Dt = (Transform3DGroup)group.Transform;
                        else
                        {
                            group3Dt = new Transform3DGroup();
                            group.Transform = group3Dt;
                        }
                        TranslateTransform3D trans3D = group3Dt.Children.OfType<TranslateTransform3D>().FirstOrDefault();
                        if (trans3D == null)
                        {
                            trans3D = new TranslateTransform3D();
                            group3Dt.Children.Add(trans3D);
                        }

                        // Adds d1 to the current Z offset, so the result depends on how many times
                        // this change has run.
                        trans3D.OffsetZ += changeObj.d1;


                    }
                }
                #endregion
                #region Sort position
                else if (changeObj.change == "position z")
                {
                    // Unlike the translate branches, this one creates nothing. It sets OffsetZ
                    // only when the model already has a Transform3DGroup with a
                    // TranslateTransform3D in it.
                    if (changeObj.threeDModel.ui3D.Model is Model3DGroup)
                    {
                        Model3DGroup model3DGroup = changeObj.threeDModel.ui3D.Model as Model3DGroup;

                        if (model3DGroup.Transform != null && model3DGroup.Transform is Transform3DGroup)
                        {
                            Transform3DGroup translateGroup =
                                (model3DGroup.Transform as Transform3DGroup);
                            TranslateTransform3D translate =
                                translateGroup.Children.OfType<TranslateTransform3D>().FirstOrDefault();

                            if (translate != null)
                                translate.OffsetZ = changeObj.d1;


                        }

                    }
                }
                #endregion
                #region Add & remove text (incl opacity)

                else if (changeObj.change == "Add Text")
                {
                    // The Contains check means a text block that is already shown is not added a
                    // second time.
                    if (changeObj.textBlock != null && !Grid_Animation.Children.Contains(changeObj.textBlock))
                        Grid_Animation.Children.Add(changeObj.textBlock);
                }
                else if (changeObj.change == "Remove Text")
                {
                    // Removes the text block only if it is currently a child of the grid. A null
                    // or absent block is ignored.
                    if (changeObj.textBlock != null && Grid_Animation.Children.Contains(changeObj.textBlock))
                        Grid_Animation.Children.Remove(changeObj.textBlock);
                }
                else if (changeObj.change == "Text Opacity")
                {
                    // Opacity is changed only for a text block currently shown in the grid.
                    // Otherwise d1 is ignored.
                    if (changeObj.textBlock != null && Grid_Animation.Children.Contains(changeObj.textBlock))
                        changeObj.textBlock.Opacity = changeObj.d1;
                }
                else if (changeObj.change == "opacity")
                {
                    // An empty faces list does nothing. The first face's objectOf decides which
                    // path all the faces take.
                    if (changeObj.faces.Count > 0)
                    {
                        // Text objects are faded through the materials of the models already
                        // present in the frame, not through their face records.
                        if (changeObj.faces[0].objectOf.typeIndex == (int)ObjectOf3DImageIndex.Text)
                        {
                            // Collects every GeometryModel3D inside Model3DGroups belonging to the
                            // same object. ToList fixes the set before materials are replaced.
                            foreach (GeometryModel3D model in frameExistingModels.Where(m => m.objectOf == changeObj.faces[0].objectOf && m.ui3D?.Model is Model3DGroup).SelectMany(i => ((Model3DGroup)i.ui3D.Model).Children.OfType<GeometryModel3D>()).ToList())
                            {
                                if (model.Material is DiffuseMaterial)
                                {
                                    DiffuseMaterial diffMr = (DiffuseMaterial)model.Material;
                                    if (diffMr.Brush is ImageBrush)
                                    {
                                        // A new ImageBrush is built that carries only the image
                                        // source, so the brush that was there before is left
                                        // unchanged. Other settings of the old brush are not
                                        // carried over.
                                        ImageBrush imgBr = new ImageBrush(((ImageBrush)diffMr.Brush).ImageSource);
                                        imgBr.Opacity = changeObj.d1;

                                        model.Material = new DiffuseMaterial(imgBr);
                                    }
                                }
                            }
                        }
                        else
                        {
                            //colours
                            foreach (var face in changeObj.faces)
                            {
                                // ShowImage picks which property is faded: FaceImage when it is
                                // true, FaceBrush otherwise.
                                if (face.ShowImage)
                                {
                                    // A frozen Freezable cannot be modified, so a null or frozen
                                    // FaceImage is replaced by a modifiable clone before its
                                    // opacity is set.
                                    if (face.FaceImage == null || face.FaceImage.IsFrozen)
                                    {
                                        // The donor is the first face with an image, searched
                                        // across all face lists of the object once they are
                                        // flattened. If no face has one, this face is left
                                        // unchanged.
                                        var faceWithFaceImage = face.objectOf.threeDFaces.SelectMany(m => m).FirstOrDefault(f => f.FaceImage != null);
                                        if (faceWithFaceImage != null)
                                        {
                                            face.FaceImage = faceWithFaceImage.FaceImage.Clone();
                                            face.FaceImage.Opacity = changeObj.d1;
                                        }

                                    }
                                    else
                                    {
                                        // If this face still holds the donor's image instance,
                                        // changing it in place would fade every face that shares
                                        // it. So it is cloned first, and the opacity is set on the
                                        // copy.
                                        if (face.FaceImage == face.objectOf.threeDFaces.SelectMany(m => m).FirstOrDefault(f => f.FaceImage != null).FaceImage)
                                        {
                                            face.FaceImage = face.objectOf.threeDFaces.SelectMany(m => m).FirstOrDefault(f => f.FaceImage != null).FaceImage.Clone();
                                            face.FaceImage.Opacity = changeObj.d1;
                                        }
                                        else
                                            face.FaceImage.Opacity = changeObj.d1;
                                    }
                                }
                                else
                                {
                                    // Same logic as the image path, applied to FaceBrush: clone
                                    // when null or frozen, clone when shared with the donor,
                                    // otherwise set the opacity directly.
                                    if (face.FaceBrush == null || face.FaceBrush.IsFrozen)
                                    {
                                        var faceWithFaceBrush = face.objectOf.threeDFaces.SelectMany(m => m).FirstOrDefault(f => f.FaceBrush != null);
                                        if (faceWithFaceBrush != null)
                                        {
                                            face.FaceBrush = faceWithFaceBrush.FaceBrush.Clone();
                                            face.FaceBrush.Opacity = changeObj.d1;
                                        }

                                    }
                                    else
                                    {
                                        if (face.FaceBrush == face.objectOf.threeDFaces.SelectMany(m => m).FirstOrDefault(f => f.FaceBrush != null).FaceBrush)
                                        {
                                            face.FaceBrush = face.objectOf.threeDFaces.SelectMany(m => m).FirstOrDefault(f => f.FaceBrush != null).FaceBrush.Clone();
                                            face.FaceBrush.Opacity = changeObj.d1;
                                        }
                                        else
                                            face.FaceBrush.Opacity = changeObj.d1;
                                    }
                                }
                            }
                        }

                    }
                }
                else if (changeObj.change == "model opacity")
                {
                    // Fades the whole model by rebuilding its children with new, semi-transparent
                    // image brushes.
                    if (changeObj.threeDModel.ui3D.Model is Model3DGroup)
                    {
                        Model3DGroup model3DGroup = changeObj.threeDModel.ui3D.Model as Model3DGroup;
                        // The children are copied to a list before Clear, so the loop below still
                        // has them once the group is empty.
                        var children = model3DGroup.Children.OfType<GeometryModel3D>().ToList();

                        // Clear the existing models and then reapply the opacity.
                        model3DGroup.Children.Clear();

                        // Only children whose material is a DiffuseMaterial with an ImageBrush are
                        // added back. Any other child stays removed from the group.
                        foreach (GeometryModel3D child in children)
                        {
                            if (child.Material is DiffuseMaterial difmat )
                            {
                                if (difmat.Brush is ImageBrush imgBr)
                                {
                                    ImageBrush newBrush = new ImageBrush(imgBr.ImageSource);
                                    newBrush.Opacity = changeObj.d1;
                                    // The replacement model copies only the Geometry. Other
                                    // settings of the old child are not carried over.
                                    GeometryModel3D model = new GeometryModel3D();
                                    model.Geometry = child.Geometry;
                                    model.Material = new DiffuseMaterial(newBrush);
                                    model3DGroup.Children.Add(model);
                                }
                            }                            
                        }                        
                    }

                }
                #endregion
                #region Scale geometry
                else if (changeObj.change == "scale width" ||
                    changeObj.change == "scale height" ||
                    changeObj.change == "scale depth")
                {
                    // Width, height and depth scaling share one ScaleTransform3D in the model's
                    // Transform3DGroup. That transform is created the first time it is needed.
                    if (changeObj.threeDModel.ui3D.Model is Model3DGroup)
                    {
                        Model3DGroup model3DGroup = changeObj.threeDModel.ui3D.Model as Model3DGroup;

                        Transform3DGroup group3Dt;
                        if (model3DGroup.Transform != null && model3DGroup.Transform is Transform3DGroup)
                            group3Dt = (Transform3DGroup)model3DGroup.Transform;
                        else
                        {
                            group3Dt = new Transform3DGroup();
                            model3DGroup.Transform = group3Dt;
                        }

                        // Only the first ScaleTransform3D is used, so the three axes build up on
                        // one transform across separate changes.
                        ScaleTransform3D scale3Dt = group3Dt.Children.OfType<ScaleTransform3D>().FirstOrDefault();
                        if (scale3Dt == null)
                        {
                            scale3Dt = new ScaleTransform3D();
                            group3Dt.Children.Add(scale3Dt);
                        }

                        // The word after the first space picks the axis. "height" maps to Y,
                        // "width" to X, and anything else, including "depth", to Z.
                        switch (changeObj.change.Split(" ")[1])
                        {
                            case "height":
                                scale3Dt.ScaleY = changeObj.d1;
                                // The scale centre is the object's coordinate divided by 1000. For
                                // example, objectOf.Y = 1500 gives CenterY = 1.5, so scaling
                                // happens about that point and not about the origin.
                                scale3Dt.CenterY = changeObj.threeDModel.objectOf.Y / 1000;
                                break;
                            case "width":
                                scale3Dt.ScaleX = changeObj.d1;
                                // Width scaling is centred on the object's X coordinate divided by
                                // 1000.
                                scale3Dt.CenterX = changeObj.threeDModel.objectOf.X / 1000;
                                break;
                            default:
                                scale3Dt.ScaleZ = changeObj.d1;
                                // The default case handles depth, centred on the object's Z
                                // coordinate divided by 1000.
                                scale3Dt.CenterZ = changeObj.threeDModel.objectOf.Z / 1000;
                                break;
                        }

                    }
                }
                #endregion
                #region Sort highlighting, colours,
                else if (changeObj.change == "face brush")
                {
                    foreach (var face in changeObj.faces)
                    {
                        // Each face is recoloured by UpdateBayFittingFaceBrush using the fill
                        // colour and border colour from this change.
                        UpdateBayFittingFaceBrush(face, changeObj.colour, changeObj.borderColour);
                    }

                }
                else if (changeObj.change == "Highlight" && changeObj.indx > -1 && !String.IsNullOrEmpty(changeObj.reference))
                {

                    // Reached only when indx is not negative and reference is not empty. Each item
                    // pairs a face record (Item1) with the list of models (Item2) that receive the
                    // highlight material.
                    var geometriesOfClassValue = CurrentGeometriesOfClassValue(changeObj.indx, changeObj.reference);
                    foreach (var geoList in geometriesOfClassValue)
                    {
                        // If objectOf is not a PositionObj, the cast gives null and reading
                        // Product throws. The catch below then reports the error and ends the
                        // whole change.
                        ProductObj nestedProduct = (geoList.Item1.objectOf as PositionObj).Product;
                        string key;
                        // The cache key joins a merch-style value to the face side. Front faces
                        // use CapMerchStyle, side faces use SideCapMerchStyle, and all others use
                        // MerchStyle.
                        switch (geoList.Item1.facingType)
                        {
                            case (int)FacingTypeIndex.Front:
                                key = (geoList.Item1.objectOf as PositionObj).CapMerchStyle + geoList.Item1.side;
                                break;
                            case (int)FacingTypeIndex.Side:
                                key = (geoList.Item1.objectOf as PositionObj).SideCapMerchStyle + geoList.Item1.side;
                                break;
                            default:
                                key = (geoList.Item1.objectOf as PositionObj).MerchStyle + geoList.Item1.side;
                                break;
                        }



                        // Materials are cached per change object under "productID_key". Faces of
                        // the same product with the same key then share one material instance.
                        if (changeObj.highlightMaterial == null)
                            changeObj.highlightMaterial = new Dictionary<string, Material>();

                        // With no FaceImageSource, the bitmap is taken from the face brush
                        // instead. If the brush has no BitmapSource, the models are left
                        // unchanged.
                        if (geoList.Item1.FaceImageSource == null)
                        {
                            if (geoList.Item1.FaceBrush != null && geoList.Item1.FaceBrush.ImageSource is BitmapSource)
                            {
                                ImageBrush brush = geoList.Item1.FaceBrush;
                                if (brush != null && brush.ImageSource != null)
                                {
                                    if (brush.ImageSource is System.Windows.Media.Imaging.BitmapSource _bitmap)
                                    {

                                        #region Old method
                                        //set highlight material
                                        if (changeObj.highlightMaterial.ContainsKey(nestedProduct.ID + "_" + key))
                                        {
                                            //set the material found into this model
                                            geoList.Item2.ForEach(g => g.Material = changeObj.highlightMaterial[nestedProduct.ID + "_" + key]);
                                        }
                                        else if (nestedProduct.highlight.smallImages.ContainsKey(key))
                                        {
                                            // A reduced bitmap already stored for this key is
                                            // reused. It is tinted by ColourProportion using the
                                            // change's colour and d1.
                                            var tempBitmap = nestedProduct.highlight.smallImages[key];
                                            Material newMat = new DiffuseMaterial(new ImageBrush(ImageManipulation.ColourProportion(tempBitmap, changeObj.colour, changeObj.d1)));

                                            changeObj.highlightMaterial.Add(nestedProduct.ID + "_" + key, newMat);

                                            //set the material found into this model
                                            geoList.Item2.ForEach(g => g.Material = newMat);
                                        }
                                        else
                                        {
                                            // The first time a key is seen, a reduced copy of the
                                            // brush bitmap is made and stored on the product.
                                            // Later changes for the same key reuse it.
                                            var tempBitmap = ImageManipulation.HighlightSizeImage(_bitmap);

                                            nestedProduct.highlight.smallImages.Add(key, tempBitmap);
                                            Material newMat = new DiffuseMaterial(new ImageBrush(ImageManipulation.ColourProportion(tempBitmap, changeObj.colour, changeObj.d1)));

                                            changeObj.highlightMaterial.Add(nestedProduct.ID + "_" + key, newMat);

                                            //set the material found into this model
                                            geoList.Item2.ForEach(g => g.Material = newMat);
                                        }
                                        #endregion
                                    }
                                }
                            }
                        }
                        else if (changeObj.d1 < 0.0001)
                        {
                            //no highlighting, so set back to image

                            DiffuseMaterial material = new DiffuseMaterial(new ImageBrush(geoList.Item1.FaceImageSource));
                            // A d1 below 0.0001 counts as no highlight. The original face image is
                            // restored through a new material, and the material cache is bypassed.
                            geoList.Item2.ForEach(g => g.Material = material);
                        }
                        else
                        {
                            // The reduced bitmap comes from the product's highlight cache if it is
                            // there. Otherwise it is resized from the product image for this key,
                            // or from the face image.
                            BitmapSource tempBitmap;
                            if (nestedProduct.highlight.smallImages.ContainsKey(key))
                            {
                                //Use image already created in highlight images
                                tempBitmap = nestedProduct.highlight.smallImages[key];
                            }
                            else if (nestedProduct.Images.ContainsKey(key))
                            {
                                // Made from the product's stored image. In this branch the result
                                // is not added to smallImages, so it is rebuilt on each call.
                                tempBitmap = ImageManipulation.HighlightSizeImage(nestedProduct.Images[key]);
                            }
                            else
                            {
                                // The face image is the last fallback, and its reduced copy is
                                // cached so later calls find it.
                                tempBitmap = ImageManipulation.HighlightSizeImage(geoList.Item1.FaceImageSource);
                                nestedProduct.highlight.smallImages.Add(key, tempBitmap);
                            }

                            // The cache key leaves out colour and d1. Once a material exists for a
                            // product and key, it is reused for every later face with that key on
                            // this change object.
                            if (changeObj.highlightMaterial.ContainsKey(nestedProduct.ID + "_" + key))
                            {
                                //set the material found into this model
                                geoList.Item2.ForEach(g => g.Material = changeObj.highlightMaterial[nestedProduct.ID + "_" + key]);
                            }
                            else
                            {
                                DiffuseMaterial newMat = new DiffuseMaterial(
                                    new ImageBrush(ImageManipulation.ColourProportion(tempBitmap, changeObj.colour, changeObj.d1)));

                                changeObj.highlightMaterial.Add(nestedProduct.ID + "_" + key, newMat);

                                geoList.Item2.ForEach(g => g.Material = newMat);
                            }

                        }
                    }
                }
                else if (changeObj.change == "NoHighlight" && changeObj.indx > -1 && !String.IsNullOrEmpty(changeObj.reference))
                {

                    // The reverse of Highlight: the matching geometries are greyed in proportion
                    // to d1 and not tinted with a colour.
                    var geometriesOfClassValue = CurrentGeometriesOfNoClassValue(changeObj.indx, changeObj.reference);
                    foreach (var geoList in geometriesOfClassValue)
                    {
                        ProductObj nestedProduct = (geoList.Item1.objectOf as PositionObj).Product;
                        string key;
                        // Here the key depends on the facing type (Tray, Case, Other, or Unit for
                        // anything else) plus the side, not on merch style.
                        switch (geoList.Item1.facingType)
                        {
                            case (int)FacingTypeIndex.Tray:
                                key = "Tray" + geoList.Item1.side;
                                break;
                            case (int)FacingTypeIndex.Case:
                                key = "Case" + geoList.Item1.side;
                                break;
                            case (int)FacingTypeIndex.Other:
                                key = "Other" + geoList.Item1.side;
                                break;
                            default:
                                key = "Unit" + geoList.Item1.side;
                                break;
                        }

                        if (changeObj.highlightMaterial == null)
                            changeObj.highlightMaterial = new Dictionary<string, Material>();

                        if (geoList.Item1.FaceImageSource == null)
                        {
                            if (geoList.Item1.FaceBrush != null && geoList.Item1.FaceBrush.ImageSource is BitmapSource)
                            {
                                ImageBrush brush = geoList.Item1.FaceBrush;
                                if (brush != null && brush.ImageSource != null)
                                {
                                    if (brush.ImageSource is BitmapSource _bitmap)
                                    {

                                        #region Old method
                                        //set highlight material
                                        if (changeObj.highlightMaterial.ContainsKey(nestedProduct.ID + "_" + key))
                                        {
                                            //set the material found into this model
                                            geoList.Item2.ForEach(g => g.Material = changeObj.highlightMaterial[nestedProduct.ID + "_" + key]);
                                        }
                                        else
                                        {
                                            // GrayProportion is applied to the full brush bitmap.
                                            // This branch does not shrink it or store it in
                                            // smallImages.
                                            var tempBitmap = ImageManipulation.GrayProportion(_bitmap, changeObj.d1);

                                            Material newMat = new DiffuseMaterial(new ImageBrush(tempBitmap));

                                            changeObj.highlightMaterial.Add(nestedProduct.ID + "_" + key, newMat);

                                            //set the material found into this model
                                            geoList.Item2.ForEach(g => g.Material = newMat);
                                        }
                                        #endregion
                                    }
                                }
                            }
                        }
                        else if (changeObj.d1 < 0.0001)
                        {
                            //no highlighting, so set back to image

                            DiffuseMaterial material = new DiffuseMaterial(new ImageBrush(geoList.Item1.FaceImageSource));
                            // A near-zero d1 restores the original face image material and skips
                            // greying altogether.
                            geoList.Item2.ForEach(g => g.Material = material);
                        }
                        else
                        {
                            // The reduced bitmap comes from the same three sources as in
                            // Highlight. Here the result is cached in every case, including the
                            // product-image case.
                            BitmapSource tempBmp;
                            if (nestedProduct.highlight.smallImages.ContainsKey(key))
                            {
                                tempBmp = nestedProduct.highlight.smallImages[key];
                            }
                            else if (nestedProduct.Images.ContainsKey(key))
                            {
                                tempBmp = ImageManipulation.HighlightSizeImage(nestedProduct.Images[key]);
                                nestedProduct.highlight.smallImages.Add(key, tempBmp);
                            }
                            else
                            {
                                tempBmp = ImageManipulation.HighlightSizeImage(geoList.Item1.FaceImageSource);
                                nestedProduct.highlight.smallImages.Add(key, tempBmp);
                            }
                            if (nestedProduct.highlight.smallImages.ContainsKey(key))
                            {
                                // Orientation is reduced modulo 4. For example, 6 gives 2, which
                                // adds the suffix "_2" to the key and uses Rotate180. A negative
                                // Orientation gives a negative remainder, which matches no case
                                // below, so the bitmap is stored without rotation under that
                                // suffix.
                                int newOrientation = (geoList.Item1.objectOf as PositionObj).Orientation % 4;

                                if (newOrientation != 0)
                                {
                                    // The orientation suffix keeps rotated bitmaps and their
                                    // materials apart from the unrotated ones stored under the
                                    // base key.
                                    key = key + "_" + newOrientation;
                                    if (nestedProduct.highlight.smallImages.ContainsKey(key))
                                        tempBmp = nestedProduct.highlight.smallImages[key];
                                    else
                                    {
                                        // 1, 2 and 3 map to 90, 180 and 270 degree rotations. The
                                        // rotated bitmap is cached so each orientation is computed
                                        // only once per product and key.
                                        switch (newOrientation)
                                        {
                                            case 1:
                                                tempBmp = ImageManipulation.Rotate90(tempBmp);
                                                break;
                                            case 2:
                                                tempBmp = ImageManipulation.Rotate180(tempBmp);
                                                break;
                                            case 3:
                                                tempBmp = ImageManipulation.Rotate270(tempBmp);
                                                break;
                                        }
                                        nestedProduct.highlight.smallImages.Add(key, tempBmp);
                                    }
                                }

                                // The material lookup uses the key after the orientation suffix
                                // has been added, so every orientation has its own cached grey
                                // material.
                                if (changeObj.highlightMaterial.ContainsKey(nestedProduct.ID + "_" + key))
                                {
                                    //set the material found into this model
                                    geoList.Item2.ForEach(g => g.Material = changeObj.highlightMaterial[nestedProduct.ID + "_" + key]);
                                }
                                else
                                {
                                    // The grey level follows d1. The greyed bitmap is wrapped in a
                                    // new brush and material, and these go into the cache.
                                    var im = new ImageBrush(ImageManipulation.GrayProportion(tempBmp, changeObj.d1));
                                    DiffuseMaterial newMat = new DiffuseMaterial(im);

                                    changeObj.highlightMaterial.Add(nestedProduct.ID + "_" + key, newMat);
                                    geoList.Item2.ForEach(g => g.Material = newMat);
                                }
                            }

                        }
                    }
                }
                else if (changeObj.change == "AddLegend")
                {
                    // A null legend image makes AddLegend do nothing.
                    if (changeObj.legendImage != null)
                    {
                        Image_HighlightLegend.Source = changeObj.legendImage;
                        // The Image element takes the size of the legend image's own Height and
                        // Width.
                        Image_HighlightLegend.Height = changeObj.legendImage.Height;
                        Image_HighlightLegend.Width = changeObj.legendImage.Width;

                        // The legend goes to the top when reference contains "|top|". Otherwise,
                        // including when reference is null or empty, it goes to the bottom.
                        if (!String.IsNullOrEmpty(changeObj.reference) && changeObj.reference.Contains("|top|"))
                            Image_HighlightLegend.VerticalAlignment = VerticalAlignment.Top;
                        else
                            Image_HighlightLegend.VerticalAlignment = VerticalAlignment.Bottom;

                    }
                }
                else if (changeObj.change == "RemoveLegend")
                {
                    // Clearing Source hides the legend. Its size, alignment and opacity stay as
                    // they are for the next AddLegend.
                    Image_HighlightLegend.Source = null;
                }
                else if (changeObj.change == "LegendOpacity")
                {
                    // Opacity changes only while a legend is shown. Once the source has been
                    // cleared, this change is ignored.
                    if (Image_HighlightLegend.Source != null)
                    {
                        Image_HighlightLegend.Opacity = changeObj.d1;
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Failures go to the shared error handler and are not thrown to the caller.
                MainWindow.SharedApp.ProcessError(ex);
            }
        }


        /// <summary>
        /// Builds and starts a storyboard that moves FrameNo through every frame index.
        /// durationMultipler scales the playback time: at 1, the sequence runs at 30 frames per
        /// second.
        /// </summary>
        private void PlayAnimation(double durationMultipler)
        {
            try
            {
                // The viewport is rendered before any frame values are reset or animated.
                RenderViewport3D();

                // Invoke is synchronous. Queuing SetStart at SystemIdle lets pending work at
                // higher priority run first, and the call returns only after SetStart has
                // finished.
                Dispatcher.Invoke(() => SetStart(), System.Windows.Threading.DispatcherPriority.SystemIdle);

                // From 0 to Count - 1 covers every frame index once. With a single frame, From and
                // To would both be 0.
                Int32Animation animation = new Int32Animation();
                animation.From = 0;
                animation.To = Ani.Frames.Count - 1;
                // Duration in milliseconds is durationMultipler × 1000 × frame count ÷ 30. For
                // example, 90 frames at multiplier 1 give 3000 ms, and at multiplier 2 give 6000
                // ms.
                animation.Duration = TimeSpan.FromMilliseconds(durationMultipler * 1000 * Ani.Frames.Count / 30);

                Storyboard.SetTarget(animation, this);
                // The animation targets this window's FrameNo property by name, so renaming that
                // property changes the path here as well.
                Storyboard.SetTargetProperty(animation, new PropertyPath(nameof(FrameNo)));

                // Create the storyboard.
                storyboard = new Storyboard()
                {
                    Children = { animation },
                    Duration = animation.Duration

                };
                // The new storyboard is kept in the storyboard field before it starts, replacing
                // any earlier one held there.
                storyboard.Begin();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Starts playback at normal speed when the Play button is clicked.
        /// </summary>
        private void Button_PlayAnimation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Playback needs at least two frames. With zero or one frame, the click does
                // nothing.
                if (Ani.Frames.Count > 1)
                    PlayAnimation(1);
            }
            catch (Exception ex)
            {
                // Errors from starting playback are reported through the shared handler, just like
                // those inside PlayAnimation.
                MainWindow.SharedApp.ProcessError(ex);

            }
        }


    }

}
