/*
 * Picks a WPF data template for each drawing item by looking up a named resource from its
 * container: a fitting label, a position label, a rectangle, or a blank fallback.
 */
using Spanner2;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Spanner2
{
    public class FrontOnDrawingTemplateSelectorView : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement E = container as FrameworkElement;

            if (E != null && item != null && item is FrontOnDrawingObj)
            {
                FrontOnDrawingObj ff = item as FrontOnDrawingObj;

                // A facingType of -1 selects a label template; the fitting test must come before
                // the plain -1 test, which would otherwise catch fittings too.
                if (ff.facingType == -1 && ff.ObjectOf.typeIndex == PhysicalObj.TypeIndexFitting) // fitting ff
                {
                    return E.FindResource("FittingFrontOnLabelTemplate") as DataTemplate;
                }
                else if (ff.facingType == -1) // position ff
                {
                    return E.FindResource("PositionFrontOnLabelTemplate") as DataTemplate;
                }
                else
                {
                    return E.FindResource("FrontOnRectangleTemplate") as DataTemplate;
                }
            }
            // Items that are not FrontOnDrawingObj get the blank template; a container that is not
            // a FrameworkElement yields null.
            return E?.FindResource("BlankTemplate") as DataTemplate;
        }
    }

}
