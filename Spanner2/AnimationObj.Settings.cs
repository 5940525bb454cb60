using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    /// <summary>
    /// An animation (a walk-through) of a document's planograms: the room it is shown in, the start
    /// planogram and camera, camera movements and timed actions, and the frames that Compile builds
    /// from them. Room sizes are in Spanner's units (thousandths of a millimetre).
    /// </summary>
    public partial class AnimationObj : INotifyPropertyChanged
    {
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public AnimationObj(DocumentObj doc)
        {
            this.doc = doc;
            StartPoint = new AnimationMovementObj(this);
            if (doc != null && doc.Planograms.Count > 0)
            {
                startPlanogram = doc.SelectedPlanogram ?? doc.Planograms[0];
                StartPoint = new AnimationMovementObj(this, startPlanogram);
            }
        }

        private string name = string.Empty;
        private string exportPath = string.Empty;
        private long distanceToLeftWall = 2000000;
        private long distanceToRightWall = 2000000;
        private long distanceToBackWall = 1000000;
        private long ceilingHeight = 3000000;
        private long totalDepth = 10000000;
        private long floorTileWidth = 600000;
        private long floorTileHeight = 600000;
        private long ceilingTileWidth = 600000;
        private long ceilingTileHeight = 600000;
        private string leftWallColour = "#FFF5F5F5";
        private string rightWallColour = "#FFF5F5F5";
        private string backWallColour = "#FFF5F5F5";
        private PlanogramObj startPlanogram;
        private BitmapSource leftWall;
        private BitmapSource rightWall;
        private BitmapSource backWall;
        private BitmapSource floor;
        private BitmapSource ceiling;
        private bool usingFloorResource = true;
        private bool usingCeilingResource = true;

        public DocumentObj Doc => doc;
        public string Name { get => name; set { name = value ?? string.Empty; NotifyPropertyChanged(); } }
        public string ExportPath { get => exportPath; set { exportPath = value ?? string.Empty; NotifyPropertyChanged(); } }
        public long DistanceToLeftWall { get => distanceToLeftWall; set { distanceToLeftWall = value; NotifyPropertyChanged(); } }
        public long DistanceToRightWall { get => distanceToRightWall; set { distanceToRightWall = value; NotifyPropertyChanged(); } }
        public long DistanceToBackWall { get => distanceToBackWall; set { distanceToBackWall = value; NotifyPropertyChanged(); } }
        public long CeilingHeight { get => ceilingHeight; set { ceilingHeight = value; NotifyPropertyChanged(); } }
        public long TotalDepth { get => totalDepth; set { totalDepth = value; NotifyPropertyChanged(); } }
        public long FloorTileWidth { get => floorTileWidth; set { floorTileWidth = value; NotifyPropertyChanged(); } }
        public long FloorTileHeight { get => floorTileHeight; set { floorTileHeight = value; NotifyPropertyChanged(); } }
        public long CeilingTileWidth { get => ceilingTileWidth; set { ceilingTileWidth = value; NotifyPropertyChanged(); } }
        public long CeilingTileHeight { get => ceilingTileHeight; set { ceilingTileHeight = value; NotifyPropertyChanged(); } }
        public string LeftWallColour { get => leftWallColour; set { leftWallColour = value; NotifyPropertyChanged(); } }
        public string RightWallColour { get => rightWallColour; set { rightWallColour = value; NotifyPropertyChanged(); } }
        public string BackWallColour { get => backWallColour; set { backWallColour = value; NotifyPropertyChanged(); } }
        public PlanogramObj StartPlanogram { get => startPlanogram; set { startPlanogram = value; NotifyPropertyChanged(); } }

        /// <summary>The camera at frame 0. Its transition time and type are not used.</summary>
        public AnimationMovementObj StartPoint { get; private set; }
        public ObservableCollection<AnimationMovementObj> Movements { get; } = new ObservableCollection<AnimationMovementObj>();
        public ObservableCollection<AnimationActionObj> Actions { get; } = new ObservableCollection<AnimationActionObj>();
        public ObservableCollection<FacadeObj> Facades { get; } = new ObservableCollection<FacadeObj>();
        public ObservableCollection<PointOfSaleObj> Blocks { get; } = new ObservableCollection<PointOfSaleObj>();

        /// <summary>The frames that Compile builds, 30 a second.</summary>
        public List<FrameObj> Frames { get; } = new List<FrameObj>();

        /// <summary>Wall images; null draws the wall in its colour.</summary>
        public BitmapSource LeftWall { get => leftWall; set { leftWall = value; NotifyPropertyChanged(); } }
        public BitmapSource RightWall { get => rightWall; set { rightWall = value; NotifyPropertyChanged(); } }
        public BitmapSource BackWall { get => backWall; set { backWall = value; NotifyPropertyChanged(); } }

        /// <summary>The floor tile; until one is set, the built-in floor.</summary>
        public BitmapSource Floor
        {
            get => floor ?? (floor = FloorResource());
            set { floor = value; usingFloorResource = value == null; NotifyPropertyChanged(); }
        }

        /// <summary>The ceiling tile; until one is set, the built-in ceiling.</summary>
        public BitmapSource Ceiling
        {
            get => ceiling ?? (ceiling = CeilingResource());
            set { ceiling = value; usingCeilingResource = value == null; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// The animation's own copy of an object's 3D models: its face groups (those with no
        /// negative side) cloned, and one model built from each group, so fading or moving them does
        /// not touch the planogram's own models. The object's planogram must have its 3D
        /// initialised.
        /// </summary>
        private Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>> ObjectModels(PhysicalObj po)
        {
            List<List<ThreeDFaceObj>> modelFaces = (po.threeDFaces ?? new List<List<ThreeDFaceObj>>()).Where(fg => fg.Count > 0 && !fg.Any(fc => fc.side < 0)).Select(fg => fg.Select(fc => fc.Clone()).ToList()).ToList();
            List<ThreeDModelObj> models = new List<ThreeDModelObj>();
            foreach (List<ThreeDFaceObj> facs in modelFaces)
            {
                ThreeDModelObj model = new ThreeDModelObj { ui3D = InactiveModelFromFaces(facs), xIndex = facs[0].xIndex, yIndex = facs[0].yIndex, zIndex = facs[0].zIndex, facingType = facs[0].facingType, objectOf = po };
                // The planogram's own model of the same facing gives the draw order; objects with
                // no such model work theirs out.
                ThreeDModelObj own = po.threeDModels?.FirstOrDefault(m => m.facingType == model.facingType && m.xIndex == model.xIndex && m.yIndex == model.yIndex && m.zIndex == model.zIndex);
                if (own != null)
                {
                    model.merch = own.merch;
                    model.sortingZ = own.sortingZ;
                }
                else
                {
                    model.SetSortingZ();
                }
                models.Add(model);
            }
            return new Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>>(po, modelFaces, models);
        }

        /// <summary>
        /// The planogram shown at the frame: the target of the last planogram change that starts at
        /// or before it, else the start planogram.
        /// </summary>
        public PlanogramObj FramePlan(int frame)
        {
            AnimationActionObj change = Actions.Where(a => a.Action == "PlanogramChange" && a.startFrame <= frame && a.durationFrames > 0 && a.Target is PlanogramObj)
                .OrderBy(a => a.startFrame).LastOrDefault();
            return change != null ? (PlanogramObj)change.Target : startPlanogram;
        }

        /// <summary>
        /// Points of sale of the two planograms are paired in order: pairs move and resize from one to
        /// the other, and the extra ones fade out or in.
        /// </summary>
        private void FadePointsOfSale(PlanogramObj fromPlanogram, PlanogramObj toPlanogram, int startFrame, int durationFrames, List<Tuple<PhysicalObj, List<List<ThreeDFaceObj>>, List<ThreeDModelObj>>> animationObjects)
        {
            FadePhysicalObjects(fromPlanogram.PointsOfSale.Select(fn => (PhysicalObj)fn).ToList(), toPlanogram.PointsOfSale.Select(fn => (PhysicalObj)fn).ToList(), startFrame, durationFrames, animationObjects);
        }
    }
}
