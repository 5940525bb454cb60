namespace Spanner2.Properties {
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"<?xml version=""1.0"" encoding=""utf-16""?>
<ArrayOfString xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <string>Standard Export by Bay|PPT|16:9|1|17|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Text|2|13|0|5|2|Text|[Planogram]|TextAlignment|Right|Text|14|16|0|5|1|Text|:|Name|18|48|0|5|1|TextAlignment|Left|Text|52|63|0|5|2|Text|[Bays]|TextAlignment|Right|Text|64|66|0|5|1|Text|:|BaysDescription|68|98|0|5|1|TextAlignment|Left|Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||Rect|0|35|5|95|2|Outline|DimGray|Thickness|0.2|Text|0|35|6|8|1|Text|[Side] [View]|Rect|35|100|5|95|2|Outline|DimGray|Thickness|0.2|Text|35|100|6|8|1|Text|[Front] [View]|Bays|37.5|97.5|10|92|1|Bays|1|SideView|2.5|32.5|10|92|0|</string>
  <string>Standard Export by Bay|PDF|A4|1|17|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Text|2|13|0|5|2|Text|[Planogram]|TextAlignment|Right|Text|14|16|0|5|1|Text|:|Name|18|48|0|5|1|TextAlignment|Left|Text|52|63|0|5|2|Text|[Bays]|TextAlignment|Right|Text|64|66|0|5|1|Text|:|BaysDescription|68|98|0|5|1|TextAlignment|Left|Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||Rect|0|35|5|95|2|Outline|DimGray|Thickness|0.2|Text|0|35|6|8|1|Text|[Side] [View]|Rect|35|100|5|95|2|Outline|DimGray|Thickness|0.2|Text|35|100|6|8|1|Text|[Front] [View]|Bays|37.5|97.5|10|92|1|Bays|1|SideView|2.5|32.5|10|92|0|</string>
  <string>Standard Export by Bay - No Images|PPT|16:9|1|17|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Text|2|13|0|5|2|Text|[Planogram]|TextAlignment|Right|Text|14|16|0|5|1|Text|:|Name|18|48|0|5|1|TextAlignment|Left|Text|52|63|0|5|2|Text|[Bays]|TextAlignment|Right|Text|64|66|0|5|1|Text|:|BaysDescription|68|98|0|5|1|TextAlignment|Left|Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||Rect|0|35|5|95|2|Outline|DimGray|Thickness|0.2|Text|0|35|6|8|1|Text|[Side] [View]|Rect|35|100|5|95|2|Outline|DimGray|Thickness|0.2|Text|35|100|6|8|1|Text|[Front] [View]|Bays|37.5|97.5|10|92|2|Bays|1|NoPositionImages||SideView|2.5|32.5|10|92|0|</string>
  <string>Standard Export by Bay - No Images|PDF|A4|1|17|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Text|2|13|0|5|2|Text|[Planogram]|TextAlignment|Right|Text|14|16|0|5|1|Text|:|Name|18|48|0|5|1|TextAlignment|Left|Text|52|63|0|5|2|Text|[Bays]|TextAlignment|Right|Text|64|66|0|5|1|Text|:|BaysDescription|68|98|0|5|1|TextAlignment|Left|Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||Rect|0|35|5|95|2|Outline|DimGray|Thickness|0.2|Text|0|35|6|8|1|Text|[Side] [View]|Rect|35|100|5|95|2|Outline|DimGray|Thickness|0.2|Text|35|100|6|8|1|Text|[Front] [View]|Bays|37.5|97.5|10|92|2|Bays|1|NoPositionImages||SideView|2.5|32.5|10|92|0|</string>
  <string>Standard Export by Bay With Position List - 2D|PPT|16:9|2|17|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Text|2|13|0|5|2|Text|[Planogram]|TextAlignment|Right|Text|14|16|0|5|1|Text|:|Name|18|48|0|5|1|TextAlignment|Left|Text|52|63|0|5|2|Text|[Bays]|TextAlignment|Right|Text|64|66|0|5|1|Text|:|BaysDescription|68|98|0|5|1|TextAlignment|Left|Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||Rect|0|35|5|95|2|Outline|DimGray|Thickness|0.2|Text|0|35|6|8|1|Text|[Side] [View]|Rect|35|100|5|95|2|Outline|DimGray|Thickness|0.2|Text|35|100|6|8|1|Text|[Front] [View]|Bays|37.5|97.5|10|92|1|Bays|1|SideView|2.5|32.5|10|92|0||13|Rect|0|100|0|100|2|Outline|DimGray|Tickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Text|2|13|0|5|2|Text|[Planogram]|TextAlignment|Right|Text|14|16|0|5|1|Text|:|Name|18|48|0|5|1|TextAlignment|Left|Text|52|63|0|5|2|Text|[Bays]|TextAlignment|Right|Text|64|66|0|5|1|Text|:|BaysDescription|68|98|0|5|1|TextAlignment|Left|Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||Text|3|95|5|10|3|Text|[Positions]|FonSize|12|TextAlignment|Left|Positions|3|97|10|90|7|FontSize|10|ID|15|UPC|10|Name|40|LinearFacings:Facings|5|MerchStyleDescription:Merch|5|NonStandardFacings:Other|19</string>
  <string>Standard Export by Bay With Position List - with 3D|PPT|16:9|3|7|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Name|0|100|0|5|0||Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||3DView|5|95|10|90|0||17|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Text|2|13|0|5|2|Text|[Planogram]|TextAlignment|Right|Text|14|16|0|5|1|Text|:|Name|18|48|0|5|1|TextAlignment|Left|Text|52|63|0|5|2|Text|[Bays]|TextAlignment|Right|Text|64|66|0|5|1|Text|:|BaysDescription|68|98|0|5|1|TextAlignment|Left|Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||Rect|0|35|5|95|2|Outline|DimGray|Thickness|0.2|Text|0|35|6|8|1|Text|[Side] [View]|Rect|35|100|5|95|2|Outline|DimGray|Thickness|0.2|Text|35|100|6|8|1|Text|[Front] [View]|Bays|37.5|97.5|10|92|1|Bays|1|SideView|2.5|32.5|10|92|0||13|Rect|0|100|0|100|2|Outline|DimGray|Tickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Text|2|13|0|5|2|Text|[Planogram]|TextAlignment|Right|Text|14|16|0|5|1|Text|:|Name|18|48|0|5|1|TextAlignment|Left|Text|52|63|0|5|2|Text|[Bays]|TextAlignment|Right|Text|64|66|0|5|1|Text|:|BaysDescription|68|98|0|5|1|TextAlignment|Left|Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||Text|3|95|5|10|3|Text|[Positions]|FonSize|12|TextAlignment|Left|Positions|3|97|10|90|7|FontSize|10|ID|15|UPC|10|Name|40|LinearFacings:Facings|5|MerchStyleDescription:Merch|5|NonStandardFacings:Other|19</string>
  <string>Standard Export by Bay With Position List - 2D|PDF|A4|2|17|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Text|2|13|0|5|2|Text|[Planogram]|TextAlignment|Right|Text|14|16|0|5|1|Text|:|Name|18|48|0|5|1|TextAlignment|Left|Text|52|63|0|5|2|Text|[Bays]|TextAlignment|Right|Text|64|66|0|5|1|Text|:|BaysDescription|68|98|0|5|1|TextAlignment|Left|Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||Rect|0|35|5|95|2|Outline|DimGray|Thickness|0.2|Text|0|35|6|8|1|Text|[Side] [View]|Rect|35|100|5|95|2|Outline|DimGray|Thickness|0.2|Text|35|100|6|8|1|Text|[Front] [View]|Bays|37.5|97.5|10|92|1|Bays|1|SideView|2.5|32.5|10|92|0||13|Rect|0|100|0|100|2|Outline|DimGray|Tickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Text|2|13|0|5|2|Text|[Planogram]|TextAlignment|Right|Text|14|16|0|5|1|Text|:|Name|18|48|0|5|1|TextAlignment|Left|Text|52|63|0|5|2|Text|[Bays]|TextAlignment|Right|Text|64|66|0|5|1|Text|:|BaysDescription|68|98|0|5|1|TextAlignment|Left|Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||Text|3|95|5|10|3|Text|[Positions]|FonSize|12|TextAlignment|Left|Positions|3|97|10|90|7|FontSize|8|ID|15|UPC|11|Name|40|LinearFacings:Facings|4|MerchStyleDescription:Merch|5|NonStandardFacings:Other|19</string>
  <string>Standard Export by Bay With Position List - with 3D|PDF|A4|3|7|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Name|0|100|0|5|0||Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||3DView|5|95|10|90|0||17|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Text|2|13|0|5|2|Text|[Planogram]|TextAlignment|Right|Text|14|16|0|5|1|Text|:|Name|18|48|0|5|1|TextAlignment|Left|Text|52|63|0|5|2|Text|[Bays]|TextAlignment|Right|Text|64|66|0|5|1|Text|:|BaysDescription|68|98|0|5|1|TextAlignment|Left|Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||Rect|0|35|5|95|2|Outline|DimGray|Thickness|0.2|Text|0|35|6|8|1|Text|[Side] [View]|Rect|35|100|5|95|2|Outline|DimGray|Thickness|0.2|Text|35|100|6|8|1|Text|[Front] [View]|Bays|37.5|97.5|10|92|1|Bays|1|SideView|2.5|32.5|10|92|0||13|Rect|0|100|0|100|2|Outline|DimGray|Tickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Text|2|13|0|5|2|Text|[Planogram]|TextAlignment|Right|Text|14|16|0|5|1|Text|:|Name|18|48|0|5|1|TextAlignment|Left|Text|52|63|0|5|2|Text|[Bays]|TextAlignment|Right|Text|64|66|0|5|1|Text|:|BaysDescription|68|98|0|5|1|TextAlignment|Left|Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||Text|3|95|5|10|3|Text|[Positions]|FonSize|12|TextAlignment|Left|Positions|3|97|10|90|7|FontSize|8|ID|15|UPC|11|Name|40|LinearFacings:Facings|4|MerchStyleDescription:Merch|5|NonStandardFacings:Other|19</string>
  <string>Standard Export by Bay With Position List - No Images|PPT|16:9|2|17|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Text|2|13|0|5|2|Text|[Planogram]|TextAlignment|Right|Text|14|16|0|5|1|Text|:|Name|18|48|0|5|1|TextAlignment|Left|Text|52|63|0|5|2|Text|[Bays]|TextAlignment|Right|Text|64|66|0|5|1|Text|:|BaysDescription|68|98|0|5|1|TextAlignment|Left|Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||Rect|0|35|5|95|2|Outline|DimGray|Thickness|0.2|Text|0|35|6|8|1|Text|[Side] [View]|Rect|35|100|5|95|2|Outline|DimGray|Thickness|0.2|Text|35|100|6|8|1|Text|[Front] [View]|Bays|37.5|97.5|10|92|2|Bays|1|NoPositionImages||SideView|2.5|32.5|10|92|0||13|Rect|0|100|0|100|2|Outline|DimGray|Tickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Text|2|13|0|5|2|Text|[Planogram]|TextAlignment|Right|Text|14|16|0|5|1|Text|:|Name|18|48|0|5|1|TextAlignment|Left|Text|52|63|0|5|2|Text|[Bays]|TextAlignment|Right|Text|64|66|0|5|1|Text|:|BaysDescription|68|98|0|5|1|TextAlignment|Left|Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||Text|3|95|5|10|3|Text|[Positions]|FonSize|12|TextAlignment|Left|Positions|3|97|10|90|7|ID|15|UPC|10|Name|40|LinearFacings:Facings|5|MerchStyleDescription:Merch|5|NonStandardFacings:Other|19|FontSize|10</string>
  <string>Standard Export by Bay With Position List - No Images|PDF|A4|2|17|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Text|2|13|0|5|2|Text|[Planogram]|TextAlignment|Right|Text|14|16|0|5|1|Text|:|Name|18|48|0|5|1|TextAlignment|Left|Text|52|63|0|5|2|Text|[Bays]|TextAlignment|Right|Text|64|66|0|5|1|Text|:|BaysDescription|68|98|0|5|1|TextAlignment|Left|Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||Rect|0|35|5|95|2|Outline|DimGray|Thickness|0.2|Text|0|35|6|8|1|Text|[Side] [View]|Rect|35|100|5|95|2|Outline|DimGray|Thickness|0.2|Text|35|100|6|8|1|Text|[Front] [View]|Bays|37.5|97.5|10|92|2|Bays|1|NoPositionImages||SideView|2.5|32.5|10|92|0||13|Rect|0|100|0|100|2|Outline|DimGray|Tickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Text|2|13|0|5|2|Text|[Planogram]|TextAlignment|Right|Text|14|16|0|5|1|Text|:|Name|18|48|0|5|1|TextAlignment|Left|Text|52|63|0|5|2|Text|[Bays]|TextAlignment|Right|Text|64|66|0|5|1|Text|:|BaysDescription|68|98|0|5|1|TextAlignment|Left|Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||Text|3|95|5|10|3|Text|[Positions]|FonSize|12|TextAlignment|Left|Positions|3|97|10|90|7|ID|15|UPC|11|Name|40|LinearFacings:Facings|4|MerchStyleDescription:Merch|5|NonStandardFacings:Other|19|FontSize|8</string>
  <string>Standard Export by Planogram - 2D|PPT|16:9|1|7|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Name|0|100|0|5|0||Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||2DView|5|95|10|90|1|Bays|1</string>
  <string>Standard Export by Planogram - 3D|PPT|16:9|1|7|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Name|0|100|0|5|0||Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||3DView|5|95|10|90|0|</string>
  <string>Standard Export by Planogram - 2D|PDF|A4|1|7|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Name|0|100|0|5|0||Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||2DView|5|95|10|90|1|Bays|1</string>
  <string>Standard Export by Planogram - 3D|PDF|A4|1|7|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Name|0|100|0|5|0||Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||3DView|5|95|10|90|0|</string>
  <string>Standard Export by Planogram - No Images|PPT|16:9|1|7|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Name|0|100|0|5|0||Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||2DView|5|95|10|90|4|Bays|1|NoPositionImages||NoBayImages||NoFittingImages|</string>
  <string>Standard Export by Planogram - No Images|PDF|A4|1|7|Rect|0|100|0|100|2|Outline|DimGray|Thickness|0.5|Rect|0|100|0|5|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|Name|0|100|0|5|0||Rect|0|100|95|100|3|Outline|DimGray|Thickness|0.2|Fill|#F8F8F8|FileNameAndPath|0|75|95|100|2|Wrap||FontSize|10|Date|75|100|95|100|0||2DView|5|95|10|90|4|Bays|1|NoPositionImages||NoBayImages||NoFittingImages|</string>
</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection VisualExports {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["VisualExports"]));
            }
            set {
                this["VisualExports"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LicenceFile {
            get {
                return ((string)(this["LicenceFile"]));
            }
            set {
                this["LicenceFile"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LicencesDefinitionCode {
            get {
                return ((string)(this["LicencesDefinitionCode"]));
            }
            set {
                this["LicencesDefinitionCode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"<?xml version=""1.0"" encoding=""utf-16""?>
<ArrayOfString xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" />")]
        public global::System.Collections.Specialized.StringCollection Sync {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Sync"]));
            }
            set {
                this["Sync"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int SyncOnStart {
            get {
                return ((int)(this["SyncOnStart"]));
            }
            set {
                this["SyncOnStart"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"<?xml version=""1.0"" encoding=""utf-16""?>
<ArrayOfString xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" />")]
        public global::System.Collections.Specialized.StringCollection CustomClassificationHighlights {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["CustomClassificationHighlights"]));
            }
            set {
                this["CustomClassificationHighlights"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("150000")]
        public int LargeImagePixels {
            get {
                return ((int)(this["LargeImagePixels"]));
            }
            set {
                this["LargeImagePixels"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int AutoSaveMins {
            get {
                return ((int)(this["AutoSaveMins"]));
            }
            set {
                this["AutoSaveMins"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AutoUpdateSettings {
            get {
                return ((string)(this["AutoUpdateSettings"]));
            }
            set {
                this["AutoUpdateSettings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("850000")]
        public int MonitorAdjustment {
            get {
                return ((int)(this["MonitorAdjustment"]));
            }
            set {
                this["MonitorAdjustment"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"<?xml version=""1.0"" encoding=""utf-16""?>
<ArrayOfString xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" />")]
        public global::System.Collections.Specialized.StringCollection RecentFiles {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["RecentFiles"]));
            }
            set {
                this["RecentFiles"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://docs.example/Spanner2Help.html")]
        public string Help {
            get {
                return ((string)(this["Help"]));
            }
            set {
                this["Help"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"<?xml version=""1.0"" encoding=""utf-16""?>
<ArrayOfString xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <string>VALUE|Ou|T1|La|80</string>
  <string>VALROSW|Ou|T2|La|70</string>
  <string>WTD|Ou|T2|La|60</string>
</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection ProdNavSalesData {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["ProdNavSalesData"]));
            }
            set {
                this["ProdNavSalesData"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("68 25 12 13 Pbgra32 jpg")]
        public string HardwareAdjustment {
            get {
                return ((string)(this["HardwareAdjustment"]));
            }
            set {
                this["HardwareAdjustment"] = value;
            }
        }
    }
}
