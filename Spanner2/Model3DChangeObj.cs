using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    /// <summary>
    /// One change an animation frame makes to the 3-D scene: change names what is done
    /// ("translate x", "scale depth", "opacity", "face brush", "Highlight", "Add Text" ...),
    /// the other fields carry what it is done to and by how much.
    /// </summary>
    public class Model3DChangeObj
    {
        public string change;
        public double d1;
        public int indx = -1;
        public string reference;
        public Color colour;
        public Color borderColour;
        public ThreeDModelObj threeDModel;
        public List<ThreeDFaceObj> faces;
        public TextBlock textBlock;
        public ImageSource legendImage;
        public Dictionary<string, Material> highlightMaterial;
    }
}
