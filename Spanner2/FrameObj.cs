using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    /// <summary>
    /// One frame of an animation: the camera, the models that go into the scene (toInsert), come
    /// out of it (toRemove) and change (toChange) on this frame, and whether a highlight is on.
    /// </summary>
    public class FrameObj
    {
        public AnimationObj animation;
        public Point3D cameraPosition;
        public Vector3D cameraLook;
        public double fieldOfView;
        public bool highlightOn;
        public List<FrameInsertObj> toInsert = new List<FrameInsertObj>();
        public List<ThreeDModelObj> toRemove = new List<ThreeDModelObj>();
        public List<Model3DChangeObj> toChange = new List<Model3DChangeObj>();

        public FrameObj(AnimationObj animation)
        {
            this.animation = animation;
        }

        /// <summary>
        /// Queues the model to go into the scene on this frame. Its place in the scene is worked out
        /// when the animation is compiled, after every frame's inserts are known.
        /// </summary>
        public void Insert(ThreeDModelObj threeDModel)
        {
            toInsert.Add(new FrameInsertObj(threeDModel, -1));
        }

        /// <summary>Queues the model to go into the scene on this frame at the given place.</summary>
        public void InsertAt(ThreeDModelObj threeDModel, int index)
        {
            toInsert.Add(new FrameInsertObj(threeDModel, index));
        }
    }
}
