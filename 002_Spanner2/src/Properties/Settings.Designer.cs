namespace Spanner2.Properties {
    
    
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3." +
            "org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n" +
            "  <string>PRODCODE|Product Coding|Product|1|240||0.5|Silver|0|1|PlanogramFilter|8|" +
            "ID|80||Y||||1|Last|||||||||1|[ID]|" +
            "UPC|90||Y||||1|Last|||||||Edit||1|[UPC]|" +
            "Name|200||Y||||1|Last|||||||Edit||1|[Name]|" +
            "ImageOverride|90||Y||||1|Last|||||||Edit||1|[Image] [Override]|" +
            "[#]|120||Y|Drop Down|||1|Last|||||||Edit||1|&lt;Classification #&gt;|" +
            "ShapeID|80||Y||||1||||||||Edit||1|[Shape] [ID]|" +
            "TrayShapeID|80||Y||||1||||||||Edit||1|[Tray] [Shape] [ID]|" +
            "CaseShapeID|80||Y||||1||||||||Edit||1|[Case] [Shape] [ID]</string>\r\n" +
            "  <string>PRODDIM|Product Dimensions Configuration &amp; Appearance|Product|2|240||0.5|Silver|0|1|ProductFilter|38|" +
            "ID|120||Y||||1||||||||Edit||2|[ID]||" +
            "Height|65||Y|||Dim|1||||||||Edit||2|[Height]||" +
            "Width|65||Y|||Dim|1||||||||Edit||2|[Width]||" +
            "Depth|65||Y|||Dim|1||||||||Edit||2|[Depth]||" +
            "MaxStack|65||Y||||1||||||||Edit||2|[Maximum]|[Stack]|" +
            "Colour|80||Y|||Colour|1||||||||Edit||2|[Colour]||" +
            "BorderColour|80||Y|||Colour|1||||||||Edit||2|[Border]|[Colour]|" +
            "SqueezeHeight|65||Y|||Dim|1||||||||Edit||2|[Squeezable]|[Height]|" +
            "SqueezeWidth|65||Y|||Dim|1||||||||Edit||2|[Squeezable]|[Width]|" +
            "SqueezeDepth|65||Y|||Dim|1||||||||Edit||2|[Squeezable]|[Depth]|" +
            "NestHeight|65||Y|||Dim|1||||||||Edit||2|[Nest]|[Height]|" +
            "NestWidth|65||Y|||Dim|1||||||||Edit||2|[Nest]|[Width]|" +
            "NestDepth|65||Y|||Dim|1||||||||Edit||2|[Nest]|[Depth]|" +
            "TrayHeight|65||Y|||Dim|1||||||||Edit||2|[Tray]|[Height]|" +
            "TrayWidth|65||Y|||Dim|1||||||||Edit||2|[Tray]|[Width]|" +
            "TrayDepth|65||Y|||Dim|1||||||||Edit||2|[Tray]|[Depth]|" +
            "TrayHigh|65||Y||||1||||||||Edit||2|[Tray]|# [High]|" +
            "TrayWide|65||Y||||1||||||||Edit||2|[Tray]|# [Wide]|" +
            "TrayDeep|65||Y||||1||||||||Edit||2|[Tray]|# [Deep]|" +
            "TrayCount|65||Y||||1||||||||Edit||2|[Units] [in]|[Tray]|" +
            "TrayMaxStack|65||Y||||1||||||||Edit||2|[Tray]|[Maximum] [Stack]|" +
            "CaseHeight|65||Y|||Dim|1||||||||Edit||2|[Case]|[Height]|" +
            "CaseWidth|65||Y|||Dim|1||||||||Edit||2|[Case]|[Width]|" +
            "CaseDepth|65||Y|||Dim|1||||||||Edit||2|[Case]|[Depth]|" +
            "CaseHigh|65||Y||||1||||||||Edit||2|[Case]|# [High]|" +
            "CaseWide|65||Y||||1||||||||Edit||2|[Case]|# [Wide]|" +
            "CaseDeep|65||Y||||1||||||||Edit||2|[Case]|# [Deep]|" +
            "CaseCount|65||Y||||1||||||||Edit||2|[Units] [in]|[Case]|" +
            "CaseMaxStack|65||Y||||1||||||||Edit||2|[Case]|[Maximum] [Stack]|" +
            "OtherHeight|65||Y|||Dim|1||||||||Edit||2|[Other]|[Height]|" +
            "OtherWidth|65||Y|||Dim|1||||||||Edit||2|[Other]|[Width]|" +
            "OtherDepth|65||Y|||Dim|1||||||||Edit||2|[Other]|[Depth]|" +
            "OtherHigh|65||Y||||1||||||||Edit||2|[Other]|# [High]|" +
            "OtherWide|65||Y||||1||||||||Edit||2|[Other]|# [Wide]|" +
            "OtherDeep|65||Y||||1||||||||Edit||2|[Other]|# [Deep]|" +
            "OtherCount|65||Y||||1||||||||Edit||2|[Units] [in]|[Other]|" +
            "OtherMaxStack|65||Y||||1||||||||Edit||2|[Other]|[Maximum] [Stack]|" +
            "BorderThickness|65||Y|||Dim|1||||||||Edit||2|[Border]|[Thickness]</string>\r\n" +
            "  <string>PRODIMG|Product Images|Product|2|240||0.5|Silver|0|1|ProductFilter|28|" +
            "ID|120||Y||||1||||||||||2|[ID]||" +
            "UPC|120||Y||||1||||||||||2|[UPC]||" +
            "ImageOverride|150||Y||||1||||||||||2|[Image]|[Override]|" +
            "ImagesCount|40||Y||||1||||||||||2|[Images]|[Count]|" +
            "HasImageUnit1|40||Y|OnOff|||1||||||||||2|[Unit]|[Front]|" +
            "HasImageUnit5|40||Y|OnOff|||1||||||||||2|[Unit]|[Left]|" +
            "HasImageUnit2|40||Y|OnOff|||1||||||||||2|[Unit]|[Right]|" +
            "HasImageUnit3|40||Y|OnOff|||1||||||||||2|[Unit]|[Top]|" +
            "HasImageUnit4|40||Y|OnOff|||1||||||||||2|[Unit]|[Bottom]|" +
            "HasImageUnit6|40||Y|OnOff|||1||||||||||2|[Unit]|[Back]|" +
            "HasImageTray1|40||Y|OnOff|||1||||||||||2|[Tray]|[Front]|" +
            "HasImageTray5|40||Y|OnOff|||1||||||||||2|[Tray]|[Left]|" +
            "HasImageTray2|40||Y|OnOff|||1||||||||||2|[Tray]|[Right]|" +
            "HasImageTray3|40||Y|OnOff|||1||||||||||2|[Tray]|[Top]|" +
            "HasImageTray4|40||Y|OnOff|||1||||||||||2|[Tray]|[Bottom]|" +
            "HasImageTray6|40||Y|OnOff|||1||||||||||2|[Tray]|[Back]|" +
            "HasImageCase1|40||Y|OnOff|||1||||||||||2|[Case]|[Front]|" +
            "HasImageCase5|40||Y|OnOff|||1||||||||||2|[Case]|[Left]|" +
            "HasImageCase2|40||Y|OnOff|||1||||||||||2|[Case]|[Right]|" +
            "HasImageCase3|40||Y|OnOff|||1||||||||||2|[Case]|[Top]|" +
            "HasImageCase4|40||Y|OnOff|||1||||||||||2|[Case]|[Bottom]|" +
            "HasImageCase6|40||Y|OnOff|||1||||||||||2|[Case]|[Back]|" +
            "HasImageOther1|40||Y|OnOff|||1||||||||||2|[Other]|[Front]|" +
            "HasImageOther5|40||Y|OnOff|||1||||||||||2|[Other]|[Left]|" +
            "HasImageOther2|40||Y|OnOff|||1||||||||||2|[Other]|[Right]|" +
            "HasImageOther3|40||Y|OnOff|||1||||||||||2|[Other]|[Top]|" +
            "HasImageOther4|40||Y|OnOff|||1||||||||||2|[Other]|[Bottom]|" +
            "HasImageOther6|40||Y|OnOff|||1||||||||||2|[Other]|[Back]</string>\r\n" +
            "  <string>PRODSELPLAN|Selected Planogram Summary|Product Classification|4|120|PRODSELPLANDETAILS|0.5|Silver|1|-1|1|ProductFilter|24|" +
            "VALUE_CH_1_TY|80|-1|N|Bar||VALUE|1||#FFFFFFD0|#FFFFFFD0|#FF402000||#FFDFC2AB||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_CH_1_TY|70|-1|N|Bar|%Total|P1|1||#FFFFFFD0|#FFFFFFD0|#FF402000||#FFDFC2AB||||4|&lt;CHANNEL&gt;|% &lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "cVALUEGRCH1|65|0.1|Y|Background Scale +-||P1|1|Calc|#FF80FF40|#FFFF8080|#FF004000|#FFC00000|||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Growth]|&lt;TIME1&gt;|" +
            "VALUE_OU_1_TY|80|-1|N|Bar||VALUE|1||#FFFFFFD0|#FFFFFFD0|#FF402000||#FFDFC2AB||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_OU_1_TY|70|-1|N|Bar|%Total|P1|1||#FFFFFFD0|#FFFFFFD0|#FF402000||#FFDFC2AB||||4|&lt;OUTLET&gt;|% &lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "cVALUEGROU1|65|0.1|Y|Background Scale +-||P1|1|Calc|#FF80FF40|#FFFF8080|#FF004000|#FFC00000|||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Growth]|&lt;TIME1&gt;|" +
            "Planogram_SelectedListings|70|-1|Y|Bar|||1||#FFE0FFF0|#FFE0FFF0|#FF000040||#FFD0C0FF||||4|&lt;SELECTEDPLANOGRAM&gt;|[Lines]|||" +
            "Planogram_SelectedListings|60|-1|Y|Bar|%Total|P1|1||#FFE0FFF0|#FFE0FFF0|#FF000040||#FFD0C0FF||||4|&lt;SELECTEDPLANOGRAM&gt;|[Share] [of]|[Lines]||" +
            "CALC:GET:D:A;GETTOT:D:B;GET:G:C;GETTOT:G:D;I2D:C;I2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|70||Y|||N2|1||#FFE0FFF0|#FFE0FFF0|#FF000040||||||4|&lt;SELECTEDPLANOGRAM&gt;|% [Lines] X|&lt;OUTLET&gt;|% &lt;VALUE&gt;|" +
            "Planogram_SelectedPositions|70|-1|Y|Bar|||1||Honeydew|Honeydew|#FF202000||#FFC0FFC0||||4|&lt;SELECTEDPLANOGRAM&gt;|[Positions]|||" +
            "Planogram_SelectedPositions|60|-1|Y|Bar|%Total|P1|1||Honeydew|Honeydew|#FF202000||#FFC0FFC0||||4|&lt;SELECTEDPLANOGRAM&gt;|[Share] [of]|[Positions]||" +
            "CALC:GET:D:A;GETTOT:D:B;GET:J:C;GETTOT:J:D;I2D:C;I2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|70||Y|||N2|1||Honeydew|Honeydew|#FF202000||||||4|&lt;SELECTEDPLANOGRAM&gt;|% [Positions] X|&lt;OUTLET&gt;|% &lt;VALUE&gt;|" +
            "Planogram_SelectedFacings|70|-1|Y|Bar|||1||#FFF3FBD4|#FFF3FBD4|#FF201000||#FFDCEF93||||4|&lt;SELECTEDPLANOGRAM&gt;|[Linear]|[Facings]||" +
            "Planogram_SelectedFacings|60|-1|Y|Bar|%Total|P1|1||#FFF3FBD4|#FFF3FBD4|#FF201000||#FFDCEF93||||4|&lt;SELECTEDPLANOGRAM&gt;|[Share] [of]|[Linear]|[Facings]|" +
            "CALC:GET:D:A;GETTOT:D:B;GET:M:C;GETTOT:M:D;I2D:C;I2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|70||Y|||N2|1||#FFF3FBD4|#FFF3FBD4|#FF201000||||||4|&lt;SELECTEDPLANOGRAM&gt;|% [Facings] X|&lt;OUTLET&gt;|% &lt;VALUE&gt;|" +
            "Planogram_SelectedLinearSpace|70|-1|Y|Bar||Linear|1||#FFFAF0D4|#FFFAF0D4|#FF201000||#FFF0D0A0||||4|&lt;SELECTEDPLANOGRAM&gt;|[Linear]|[Space]||" +
            "Planogram_SelectedLinearSpace|60|-1|Y|Bar|%Total|P1|1||#FFFAF0D4|#FFFAF0D4|#FF201000||#FFF0D0A0||||4|&lt;SELECTEDPLANOGRAM&gt;|% [Linear]|[Space]||" +
            "CALC:GET:D:A;GETTOT:D:B;GET:P:C;GETTOT:P:D;L2D:C;L2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|70||Y|||N2|1||#FFFAF0D4|#FFFAF0D4|#FF201000||||||4|&lt;SELECTEDPLANOGRAM&gt;|% [Linear] [Space]|X &lt;OUTLET&gt;|% &lt;VALUE&gt;|" +
            "Planogram_SelectedAreaSpace|70|-1|Y|Bar||Area|1||#FFFFE8E8|#FFFFE8E8|#FF301010||#FFF0C0C0||||4|&lt;SELECTEDPLANOGRAM&gt;|[Area]|[Space]||" +
            "Planogram_SelectedAreaSpace|60|-1|Y|Bar|%Total|P1|1||#FFFFE8E8|#FFFFE8E8|#FF301010||#FFF0C0C0||||4|&lt;SELECTEDPLANOGRAM&gt;|[Share] [of]|[Area]|[Space]|" +
            "CALC:GET:D:A;GETTOT:D:B;GET:S:C;GETTOT:S:D;L2D:C;L2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|70||Y|||N2|1||#FFFFE8E8|#FFFFE8E8|#FF301010||||||4|&lt;SELECTEDPLANOGRAM&gt;|% [Area] [Space]|X &lt;OUTLET&gt;|% &lt;VALUE&gt;|" +
            "Planogram_SelectedCubicSpace|80||Y|Bar||Cubic|1||#FFE0FFF0|#FFE0FFF0|#FF000040||#FFC0C0F0||||4|&lt;SELECTEDPLANOGRAM&gt;|[Cubic]|[Space]||" +
            "Planogram_SelectedCubicSpace|70||Y|Bar|%Total|P1|1||#FFE0FFF0|#FFE0FFF0|#FF000040||#FFC0C0F0||||4|&lt;SELECTEDPLANOGRAM&gt;|[Share] [of]|[Cubic]|[Space]|" +
            "CALC:GET:D:A;GETTOT:D:B;GET:S:C;GETTOT:S:D;L2D:C;L2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|70||Y|||N2|1||#FFE0FFF0|#FFE0FFF0|#FF000040||#FFC0C0F0||||4|&lt;SELECTEDPLANOGRAM&gt;|% [Cubic] [Space]|X &lt;OUTLET&gt;|% &lt;VALUE&gt;</string>\r\n" +
            "  <string>PRODSELPLANDETAILS|Selected Planogram Details|Product|4|250||0.5|Silver|1|-1|2|ProductFilter|ParentTable|14|" +
            "VALUE_CH_1_TY|80|-1|N|Bar||VALUE|1||#FFFFFFD0|#FFFFFFD0|#FF402000||#FFDFC2AB||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_CH_1_TY|70|-1|N|Bar|%Total|P1|1||#FFFFFFD0|#FFFFFFD0|#FF402000||#FFDFC2AB||||4|&lt;CHANNEL&gt;|% &lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "cVALUEGRCH1|65|0.1|Y|Background Scale||P1|1|Calc|#FF80FF40|#FFFF8080|#FF004000|#FFC00000|||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Growth]|&lt;TIME1&gt;|" +
            "VALUE_OU_1_TY|80|-1|N|Bar||VALUE|1||#FFFFFFD0|#FFFFFFD0|#FF402000||#FFDFC2AB||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_OU_1_TY|70|-1|N|Bar|%Total|P1|1||#FFFFFFD0|#FFFFFFD0|#FF402000||#FFDFC2AB||||4|&lt;OUTLET&gt;|% &lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "cVALUEGROU1|65|0.1|Y|Background Scale||P1|1|Calc|#FF80FF40|#FFFF8080|#FF004000|#FFC00000|||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Growth]|&lt;TIME1&gt;|" +
            "Planogram_SelectedListed|70|-1|Y|OnOff|||1||#FFE0FFF0|#FFE0FFF0|#FF000040||#FFD0C0FF||AddRemovePosition||4|[On]|&lt;SELECTEDPLANOGRAM&gt;|||" +
            "Planogram_SelectedPositions|70|-1|Y|Bar|||1||Honeydew|Honeydew|#FF202000||#FFC0FFC0||||4|&lt;SELECTEDPLANOGRAM&gt;|[Positions]|||" +
            "Planogram_SelectedFacings|70|-1|Y|Bar|||1||#FFF3FBD4|#FFF3FBD4|#FF201000||#FFDCEF93||||4|&lt;SELECTEDPLANOGRAM&gt;|[Linear]|[Facings]||" +
            "Planogram_SelectedFacings|60|-1|Y|Bar|%Total|P1|1||#FFF3FBD4|#FFF3FBD4|#FF201000||#FFDCEF93||||4|&lt;SELECTEDPLANOGRAM&gt;|[Share] [of]|[Linear]|[Facings]|" +
            "Planogram_SelectedLinearSpace|70|-1|Y|Bar||Linear|1||#FFFAF0D4|#FFFAF0D4|#FF201000||#FFF0D0A0||||4|&lt;SELECTEDPLANOGRAM&gt;|[Linear]|[Space]||" +
            "Planogram_SelectedLinearSpace|60|-1|Y|Bar|%Total|P1|1||#FFFAF0D4|#FFFAF0D4|#FF201000||#FFF0D0A0||||4|&lt;SELECTEDPLANOGRAM&gt;|% [Linear]|[Space]||" +
            "Planogram_SelectedAreaSpace|70|-1|Y|Bar||Area|1||#FFFFE8E8|#FFFFE8E8|#FF301010||#FFF0C0C0||||4|&lt;SELECTEDPLANOGRAM&gt;|[Area]|[Space]||" +
            "Planogram_SelectedAreaSpace|60|-1|Y|Bar|%Total|P1|1||#FFFFE8E8|#FFFFE8E8|#FF301010||#FFF0C0C0||||4|&lt;SELECTEDPLANOGRAM&gt;|[Share] [of]|[Area]|[Space]</string>\r\n" +
            "  <string>PRODPLANSUM|Filtered Planograms Summary|Product Classification|4|150|PRODPLANSUMDETAILS|0.5|Silver|1|-1|2|ProductFilter|PlanogramFilter|24|" +
            "VALUE_CH_1_TY|80||Y|Bar||VALUE|1||#FFFFFFD0|#FFFFFFD0|||#FFDFC2AB||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_CH_1_TY|70||Y|Bar|%Total|P1|1||#FFFFFFD0|#FFFFFFD0|||#FFDFC2AB||||4|&lt;CHANNEL&gt;|% &lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "cVALUEGRCH1|65|0.1|Y|Background Scale +-||P1|1||#FF80FF40|#FFFF8080|#FF004000|#FFC00000|||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Growth]|&lt;TIME1&gt;|" +
            "VALUE_OU_1_TY|80||Y|Bar||VALUE|1||#FFFFFFD0|#FFFFFFD0|#FF402000||#FFDFC2AB||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_OU_1_TY|70||Y|Bar|%Total|P1|1||#FFFFFFD0|#FFFFFFD0|#FF402000||#FFDFC2AB||||4|&lt;OUTLET&gt;|&lt;VALUE&gt; %|[Latest]|&lt;TIME1&gt;|" +
            "cVALUEGROU1|65|0.1|Y|Background Scale +-||P1|1|Calc|#FF80FF40|#FFFF8080|#FF004000|#FFC00000|||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Growth]|&lt;TIME1&gt;|" +
            "Planogram_Listings|80||Y|Bar|||1||#FFE0E0F0|#FFE0E0F0|#FF000040||#FFC0C0F0||||4|[Sum] [of]|[Products]|x|[Planograms]|" +
            "Planogram_Listings|70||Y|Bar|%Total|P1|1||#FFE0E0F0|#FFE0E0F0|#FF000040||#FFC0C0F0||||4|[Share] [of]|[Listings]|||" +
            "CALC:GET:D:A;GETTOT:D:B;GET:G:C;GETTOT:G:D;I2D:C;I2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|70|2|N|||N2|1|Calc|#FFE0E0F0|#FFE0E0F0|#FF000040||#FFFFC080|#FFC0C0FF|||4|[Listings]|x|&lt;OUTLET&gt;|&lt;VALUE&gt;|" +
            "Planogram_Stores|80||Y|Bar|||1||#FFE0F0E0|#FFE0F0E0|#FF002000||#FFB0F0B0||||4|[Distribution]|[Points]|||" +
            "Planogram_Stores|70||Y|Bar|%Total|P1|1||#FFE0F0E0|#FFE0F0E0|#FF002000||#FFB0F0B0||||4|[Share] [of]|[Distribution]|[Points]||" +
            "CALC:GET:D:A;GETTOT:D:B;GET:J:C;GETTOT:J:D;I2D:C;I2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|70||Y|||N2|1||#FFE0F0E0|#FFE0F0E0|#FF002000||#FFB0F0B0||||4|[Distribution]|[Points] x|&lt;OUTLET&gt;|&lt;VALUE&gt;|" +
            "Planogram_Facings|80||Y|Bar|||1||#FFF0E0E0|#FFF0E0E0|#FF300000||#FFF0C0C0||||4|[Sum] [of]|[Facings]|x|[Planograms]|" +
            "Planogram_Facings|70||Y|Bar|%Total|P1|1||#FFF0E0E0|#FFF0E0E0|#FF300000||#FFF0C0C0||||4|[Share] [of]|[Facings]|||" +
            "CALC:GET:D:A;GETTOT:D:B;GET:M:C;GETTOT:M:D;I2D:C;I2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|70||Y|||N2|1||#FFF0E0E0|#FFF0E0E0|#FF300000||#FFF0C0C0||||4|[Facings]|x|&lt;OUTLET&gt;|&lt;VALUE&gt;|" +
            "Planogram_LinearSpace|80||Y|Bar||Linear|1||#FFD0F0F0|#FFD0F0F0|#FF002020||#FFB0E0E0||||4|[Sum] [of]|[Linear] [Space]|x|[Planograms]|" +
            "Planogram_LinearSpace|70||Y|Bar|%Total|P1|1||#FFD0F0F0|#FFD0F0F0|#FF002020||#FFB0E0E0||||4|[Share] [of]|[Lianear]|[Space]||" +
            "CALC:GET:D:A;GETTOT:D:B;GET:P:C;GETTOT:P:D;I2D:C;I2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|80||Y|||N2|1||#FFD0F0F0|#FFD0F0F0|#FF002020||#FFB0E0E0||||4|[Linear]|[Space] x|&lt;OUTLET&gt;|&lt;VALUE&gt;|" +
            "Planogram_AreaSpace|80||Y|Bar||Area|1||#FFF0D0F0|#FFF0D0F0|#FF200020||#FFE0B0E0||||4|[Sum] [of]|[Area] [Space]|x|[Planograms]|" +
            "Planogram_AreaSpace|70||Y|Bar|%Total|P1|1||#FFF0D0F0|#FFF0D0F0|#FF200020||#FFE0B0E0||||4|[Share] [of]|[Area]|[Space]||" +
            "CALC:GET:D:A;GETTOT:D:B;GET:S:C;GETTOT:S:D;I2D:C;I2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|70||Y|||N2|1||#FFF0D0F0|#FFF0D0F0|#FF200020||#FFE0B0E0||||4|[Area]|[Space] x|&lt;OUTLET&gt;|&lt;VALUE&gt;|" +
            "Planogram_CubicSpace|80||Y|Bar||Cubic|1||#FFF0F0D0|#FFF0F0D0|#FF202000||#FFE0E0B0||||4|[Sum] [of]|[Cubic] [Space]|x|[Planograms]|" +
            "Planogram_CubicSpace|70||Y|Bar|%Total|P1|1||#FFF0F0D0|#FFF0F0D0|#FF202000||#FFE0E0B0||||4|[Share] [of]|[Cubic]|[Space]||" +
            "CALC:GET:D:A;GETTOT:D:B;GET:V:C;GETTOT:V:D;I2D:C;I2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|70||Y|||N2|1||#FFF0F0D0|#FFF0F0D0|#FF202000||||||4|[Cubic]|[Space] x|&lt;OUTLET&gt;|&lt;VALUE&gt;</string>\r\n" +
            "  <string>PRODPLANSUMDETAILS|Filtered Planograms Details|Product|4|250||0.5|Silver|1|-1|3|ProductFilter|PlanogramFilter|ParentTable|18|" +
            "VALUE_CH_1_TY|80||Y|||VALUE|1||#FFFFFFD0|#FFFFFFD0|||||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_CH_1_TY|70||Y||%Total|P1|1||#FFFFFFD0|#FFFFFFD0|||||||4|&lt;CHANNEL&gt;|% &lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "cVALUEGRCH1|65|0.1|Y|Background Scale +-||P1|1||#FF80FF40|#FFFF8080|#FF004000|#FFC00000|||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Growth]|&lt;TIME1&gt;|" +
            "VALUE_OU_1_TY|80||Y|Bar||VALUE|1||#FFFFFFD0|#FFFFFFD0|#FF402000||#FFDFC2AB||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_OU_1_TY|70||Y|Bar|%Total|P1|1||#FFFFFFD0|#FFFFFFD0|#FF402000||#FFDFC2AB||||4|&lt;OUTLET&gt;|&lt;VALUE&gt; %|[Latest]|&lt;TIME1&gt;|" +
            "cVALUEGROU1|65|0.1|Y|Background Scale +-||P1|1|Calc|#FF80FF40|#FFFF8080|#FF004000|#FFC00000|||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Growth]|&lt;TIME1&gt;|" +
            "Planogram_Listings|80||Y|Bar|||1||#FFE0E0F0|#FFE0E0F0|#FF000040||#FFC0C0F0||||4|[Planograms]||||" +
            "Planogram_Listings|70||Y|Bar|%Total|P1|1||#FFE0E0F0|#FFE0E0F0|#FF000040||#FFC0C0F0||||4|[Share] [of]|[Planogram]|[Listings]||" +
            "Planogram_Stores|80||Y|Bar|||1||#FFE0F0E0|#FFE0F0E0|#FF002000||#FFB0F0B0||||4|[Stores]||||" +
            "Planogram_Stores|70||Y|Bar|%Total|P1|1||#FFE0F0E0|#FFE0F0E0|#FF002000||#FFB0F0B0||||4|[Share] [of]|[Distribution]|[Points]||" +
            "Planogram_Facings|80||Y|Bar|||1||#FFF0E0E0|#FFF0E0E0|#FF300000||#FFF0C0C0||||4|[Sum] [of]|[Facings]|||" +
            "Planogram_Facings|70||Y|Bar|%Total|P1|1||#FFF0E0E0|#FFF0E0E0|#FF300000||#FFF0C0C0||||4|[Share] [of]|[Facings]|||" +
            "Planogram_LinearSpace|80||Y|Bar||Linear|1||#FFD0F0F0|#FFD0F0F0|#FF002020||#FFB0E0E0||||4|[Sum] [of]|[Linear] [Space]|||" +
            "Planogram_LinearSpace|70||Y|Bar|%Total|P1|1||#FFD0F0F0|#FFD0F0F0|#FF002020||#FFB0E0E0||||4|[Share] [of]|[Lianear]|[Space]||" +
            "Planogram_AreaSpace|80||Y|Bar||Area|1||#FFF0D0F0|#FFF0D0F0|#FF200020||#FFE0B0E0||||4|[Sum] [of]|[Area] [Space]|||" +
            "Planogram_AreaSpace|70||Y|Bar|%Total|P1|1||#FFF0D0F0|#FFF0D0F0|#FF200020||#FFE0B0E0||||4|[Share] [of]|[Area]|[Space]||" +
            "Planogram_CubicSpace|80||Y|Bar||Cubic|1||#FFF0F0D0|#FFF0F0D0|#FF202000||#FFE0E0B0||||4|[Sum] [of]|[Cubic] [Space]|||" +
            "Planogram_CubicSpace|70||Y|Bar|%Total|P1|1||#FFF0F0D0|#FFF0F0D0|#FF202000||#FFE0E0B0||||4|[Share] [of]|[Cubic]|[Space]|</string>\r\n" +
            "  <string>RANGECOMP|Range Comparison [Existing] v [Proposed]|Product Classification|4|140|RANGECOMPDETAILS|0.5|Silver|1|-1|2|ProductFilter|PlanogramFilter|22|" +
            "VALUE_CH_1_TY|80|-1|N|Bar||VALUE|1||#FFFFFFD0|#FFFFFFD0|||#FFE0D0C0||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_CH_1_TY|70|-1|N|Bar|%Total|P1|1||#FFFFFFD0|#FFFFFFD0|||#FFE0D0C0||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Latest] %|&lt;TIME1&gt;|" +
            "cVALUEGRCH1|65|0.1|Y|Background Scale +-||P1|1|Calc|#FF80FF40|#FFFF8080|Green|#FFC00000|||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Growth]|&lt;TIME1&gt;|" +
            "VALUE_OU_1_TY|80|-1|N|Bar||VALUE|1||#FFFFFFD0|#FFFFFFD0|||#FFE0D0C0||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_OU_1_TY|70|-1|N|Bar|%Total|P1|1||#FFFFFFD0|#FFFFFFD0|||#FFE0D0C0||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Latest] %|&lt;TIME1&gt;|" +
            "cVALUEGROU1|65|0.1|Y|Background Scale +-||P1|1|Calc|#FF80FF40|#FFFF8080|Green|#FFC00000|||||4|&lt;VALUE&gt;|&lt;OUTLET&gt;|&lt;TIME1&gt;|Growth|" +
            "Planogram_CompareFromListings|65||N||||1|Max|#FFF0F0FF|#FFF0F0FF|#FF0000C0||||||4|&lt;COMPAREFROM&gt;|[Planograms]|[with] [Any]|[Lines]|" +
            "Planogram_CompareFromListings|70|-1|N|Bar|||1||#FFF0F0FF|#FFF0F0FF|#FF0000C0||#FFC0C0FF||||4|&lt;COMPAREFROM&gt;|[Planograms]|[Total]|[Lines]|" +
            "Planogram_CompareToListings|65||N||||1|Max|#FFF0E0FF|#FFF0E0FF|#FF400080||||||4|&lt;COMPARETO&gt;|[Planograms]|[with] [Any]|[Lines]|" +
            "Planogram_CompareToListings|70|-1|N|Bar|||1||#FFF0E0FF|#FFF0E0FF|#FF400080||#FFC080FF||||4|&lt;COMPARETO&gt;|[Planograms]|[Total]|[Lines]|" +
            "Planogram_CompareFromToChangeListings|70||N|+-||+-|1||#FFF0F0F0|#FFF0F0F0|Green|#FFC00000|||||4|&lt;COMPAREFROM&gt; |&lt;COMPARETO&gt;|[Lines]|[Change]|" +
            "Planogram_CompareFromToAddListing|65||N|||+-|1|Count|#FFE0FFE0|#FFE0FFE0|#FF006000||||||4|&lt;COMPAREFROM&gt; »|&lt;COMPARETO&gt;|[Lines]|[Added]|" +
            "Planogram_CompareFromToRetainListing|65||N||||1|Count|#FFE0E0FF|#FFE0E0FF|#FF0000C0||||||4|&lt;COMPAREFROM&gt; »|&lt;COMPARETO&gt;|[Lines]|[Retained]|" +
            "Planogram_CompareFromToRemoveListing|65||N||||1|Count|#FFFFE0E0|#FFFFE0E0|#FFC00000||||||4|&lt;COMPAREFROM&gt; »|&lt;COMPARETO&gt;|[Lines]|[Removed]|" +
            "WTD_CH_2_TY|70|-1|N|Bar||0.0|0.01||#FFFFFFD0|#FFFFFFD0|#FF000040||#FFE0D0C0||||4|&lt;CHANNEL&gt;|[Lines]|[Latest]|&lt;TIME2&gt;|" +
            "cWTDCHCH2|70||N|+-||+0.0;-0.0;0.0|0.01||#FFFFFFD0|#FFFFFFD0|Green|#FFC00000|||||4|&lt;CHANNEL&gt;|[Lines]|[Change]|&lt;TIME2&gt;|" +
            "WTD_OU_2_TY|70|-1|N|Bar||0.0|0.01||#FFFFFFD0|#FFFFFFD0|#FF404000||#FFE0D0C0||||4|&lt;OUTLET&gt;|[Lines]|[Latest]|&lt;TIME2&gt;|" +
            "cWTDCHOU2|70||N|+-||+0.0;-0.0;0.0|0.01||#FFFFFFD0|#FFFFFFD0|Green|#FFC00000|||||4|&lt;OUTLET&gt;|[Lines]|[Change]|&lt;TIME2&gt;|" +
            "Planogram_CompareFromListings|70|-1|N||%Total|P1|1||#FFF0F0FF|#FFF0F0FF|#FF0000C0||||||4|&lt;COMPAREFROM&gt;|[Planograms]|[Share] [of]|[Lines]|" +
            "CALC:GET:E:A;GETTOT:E:B;GET:H:C;GETTOT:H:D;I2D:C;I2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|60||N|||N2|1||#FFF0F0FF|#FFF0F0FF|Navy||||||4|&lt;COMPAREFROM&gt;|% [Lines] X|&lt;OUTLET&gt;|% &lt;VALUE&gt;|" +
            "Planogram_CompareToListings|70||N||%Total|P1|1||#FFF0E0FF|#FFF0E0FF|#FF400080||||||4|&lt;COMPARETO&gt;|[Planograms]|[Share] [of]|[Lines]|" +
            "CALC:GET:E:A;GETTOT:E:B;GET:J:C;GETTOT:J:D;I2D:C;I2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|60||N|||N2|1||#FFF0E0FF|#FFF0E0FF|#FF400080||||||4|&lt;COMPARETO&gt;|% [Lines] X|&lt;OUTLET&gt;|% &lt;VALUE&gt;</string>\r\n" +
            "  <string>RANGECOMPDETAILS|Product Details|Product|4|250||0.5|Silver|1|-4|3|ParentTable|ProductFilter|PlanogramFilter|18|" +
            "Planogram_CompareFromListed|50||N|TickCross|||1||||||||||4|&lt;COMPAREFROM&gt;||||" +
            "Planogram_CompareToListed|60||N|TickCross|||1||||||||||4|&lt;COMPARETO&gt;||||" +
            "Planogram_CompareFromToChangeName|50||N||||1||||||||||4|[Change]||||" +
            "VALUE_CH_1_TY|70||N|Bar||VALUE|1||#FFFFFFD0|#FFFFFFD0|#FF301000||#FFE0D0C0||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_CH_1_TY|50|-1|N|Bar|%Total|P1|1||#FFFFFFD0|#FFFFFFD0|#FF301000||#FFE0D0C0||||4|&lt;CHANNEL&gt;|% &lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "cVALUEGRCH1|60|0.1|Y|Background Scale +-||P1|1||#FF80FF40|#FFFF8080|#FF004000||||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Growth]|&lt;TIME1&gt;|" +
            "VALUE_OU_1_TY|70||N|Bar||VALUE|1||#FFFFFFD0|#FFFFFFD0|#FF301000||#FFE0D0C0||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_OU_1_TY|50|-1|N|Bar|%Total|P1|1||#FFFFFFD0|#FFFFFFD0|#FF301000||#FFE0D0C0||||4|&lt;OUTLET&gt;|% &lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "cVALUEGROU1|60|0.1|Y|Background Scale +-||P1|1||#FF80FF40|#FFFF8080|#FF004000||||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Growth]|&lt;TIME1&gt;|" +
            "WTD_CH_1_TY|70||N|Bar||WTD|1||#FFF0FFD0|#FFF0FFD0|#FF302000||#FFD0D0C0||||4|&lt;CHANNEL&gt;|&lt;WTD&gt;|[Latest]|&lt;TIME2&gt;|" +
            "cWTDCHCH2|70||N|+-||WTD|1||#FFF0FFD0|#FFF0FFD0|Green||||||4|&lt;CHANNEL&gt;|&lt;WTD&gt;|[Change]|&lt;TIME2&gt;|" +
            "VALROSW_CH_2_TY|70||N|Bar||VALROSW|1||#FFF0FFD0|#FFF0FFD0|#FF302000||#FFD0D0C0||||4|&lt;CHANNEL&gt;|&lt;VALROSW&gt;|[Latest]|&lt;TIME2&gt;|" +
            "WTD_OU_1_TY|70||N|Bar||WTD|1||#FFF0FFD0|#FFF0FFD0|#FF302000||#FFD0D0C0||||4|&lt;OUTLET&gt;|&lt;WTD&gt;|[Latest]|&lt;TIME2&gt;|" +
            "cWTDCHOU2|70||N|+-||WTD|1||#FFF0FFD0|#FFF0FFD0|Green||||||4|&lt;OUTLET&gt;|&lt;WTD&gt;|[Change]|&lt;TIME2&gt;|" +
            "VALROSW_OU_2_TY|70||N|Bar||VALROSW|1||#FFF0FFD0|#FFF0FFD0|#FF302000||#FFD0D0C0||||4|&lt;OUTLET&gt;|&lt;VALROSW&gt;|[Latest]|&lt;TIME2&gt;|" +
            "Planogram_CompareFromListings|70||N||||1||#FFF0F0FF|#FFF0F0FF|#FF0000C0||||||4|&lt;COMPAREFROM&gt;|[Planograms]|||" +
            "Planogram_CompareToListings|70||N||||1||#FFF0E0FF|#FFF0E0FF|#FF400080||||||4|&lt;COMPARETO&gt;|[Planograms]|||" +
            "Planogram_CompareFromToChangeListings|70||N|||+0;-0;0|1||#FFF0F0F0|#FFF0F0F0|#FF004000||||||4|&lt;COMPAREFROM&gt;|&lt;COMPARETO&gt;|[Planograms]|[Change]</string>\r\n" +
            "  <string>SPACECOMP|Space Comparison [Existing] v [Proposed]|Product Classification|4|140|SPACECOMPDETAILS|0.5|Silver|1|-1|2|ProductFilter|PlanogramFilter|26|" +
            "VALUE_CH_1_TY|80|-1|N|Bar||VALUE|1||#FFFFFFD0|#FFFFFFD0|||#FFE0D0C0||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_CH_1_TY|70|-1|N|Bar|%Total|P1|1||#FFFFFFD0|#FFFFFFD0|||#FFE0D0C0||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Latest] %|&lt;TIME1&gt;|" +
            "cVALUEGRCH1|65|0.1|Y|Background Scale +-||P1|1|Calc|#FF80FF40|#FFFF8080|Green|#FFC00000|||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Growth]|&lt;TIME1&gt;|" +
            "VALUE_OU_1_TY|80|-1|N|Bar||VALUE|1||#FFFFFFD0|#FFFFFFD0|||#FFE0D0C0||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_OU_1_TY|70|-1|N|Bar|%Total|P1|1||#FFFFFFD0|#FFFFFFD0|||#FFE0D0C0||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Latest] %|&lt;TIME1&gt;|" +
            "cVALUEGROU1|65|0.1|Y|Background Scale +-||P1|1|Calc|#FF80FF40|#FFFF8080|Green|#FFC00000|||||4|&lt;VALUE&gt;|&lt;OUTLET&gt;|&lt;TIME1&gt;|Growth|" +
            "Planogram_CompareFromListings|65||N||||1|Max|#FFF0F0FF|#FFF0F0FF|#FF0000C0||||||4|&lt;COMPAREFROM&gt;|[Planograms]|[with] [Any]|[Positions]|" +
            "Planogram_CompareFromPositions|65|-1|N|Bar|||1||#FFF0F0FF|#FFF0F0FF|#FF0000C0||#FFC0C0FF||||4|&lt;COMPAREFROM&gt;|[Planograms]|[Positions]||" +
            "Planogram_CompareFromFacings|65|-1|N|Bar|||1||#FFF0F0FF|#FFF0F0FF|#FF0000C0||#FFC0C0FF||||4|&lt;COMPAREFROM&gt;|[Planograms]|[Facings]||" +
            "Planogram_CompareFromLinearSpace|85|-1|N|Bar||Linear|1||#FFF0F0FF|#FFF0F0FF|#FF0000C0||#FFC0C0FF||||4|&lt;COMPAREFROM&gt;|[Planograms]|[Linear]|[Space]|" +
            "Planogram_CompareFromAreaSpace|85|-1|N|Bar||Area|1||#FFF0F0FF|#FFF0F0FF|#FF0000C0||#FFC0C0FF||||4|&lt;COMPAREFROM&gt;|[Planograms]|[Area]|[Space]|" +
            "Planogram_CompareToListings|65||N||||1|Max|#FFF0E0FF|#FFF0E0FF|#FF400080||||||4|&lt;COMPARETO&gt;|[Planograms]|[with] [Any]|[Positions]|" +
            "Planogram_CompareToPositions|65|-1|N|Bar|||1||#FFF0E0FF|#FFF0E0FF|#FF400080||#FFC080FF||||4|&lt;COMPARETO&gt;|[Planograms]|[Positions]||" +
            "Planogram_CompareToFacings|65|-1|N|Bar|||1||#FFF0E0FF|#FFF0E0FF|#FF400080||#FFC080FF||||4|&lt;COMPARETO&gt;|[Planograms]|[Facings]||" +
            "Planogram_CompareToLinearSpace|85|-1|N|Bar||Linear|1||#FFF0E0FF|#FFF0E0FF|#FF400080||#FFC080FF||||4|&lt;COMPARETO&gt;|[Planograms]|[Total]|[Lines]|" +
            "Planogram_CompareToAreaSpace|85|-1|N|Bar||Area|1||#FFF0E0FF|#FFF0E0FF|#FF400080||#FFC080FF||||4|&lt;COMPARETO&gt;|[Planograms]|[Area]|[Space]|" +
            "Planogram_CompareFromToChangeLinearSpace|70||N|+-||Linear|1||#FFF0F0F0|#FFF0F0F0|Green|#FFC00000|||||4|&lt;COMPAREFROM&gt; |&lt;COMPARETO&gt;|[Linear] [Space]|[Change]|" +
            "Planogram_CompareFromToChangeAreaSpace|70||N|+-||Area|1||#FFF0F0F0|#FFF0F0F0|Green|#FFC00000|||||4|&lt;COMPAREFROM&gt;|&lt;COMPARETO&gt;|[Area] [Space]|[Change]|" +
            "Planogram_CompareFromLinearSpace|70|-1|N|Bar|%Total|P1|1||#FFF0F0FF|#FFF0F0FF|#FF0000C0||#FFC0C0FF||||4|&lt;COMPAREFROM&gt;|[Planograms]|[Share] [of]|[Linear] [Space]|" +
            "Planogram_CompareFromAreaSpace|70|-1|N|Bar|%Total|P1|1||#FFF0F0FF|#FFF0F0FF|#FF0000C0||#FFC0C0FF||||4|&lt;COMPAREFROM&gt;|[Planograms]|[Share] [of]|[Area] [Space]|" +
            "CALC:GET:E:A;GETTOT:E:B;GET:J:C;GETTOT:J:D;L2D:C;L2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|60||N|||N2|1||#FFF0F0FF|#FFF0F0FF|Navy||||||4|&lt;COMPAREFROM&gt;|% [Linear] vs|&lt;OUTLET&gt;|% &lt;VALUE&gt;|" +
            "CALC:GET:E:A;GETTOT:E:B;GET:K:C;GETTOT:K:D;L2D:C;L2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|60||N|||N2|1||#FFF0F0FF|#FFF0F0FF|Navy||||||4|&lt;COMPAREFROM&gt;|% [Area] vs|&lt;OUTLET&gt;|% &lt;VALUE&gt;|" +
            "Planogram_CompareToLinearSpace|70||N||%Total|P1|1||#FFF0E0FF|#FFF0E0FF|#FF400080||||||4|&lt;COMPARETO&gt;|[Planograms]|[Share] [of]|[Linear] [Space]|" +
            "Planogram_CompareToAreaSpace|70||N||%Total|P1|1||#FFF0E0FF|#FFF0E0FF|#FF400080||||||4|&lt;COMPARETO&gt;|[Planograms]|[Share] [of]|[Area] [Space]|" +
            "CALC:GET:E:A;GETTOT:E:B;GET:O:C;GETTOT:O:D;L2D:C;L2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|60||N|||N2|1||#FFF0E0FF|#FFF0E0FF|#FF400080||||||4|&lt;COMPARETO&gt;|% [Linear] vs|&lt;OUTLET&gt;|% &lt;VALUE&gt;|" +
            "CALC:GET:E:A;GETTOT:E:B;GET:P:C;GETTOT:P:D;L2D:C;L2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|60||N|||N2|1||#FFF0E0FF|#FFF0E0FF|#FF400080||||||4|&lt;COMPARETO&gt;|% [Area} vs|&lt;OUTLET&gt;|% &lt;VALUE&gt;</string>\r\n" +
            "  <string>SPACECOMPDETAILS|Product Details|Product|4|250||0.5|Silver|1|-4|3|ParentTable|ProductFilter|PlanogramFilter|24|" +
            "VALUE_CH_1_TY|70||N|Bar||VALUE|1||#FFFFFFD0|#FFFFFFD0|#FF301000||#FFE0D0C0||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_CH_1_TY|50|-1|N|Bar|%Total|P1|1||#FFFFFFD0|#FFFFFFD0|#FF301000||#FFE0D0C0||||4|&lt;CHANNEL&gt;|% &lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "cVALUEGRCH1|60|0.1|Y|Background Scale +-||P1|1||#FF80FF40|#FFFF8080|#FF004000||||||4|&lt;CHANNEL&gt;|&lt;VALUE&gt;|[Growth]|&lt;TIME1&gt;|" +
            "VALUE_OU_1_TY|70||N|Bar||VALUE|1||#FFFFFFD0|#FFFFFFD0|#FF301000||#FFE0D0C0||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_OU_1_TY|50|-1|N|Bar|%Total|P1|1||#FFFFFFD0|#FFFFFFD0|#FF301000||#FFE0D0C0||||4|&lt;OUTLET&gt;|% &lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "cVALUEGROU1|60|0.1|Y|Background Scale +-||P1|1||#FF80FF40|#FFFF8080|#FF004000||||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Growth]|&lt;TIME1&gt;|" +
            "Planogram_CompareFromPositions|70|-1|N||||1||#FFF0F0FF|#FFF0F0FF|#FF0000C0||||||4|&lt;COMPAREFROM&gt;|[Planograms]|[Positions]||" +
            "Planogram_CompareFromFacings|55||N|Bar|||1||#FFF0F0FF|#FFF0F0FF|#FF0000C0||#FFC0C0FF||||4|&lt;COMPAREFROM&gt;|[Planograms]|[Facings]||" +
            "Planogram_CompareFromLinearSpace|65||N|Bar||Linear|1||#FFF0F0FF|#FFF0F0FF|#FF0000C0||#FFC0C0FF||||4|&lt;COMPAREFROM&gt;|[Planograms]|[Linear]|[Space]|" +
            "Planogram_CompareFromAreaSpace|65||N|Bar||Area|1||#FFF0F0FF|#FFF0F0FF|#FF0000C0||#FFC0C0FF||||4|&lt;COMPAREFROM&gt;|[Planograms]|[Area]|[Space]|" +
            "Planogram_CompareFromUnitsStock|65||N||||1||#FFF0F0FF|#FFF0F0FF|#FF0000C0||#FFC0C0FF||||4|&lt;COMPAREFROM&gt;|[Planograms]|[Units]|[Stock]|" +
            "Planogram_CompareFromMovement|65||N|||N1|1||#FFF0F0FF|#FFF0F0FF|#FF0000C0||#FFC0C0FF||||4|&lt;COMPAREFROM&gt;|[Planograms]|[Movement]||" +
            "Planogram_CompareFromDaysCover|65|7|Y|Background Scale||N1|1||#FF8080FF|#FFFF8080|#FF0000C0||||||4|&lt;COMPAREFROM&gt;|[Planograms]|[Days]|[Cover]|" +
            "Planogram_CompareToPositions|70||N||||1||#FFF0E0FF|#FFF0E0FF|#FF400080||#FFC080FF||||4|&lt;COMPARETO&gt;|[Planograms]|[Positions]||" +
            "Planogram_CompareToFacings|55||N|Bar|||1||#FFF0E0FF|#FFF0E0FF|#FF400080||#FFC080FF||||4|&lt;COMPARETO&gt;|[Planograms]|[Facings]||" +
            "Planogram_CompareToLinearSpace|65||N|Bar||Linear|1||#FFF0E0FF|#FFF0E0FF|#FF400080||#FFC080FF||||4|&lt;COMPARETO&gt;|[Planograms]|[Linear]|[Space]|" +
            "Planogram_CompareToAreaSpace|65||N|Bar||Area|1||#FFF0E0FF|#FFF0E0FF|#FF400080||#FFC080FF||||4|&lt;COMPARETO&gt;|[Planograms]|[Area]|[Space]|" +
            "Planogram_CompareToUnitsStock|65||N|Bar|||1||#FFF0E0FF|#FFF0E0FF|#FF400080||#FFC080FF||||4|&lt;COMPARETO&gt;|[Planograms]|[Units]|[Stock]|" +
            "Planogram_CompareToMovement|65||N|Bar||N1|1||#FFF0E0FF|#FFF0E0FF|#FF400080||#FFC080FF||||4|&lt;COMPARETO&gt;|[Planograms]|[Movement]||" +
            "Planogram_CompareToDaysCover|65||Y|Background Scale||N1|1||#FF8080FF|#FFFF8080|#FF400080||#FFC080FF||||4|&lt;COMPARETO&gt;|[Planograms]|[Days]|[Cover]|" +
            "Planogram_CompareFromToChangePositions|60||N|+-||+0;-0;0|1||#FFF0F0F0|#FFF0F0F0|Green||||||4|&lt;COMPAREFROM&gt;|&lt;COMPARETO&gt;|[Positions]|[Change]|" +
            "Planogram_CompareFromToChangeFacings|60||N|+-||+0;-0;0|1||#FFF0F0F0|#FFF0F0F0|Green||||||4|&lt;COMPAREFROM&gt;|&lt;COMPARETO&gt;|[Change]|[Facings]|" +
            "Planogram_CompareFromToChangeLinearSpace|60||N|+-||Linear|1||#FFF0F0F0|#FFF0F0F0|Green||||||4|&lt;COMPAREFROM&gt;|&lt;COMPARETO&gt;|[Change]|[Linear] [Space]|" +
            "Planogram_CompareFromToChangeAreaSpace|60||N|+-||Area|1||#FFF0F0F0|#FFF0F0F0|Green||||||4|&lt;COMPAREFROM&gt;|&lt;COMPARETO&gt;|[Change]|[Area] [Space]</string>\r\n" +
            "  <string>PRODOUTLET|Sales by Outlet|Product Classification Outlet|4|150||0.5|Silver|1|-1|1|ProductFilter|4|" +
            "VALUE_#_1_TY|80||Y|Bar||VALUE|1||||||#FFE0E0E0||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_#_1_TY|80||Y|Bar|%Total|P1|1||||||#FFE0E0E0||||4|&lt;OUTLET&gt;|&lt;VALUE&gt; %|[Latest]|&lt;TIME1&gt;|" +
            "VALUE_#_2_TY|80||Y|Bar||VALUE|1||||||#FFE0E0E0||||4|&lt;OUTLET&gt;|&lt;VALUE&gt;|[Latest]|&lt;TIME2&gt;|" +
            "VALUE_#_2_TY|80||Y|Bar|%Total|P1|1||||||#FFE0E0E0||||4|&lt;OUTLET&gt;|&lt;VALUE&gt; %|[Latest]|&lt;TIME2&gt;</string>\r\n" +
            "  <string>PRODPLAN|Listings Matrix|Product Planogram|1|250||0.5|Silver|0|2|PlanogramFilter|ProductFilter|1|" +
            "Planogram_Listed|80||Y|TickCross|||1||||||||AddRemovePosition||1|&lt;PLANOGRAM_NAME&gt;</string>\r\n" +
            "  <string>PRODPLANSPACESHARE|Space Share by Planogram|Product Classification Planogram|1|120||0.5|Silver|1|-1|1|ProductFilter|1|" +
            "Planogram_LinearSpace|80|-1|Y|Bar|%Total|P1|1||#FFF0E0FF|#FFF0E0FF|#FF000040||#FFC0C0FF|||Swap{Listings.Facings.Positions.LinearSpace.AreaSpace.CubicSpace}|1|&lt;PLANOGRAM_NAME&gt;</string>\r\n" +
            "  <string>PRODXPLANSUM|Space Summary by Planogram|Product Classification Planogram|2|150||0.5|Silver|0|2|ProductFilter|PlanogramFilter|8|" +
            "Planogram_Listings|80||Y|Bar|||1||#FFFFC0C0|#FFFFC0C0|#FF400000||#FFFF8080||||2|&lt;PLANOGRAM_NAME&gt;|Listings|" +
            "Planogram_Facings|80||Y|Bar|||1||#FFC0C0FF|#FFC0C0FF|#FF000040||#FF8080FF||||2|&lt;PLANOGRAM_NAME&gt;|[Linear] [Facings]|" +
            "Planogram_LinearSpace|80||Y|Bar||Linear|1||#FFC0FFC0|#FFC0FFC0|#FF004000||#FF80FF80||||2|&lt;PLANOGRAM_NAME&gt;|[Linear] [Space]|" +
            "Planogram_LinearSpace|80||Y|Bar|%Total|P1|1||#FFC0FFC0|#FFC0FFC0|#FF004000||#FF80FF80||||2|&lt;PLANOGRAM_NAME&gt;|[Linear] [Space] %|" +
            "Planogram_AreaSpace|80||Y|Bar||Area|1||#FFFFC0FF|#FFFFC0FF|#FF400040||#FFFF80FF||||2|&lt;PLANOGRAM_NAME&gt;|[Area] [Space]|" +
            "Planogram_AreaSpace|80||Y|Bar|%Total|P1|1||#FFFFC0FF|#FFFFC0FF|#FF400040||#FFFF80FF||||2|&lt;PLANOGRAM_NAME&gt;|[Area] [Space] %|" +
            "Planogram_CubicSpace|80||Y|Bar|||1||#FFFFFFC0|#FFFFFFC0|#FF404000||#FFFFFF80||||2|&lt;PLANOGRAM_NAME&gt;|[Cubic] [Space]|" +
            "Planogram_CubicSpace|80||Y|Bar|%Total|P1|1||#FFFFFFC0|#FFFFFFC0|#FF404000||#FFFFFF80||||2|&lt;PLANOGRAM_NAME&gt;|[Cubic] [Space] %</string>\r\n" +
            "  <string>PLANCODE|Planogram Summary, Descriptions and Coding|Planogram|1|120||0.5|Silver|0|1|PlanogramFilter|17|" +
            "Group|80||Y|Drop Down|||1|Last|||||||Edit||1|[Group]|" +
            "Department|80||Y|Drop Down|||1|Last|||||||Edit||1|[Department]|" +
            "Category|80||Y|Drop Down|||1|Last|||||||Edit||1|[Category]|" +
            "SubCategory|80||Y|Drop Down|||1|Last|||||||Edit||1|[Sub-Category]|" +
            "Cluster|80||Y|Drop Down|||1|Last|||||||Edit||1|[Cluster]|" +
            "Region|80||Y|Drop Down|||1|Last|||||||Edit||1|[Region]|" +
            "StatusDisplay|80||Y|Drop Down|||1|Last|||||||Edit||1|[Status]|" +
            "SelectedOutlet|80||Y|Drop Down|||1|Last|||||||SetSelectedOutlet||1|[Outlet]|" +
            "SelectedChannel|80||Y|Drop Down|||1|Last|||||||SetSelectedChannel||1|[Channel]|" +
            "BaysCount|50||Y||||1||#FFE0E0E0|#FFE0E0E0|#FF202020||||||1|[Bays]|" +
            "FittingsCount|50||Y||||1||#FFE0E0E0|#FFE0E0E0|#FF202020||||||1|[Fittings]|" +
            "PositionsCount|50||Y||||1||#FFE0E0E0|#FFE0E0E0|#FF202020||||||1|[Positions]|" +
            "ProductsCount|50||Y||||1||#FFE0E0E0|#FFE0E0E0|#FF202020||||||1|[Products]|" +
            "PointsOfSaleCount|80||Y||||1||#FFE0E0E0|#FFE0E0E0|#FF202020||||||1|[Points_of_Sale]|" +
            "PlanogramWidthDescription|50||Y||||1||#FFE0E0E0|#FFE0E0E0|#FF202020||||||1|Width|" +
            "LinearSpace|80||Y|Bar||Linear|1||#FFD1D1EE|#FFD1D1EE|#FF22225E||#FFA0A0FF||||1|[Linear] [Space]|" +
            "AreaSpace|80||Y|Bar||Area|1||#FFD1D1EE|#FFD1D1EE|#FF22225E||#FFA0A0FF||||1|[Area] [Space]</string>\r\n" +
            "  <string>PLANGROUP|Planograms by Group|Planogram Classification|1|120|PLANDETAILS|0.5|Silver|0|1|PlanogramFilter|7|" +
            "Stores|80||Y||||1||||||||Spread||1|[Stores]|" +
            "Weighted|80||Y|||N1|1||||||||Spread||1|[Weighting]|" +
            "PlanogramsCount|65||Y||||1||||||||||1|Plans|" +
            "PositionsCount|65||Y||||1||||||||||1|Positions|" +
            "FacingsCount|65||Y||||1||||||||||1|[Linear] [Facings]|" +
            "LinearSpace|80||Y|||Linear|1||||||||||1|[Linear] [Space]|" +
            "AreaSpace|80||Y|||Area|1||||||||||1|[Area] [Space]</string>\r\n" +
            "  <string>PLANDETAILS|Planogram Details|Planogram|1|120||0.5|Silver|0|2|PlanogramFilter|ParentTable|8|" +
            "BaysCount|50||Y||||1||#FFE0E0E0|#FFE0E0E0|#FF202020||||||1|[Bays]|" +
            "FittingsCount|50||Y||||1||#FFE0E0E0|#FFE0E0E0|#FF202020||||||1|[Fittings]|" +
            "PositionsCount|50||Y||||1||#FFE0E0E0|#FFE0E0E0|#FF202020||||||1|[Positions]|" +
            "ProductsCount|50||Y||||1||#FFE0E0E0|#FFE0E0E0|#FF202020||||||1|[Products]|" +
            "PointsOfSaleCount|80||Y||||1||#FFE0E0E0|#FFE0E0E0|#FF202020||||||1|[Points_of_Sale]|" +
            "PlanogramWidthDescription|50||Y||||1||#FFE0E0E0|#FFE0E0E0|#FF202020||||||1|Width|" +
            "LinearSpace|80||Y|Bar||Linear|1||#FFD1D1EE|#FFD1D1EE|#FF22225E||#FFA0A0FF||||1|[Linear] [Space]|" +
            "AreaSpace|80||Y|Bar||Area|1||#FFD1D1EE|#FFD1D1EE|#FF22225E||#FFA0A0FF||||1|[Area] [Space]</string>\r\n" +
            "</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection Tables {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Tables"]));
            }
            set {
                this["Tables"] = value;
            }
        }
    }
}
