using System.Windows;

namespace Spanner2
{
    public partial class VRViewEditor : Window
    {
        // Whether the last request to the server succeeded.
        private bool success;
        // A drag on one of the views: what it moves ("<section> <property>"), where it started and
        // the property's value before it, to put back when the drag is not completed.
        private string dragWhat;
        private Point dragStartPoint;
        private double preDragValue = double.NaN;
    }
}
