/*
 * Sorts scene entries, assigns depth-sorting values to models, wraps faces in an inactive 3D
 * element, loads packed floor and ceiling textures, and collects this animation's non-null bitmaps
 * under string keys. FileImageTuples builds the shared prefix "A:<index of this animation in
 * doc.Animations>:" and hands it to FacadesImages and BlocksImages. It also prefixes each wall,
 * floor and ceiling entry that ImageTuples returns. The key separators are ":" for the prefix, "#"
 * between facade indices and "@" after a block index, so keys from the three sources have
 * different shapes.
 */
using Spanner2.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using static System.Net.Mime.MediaTypeNames;

namespace Spanner2 {
    public partial class AnimationObj : INotifyPropertyChanged {

        /// <summary>
        /// The first letter is the primary key and the second the tie-breaker, both read from
        /// Item1. A minus before a letter makes that axis descending, so "-YX" sorts Y high to low,
        /// then X low to high. Any other value, including null or empty, falls through to the
        /// shuffle below.
        /// </summary>
        List<Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>>> SortAnimationObjects( List<Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>>> animationObjects, string sorter) {
            if (!string.IsNullOrEmpty(sorter) && sorter == "XY") {
                return animationObjects.OrderBy(fn => fn.Item1.X).ThenBy(fn => fn.Item1.Y).ToList();
            }
            if (!string.IsNullOrEmpty(sorter) && sorter == "YX") {
                return animationObjects.OrderBy(fn => fn.Item1.Y).ThenBy(fn => fn.Item1.X).ToList();
            }
            if (!string.IsNullOrEmpty(sorter) && sorter == "Y-X") {
                return animationObjects.OrderBy(fn => fn.Item1.Y).ThenByDescending(fn => fn.Item1.X).ToList();
            }
            if (!string.IsNullOrEmpty(sorter) && sorter == "-YX") {
                return animationObjects.OrderByDescending(fn => fn.Item1.Y).ThenBy(fn => fn.Item1.X).ToList();
            }
            if (!string.IsNullOrEmpty(sorter) && sorter == "-Y-X") {
                return animationObjects.OrderByDescending(fn => fn.Item1.Y).ThenByDescending(fn => fn.Item1.X).ToList();
            }
            if (!string.IsNullOrEmpty(sorter) && sorter == "X-Y") {
                return animationObjects.OrderBy(fn => fn.Item1.X).ThenByDescending(fn => fn.Item1.Y).ToList();
            }
            if (!string.IsNullOrEmpty(sorter) && sorter == "-XY") {
                return animationObjects.OrderByDescending(fn => fn.Item1.X).ThenBy(fn => fn.Item1.Y).ToList();
            }
            if (!string.IsNullOrEmpty(sorter) && sorter == "-X-Y") {
                return animationObjects.OrderByDescending(fn => fn.Item1.X).ThenByDescending(fn => fn.Item1.Y).ToList();
            }
            // The fixed seed makes the shuffle repeatable. Sorting by X then Y first means each
            // position draws the same random number, whatever order the input list had.
            Random rnd = new Random(1);
            return animationObjects.OrderBy(fn => fn.Item1.X).ThenBy(fn => fn.Item1.Y).Select(obj => new { obj, rnd = rnd.Next() }).OrderBy(fn => fn.rnd).Select(fn => fn.obj).ToList();
        }

        /// <summary>
        /// facingType -1 uses Z2/1000 + 1, and every other model uses the midpoint of Z and Z2
        /// divided by 1000, plus 2. For example, Z=1000 and Z2=3000 give 0.5 + 1.5 + 2 = 4; with
        /// facingType -1, the same box gives 3 + 1 = 4.
        /// </summary>
        public void SetPointOfSaleSortingZ(List<ThreeDModelObj> threeDModels) {
            foreach (ThreeDModelObj threeDModel in threeDModels) {
                if (threeDModel.facingType == -1) {
                    threeDModel.sortingZ = (threeDModel.objectOf.encapsulate.Z2 / 1000d) +1d;
                } else {
                    threeDModel.sortingZ = (threeDModel.objectOf.encapsulate.Z / 2000d) + (threeDModel.objectOf.encapsulate.Z2 / 2000d) +2d;
                }
            }
        }
        /// <summary>
        /// Each face's faceGeometry becomes a child of one new Model3DGroup, kept in list order; an
        /// empty list yields an element with an empty group.
        /// </summary>
        public System.Windows.Media.Media3D.ModelUIElement3D InactiveModelFromFaces(List<ThreeDFaceObj> model3D) {
            System.Windows.Media.Media3D.ModelUIElement3D a = new System.Windows.Media.Media3D.ModelUIElement3D();
            a.Model = new System.Windows.Media.Media3D.Model3DGroup();
            foreach (ThreeDFaceObj item in model3D) {
                ((System.Windows.Media.Media3D.Model3DGroup)a.Model).Children.Add(item.faceGeometry);
            }
            return a;
        }

        /// <summary>
        /// Returns the same image as FloorResource(int) for any number other than 2 to 7.
        /// </summary>
        private BitmapSource FloorResource() {
            return new BitmapImage(new Uri("pack://application:,,,/Images/Floor.png", UriKind.Absolute));
        }

