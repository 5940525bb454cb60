/*
 * Chooses WPF data templates for bound items and converts bound values for display. Each selector
 * inspects the item's class and a role, type index, action or file-name string. It then returns a
 * template property, a template held on MainWindow.SharedApp, or a resource looked up by key from
 * the container, falling back to the resource keyed BlankTemplate. FlowIndex and TimesParameter
 * implement ConvertBack; every other converter throws NotSupportedException there. Several members
 * read or touch MainWindow.SharedApp, so their output depends on that shared state at the moment
 * the binding is evaluated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    /// <summary>
    /// Picks a chat message template from the message's Role and, for update messages, its Type.
    /// The six template properties must be assigned by whoever creates the selector; an unassigned
    /// one is returned as null for its case.
    /// </summary>
    public class AIChatTemplateSelector : DataTemplateSelector
    {
        public DataTemplate AiTemplate { get; set; }
        public DataTemplate UserTemplate { get; set; }
        public DataTemplate StatusUpdate { get; set; }
        public DataTemplate ErrorTemplate { get; set;}
        public DataTemplate CompleteTemplate { get; set; }
        public DataTemplate WaitingTemplate { get; set; }

        /// <summary>
        /// Role comparisons ignore case, so "User" and "UPDATE" both match. A null or unrecognised
        /// role falls through to AiTemplate.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var msgData = item as AIObjects.MessageData;
            if (msgData != null)
            {
                if (string.Equals(msgData.Role, "user", StringComparison.OrdinalIgnoreCase))
                {
                    return this.UserTemplate;
                }
                else if (string.Equals(msgData.Role, "update", StringComparison.OrdinalIgnoreCase))
                {
                    // Update messages split by Type: Error, Complete and Waiting have their own
                    // templates, and every other type uses StatusUpdate.
                    if (msgData.Type == AIObjects.MessageData.MessageType.Error) return this.ErrorTemplate;
                    else if (msgData.Type == AIObjects.MessageData.MessageType.Complete) return this.CompleteTemplate;
                    else if (msgData.Type == AIObjects.MessageData.MessageType.Waiting) return this.WaitingTemplate;
                    else return this.StatusUpdate;
                }
                
                return this.AiTemplate;
            }
            // Items that are not MessageData get the BlankTemplate resource, searched upward from
            // the container; FindResource throws if no resource has that key.
            return ((FrameworkElement)container).FindResource("BlankTemplate") as DataTemplate;

        }
    }
    /// <summary>
    /// Builds the resource key from the item's Type followed by " Template", so a Type whose text
    /// is "Bay" looks up the resource "Bay Template". Each Type value therefore needs a matching
    /// resource in scope of the container, because FindResource throws for a missing key rather
    /// than returning null.
    /// </summary>
    public class CompareDisplaySelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;
            if (element != null && item != null)
            {
                var compareDisplay = item as CompareDisplayObj;
                if (compareDisplay != null)
                    return element.FindResource(compareDisplay.Type + " Template") as DataTemplate;
            }
            return element.FindResource("BlankTemplate") as DataTemplate;
        }
    }
    public class AnimationActionTargetSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;
            // Only AnimationActionObj items are handled here; anything else gets BlankTemplate, as
            // does an action that is null or empty.
            if (element != null && item != null && item is AnimationActionObj)
            {
                var aao = (AnimationActionObj)(item);
                if (aao != null)
                {
                    // Order matters: the substring tests run before the exact matches, and
                    // Planogram is tested first, so an action containing both "Planogram" and
                    // "Position" gets FindPlanogramsTemplate. Bay must be a prefix, while
                    // Planogram, PointOfSale and Position may appear anywhere. CustomHighlight,
                    // Highlight, Gray-Out and Text must match exactly and case-sensitively; any
                    // other value gets BlankTemplate.
                    if (string.IsNullOrEmpty(aao.Action))
                        return element.FindResource("BlankTemplate") as DataTemplate;
                    else if (aao.Action.Contains("Planogram"))
                        return element.FindResource("FindPlanogramsTemplate") as DataTemplate;
                    else if (aao.Action.Contains("PointOfSale"))
                        return element.FindResource("FindPointOfSaleTemplate") as DataTemplate;
                    else if (aao.Action.StartsWith("Bay"))
                        return element.FindResource("FindBayTemplate") as DataTemplate;
                    else if (aao.Action.Contains("Position"))
                        return element.FindResource("FindPositionTemplate") as DataTemplate;
                    else if (aao.Action == "CustomHighlight")
                        return element.FindResource("CustomClassificationHighlightTemplate") as DataTemplate;
                    else if (aao.Action == "Highlight" || aao.Action == "Gray-Out")
                        return element.FindResource("HighlightTemplate") as DataTemplate;
                    else if (aao.Action == "Text")
                        return element.FindResource("TextTemplate") as DataTemplate;
                    return element.FindResource("BlankTemplate") as DataTemplate;
                }
                return element.FindResource("BlankTemplate") as DataTemplate;
            }
            return element.FindResource("BlankTemplate") as DataTemplate;
        }
    }
    public class FrontOnDrawingTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Templates for these items come from fields on MainWindow.SharedApp rather than from
        /// resources. A facingType of -1 selects a label template: the fitting label template when
        /// ObjectOf has the fitting type index, otherwise the position label template. Every other
        /// facingType gets the rectangle template.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;
            if (element != null && item != null && item is FrontOnDrawingObj)
            {
                var fod = (item as FrontOnDrawingObj);
                if (fod.facingType == -1 && fod.ObjectOf.typeIndex == PhysicalObj.TypeIndexFitting)
                    return MainWindow.SharedApp.fittingLabelTemplate;
                else if (fod.facingType == -1)
                    return MainWindow.SharedApp.positionLabelTemplate;
                return MainWindow.SharedApp.rectangleTemplate;
            }
            return element.FindResource("BlankTemplate") as DataTemplate;
        }
    }
    public class QuickEditTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Chooses the quick-edit panel for a physical object by its typeIndex. Bays map directly.
        /// Fittings are cast to FittingObj and chosen by their FittingType string. Positions are
        /// chosen by the FittingType of their Fitting. A typeIndex of 4 maps to
        /// PointOfSaleEditTemplate. Unknown type indexes, unknown fitting types and items that are
        /// not PhysicalObj get BlankTemplate. The casts rely on typeIndex agreeing with the
        /// object's actual class.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;
            if (element != null && item != null && item is PhysicalObj)
            {
                var param = (item as PhysicalObj);
                switch (param.typeIndex)
                {
                    case PhysicalObj.TypeIndexBay:
                        return element.FindResource("BayEditTemplate") as DataTemplate;
                    case PhysicalObj.TypeIndexFitting:
                        var fitting = (FittingObj)param;
                        switch (fitting.FittingType)
                        {
                            // FittingType matches are exact and case-sensitive; both pegboard
                            // variants share one template.
                            case "Shelf":
                                return element.FindResource("ShelfEditTemplate") as DataTemplate;                                
                            case "Bar":
                                return element.FindResource("BarEditTemplate") as DataTemplate;
                            case "Pegboard":
                            case "Pegboard Multi":
                                return element.FindResource("PegboardEditTemplate") as DataTemplate;
                            case "Chest":
                                return element.FindResource("ChestEditTemplate") as DataTemplate;
                            case "Curved Shelf":
                                return element.FindResource("CurvedShelfEditTemplate") as DataTemplate;
                            case "Table":
                                return element.FindResource("DisplayTableEditTemplate") as DataTemplate;
                            case "Pallet":
                                return element.FindResource("PalletEditTemplate") as DataTemplate;
                            default:
                                return element.FindResource("BlankTemplate") as DataTemplate;
                        }
                    case PhysicalObj.TypeIndexPosition:
                        // A position's editor depends on the fitting it belongs to, so one
                        // position class can show any of six editors. Shelf and Curved Shelf
                        // positions share a template, although the fittings themselves have
                        // separate ones.
                        var fitting2 = ((PositionObj)param).Fitting;
                        switch (fitting2.FittingType ) 
                        {
                            case "Shelf":
                            case "Curved Shelf":
                                return element.FindResource("ShelfPositionEditTemplate") as DataTemplate;
                            case "Bar":
                                return element.FindResource("BarPositionEditTemplate") as DataTemplate;
                            case "Pegboard":
                            case "Pegboard Multi":
                                return element.FindResource("PegboardPositionEditTemplate") as DataTemplate;
                            case "Chest":
                                return element.FindResource("ChestPositionEditTemplate") as DataTemplate;
                            case "Table":
                                // Each time a table position's template is chosen, a change
                                // notification for ShapeIDs is raised on the shared app object
                                // before the template is returned.
                                MainWindow.SharedApp.CallPropertyChanged("ShapeIDs");
                                return element.FindResource("TablePositionEditTemplate") as DataTemplate;
                            case "Pallet":
                                return element.FindResource("PalletPositionEditTemplate") as DataTemplate;
                            default:
                                return element.FindResource("BlankTemplate") as DataTemplate;
                        }
                    case 4:
                        return element.FindResource("PointOfSaleEditTemplate") as DataTemplate;
                    default:
                        return element.FindResource("BlankTemplate") as DataTemplate;
                }
            }
            return element.FindResource("BlankTemplate") as DataTemplate;
        }
    }
    public class RecentFileIcon : DataTemplateSelector
    {
        /// <summary>
        /// Chooses an icon from the file path in a recent-files entry. The item argument is not
        /// used: the path is Item2 of a Tuple&lt;string, string&gt; held in the DataContext of the
        /// container's visual parent, which must be a ContentControl. The path is lowercased before
        /// each extension test, so "Plan.SPANNER" matches ".spanner".
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            DependencyObject parent = System.Windows.Media.VisualTreeHelper.GetParent(container);
            var element = container as FrameworkElement;
            if (parent != null)
            {
                var parentControl = parent as ContentControl;
                if (parentControl != null)
                {
                    var data = parentControl.DataContext as Tuple<string, string>;
                    if (data != null && !string.IsNullOrEmpty(data.Item2))
                    {
                        if (data.Item2.ToLower().EndsWith(".spanner"))
                        {
                            return element.FindResource("Spanner2Icon") as DataTemplate;
                        }
                        else if (data.Item2.ToLower().EndsWith(".spnnr"))
                        {
                            return element.FindResource("Spanner1Icon") as DataTemplate;
                        }
                        else if (data.Item2.ToLower().EndsWith(".psa"))
                        {
                            return element.FindResource("PSAIcon") as DataTemplate;
                        }
                        else if (data.Item2.ToLower().EndsWith(".psd"))
                        {
                            return element.FindResource("PSAIcon") as DataTemplate;
                        }
                    }
                }
            }
            return element.FindResource("BlankTemplate") as DataTemplate;
        }
    }
    public class PalletOrientation2DropList : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Turns the bound list of orientation codes into (code, description) pairs for a drop
        /// list, using DescribeOrientation on the selected position. The position comes from
        /// MainWindow.SharedApp's current selection, not from the binding, so pairs are produced
        /// only when the first selected object in the selected planogram is a position.
        /// </summary>
        object System.Windows.Data.IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (MainWindow.SharedApp.SelectedDocument != null &&
                MainWindow.SharedApp.SelectedDocument.SelectedPlanogram != null &&
                MainWindow.SharedApp.SelectedDocument.SelectedPlanogram.SelectedObject.Count > 0 &&
                MainWindow.SharedApp.SelectedDocument.SelectedPlanogram.SelectedObject[0].typeIndex == PhysicalObj.TypeIndexPosition)
            {
                var position = MainWindow.SharedApp.SelectedDocument.SelectedPlanogram.SelectedObject[0] as PositionObj;
                if (position != null)
                {
                    var Orientations = value as List<int>;
                    if (Orientations != null)
                    {
                        // Select is lazy: DescribeOrientation runs when the drop list enumerates
                        // the result, using the position captured at this call.
                        return Orientations.Select(ori => new Tuple<int,string>(ori, position.DescribeOrientation(ori)));
                    }
                }
            }
            return 1;
        }
        object System.Windows.Data.IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    public class ImageKeyDescription : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Builds a multi-line caption from an image key string. A key starting with "mock" adds
        /// the Mock text first. A last character from 1 to 6 then adds a side: Front, Right, Top,
        /// Bottom, Left or Back. Finally the first of Unit, Tray, Case or Other found in the key,
        /// tested in that order, adds a package word. Parts are joined with CRLF, so "mockUnit1"
        /// gives Mock, Front and Unit on three lines. Null, empty or non-string input gives an
        /// empty string.
        /// </summary>
        object System.Windows.Data.IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null) {
                string val = value as string;
                if (val != null && !string.IsNullOrEmpty(val)) {
                    var collection = new List<string>();
                    if (val.StartsWith("mock")) collection.Add(SpannerLanguage.Mock);
                    switch (val.Last()) {
                        case '1': collection.Add(SpannerLanguage.Front); break;
                        case '2': collection.Add(SpannerLanguage.Right); break;
                        case '3': collection.Add(SpannerLanguage.Top); break;
                        case '4': collection.Add(SpannerLanguage.Bottom); break;
                        case '5': collection.Add(SpannerLanguage.Left); break;
                        case '6': collection.Add(SpannerLanguage.Back); break;
                    }
                    if (val.Contains("Unit")) collection.Add(SpannerLanguage.Unit);
                    else if (val.Contains("Tray")) collection.Add(SpannerLanguage.Tray);
                    else if (val.Contains("Case")) collection.Add(SpannerLanguage.Case);
                    else if (val.Contains("Other")) collection.Add(SpannerLanguage.Other);
                    return string.Join("\r\n", collection);
                }
            }
            return string.Empty;
        }
        object System.Windows.Data.IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    public class PositionPalletLayer2Swap : System.Windows.Data.IMultiValueConverter
    {
        /// <summary>
        /// Produces a suffix for a brick pallet layer. It needs at least four values: a pattern
        /// string and three ints, valFacX, valFacY and rotate. Only the pattern "Brick" yields
        /// text. A positive rotate gives the lateral mirror label. Otherwise valFacY exactly twice
        /// valFacX, as with 3 and 6, gives the rotated 90° label, and anything else gives the
        /// front-back mirror label. Other patterns and wrongly typed values give an empty string.
        /// </summary>
        object System.Windows.Data.IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length > 3) {
                string val = values[0] as string;
                if (val != null) {
                    var valProduct = values[1];
                    if (valProduct is int) {
                        int valFacX = (int)valProduct;
                        valProduct = values[2];
                        if (valProduct is int) {
                            int valFacY = (int)valProduct;
                            valProduct = values[3];
                            if (valProduct is int) {
                                int rotate = (int)valProduct;
                                if (val == "Brick")
                                {
                                    if (rotate > 0) return " (" + SpannerLanguage.Lateral + " " + SpannerLanguage.Mirror + ")";
                                    else if (valFacY == valFacX * 2) return " (" + SpannerLanguage.Rotated + " 90°)";
                                    else return " (" + SpannerLanguage.Front + "⇿" + SpannerLanguage.Back + " " + SpannerLanguage.Mirror + ")";
                                }
                            }
                        }
                    }
                }
            }
            return string.Empty;
        }
        object[] System.Windows.Data.IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    public class PositionMerchOrientationImage : System.Windows.Data.IMultiValueConverter
    {
        /// <summary>
        /// Looks up a face image and turns it for an orientation. Expects exactly three values: a
        /// dictionary of images keyed by name plus side digit, a name string, and an int
        /// orientation. The side is orientation / 4 and the number of quarter turns is orientation
        /// % 4, so 6 selects side 1 turned 180°. The plain key is tried before the "mock"-prefixed
        /// key; if neither exists, null is returned.
        /// </summary>
        object System.Windows.Data.IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length == 3) {
                var dict = values[0] as Dictionary<string, BitmapSource>;
                if (dict != null) {
                    
                    var val = values[1] as string;
                    if (val != null) {
                        var valOrientation = values[2];
                        if (valOrientation is int) {
                            int orientation = (int)valOrientation;
                            int side = orientation / 4;
                            BitmapSource img = null;
                            if (dict.ContainsKey(val + side.ToString()))
                                img = dict[val + side.ToString()];
                            else if (dict.ContainsKey("mock" + val + side.ToString()))
                                img = dict["mock" + val + side.ToString()];
                            if (img != null) {
                                // A remainder of 0 keeps the stored image unturned.
                                switch (orientation % 4) {
                                    case 1: img = ImageManipulation.Rotate90(img); break;
                                    case 2: img = ImageManipulation.Rotate180(img); break;
                                    case 3: img = ImageManipulation.Rotate270(img); break;
                                }
                            }
                            return img;
                        }
                    }
                }
            }
            return null;
        }
        object[] System.Windows.Data.IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    public class ProductsInDemandSegment : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Shows, as a string, how many products in the selected document satisfy the demand
        /// segment's group rule, running Rule.Evaluate over every product on each conversion.
        /// Returns "-" when the value is not a segment, no document is selected, or the segment has
        /// no group definition or rule.
        /// </summary>
        object System.Windows.Data.IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var demandSegment = value as DemandSegmentObj;
            if (demandSegment != null && MainWindow.SharedApp.SelectedDocument != null &&
                demandSegment.GroupDefinition != null && demandSegment.GroupDefinition.Rule != null)
                return MainWindow.SharedApp.SelectedDocument.Products.Where(pr => demandSegment.GroupDefinition.Rule.Evaluate(pr)).Count().ToString();
            return "-";
        }
        object System.Windows.Data.IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    public class TimesParameter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Multiplies a double by the binding parameter. A string parameter is parsed with
        /// invariant culture, so "0.5" with a value of 10 gives 5 in any locale; a double parameter
        /// is used directly. An unparsable string or any other parameter returns the value
        /// unchanged. A value that is not a double, including a boxed int, returns 0.0.
        /// </summary>
        object System.Windows.Data.IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is double) {
                var dblVal = (double)value;
                var paramStr = parameter as string;
                if (paramStr != null) {
                    double tmpVal;
                    if (double.TryParse(paramStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmpVal))
                        return tmpVal * dblVal;
                } else if (parameter is double) {
                    var paramDbl = (double)parameter;
                    return paramDbl * dblVal;
                }
                return dblVal;
            }
            return (double)0;
        }
        object System.Windows.Data.IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is double || value is long || value is int)
                return (System.Convert.ToDouble(value) * 2);
            return 0;
        }
    }
    public class FlowIndex : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Maps a layout name to a list index. Names come in pairs that share an index, so "Left to
        /// Right" and "Block" both give 0, and "Brick" and "Manual" both give 4. Only "Pinwheel"
        /// gives 5. Unknown names, null and non-strings give 0.
        /// </summary>
        object System.Windows.Data.IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null && value is string) {
                switch((string)value) {
                    case "Left to Right":
                    case "Block": return 0;
                    case "Right to Left":
                    case "Row/Column": return 1;
                    case "Spread Even":
                    case "Split Row": return 2;
                    case "Facings":
                    case "Split Column": return 3;
                    case "Brick":
                    case "Manual": return 4;
                    case "Pinwheel": return 5;
                    default: return 0;
                }
            }
            return 0;
        }
        object System.Windows.Data.IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // ConvertBack maps 0 to 3 to the first name of each pair and 4 to "Manual". Any other
            // int, including 5, and any non-int give "Left to Right".
            if (value != null && value is int) {
                switch ((int)value) {
                    case 0: return "Left to Right";
                    case 1: return "Right to Left";
                    case 2: return "Spread Even";
                    case 3: return "Facings";
                    case 4: return "Manual";
                    default: return "Left to Right";
                }
            }
            return "Left to Right";
        }
    }
}
