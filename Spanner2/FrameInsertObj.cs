namespace Spanner2
{
    /// <summary>A model that goes into the animation's scene on a frame, and its index among the scene's models.</summary>
    public class FrameInsertObj
    {
        public ThreeDModelObj threeDModel;
        public int index;

        public FrameInsertObj(ThreeDModelObj threeDModel, int index)
        {
            this.threeDModel = threeDModel;
            this.index = index;
        }
    }
}