        /// <summary>
        /// Numbers 2–6 pick numbered floor textures, 7 picks a plain white 10x10 image, and any
        /// other number gives the default floor. Every call constructs a new BitmapImage.
        /// </summary>
        public BitmapSource FloorResource(int i) {
            switch (i) {
                case 2:
                    return new BitmapImage(new Uri("pack://application:,,,/Images/Floor2.png", UriKind.Absolute));
                case 3:
                    return new BitmapImage(new Uri("pack://application:,,,/Images/Floor3.png", UriKind.Absolute));
                case 4:
                    return new BitmapImage(new Uri("pack://application:,,,/Images/Floor4.png", UriKind.Absolute));
                case 5:
                    return new BitmapImage(new Uri("pack://application:,,,/Images/Floor5.png", UriKind.Absolute));
                case 6:
                    return new BitmapImage(new Uri("pack://application:,,,/Images/Floor6.png", UriKind.Absolute));
                case 7:
                    return new BitmapImage(new Uri("pack://application:,,,/Images/White10x10.png", UriKind.Absolute));
                default:
                    return new BitmapImage(new Uri("pack://application:,,,/Images/Floor.png", UriKind.Absolute));
            }
        }
        private BitmapSource CeilingResource() {
            return new BitmapImage(new Uri("pack://application:,,,/Images/Ceiling.png", UriKind.Absolute));
        }

        /// <summary>
        /// Number 2 picks the second ceiling texture, 3 the white 10x10 image, and any other number
        /// the default ceiling.
        /// </summary>
        public BitmapSource CeilingResource(int i) {
            switch (i) {
                case 2:
                    return new BitmapImage(new Uri("pack://application:,,,/Images/Ceiling2.png", UriKind.Absolute));
                case 3:
                    return new BitmapImage(new Uri("pack://application:,,,/Images/White10x10.png", UriKind.Absolute));
                default:
                    return new BitmapImage(new Uri("pack://application:,,,/Images/Ceiling.png", UriKind.Absolute));
            }
        }



        public List<Tuple<string, BitmapSource>> FileImageTuples() {
            // IndexOf returns -1 when this animation is not in doc.Animations, which gives the
            // prefix "A:-1:".
            string indx = "A:" + doc.Animations.IndexOf(this).ToString() + ":";
            // Only ImageTuples results are filtered here, because that method adds Floor and
            // Ceiling without checking them for null.
            List <Tuple<string, BitmapSource>> images =  ImageTuples().Where (tpl=>tpl.Item2 != null).Select(tpl => new Tuple<string, BitmapSource>( indx + tpl.Item1, tpl.Item2)).ToList();
            images.AddRange(FacadesImages(indx));
            images.AddRange(BlocksImages(indx));
            return images;
        }

        public List<Tuple<string, BitmapSource>> BlocksImages(string preFix) {
            List<Tuple<string, BitmapSource>> images = new List<Tuple<string, BitmapSource>>();
            for (int indx = 0; indx < Blocks.Count; indx++) {
                // With prefix "A:0:", block 2 and image key 5, the key becomes "A:0:2@5".
                string indx2 = preFix + indx.ToString() + "@";
                foreach (KeyValuePair<int, BitmapSource> i in Blocks[indx].Images.Where(fn => fn.Value != null)) {
                    images.Add(new Tuple<string, BitmapSource>(indx2 + i.Key.ToString(), i.Value));
                }
            }
            return images;
        }
        public List<Tuple<string, BitmapSource>> FacadesImages(string preFix) {
            List<Tuple<string, BitmapSource>> images = new List<Tuple<string, BitmapSource>>();
            for (int indx = 0; indx < Facades.Count; indx++) {
                for (int indx2=0; indx2 < Facades[indx].Facades.Count; indx2++) {
                    // With prefix "A:0:", facade group 1, inner facade 0 and image key 3, the key
                    // becomes "A:0:1#0#3".
                    string indx3 = preFix + indx.ToString() + "#" + indx2.ToString() + "#";
                    foreach (KeyValuePair<int, BitmapSource> i in Facades[indx].Facades[indx2].Item2.Images.Where(fn => fn.Value != null)) {
                        images.Add(new Tuple<string, BitmapSource>(indx3 + i.Key.ToString(), i.Value));
                    }
                }
            }
            return images;
        }
        public List<Tuple<string, BitmapSource>> ImageTuples() {
            List<Tuple<string, BitmapSource>> images = new List<Tuple<string, BitmapSource>>();
            // Walls are tested through their backing fields but added through their properties.
            // Floor and ceiling are added whenever the built-in resource is not in use, even if
            // the bitmap is null.
            if (leftWall != null) {
                images.Add(new Tuple<string, BitmapSource>("LeftWall", LeftWall));
            }
            if (rightWall != null) {
                images.Add(new Tuple<string, BitmapSource>("RightWall", RightWall));
            }
            if (backWall != null) {
                images.Add(new Tuple<string, BitmapSource>("BackWall", BackWall));
            }
            if (!usingFloorResource) {
                images.Add(new Tuple<string, BitmapSource>("Floor", Floor));
            }
            if (!usingCeilingResource) {
                images.Add(new Tuple<string, BitmapSource>("Ceiling", Ceiling));
            }
            return images;
        }
    }

}
