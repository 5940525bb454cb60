/*
 * Builds a scaled 2D elevation preview of a facade inside a tooltip each time the tooltip opens.
 * The handler reaches into the tooltip's StackPanel, writes the facade's X and Z extents into the
 * first child TextBlock, then clears the second child Grid and fills it with one or two Rectangles
 * per point-of-sale item. Every model coordinate is mapped through one factor, 600 divided by the
 * larger of the facade's X and Y spans, and Y is flipped so that maxy lands at the top. Items are
 * pinned by Top/Left margins and added in order of Z plus Z2, so later ones cover earlier ones.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for SpannerAnimation.xaml
    /// </summary>
    public partial class SpannerAnimation : Window
    {
        /// <summary>
        /// Runs when the facade tooltip opens. It draws only when the tooltip's content is a
        /// StackPanel with at least two children, the second child is a Grid and the DataContext is
        /// a FacadeObj; if any of these checks fails, it does nothing. The Grid is rebuilt from
        /// scratch on every opening, so the preview follows the facade's data at that moment.
        /// </summary>
        private void ToolTip_FacadeViewer_Opened(object sender, RoutedEventArgs e)
        {
            // Any exception thrown while drawing goes to the shared error handler below.
            // Rectangles added to the Grid before the failure stay in place.
            try
            {
                if (sender is ToolTip tt)
                {
                    if (tt.Content is StackPanel sp)
                    {
                        // Index 1 is read next, so a panel with fewer than two children is skipped
                        // rather than indexed out of range.
                        if (sp.Children.Count > 1)
                        {
                            if (sp.Children[1] is Grid g)
                            {
                                if (tt.DataContext is FacadeObj facade)
                                {
                                    double minx = System.Convert.ToDouble(facade.MinX);
                                    double maxx = System.Convert.ToDouble(facade.MaxX2);
                                    double maxy = System.Convert.ToDouble(facade.MaxY2);
                                    double miny = System.Convert.ToDouble(facade.MinY);

                                    // cx and cy are the facade's horizontal and vertical spans.
                                    // Dividing by their larger value keeps the aspect ratio and
                                    // fits the longer side to 600 units.
                                    double cx = maxx - minx;
                                    double cy = maxy - miny;
                                    double max = Math.Max(cx, cy);
                                    // Every length below is computed as width * value / max. For
                                    // example, minx 0, maxx 2000, miny 0 and maxy 1000 give max
                                    // 2000 and a factor of 0.3, so 400 model units become 120
                                    // units on screen.
                                    double width = 600.0;

                                    // If the first child isn't a TextBlock, only the header is
                                    // skipped; drawing still goes ahead.
                                    if (sp.Children[0] is TextBlock tb)
                                    {
                                        // The header shows X and Z extents, each passed through
                                        // the app's measurement conversion, while the drawing
                                        // itself uses X and Y.
                                        tb.Text = "X:" + Ani.Doc.App.SpannerMeasurementToPhysicalMeasurement(facade.MinX) + " X2:" +
                                                  Ani.Doc.App.SpannerMeasurementToPhysicalMeasurement(facade.MaxX2) + " Z:" +
                                                  Ani.Doc.App.SpannerMeasurementToPhysicalMeasurement(facade.MinZ) + " Z2:" +
                                                  Ani.Doc.App.SpannerMeasurementToPhysicalMeasurement(facade.MaxZ2);
                                    }

                                    // Clearing first stops rectangles from earlier openings piling
                                    // up in the Grid.
                                    g.Children.Clear();
                                    // Facades holds pairs whose second item is the point-of-sale
                                    // object. Sorting by Z2 + Z orders items by the middle of
                                    // their Z range. Grid children added later render above
                                    // earlier ones, so items with a larger sum overlap those with
                                    // a smaller sum.
                                    foreach (PointOfSaleObj pointOfSale in facade.Facades.Select(f => f.Item2)
                                                 .OrderBy(ps => ps.encapsulate.Z2 + ps.encapsulate.Z))
                                    {
                                        // Angles are compared against 90.0 * 100, so 9000 stands
                                        // for 90 degrees. An item with both angles zero is drawn
                                        // flat on as a single rectangle.
                                        if (pointOfSale.AngleDown == 0 && pointOfSale.AngleRight == 0)
                                        {
                                            // Y is flipped, so the top edge sits (maxy - Y -
                                            // Height) below the top of the preview. With the 0.3
                                            // factor, X 500, Y 200, Height 300 and Width 400 give
                                            // a margin of (150, 150) and a rectangle 120 wide by
                                            // 90 tall.
                                            double x = width * (pointOfSale.X - minx) / max;
                                            double y = width * ((maxy - pointOfSale.Y - pointOfSale.Height)) / max;
                                            // width2 holds the scaled Height and height holds the
                                            // scaled Width. The initializer below crosses them
                                            // back, so the rectangle's Height still comes from the
                                            // item's Height.
                                            double width2 = width * pointOfSale.Height / max;
                                            double height = width * pointOfSale.Width / max;

                                            // Top/Left alignment with a margin pins the rectangle
                                            // at an absolute offset inside the Grid, much like a
                                            // canvas position.
                                            Rectangle rect = new Rectangle()
                                                { Height=width2, Width=height, Margin=new Thickness(x,y,0,0), VerticalAlignment=VerticalAlignment.Top, HorizontalAlignment=HorizontalAlignment.Left };
                                            // Without an image, the item is drawn as a bordered
                                            // block in its own colours. The border thickness uses
                                            // the same factor as the geometry.
                                            if (pointOfSale.PointOfSaleFrontImage==null) 
                                            {
                                                rect.StrokeThickness = width * pointOfSale.BorderThickness / max;
                                                // ColorConverter throws on a string it can't parse.
                                                // The empty catch leaves that brush unset instead of
                                                // aborting the whole preview.
                                                try { rect.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.BorderColour)); } catch { }
                                                try { rect.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.Colour)); } catch { }
                                            }
                                            else
                                            {
                                                // An image fills the rectangle in place of both
                                                // colour and border.
                                                rect.Fill = new ImageBrush(pointOfSale.PointOfSaleFrontImage);
                                            }

                                            g.Children.Add(rect);
                                        }
                                        else if (pointOfSale.AngleDown == 90.0*100)
                                        {
                                            // An AngleDown of exactly 9000 shows the item's top
                                            // face: Width across and Depth tall. It is placed maxy
                                            // - Height + Depth down from the top and uses the top
                                            // image if there is one.
                                            double x = width * (pointOfSale.X - minx) / max;
                                            double width2 = width * pointOfSale.Width / max;
                                            double y = width * ((maxy - pointOfSale.Height + pointOfSale.Depth))/max;
                                            double height = width * pointOfSale.Depth / max;

                                            Rectangle rect = new Rectangle()
                                                { Height=height, Width=width2, Margin=new Thickness(x,y,0,0), VerticalAlignment=VerticalAlignment.Top, HorizontalAlignment=HorizontalAlignment.Left };
                                            if (pointOfSale.PointOfSaleTopImage==null)
                                            {
                                                rect.StrokeThickness = width * pointOfSale.BorderThickness / max;
                                                try { rect.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.BorderColour)); } catch { }
                                                try { rect.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.Colour)); } catch { }
                                            }
                                            else
                                            {
                                                rect.Fill = new ImageBrush(pointOfSale.PointOfSaleTopImage);
                                            }

                                            g.Children.Add(rect);
                                        }
                                        else if (pointOfSale.AngleDown == -90.0 * 100)
                                        {
                                            // An AngleDown of exactly -9000 shows the bottom face,
                                            // Width by Depth. Its vertical offset comes from miny
                                            // alone, not from the item's Y or Height.
                                            double x = width * (pointOfSale.X - minx) / max;
                                            double width2 = width * pointOfSale.Width / max;
                                            double y = width * (miny) / max;
                                            double height = width * pointOfSale.Depth / max;

                                            Rectangle rect = new Rectangle()
                                                { Height=height, Width=width2, Margin=new Thickness(x,y,0,0), VerticalAlignment=VerticalAlignment.Top, HorizontalAlignment=HorizontalAlignment.Left };
                                            if (pointOfSale.PointOfSaleBottomImage==null)
                                            {
                                                rect.StrokeThickness = width * pointOfSale.BorderThickness / max;
                                                try { rect.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.BorderColour)); } catch { }
                                                try { rect.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.Colour)); } catch { }
                                            }
                                            else
                                            {
                                                rect.Fill = new ImageBrush(pointOfSale.PointOfSaleBottomImage);
                                            }

                                            g.Children.Add(rect);
                                        }
                                        else if (pointOfSale.AngleRight == 90.0*100)
                                        {
                                            // An AngleRight of exactly 9000 shows a face Depth
                                            // wide and Height tall. It is shifted left by Depth,
                                            // so its right edge lines up with X.
                                            double y = width * (maxy - pointOfSale.Y - pointOfSale.Height) / max;
                                            double height = width * pointOfSale.Height / max;
                                            double width2 = width * pointOfSale.Depth / max;
                                            double x = width * (pointOfSale.X - pointOfSale.Depth - minx) / max;

                                            Rectangle rect = new Rectangle()
                                                { Height=height, Width=width2, Margin=new Thickness(x,y,0,0), VerticalAlignment=VerticalAlignment.Top, HorizontalAlignment=HorizontalAlignment.Left };
                                            if (pointOfSale.PointOfSaleRightImage==null)
                                            {
                                                rect.StrokeThickness = width * pointOfSale.BorderThickness / max;
                                                try { rect.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.BorderColour)); } catch { }
                                                try { rect.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.Colour)); } catch { }
                                            }
                                            else
                                            {
                                                rect.Fill = new ImageBrush(pointOfSale.PointOfSaleRightImage);
                                            }

                                            g.Children.Add(rect);
                                        }
                                        else if (pointOfSale.AngleRight == -90.0 * 100)
                                        {
                                            // An AngleRight of exactly -9000 draws the same
                                            // Depth-by-Height face, but unshifted, with its left
                                            // edge at X.
                                            double y = width * (maxy - pointOfSale.Y - pointOfSale.Height) / max;
                                            double height = width * pointOfSale.Height / max;
                                            double width2 = width * pointOfSale.Depth / max;
                                            double x = width * (pointOfSale.X - minx) / max;

                                            Rectangle rect = new Rectangle()
                                                { Height=height, Width=width2, Margin=new Thickness(x,y,0,0), VerticalAlignment=VerticalAlignment.Top, HorizontalAlignment=HorizontalAlignment.Left };
                                            if (pointOfSale.PointOfSaleRightImage==null)
                                            {
                                                rect.StrokeThickness = width * pointOfSale.BorderThickness / max;
                                                try { rect.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.BorderColour)); } catch { }
                                                try { rect.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.Colour)); } catch { }
                                            }
                                            else
                                            {
                                                rect.Fill = new ImageBrush(pointOfSale.PointOfSaleRightImage);
                                            }

                                            g.Children.Add(rect);
                                        }
                                        else if (pointOfSale.AngleRight == 0)
                                        {
                                            // Front
                                            double x = width * (pointOfSale.X - minx) / max;
                                            // Reached when AngleRight is 0 and AngleDown is none
                                            // of 0, 9000 or -9000. The front keeps its full Width,
                                            // but its Height is scaled by cosAngleDown. With the
                                            // 0.3 factor, Height 300 and cosAngleDown 0.5 give a
                                            // face 45 units tall.
                                            double width2 = width * pointOfSale.Width / max;
                                            double height = pointOfSale.cosAngleDown * width * pointOfSale.Height / max;
                                            // The tilted face's lower edge sits Depth * sinAngleDown
                                            // below Y; its top is flipped from maxy.
                                            double y = width * ((maxy - pointOfSale.Y + pointOfSale.Depth * pointOfSale.sinAngleDown))/max - height;

                                            // This first rectangle is the foreshortened front,
                                            // using the front image or the colour fallback.
                                            Rectangle rect = new Rectangle()
                                                { Height=height, Width=width2, Margin=new Thickness(x,y,0,0), VerticalAlignment=VerticalAlignment.Top, HorizontalAlignment=HorizontalAlignment.Left };
                                            if (pointOfSale.PointOfSaleFrontImage==null)
                                            {
                                                rect.StrokeThickness = width * pointOfSale.BorderThickness / max;
                                                try { rect.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.BorderColour)); } catch { }
                                                try { rect.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.Colour)); } catch { }
                                            }
                                            else
                                            {
                                                rect.Fill = new ImageBrush(pointOfSale.PointOfSaleFrontImage);
                                            }

                                            g.Children.Add(rect);

                                            // Top / Bottom: the top sits above the front, the bottom below it
                                            if (pointOfSale.AngleDown > 0)
                                            {
                                                // For a positive AngleDown, the top strip is Depth
                                                // scaled by sinAngleDown. Moving y up by the strip's
                                                // own height stacks it directly above the front.
                                                height = pointOfSale.sinAngleDown * width * pointOfSale.Depth / max;
                                                y -= height;
                                            }
                                            else
                                            {
                                                // Otherwise y first moves down by the front's
                                                // height, and only then is height replaced. This
                                                // order makes the strip start at the front's lower
                                                // edge; swapping the two steps would offset it by
                                                // the strip's height instead.
                                                y += height;
                                                height = pointOfSale.sinAngleDown * width * pointOfSale.Depth / max;
                                            }

                                            // The second strip takes the top image for a positive
                                            // AngleDown and the bottom image otherwise. If that
                                            // image is null, it falls back to the item's colours.
                                            ImageSource side = pointOfSale.AngleDown > 0 ? pointOfSale.PointOfSaleTopImage : pointOfSale.PointOfSaleBottomImage;
                                            rect = new Rectangle()
                                                { Height=height, Width=width2, Margin=new Thickness(x,y,0,0), VerticalAlignment=VerticalAlignment.Top, HorizontalAlignment=HorizontalAlignment.Left };
                                            if (side == null)
                                            {
                                                rect.StrokeThickness = width * pointOfSale.BorderThickness / max;
                                                try { rect.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.BorderColour)); } catch { }
                                                try { rect.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.Colour)); } catch { }
                                            }
                                            else
                                            {
                                                rect.Fill = new ImageBrush(side);
                                            }

                                            g.Children.Add(rect);
                                        }
                                        else
                                        {
                                            // Side
                                            double y = width * (maxy - pointOfSale.Y - pointOfSale.Height) / max;
                                            // Reached for any other non-zero AngleRight. The item
                                            // is turned about a vertical axis, so Height stays
                                            // full and y uses the same flip as the flat front.
                                            double height = width * pointOfSale.Height / max;
                                            // x moves left by Depth scaled by sinAngleRight,
                                            // leaving room for the side face drawn beside the
                                            // front.
                                            double x = width * (pointOfSale.X - minx - pointOfSale.Depth * pointOfSale.sinAngleRight) / max;
                                            // The front's Width is scaled by cosAngleRight. For
                                            // example, Width 400 with cosAngleRight 0.5 and the
                                            // 0.3 factor gives 60 units.
                                            double width2 = pointOfSale.cosAngleRight * width * pointOfSale.Width / max;

                                            Rectangle rect = new Rectangle()
                                                { Height=height, Width=width2, Margin=new Thickness(x,y,0,0), VerticalAlignment=VerticalAlignment.Top, HorizontalAlignment=HorizontalAlignment.Left };
                                            if (pointOfSale.PointOfSaleFrontImage==null)
                                          
                                            {
                                                rect.StrokeThickness = width * pointOfSale.BorderThickness / max;
                                                try { rect.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.BorderColour)); } catch { }
                                                try { rect.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.Colour)); } catch { }
                                            }
                                            else
                                            {
                                                rect.Fill = new ImageBrush(pointOfSale.PointOfSaleFrontImage);
                                            }

                                            g.Children.Add(rect);

                                            // Left / Right
                                            if (pointOfSale.AngleRight>0)
                                            {
                                                // For a positive AngleRight, x first advances past
                                                // the front so the side strip starts at the front's
                                                // right edge. Only then does width2 become Depth
                                                // scaled by sinAngleRight.
                                                x += width2;
                                                width2 = pointOfSale.sinAngleRight * width * pointOfSale.Depth / max;
                                            }
                                            else
                                            {
                                                // Otherwise width2 is set first and x steps back by
                                                // it, putting the strip's right edge against the
                                                // front's left edge.
                                                width2 = pointOfSale.sinAngleRight * width * pointOfSale.Depth / max;
                                                x -= width2;
                                            }

                                            // The side strip takes the right image for a positive
                                            // AngleRight and the left image otherwise, with the
                                            // item's colours as the fallback.
                                            ImageSource side = pointOfSale.AngleRight > 0 ? pointOfSale.PointOfSaleRightImage : pointOfSale.PointOfSaleLeftImage;
                                            rect = new Rectangle()
                                                { Height=height, Width=width2, Margin=new Thickness(x,y,0,0), VerticalAlignment=VerticalAlignment.Top, HorizontalAlignment=HorizontalAlignment.Left };
                                            if (side==null)
                                            {
                                                rect.StrokeThickness = width * pointOfSale.BorderThickness / max;
                                                try { rect.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.BorderColour)); } catch { }
                                                try { rect.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pointOfSale.Colour)); } catch { }
                                            }
                                            else
                                            {
                                                rect.Fill = new ImageBrush(side);
                                            }

                                            g.Children.Add(rect);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are passed to the main window's shared app instead of being rethrown, so
                // a failing facade preview doesn't propagate out of the tooltip's Opened event.
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void JellyButton_ExportGLB_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
