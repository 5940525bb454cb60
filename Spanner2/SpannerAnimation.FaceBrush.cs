using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Spanner2;

/// <summary>
/// Interaction logic for SpannerAnimation.xaml
/// </summary>
public partial class SpannerAnimation : Window, INotifyPropertyChanged
{
    List<ThreeDModelObj> frameExistingModels; //the existing 3D models corresponding to the current frame on timeline, incl. when no timeline exists

    /// <summary>
    /// updates the FaceBrush of face to correspond to faceColour and faceBorder 
    /// </summary>
    /// <param name="face"></param>
    /// <param name="faceColour"></param>
    /// <param name="faceBorder"></param>
    private void UpdateBayFittingFaceBrush(ThreeDFaceObj face, Color faceColour, Color faceBorder)
    {
        // Only sides 1 to 6 get a brush. Any other side value leaves FaceBrush untouched.
        if (face.side > 0 && face.side < 7)
        {
            int height = 0, width = 0;

            // Sizes are stored in thousandths and divided by 1000 here. For a bay, the yIndex 1
            // face takes the height above the base, and the other faces take the base height. For
            // a fitting, the yIndex 1 face takes the riser. The Max keeps the yIndex 1 face at
            // least 1 high, so the bitmap never gets a zero height.
            var objHight = face.objectOf.typeIndex == PhysicalObj.TypeIndexBay ? face.yIndex == 1 ? System.Math.Max(1d, (face.objectOf.Height - ((BayObj)face.objectOf).BaseHeight) / 1000d) : ((BayObj)face.objectOf).BaseHeight / 1000d
                                                        : face.yIndex == 1 ? System.Math.Max(1d, ((FittingObj)face.objectOf).Riser / 1000d) : face.objectOf.Height / 1000d;
            // On the yIndex 1 face a bay's depth is its thickness, floored at 1 after scaling, so
            // it never truncates to 0. A fitting's depth there is a fixed 4.
            var objDepth = face.objectOf.typeIndex == PhysicalObj.TypeIndexBay ? face.yIndex == 1 ? System.Math.Max(1d, ((BayObj)face.objectOf).Thickness / 1000d) : face.objectOf.Depth / 1000d
                                                        : face.yIndex == 1 ? 4d : face.objectOf.Depth / 1000d;

            switch (face.side)
            {
                case 1:
                case 6:
                    // Min caps at int.MaxValue before the cast, so a huge size does not overflow
                    // to a negative int.
                    width = (int)System.Math.Min(int.MaxValue, face.objectOf.Width / 1000d);
                    height = (int)System.Math.Min(int.MaxValue, objHight);
                    break;
                case 2:
                case 5:

                    width = (int)System.Math.Min(int.MaxValue, objDepth);
                    height = (int)System.Math.Min(int.MaxValue, objHight);
                    break;
                case 3:
                case 4:
                    // Width / 1000 may be integer division, while sides 1 and 6 divide by 1000d.
                    // Both truncate toward zero, and sizes under 1000 give a width of 0.
                    width = (int)System.Math.Min(int.MaxValue, face.objectOf.Width / 1000);
                    height = (int)System.Math.Min(int.MaxValue, objDepth);
                    break;
            }


            face.FaceBrush =
                            new ImageBrush()
                            {
                                ImageSource = FaceBrusher.FaceBitmapSource(faceColour, faceBorder, (int)(face.objectOf.BorderThickness/1000d), width, height)
                            };
        }

    }

    /// <summary>
    /// returns a list of geometries with faces. geometries are grouped based on their (masterType, part and material)
    /// </summary>
    /// <param name="threeDModels"></param>
    /// <returns></returns>
    List<Tuple<ThreeDFaceObj, List<GeometryModel3D>>> GeometriesAndFaces(IEnumerable<ThreeDModelObj> threeDModels)
    {
        List<Tuple<ThreeDFaceObj, List<GeometryModel3D>>> currentGeomsOfClassValue = new();
        threeDModels
            .Select(mdl =>
            {
                return new
                {
                    objType = mdl.objectOf, //(Part|Material|MasterType)Obj
                    m3d = ((Model3DGroup)mdl.ui3D.Model).Children.OfType<GeometryModel3D>().ToList(),
                    fcs = mdl.objectOf.threeDFaces.SelectMany(lst => lst.Select(fc => fc)).Where(fc => fc.facingType > -1).ToList()
                };
            })
            .ToList()
            .ForEach(ogf => currentGeomsOfClassValue.AddRange(ogf.fcs.GroupJoin(ogf.m3d, f => f.faceGeometry.Geometry, g => g.Geometry, (f, g) => new Tuple<ThreeDFaceObj, List<GeometryModel3D>>(f, g.ToList())).Where(tpl => tpl.Item2.Count > 0)));
        return currentGeomsOfClassValue;
    }


    /// <summary>
    /// data about 3D faces of parents(Product) with classIndx==classValue
    /// </summary>
    /// <param name="classIndx"></param>
    /// <param name="classValue"></param>
    /// <returns></returns>
    List<Tuple<ThreeDFaceObj, List<GeometryModel3D>>> CurrentGeometriesOfClassValue(int classIndx, string classValue)
    {
        // The cast to PositionObj assumes every typeIndex 3 object is one. The Model3DGroup check
        // has to come before GeometriesAndFaces, which casts ui3D.Model.
        var threeDModels = frameExistingModels.Where(mdl => mdl.objectOf.typeIndex == PhysicalObj.TypeIndexPosition //product
                                                            && mdl.ui3D.Model is Model3DGroup && ((PositionObj)mdl.objectOf).Product.Classifications[classIndx] == classValue);

        return GeometriesAndFaces(threeDModels);
    }


    /// <summary>
    /// data about 3D faces of parents(Product) WITHOUT classIndx in classes (a string joined by '|') 
    /// </summary>
    /// <param name="classIndx"></param>
    /// <param name="classes"></param>
    /// <returns></returns>
    List<Tuple<ThreeDFaceObj, List<GeometryModel3D>>> CurrentGeometriesOfNoClassValue(int classIndx, string classes)
    {
        // Split on '|' first, then turn each "<pipe>" back into '|', so a class value that itself
        // holds a pipe can still be listed. For example "A|B<pipe>C" gives the two values "A" and
        // "B|C".
        var notThese = classes.Split("|").Select(s => s.Replace("<pipe>", "|")).ToList();
        // A product whose classification is missing from notThese is included, and that covers a
        // null classification.
        var threeDModels = frameExistingModels.Where(mdl => mdl.objectOf.typeIndex == PhysicalObj.TypeIndexPosition //product
                                                            && mdl.ui3D.Model is Model3DGroup && !notThese.Contains(((PositionObj)mdl.objectOf).Product.Classifications[classIndx]));
        return GeometriesAndFaces(threeDModels);
    }

}
