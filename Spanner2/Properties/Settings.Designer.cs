namespace Spanner2.Properties {
    
    
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        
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
            "CALC:GET:D:A;GETTOT:D:B;GET:V:C;GETTOT:V:D;L2D:C;L2D:D;DBL:C;DBLDIV:D;DBLMUL:B;DBLDIV:A;RETURN:DBL|70||Y|||N2|1||#FFE0FFF0|#FFE0FFF0|#FF000040||#FFC0C0F0||||4|&lt;SELECTEDPLANOGRAM&gt;|% [Cubic] [Space]|X &lt;OUTLET&gt;|% &lt;VALUE&gt;</string>\r\n" +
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
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Xk12ampua2tza3ETV1-DWHlViF42NYxLdiiRVpJQjUSUUEQIRh2XOp9CkUGiRIw")]
        public string debugFolder {
            get {
                return ((string)(this["debugFolder"]));
            }
            set {
                this["debugFolder"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string vrPlanograms {
            get {
                return ((string)(this["vrPlanograms"]));
            }
            set {
                this["vrPlanograms"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w" +
            "3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection folderPaths {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["folderPaths"]));
            }
            set {
                this["folderPaths"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UpgradeRequired {
            get {
                return ((bool)(this["UpgradeRequired"]));
            }
            set {
                this["UpgradeRequired"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w" +
            "3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection DemandModels {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["DemandModels"]));
            }
            set {
                this["DemandModels"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public int DefaultDemandModel {
            get {
                return ((int)(this["DefaultDemandModel"]));
            }
            set {
                this["DefaultDemandModel"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w" +
            "3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection CoverageDemandModels {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["CoverageDemandModels"]));
            }
            set {
                this["CoverageDemandModels"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public int DefaultCoverageDemandModel {
            get {
                return ((int)(this["DefaultCoverageDemandModel"]));
            }
            set {
                this["DefaultCoverageDemandModel"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w" +
            "3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection SpaceModels {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["SpaceModels"]));
            }
            set {
                this["SpaceModels"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public int DefaultSpaceModel {
            get {
                return ((int)(this["DefaultSpaceModel"]));
            }
            set {
                this["DefaultSpaceModel"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"<?xml version=""1.0"" encoding=""utf-16""?>
<ArrayOfString xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <string>Type=Planogram Summary</string>
  <string>Property=ProductsCount</string>
  <string>Singular Suffix=product</string>
  <string>Plural Suffix=products</string>
  <string>Foreground=Blue</string>
  <string>Font Size=16</string>
  <string>Property=BaysCount</string>
  <string>Singular Suffix=bay</string>
  <string>Plural Suffix=bays</string>
  <string>Type=Products Changed</string>
  <string>Type=Product Details</string>
  <string>Property=Name</string>
  <string>Header=Product</string>
  <string>Width=300</string>
  <string>Background=DimGray</string>
  <string>Foreground=White</string>
  <string>Property=Planogram_ComparisonToSelectedAddRetainRemove</string>
  <string>Header=Change</string>
  <string>Width=66</string>
  <string>String Colour Criteria=Add</string>
  <string>String Colour Value=Green</string>
  <string>String Colour Criteria=Remove</string>
  <string>String Colour Value=Red</string>
  <string>String Colour Criteria=Retain</string>
  <string>String Colour Value=Blue</string>
  <string>Background=Silver</string>
  <string>Property=VALROSW_OU_2_TY</string>
  <string>Width=70</string>
  <string>Header=Rate of Sale</string>
  <string>Background=#FFFFFFD0</string>
  <string>Number Format=VALROSW</string>
  <string>Property=WTD_OU_2_TY</string>
  <string>Header=Distribution</string>
  <string>Number Format=WTD</string>
  <string>Width=68</string>
  <string>Background=#FFFFFFD0</string>
  <string>Property=Planogram_ComparisonLocation</string>
  <string>Header=pre-Location</string>
  <string>Width=120</string>
  <string>Property=Planogram_SelectedLocation</string>
  <string>Header=post-Location</string>
  <string>Width=120</string>
  <string>Property=Planogram_ComparisonUnitLinearFacings</string>
  <string>Header=pre Unit Lin. f</string>
  <string>Width=80</string>
  <string>Background=#FFF3FBD4</string>
  <string>Property=Planogram_SelectedUnitLinearFacings</string>
  <string>Header=post Unit Lin. f</string>
  <string>Width=85</string>
  <string>Background=#FFF3FBD4</string>
  <string>Property=Planogram_ComparisonLinearSpace</string>
  <string>Header=pre Lin. Space</string>
  <string>Width=85</string>
  <string>Background=#FFFAF0D4</string>
  <string>Property=Planogram_SelectedLinearSpace</string>
  <string>Header=post Lin. Space</string>
  <string>Width=87</string>
  <string>Background=#FFFAF0D4</string>
  <string>Property=Planogram_SelectedLinearSpace - Planogram_ComparisonLinearSpace</string>
  <string>Header=Δ Lin. Space</string>
  <string>Width=80</string>
  <string>Number Format=Linear</string>
  <string>String Colour Criteria=&gt;0</string>
  <string>String Colour Value=Green</string>
  <string>String Colour Criteria=&lt;0</string>
  <string>String Colour Value=Red</string>
  <string>Background=#FFFAF0D4</string>
  <string>Property=Planogram_ComparisonAreaSpace</string>
  <string>Header=pre Area Space</string>
  <string>Width=86</string>
  <string>Number Format=Area</string>
  <string>Background=#FFFFE8E8</string>
  <string>Property=Planogram_SelectedAreaSpace</string>
  <string>Header=post Area Space</string>
  <string>Width=92</string>
  <string>Number Format=Area</string>
  <string>Background=#FFFFE8E8</string>
  <string>Property=Planogram_SelectedAreaSpace - Planogram_ComparisonAreaSpace</string>
  <string>Header=Δ Area Space</string>
  <string>Width=80</string>
  <string>Number Format=Area</string>
  <string>String Colour Criteria=&gt;0</string>
  <string>String Colour Value=Green</string>
  <string>String Colour Criteria=&lt;0</string>
  <string>String Colour Value=Red</string>
  <string>Background=#FFFFE8E8</string>
  <string>Type=Classification Summary</string>
  <string>Property=Planogram_ComparisonLinearSpace</string>
  <string>Header=pre Lin Space</string>
  <string>Width=85</string>
  <string>Background=#FFFAF0D4</string>
  <string>Property=Planogram_SelectedLinearSpace</string>
  <string>Width=88</string>
  <string>Header=post Lin Space</string>
  <string>Background=#FFFAF0D4</string>
  <string>Property=Get Planogram_SelectedLinearSpace Subtract Planogram_ComparisonLinearSpace Divide Planogram_ComparisonLinearSpace</string>
  <string>Number Format=P1</string>
  <string>Header=Lin. Space Δ%</string>
  <string>Width=80</string>
  <string>String Colour Criteria=&gt;0</string>
  <string>String Colour Value=Green</string>
  <string>String Colour Criteria=&lt;0</string>
  <string>String Colour Value=Red</string>
  <string>Background=#FFFAF0D4</string>
  <string>Property=Planogram_ComparisonLinearSpace</string>
  <string>Header=pre Share Lin. Sp.</string>
  <string>Width=98</string>
  <string>Display As=Percent 1DP</string>
  <string>Background=#FFFAF0D4</string>
  <string>Property=Planogram_SelectedLinearSpace</string>
  <string>Header=Post Share Lin. Sp.</string>
  <string>Width=102</string>
  <string>Display As=Percent 1DP</string>
  <string>Background=#FFFAF0D4</string>
  <string>Property=Planogram_ComparisonAreaSpace</string>
  <string>Number Format=Area</string>
  <string>Header=pre Area Space</string>
  <string>Width=87</string>
  <string>Background=#FFFFE8E8</string>
  <string>Property=Planogram_SelectedAreaSpace</string>
  <string>Number Format=Area</string>
  <string>Width=93</string>
  <string>Header=post Area Space</string>
  <string>Background=#FFFFE8E8</string>
  <string>Property=Get Planogram_ComparisonAreaSpace Store 0 Get Planogram_SelectedAreaSpace SubtractStoreValue 0 DivideStoreValue 0</string>
  <string>Width=87</string>
  <string>Header=Area Space Δ%</string>
  <string>String Colour Criteria=&gt;0</string>
  <string>String Colour Value=Green</string>
  <string>String Colour Criteria=&lt;0</string>
  <string>String Colour Value=Red</string>
  <string>Number Format=P1</string>
  <string>Background=#FFFFE8E8</string>
  <string>Property=Planogram_ComparisonAreaSpace</string>
  <string>Header=pre Share Area Sp.</string>
  <string>Width=105</string>
  <string>Display As=Percent 1DP</string>
  <string>Background=#FFFFE8E8</string>
  <string>Property=Planogram_SelectedAreaSpace</string>
  <string>Header=post Share Area Sp.</string>
  <string>Width=110</string>
  <string>Display As=Percent 1DP</string>
  <string>Background=#FFFFE8E8</string>
</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection Comparison {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Comparison"]));
            }
            set {
                this["Comparison"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w" +
            "3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection AutoPlanogramBuild {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["AutoPlanogramBuild"]));
            }
            set {
                this["AutoPlanogramBuild"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www." +
            "w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n " +
            " <string>Name=Selected Planogram Space|LegendPositionIndex=0|DataType=Classifi" +
            "cation|Title=&lt;SELECTEDPLANOGRAM&gt; [Linear] [Space]|TitleTextSize=28|TitleTe" +
            "xtColour=#FF102030|BoldTitle=True|XTitle=&lt;ROWVIEW&gt;|XTitleTextSize=20|XTit" +
            "leTextColour=#FF102030|XBoldTitle=True|XLabelTextSize=12|XLabelTextColour=#FF1" +
            "02030|XBoldLabel=False|XTickColour=#FF000000|XTickSize=0.5|XGridColour=#FFC0C0" +
            "C0|XGridSize=0|XAxisColour=#FF102030|XAxisSize=2|XCrossAt=Zero|XMinSetting=NUL" +
            "L|XStepSetting=AAAAAAAA8D8=|XMaxSetting=AAAAAAAAIUA=|YTitle=[Linear] [Space]|YT" +
            "itleTextSize=20|YTitleTextColour=#FF102030|YBoldTitle=True|YLabelTextSize=11|Y" +
            "LabelTextColour=#FF102030|YBoldLabel=False|YTickColour=#FF102030|YTickSize=1|YG" +
            "ridColour=#FFDCDCDC|YGridSize=0.5|YAxisColour=#FF102030|YAxisSize=1|YCrossAt=Ze" +
            "ro|YMinSetting=AAAAAAAAAAA=|YStepSetting=NULL|YMaxSetting=NULL|Sort=Planogram_S" +
            "electedLinearSpace Descending|Filters=Product Filter NonZero|Buttons=Linear-Area" +
            " Row-Column Value-%|DisplayCriteria=|PanelColour=#FFFDFDF2|PanelOutlineColour=#" +
            "FFDCDCDC|PanelOutlineThickness=0.5|GraphItem|Item.Header=&lt;SELECTEDPLANOGRAM&gt;" +
            "|Item.Code=Planogram_SelectedLinearSpace|Item.Aggregate=Sum|Item.AxisIndex=1|Ite" +
            "m.GroupDisplay=1|Item.NumberFormat=Linear|Item.Colour=#FFE39A51|Item.ColourOverr" +
            "ide=|Item.PointSize=10|Item.LineColour=Black|Item.LineThickness=0.5|Item.ValueSt" +
            "yleIndex=0|Item.Type=0</string>\r\n  <string>Name=Selected vs Comparison Space|Leg" +
            "endPositionIndex=3|DataType=Classification|Title=[Linear] [Space] [Comparison] &lt;SELE" +
            "CTEDPLANOGRAM&gt; vs &lt;COMPARISONPLAN&gt;|TitleTextSize=28|TitleTextColour=#FF102030" +
            "|BoldTitle=True|XTitle=&lt;ROWVIEW&gt;|XTitleTextSize=20|XTitleTextColour=#FF102030" +
            "|XBoldTitle=True|XLabelTextSize=12|XLabelTextColour=#FF102030|XBoldLabel=False|XT" +
            "ickColour=#FF000000|XTickSize=0.5|XGridColour=#FFC0C0C0|XGridSize=0|XAxisColour=" +
            "#FF102030|XAxisSize=2|XCrossAt=Zero|XMinSetting=NULL|XStepSetting=AAAAAAAA8D8=|XM" +
            "axSetting=AAAAAAAAIUA=|YTitle=[Linear] [Space]|YTitleTextSize=20|YTitleTextColour" +
            "=#FF102030|YBoldTitle=True|YLabelTextSize=11|YLabelTextColour=#FF102030|YBoldLabel" +
            "=False|YTickColour=#FF102030|YTickSize=1|YGridColour=#FFDCDCDC|YGridSize=0.5|YAxi" +
            "sColour=#FF102030|YAxisSize=1|YCrossAt=Zero|YMinSetting=AAAAAAAAAAA=|YStepSetting" +
            "=NULL|YMaxSetting=NULL|Sort=Get Planogram_ComparisonLinearSpace Add Planogram_Sele" +
            "ctedLinearSpace Descending|Filters=Product Filter NonZero|Buttons=Linear-Area Row-" +
            "Column Value-%|DisplayCriteria=|PanelColour=#FFFDFDF3|PanelOutlineColour=#FFDCDCDC" +
            "|PanelOutlineThickness=0.5|GraphItem|Item.Header=&lt;COMPARISONPLAN&gt; [Linear] [Sp" +
            "ace]|Item.Code=Planogram_ComparisonLinearSpace|Item.Aggregate=Sum|Item.AxisIndex=" +
            "1|Item.GroupDisplay=1|Item.NumberFormat=Linear|Item.Colour=#FFE3C8A9|Item.ColourO" +
            "verride=|Item.PointSize=10|Item.LineColour=Black|Item.LineThickness=0.5|Item.Value" +
            "StyleIndex=0|Item.Type=0|GraphItem|Item.Header=&lt;SELECTEDPLANOGRAM&gt; [Linear] [Sp" +
            "ace]|Item.Code=Planogram_SelectedLinearSpace|Item.Aggregate=Sum|Item.AxisIndex=1|" +
            "Item.GroupDisplay=2|Item.NumberFormat=Linear|Item.Colour=#FFE39A51|Item.ColourOver" +
            "ride=|Item.PointSize=10|Item.LineColour=Black|Item.LineThickness=0.5|Item.ValueSty" +
            "leIndex=0|Item.Type=0</string>\r\n  <string>Name=Distribution vs Rate of Sale for S" +
            "elected Planogram|LegendPositionIndex=3|DataType=Product|Title=&lt;VALROSW&gt; vs &lt;W" +
            "TD&gt; [Distribution] for &lt;SELECTEDPLANOGRAM&gt;|TitleTextSize=24|TitleTextColour=" +
            "#FF102030|BoldTitle=True|XTitle=&lt;OUTLET&gt; &lt;WTD&gt; [Distribution] &lt;TIME2&gt;|XTi" +
            "tleTextSize=18|XTitleTextColour=#FF102030|XBoldTitle=True|XLabelTextSize=12|XLabel" +
            "TextColour=#FF000000|XBoldLabel=False|XTickColour=#FF000000|XTickSize=0.5|XGridCol" +
            "our=#FFC0C000|XGridSize=0.25|XAxisColour=#FF000000|XAxisSize=1|XCrossAt=Zero|XMinS" +
            "etting=NULL|XStepSetting=NULL|XMaxSetting=NULL|YTitle=&lt;OUTLET&gt; &lt;VALROSW&gt; &lt;T" +
            "IME2&gt;|YTitleTextSize=18|YTitleTextColour=#FF102030|YBoldTitle=True|YLabelTextSize" +
            "=12|YLabelTextColour=#FF000000|YBoldLabel=False|YTickColour=#FF000000|YTickSize=0." +
            "5|YGridColour=#FFC0C000|YGridSize=0.25|YAxisColour=#FF000000|YAxisSize=1|YCrossAt=" +
            "Zero|YMinSetting=NULL|YStepSetting=NULL|YMaxSetting=NULL|Sort=|Filters=Product Fil" +
            "ter NonZero|Buttons=Time1-Time2 ChangeItems|DisplayCriteria=WTD_OU_2_TY+Planogram_S" +
            "electedPositions+Planogram_ComparisonPositions &gt; 0|PanelColour=#FFFDFDF2|PanelOu" +
            "tlineColour=#FFDCDCDC|PanelOutlineThickness=0.5|GraphItem|Item.Header=&lt;OUTLET&gt; " +
            "&lt;VALROSW&gt; &lt;TIME2&gt;|Item.Code=VALROSW_OU_2_TY|Item.Aggregate=Sum|Item.AxisInde" +
            "x=1|Item.GroupDisplay=1|Item.NumberFormat=VALROSW|Item.Colour=Red|Item.ColourOverrid" +
            "e=|Item.PointSize=10|Item.LineColour=Black|Item.LineThickness=0.5|Item.ValueStyleIn" +
            "dex=0|Item.Type=3|GraphItem|Item.Header=&lt;OUTLET&gt; &lt;VALROSN&gt; &lt;TIME2&gt;|Item.C" +
            "ode=VALROSN_OU_2_TY|Item.Aggregate=Sum|Item.AxisIndex=1|Item.GroupDisplay=1|Item.Nu" +
            "mberFormat=VALROSN|Item.Colour=Red|Item.ColourOverride=|Item.PointSize=10|Item.Line" +
            "Colour=Black|Item.LineThickness=0.5|Item.ValueStyleIndex=0|Item.Type=3|GraphItem|It" +
            "em.Header=&lt;OUTLET&gt; &lt;VOLROSW&gt; &lt;TIME2&gt;|Item.Code=VOLROSW_OU_2_TY|Item.Aggreg" +
            "ate=Sum|Item.AxisIndex=1|Item.GroupDisplay=1|Item.NumberFormat=VOLROSW|Item.Colour=R" +
            "ed|Item.ColourOverride=|Item.PointSize=10|Item.LineColour=Black|Item.LineThickness=" +
            "0.5|Item.ValueStyleIndex=0|Item.Type=3|GraphItem|Item.Header=&lt;OUTLET&gt; &lt;VOLROSN&gt;" +
            " &lt;TIME2&gt;|Item.Code=VOLROSN_OU_2_TY|Item.Aggregate=Sum|Item.AxisIndex=1|Item.Grou" +
            "pDisplay=1|Item.NumberFormat=VOLROSN|Item.Colour=Red|Item.ColourOverride=|Item.Poin" +
            "tSize=10|Item.LineColour=Black|Item.LineThickness=0.5|Item.ValueStyleIndex=0|Item.T" +
            "ype=3|GraphItem|Item.Header=&lt;OUTLET&gt; &lt;UNTROSW&gt; &lt;TIME2&gt;|Item.Code=UNTROSW_OU" +
            "_2_TY|Item.Aggregate=Sum|Item.AxisIndex=1|Item.GroupDisplay=1|Item.NumberFormat=UNTRO" +
            "SW|Item.Colour=Red|Item.ColourOverride=|Item.PointSize=10|Item.LineColour=Black|Item" +
            ".LineThickness=0.5|Item.ValueStyleIndex=0|Item.Type=3|GraphItem|Item.Header=&lt;OUTLET&" +
            "gt; &lt;UNTROSN&gt; &lt;TIME2&gt;|Item.Code=UNTROSN_OU_2_TY|Item.Aggregate=Sum|Item.AxisInd" +
            "ex=1|Item.GroupDisplay=1|Item.NumberFormat=UNTROSN|Item.Colour=Red|Item.ColourOverri" +
            "de=|Item.PointSize=10|Item.LineColour=Black|Item.LineThickness=0.5|Item.ValueStyleIn" +
            "dex=0|Item.Type=3|GraphItem|Item.Header=&lt;WTD&gt;|Item.Code=WTD_OU_2_TY|Item.Aggregate=" +
            "Sum|Item.AxisIndex=0|Item.GroupDisplay=1|Item.NumberFormat=WTD|Item.Colour=Red|Item.C" +
            "olourOverride=|Item.PointSize=10|Item.LineColour=Black|Item.LineThickness=0.5|Item.V" +
            "alueStyleIndex=0|Item.Type=3|GraphItem|Item.Header=&lt;NUM&gt;|Item.Code=NUM_OU_2_TY|Ite" +
            "m.Aggregate=Sum|Item.AxisIndex=0|Item.GroupDisplay=1|Item.NumberFormat=NUM|Item.Col" +
            "our=Red|Item.ColourOverride=|Item.PointSize=10|Item.LineColour=Black|Item.LineThickn" +
            "ess=0.5|Item.ValueStyleIndex=0|Item.Type=3|GraphItem|Item.Header=&lt;STORES&gt;|Item.Co" +
            "de=STORES_OU_2_TY|Item.Aggregate=Sum|Item.AxisIndex=0|Item.GroupDisplay=1|Item.Numbe" +
            "rFormat=STORES|Item.Colour=Red|Item.ColourOverride=|Item.PointSize=10|Item.LineColo" +
            "ur=Black|Item.LineThickness=0.5|Item.ValueStyleIndex=0|Item.Type=3|GraphItem|Item.He" +
            "ader=On Planogram|Item.Code=OnSelectedPlanogram|Item.Aggregate=Sum|Item.AxisIndex=4" +
            "|Item.GroupDisplay=1|Item.NumberFormat=N0|Item.Colour=Red|Item.ColourOverride=0 Red" +
            " Not&lt;sp&gt;on&lt;sp&gt;&lt;SELECTEDPLANOGRAM&gt; 1 Green On&lt;sp&gt;&lt;SELECTEDPLANOGRAM&gt;|Item.P" +
            "ointSize=10|Item.LineColour=Black|Item.LineThickness=0.5|Item.ValueStyleIndex=0|Item" +
            ".Type=3</string>\r\n  <string>Name=Distribution vs Rate of Sale for Selected Plano" +
            "gram vs Comparison Plan|LegendPositionIndex=3|DataType=Product|Title=&lt;VALROSW&gt; vs " +
            "&lt;WTD&gt; [Distribution] for &lt;SELECTEDPLANOGRAM&gt;|TitleTextSize=24|TitleTextColour" +
            "=#FF102030|BoldTitle=True|XTitle=&lt;OUTLET&gt; &lt;WTD&gt; &lt;TIME2&gt;|XTitleTextSize=18|XT" +
            "itleTextColour=#FF102030|XBoldTitle=True|XLabelTextSize=12|XLabelTextColour=#FF0000" +
            "00|XBoldLabel=False|XTickColour=#FF000000|XTickSize=0.5|XGridColour=#FFC0C000|XGrid" +
            "Size=0.25|XAxisColour=#FF000000|XAxisSize=1|XCrossAt=Zero|XMinSetting=NULL|XStepSet" +
            "ting=NULL|XMaxSetting=NULL|YTitle=&lt;OUTLET&gt; &lt;VALROSW&gt; &lt;TIME2&gt;|YTitleTextSiz" +
            "e=18|YTitleTextColour=#FF102030|YBoldTitle=True|YLabelTextSize=12|YLabelTextColour=#" +
            "FF000000|YBoldLabel=False|YTickColour=#FF000000|YTickSize=0.5|YGridColour=#FFC0C000" +
            "|YGridSize=0.25|YAxisColour=#FF000000|YAxisSize=1|YCrossAt=Zero|YMinSetting=NULL|YS" +
            "tepSetting=NULL|YMaxSetting=NULL|Sort=|Filters=Product Filter NonZero|Buttons=Tim" +
            "e1-Time2 ChangeItems|DisplayCriteria=WTD_OU_2_TY+Planogram_SelectedPositions+Plano" +
            "gram_ComparisonPositions &gt; 0|PanelColour=#FFFDFDF2|PanelOutlineColour=#FFDCDCDC|Pa" +
            "nelOutlineThickness=0.5|GraphItem|Item.Header=&lt;OUTLET&gt; &lt;VALROSW&gt; &lt;TIME2&gt;|" +
            "Item.Code=VALROSW_OU_2_TY|Item.Aggregate=Sum|Item.AxisIndex=1|Item.GroupDisplay=1|It" +
            "em.NumberFormat=VALROSW|Item.Colour=Red|Item.ColourOverride=|Item.PointSize=10|Item." +
            "LineColour=Black|Item.LineThickness=0.5|Item.ValueStyleIndex=0|Item.Type=3|GraphItem" +
            "|Item.Header=&lt;OUTLET&gt; &lt;VALROSN&gt; &lt;TIME2&gt;|Item.Code=VALROSN_OU_2_TY|Item.Aggr" +
            "egate=Sum|Item.AxisIndex=1|Item.GroupDisplay=1|Item.NumberFormat=VALROSN|Item.Colour=" +
            "Red|Item.ColourOverride=|Item.PointSize=10|Item.LineColour=Black|Item.LineThickness=" +
            "0.5|Item.ValueStyleIndex=0|Item.Type=3|GraphItem|Item.Header=&lt;OUTLET&gt; &lt;VOLROSW&gt" +
            "; &lt;TIME2&gt;|Item.Code=VOLROSW_OU_2_TY|Item.Aggregate=Sum|Item.AxisIndex=1|Item.Grou" +
            "pDisplay=1|Item.NumberFormat=VOLROSW|Item.Colour=Red|Item.ColourOverride=|Item.Poin" +
            "tSize=10|Item.LineColour=Black|Item.LineThickness=0.5|Item.ValueStyleIndex=0|Item.T" +
            "ype=3|GraphItem|Item.Header=&lt;OUTLET&gt; &lt;VOLROSN&gt; &lt;TIME2&gt;|Item.Code=VOLROSN_O" +
            "U_2_TY|Item.Aggregate=Sum|Item.AxisIndex=1|Item.GroupDisplay=1|Item.NumberFormat=VOLR" +
            "OSN|Item.Colour=Red|Item.ColourOverride=|Item.PointSize=10|Item.LineColour=Black|It" +
            "em.LineThickness=0.5|Item.ValueStyleIndex=0|Item.Type=3|GraphItem|Item.Header=&lt;OUTL" +
            "ET&gt; &lt;UNTROSW&gt; &lt;TIME2&gt;|Item.Code=UNTROSW_OU_2_TY|Item.Aggregate=Sum|Item.Axis" +
            "Index=1|Item.GroupDisplay=1|Item.NumberFormat=UNTROSW|Item.Colour=Red|Item.ColourOve" +
            "rride=|Item.PointSize=10|Item.LineColour=Black|Item.LineThickness=0.5|Item.ValueSty" +
            "leIndex=0|Item.Type=3|GraphItem|Item.Header=&lt;OUTLET&gt; &lt;UNTROSN&gt; &lt;TIME2&gt;|Item" +
            ".Code=UNTROSN_OU_2_TY|Item.Aggregate=Sum|Item.AxisIndex=1|Item.GroupDisplay=1|Item.N" +
            "umberFormat=UNTROSN|Item.Colour=Red|Item.ColourOverride=|Item.PointSize=10|Item.Line" +
            "Colour=Black|Item.LineThickness=0.5|Item.ValueStyleIndex=0|Item.Type=3|GraphItem|Ite" +
            "m.Header=&lt;WTD&gt;|Item.Code=WTD_OU_2_TY|Item.Aggregate=Sum|Item.AxisIndex=0|Item.Grou" +
            "pDisplay=1|Item.NumberFormat=WTD|Item.Colour=Red|Item.ColourOverride=|Item.PointSize" +
            "=10|Item.LineColour=Black|Item.LineThickness=0.5|Item.ValueStyleIndex=0|Item.Type=3|" +
            "GraphItem|Item.Header=&lt;NUM&gt;|Item.Code=NUM_OU_2_TY|Item.Aggregate=Sum|Item.AxisInde" +
            "x=0|Item.GroupDisplay=1|Item.NumberFormat=NUM|Item.Colour=Red|Item.ColourOverride=|I" +
            "tem.PointSize=10|Item.LineColour=Black|Item.LineThickness=0.5|Item.ValueStyleIndex=0" +
            "|Item.Type=3|GraphItem|Item.Header=&lt;STORES&gt;|Item.Code=STORES_OU_2_TY|Item.Aggregat" +
            "e=Sum|Item.AxisIndex=0|Item.GroupDisplay=1|Item.NumberFormat=STORES|Item.Colour=Red|" +
            "Item.ColourOverride=|Item.PointSize=10|Item.LineColour=Black|Item.LineThickness=0.5|" +
            "Item.ValueStyleIndex=0|Item.Type=3|GraphItem|Item.Header=Status|Item.Code=OnSelected" +
            "AndComparisonIndex|Item.Aggregate=Sum|Item.AxisIndex=4|Item.GroupDisplay=1|Item.Numb" +
            "erFormat=N0|Item.Colour=Red|Item.ColourOverride=0 Gainsboro None 1 Red [Removed] 2 #" +
            "00E000 [Added] 3 Blue [Retained]|Item.PointSize=10|Item.LineColour=Black|Item.LineTh" +
            "ickness=0.5|Item.ValueStyleIndex=0|Item.Type=3</string>\r\n  <string>Name=Selected Pl" +
            "anogram vs Comparison Plan Space and Change of Space by Classification|LegendPosition" +
            "Index=3|DataType=Classification|Title=[Space] [Change] [for] &lt;SELECTEDPLANOGRAM&gt; v" +
            "s &lt;COMPARISONPLAN&gt;|TitleTextSize=24|TitleTextColour=#FF102030|BoldTitle=True|XTit" +
            "le=&lt;COMPARISONPLAN&gt; [to] &lt;SELECTEDPLANOGRAM&gt; [Linear] [Space] [Change]|XTitleTe" +
            "xtSize=14|XTitleTextColour=#FF000000|XBoldTitle=True|XLabelTextSize=12|XLabelTextCo" +
            "lour=#FF000000|XBoldLabel=False|XTickColour=#FF000000|XTickSize=0.5|XGridColour=#FF" +
            "DCDCDC|XGridSize=0|XAxisColour=#FF000000|XAxisSize=1|XCrossAt=Zero|XMinSetting=NUL" +
            "L|XStepSetting=NULL|XMaxSetting=NULL|YTitle=&lt;SELECTEDPLANOGRAM&gt; [Linear] [Space]" +
            "|YTitleTextSize=14|YTitleTextColour=#FF000000|YBoldTitle=True|YLabelTextSize=12|YLab" +
            "elTextColour=#FF000000|YBoldLabel=False|YTickColour=#FF000000|YTickSize=0.5|YGridCo" +
            "lour=#FFDCDCDC|YGridSize=0.5|YAxisColour=#FF000000|YAxisSize=1|YCrossAt=Zero|YMinSe" +
            "tting=NULL|YStepSetting=NULL|YMaxSetting=NULL|Sort=|Filters=Product Filter NonZero" +
            "|Buttons=Linear-Area|DisplayCriteria=Top 100 PositionsCount &gt; 0|PanelColour=#FFFD" +
            "FDF2|PanelOutlineColour=#FFDCDCDC|PanelOutlineThickness=0.5|GraphItem|Item.Header=[Li" +
            "near] [Space] [Change]|Item.Code=Planogram_ComparisonToSelectedLinearSpaceChange|Ite" +
            "m.Aggregate=Sum|Item.AxisIndex=0|Item.GroupDisplay=1|Item.NumberFormat=Linear|Item.C" +
            "olour=Red|Item.ColourOverride=|Item.PointSize=10|Item.LineColour=Black|Item.LineThic" +
            "kness=0.5|Item.ValueStyleIndex=0|Item.Type=3|GraphItem|Item.Header=&lt;SELECTEDPLANOGRA" +
            "M&gt; [Linear] [Space]|Item.Code=Planogram_SelectedLinearSpace|Item.Aggregate=Sum|Ite" +
            "m.AxisIndex=1|Item.GroupDisplay=1|Item.NumberFormat=Linear|Item.Colour=Red|Item.Colo" +
            "urOverride=|Item.PointSize=10|Item.LineColour=Black|Item.LineThickness=0.5|Item.Valu" +
            "eStyleIndex=0|Item.Type=3|GraphItem|Item.Header=Colour|Item.Code=GraphRowViewIndex|I" +
            "tem.Aggregate=First|Item.AxisIndex=4|Item.GroupDisplay=1|Item.NumberFormat=N0|Item.C" +
            "olour=Red|Item.ColourOverride=RowView|Item.PointSize=10|Item.LineColour=Black|Item.L" +
            "ineThickness=0.5|Item.ValueStyleIndex=0|Item.Type=3</string>\r\n  <string>Name=Selec" +
            "ted Planogram vs Comparison Plan Space, Space Change, and Space per Product|LegendPo" +
            "sitionIndex=3|DataType=Classification|Title=&lt;SELECTEDPLANOGRAM&gt; x &lt;COMPARISONPL" +
            "AN&gt; [Linear] [Space], [Change] &amp; [Space] / [Product]|TitleTextSize=20|TitleTextC" +
            "olour=#FF000000|BoldTitle=True|XTitle=[Change] [in] [Linear] [Space] [from] &lt;COMPARIS" +
            "ONPLAN&gt; [to] &lt;SELECTEDPLANOGRAM&gt;|XTitleTextSize=16|XTitleTextColour=#FF000000|XB" +
            "oldTitle=True|XLabelTextSize=12|XLabelTextColour=#FF000000|XBoldLabel=False|XTickCol" +
            "our=#FF000000|XTickSize=0.5|XGridColour=#FFDCDCDC|XGridSize=0|XAxisColour=#FF000000|" +
            "XAxisSize=1|XCrossAt=Zero|XMinSetting=NULL|XStepSetting=NULL|XMaxSetting=NULL|YTitle" +
            "=&lt;SELECTEDPLANOGRAM&gt; [Linear] [Space] / [Product]|YTitleTextSize=16|YTitleTextCol" +
            "our=#FF102030|YBoldTitle=True|YLabelTextSize=12|YLabelTextColour=#FF000000|YBoldLabel" +
            "=False|YTickColour=#FF000000|YTickSize=0.5|YGridColour=#FFDCDCDC|YGridSize=0.5|YAxis" +
            "Colour=#FF000000|YAxisSize=1|YCrossAt=Zero|YMinSetting=AAAAAAAAAAA=|YStepSetting=NU" +
            "LL|YMaxSetting=NULL|Sort=Planogram_SelectedLinearSpace|Filters=Product Filter NonZer" +
            "o|Buttons=Linear-Area|DisplayCriteria=Top 100 PositionsCount &gt; 0|PanelColour=#FFFD" +
            "FDF2|PanelOutlineColour=#FFDCDCDC|PanelOutlineThickness=0.5|GraphItem|Item.Header=[Ch" +
            "ange] [in] [Linear] [Space]|Item.Code=Get Planogram_SelectedLinearSpace - Planogram_C" +
            "omparisonLinearSpace|Item.Aggregate=Sum|Item.AxisIndex=0|Item.GroupDisplay=1|Item.Num" +
            "berFormat=Linear|Item.Colour=Red|Item.ColourOverride=|Item.PointSize=60|Item.LineCol" +
            "our=Black|Item.LineThickness=0.5|Item.ValueStyleIndex=0|Item.Type=4|GraphItem|Item.He" +
            "ader=[Linear] [Space] / [Product]|Item.Code=Get Planogram_SelectedLinearSpace / Produ" +
            "ctCount|Item.Aggregate=Sum|Item.AxisIndex=1|Item.GroupDisplay=1|Item.NumberFormat=Lin" +
            "ear|Item.Colour=Red|Item.ColourOverride=|Item.PointSize=60|Item.LineColour=Black|Item" +
            ".LineThickness=0.5|Item.ValueStyleIndex=0|Item.Type=4|GraphItem|Item.Header=[Linear] " +
            "[Space]|Item.Code=Planogram_SelectedLinearSpace|Item.Aggregate=Sum|Item.AxisIndex=3|I" +
            "tem.GroupDisplay=1|Item.NumberFormat=Linear|Item.Colour=Red|Item.ColourOverride=|Item" +
            ".PointSize=60|Item.LineColour=Black|Item.LineThickness=0.5|Item.ValueStyleIndex=0|Ite" +
            "m.Type=4|GraphItem|Item.Header=Colour|Item.Code=GraphRowViewIndex|Item.Aggregate=Firs" +
            "t|Item.AxisIndex=4|Item.GroupDisplay=1|Item.NumberFormat=N0|Item.Colour=Red|Item.Colo" +
            "urOverride=RowView|Item.PointSize=60|Item.LineColour=Black|Item.LineThickness=0.5|Ite" +
            "m.ValueStyleIndex=0|Item.Type=0</string>\r\n  <string>Name=Space by X=Classification" +
            ", Items=Planogram|LegendPositionIndex=3|DataType=Classification x Planogram|Title=[Lin" +
            "ear] [Space] [by] &lt;ROWVIEW&gt; [and] [Planogram]|TitleTextSize=28|TitleTextColour=#F" +
            "F102030|BoldTitle=True|XTitle=&lt;ROWVIEW&gt;|XTitleTextSize=20|XTitleTextColour=#FF10" +
            "2030|XBoldTitle=True|XLabelTextSize=12|XLabelTextColour=#FF000000|XBoldLabel=False|XT" +
            "ickColour=#FF000000|XTickSize=0.5|XGridColour=#FFC0C000|XGridSize=0.25|XAxisColour=#" +
            "FF000000|XAxisSize=1|XCrossAt=Zero|XMinSetting=NULL|XStepSetting=AAAAAAAA8D8=|XMaxSet" +
            "ting=AAAAAAAAIUA=|YTitle=[Linear] [Space]|YTitleTextSize=20|YTitleTextColour=#FF10203" +
            "0|YBoldTitle=True|YLabelTextSize=12|YLabelTextColour=#FF000000|YBoldLabel=False|YTick" +
            "Colour=#FF000000|YTickSize=0.5|YGridColour=#FFC0C000|YGridSize=0.25|YAxisColour=#FF00" +
            "0000|YAxisSize=1|YCrossAt=Zero|YMinSetting=AAAAAAAAAAA=|YStepSetting=NULL|YMaxSetting" +
            "=NULL|Sort=|Filters=Product Filter NonZero Planogram Filter|Buttons=Linear-Area Row-C" +
            "olumn Value-%|DisplayCriteria=|PanelColour=#FFFDFDF2|PanelOutlineColour=#FFDCDCDC|Pan" +
            "elOutlineThickness=0.5|GraphItem|Item.Header=|Item.Code=Planogram_LinearSpace|Item.Agg" +
            "regate=Sum|Item.AxisIndex=1|Item.GroupDisplay=|Item.NumberFormat=Linear|Item.Colour=Re" +
            "d|Item.ColourOverride=|Item.PointSize=10|Item.LineColour=Black|Item.LineThickness=0.5" +
            "|Item.ValueStyleIndex=0|Item.Type=0</string>\r\n  <string>Name=Space by X=Planogram, " +
            "Items=Classification|LegendPositionIndex=3|DataType=Planogram x Classification|Title=" +
            "[Linear] [Space] [by] &lt;ROWVIEW&gt; [and] [Planogram]|TitleTextSize=28|TitleTextColour=" +
            "#FF102030|BoldTitle=True|XTitle=&lt;ROWVIEW&gt;|XTitleTextSize=20|XTitleTextColour=#FF1" +
            "02030|XBoldTitle=True|XLabelTextSize=12|XLabelTextColour=#FF000000|XBoldLabel=False|X" +
            "TickColour=#FF000000|XTickSize=0.5|XGridColour=#FFC0C000|XGridSize=0.25|XAxisColour=#" +
            "FF000000|XAxisSize=1|XCrossAt=Zero|XMinSetting=NULL|XStepSetting=NULL|XMaxSetting=NUL" +
            "L|YTitle=[Linear] [Space]|YTitleTextSize=20|YTitleTextColour=#FF102030|YBoldTitle=True" +
            "|YLabelTextSize=12|YLabelTextColour=#FF000000|YBoldLabel=False|YTickColour=#FF000000|" +
            "YTickSize=0.5|YGridColour=#FFC0C000|YGridSize=0.25|YAxisColour=#FF000000|YAxisSize=1|" +
            "YCrossAt=Zero|YMinSetting=AAAAAAAAAAA=|YStepSetting=NULL|YMaxSetting=NULL|Sort=Classi" +
            "fication=Planogram_LinearSpace Planogram=None|Filters=Product Filter NonZero Planogram" +
            " Filter|Buttons=Linear-Area Row-Column Value-%|DisplayCriteria=|PanelColour=#FFFDFDF2" +
            "|PanelOutlineColour=#FFDCDCDC|PanelOutlineThickness=0.5|GraphItem|Item.Header=|Item.Co" +
            "de=Planogram_LinearSpace|Item.Aggregate=Sum|Item.AxisIndex=1|Item.GroupDisplay=|Item.N" +
            "umberFormat=Linear|Item.Colour=Red|Item.ColourOverride=|Item.PointSize=10|Item.LineCo" +
            "lour=Black|Item.LineThickness=0.5|Item.ValueStyleIndex=0|Item.Type=0</string>\r\n  <st" +
            "ring>Name=Space by Planogram, Classifications Stacked|LegendPositionIndex=3|DataType=" +
            "Planogram x Classification|Title=[Linear] [Space] [by] &lt;ROWVIEW&gt; [and] [Planogram]" +
            "|TitleTextSize=28|TitleTextColour=#FF000000|BoldTitle=True|XTitle=&lt;ROWVIEW&gt;|XTitleT" +
            "extSize=20|XTitleTextColour=#FF102030|XBoldTitle=True|XLabelTextSize=12|XLabelTextCol" +
            "our=#FF000000|XBoldLabel=False|XTickColour=#FF000000|XTickSize=0.5|XGridColour=#FFC0C0" +
            "00|XGridSize=0.25|XAxisColour=#FF000000|XAxisSize=1|XCrossAt=Zero|XMinSetting=NULL|XSt" +
            "epSetting=NULL|XMaxSetting=NULL|YTitle=[Linear] [Space]|YTitleTextSize=20|YTitleTextCo" +
            "lour=#FF102030|YBoldTitle=True|YLabelTextSize=12|YLabelTextColour=#FF000000|YBoldLabel" +
            "=False|YTickColour=#FF000000|YTickSize=0.5|YGridColour=#FFC0C000|YGridSize=0.25|YAxisC" +
            "olour=#FF000000|YAxisSize=1|YCrossAt=Zero|YMinSetting=AAAAAAAAAAA=|YStepSetting=NULL|" +
            "YMaxSetting=NULL|Sort=Classification=Planogram_LinearSpace Planogram=None Ascending|F" +
            "ilters=Product Filter NonZero Planogram Filter|Buttons=Linear-Area Row-Column Value-%|" +
            "DisplayCriteria=|PanelColour=#FFFDFDF2|PanelOutlineColour=#FFDCDCDC|PanelOutlineThickn" +
            "ess=0.5|GraphItem|Item.Header=|Item.Code=Planogram_LinearSpace|Item.Aggregate=Sum|Item" +
            ".AxisIndex=1|Item.GroupDisplay=1|Item.NumberFormat=Linear|Item.Colour=Red|Item.ColourO" +
            "verride=|Item.PointSize=10|Item.LineColour=Black|Item.LineThickness=0.5|Item.ValueStyl" +
            "eIndex=0|Item.Type=5</string>\r\n  <string>Name=Space Used by Planogram|LegendPositio" +
            "nIndex=3|DataType=Planogram|Title=[Linear] [Space] Usage|TitleTextSize=28|TitleTextCo" +
            "lour=#FF102030|BoldTitle=True|XTitle=Planogram|XTitleTextSize=20|XTitleTextColour=#FF1" +
            "02030|XBoldTitle=True|XLabelTextSize=12|XLabelTextColour=#FF000000|XBoldLabel=False|XT" +
            "ickColour=#FF000000|XTickSize=0.5|XGridColour=#FFDCDCDC|XGridSize=0|XAxisColour=#FF000" +
            "000|XAxisSize=1|XCrossAt=Zero|XMinSetting=NULL|XStepSetting=NULL|XMaxSetting=NULL|YTit" +
            "le=[Linear] [Space]|YTitleTextSize=20|YTitleTextColour=#FF102030|YBoldTitle=True|YLabe" +
            "lTextSize=12|YLabelTextColour=#FF000000|YBoldLabel=False|YTickColour=#FF000000|YTickSi" +
            "ze=0.5|YGridColour=#FFDCDCDC|YGridSize=0.5|YAxisColour=#FF000000|YAxisSize=1|YCrossAt=" +
            "Zero|YMinSetting=NULL|YStepSetting=NULL|YMaxSetting=NULL|Sort=None|Filters=Planogram F" +
            "ilter NonZero|Buttons=|DisplayCriteria=|PanelColour=#FFFDFDF2|PanelOutlineColour=#FFDCD" +
            "CDC|PanelOutlineThickness=0.5|GraphItem|Item.Header=Bays|Item.Code=BaysCount|Item.Aggre" +
            "gate=Sum|Item.AxisIndex=2|Item.GroupDisplay=1|Item.NumberFormat=N0|Item.Colour=#FFFF40" +
            "FF|Item.ColourOverride=|Item.PointSize=10|Item.LineColour=Black|Item.LineThickness=0.5" +
            "|Item.ValueStyleIndex=0|Item.Type=0|GraphItem|Item.Header=Fittings|Item.Code=FittingsC" +
            "ount|Item.Aggregate=Sum|Item.AxisIndex=2|Item.GroupDisplay=2|Item.NumberFormat=N0|Item" +
            ".Colour=Blue|Item.ColourOverride=|Item.PointSize=10|Item.LineColour=Black|Item.LineThi" +
            "ckness=0.5|Item.ValueStyleIndex=0|Item.Type=0|GraphItem|Item.Header=Positions|Item.Cod" +
            "e=PositionsCount|Item.Aggregate=Sum|Item.AxisIndex=2|Item.GroupDisplay=3|Item.NumberFo" +
            "rmat=N0|Item.Colour=#FF919106|Item.ColourOverride=|Item.PointSize=10|Item.LineColour=B" +
            "lack|Item.LineThickness=0.5|Item.ValueStyleIndex=0|Item.Type=0|GraphItem|Item.Header=[" +
            "Linear] [Space]|Item.Code=LinearSpace|Item.Aggregate=Sum|Item.AxisIndex=1|Item.GroupDi" +
            "splay=4|Item.NumberFormat=Linear|Item.Colour=Green|Item.ColourOverride=|Item.PointSize" +
            "=10|Item.LineColour=Black|Item.LineThickness=0.5|Item.ValueStyleIndex=0|Item.Type=0|Gr" +
            "aphItem|Item.Header=[Available] [Space]|Item.Code=AvailableSpace|Item.Aggregate=Sum|It" +
            "em.AxisIndex=1|Item.GroupDisplay=5|Item.NumberFormat=Linear|Item.Colour=Red|Item.Colour" +
            "Override=|Item.PointSize=10|Item.LineColour=Black|Item.LineThickness=0.5|Item.ValueSty" +
            "leIndex=0|Item.Type=0</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection Graphs {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Graphs"]));
            }
            set {
                this["Graphs"] = value;
            }
        }
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AiAddSettings {
            get {
                return ((bool)(this["AiAddSettings"]));
            }
            set {
                this["AiAddSettings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AICentralLog {
            get {
                return ((string)(this["AICentralLog"]));
            }
            set {
                this["AICentralLog"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int AiCloudTimeMinsOut {
            get {
                return ((int)(this["AiCloudTimeMinsOut"]));
            }
            set {
                this["AiCloudTimeMinsOut"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AiDeleteFile {
            get {
                return ((bool)(this["AiDeleteFile"]));
            }
            set {
                this["AiDeleteFile"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AiDeleteSettings {
            get {
                return ((bool)(this["AiDeleteSettings"]));
            }
            set {
                this["AiDeleteSettings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AiDirLocal {
            get {
                return ((bool)(this["AiDirLocal"]));
            }
            set {
                this["AiDirLocal"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AiDirNetwork {
            get {
                return ((bool)(this["AiDirNetwork"]));
            }
            set {
                this["AiDirNetwork"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int AILogDays {
            get {
                return ((int)(this["AILogDays"]));
            }
            set {
                this["AILogDays"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection AIMerchandisingRules {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["AIMerchandisingRules"]));
            }
            set {
                this["AIMerchandisingRules"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AiReadFile {
            get {
                return ((bool)(this["AiReadFile"]));
            }
            set {
                this["AiReadFile"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AiReadSettings {
            get {
                return ((bool)(this["AiReadSettings"]));
            }
            set {
                this["AiReadSettings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AiWebSearch {
            get {
                return ((bool)(this["AiWebSearch"]));
            }
            set {
                this["AiWebSearch"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AiWriteFile {
            get {
                return ((bool)(this["AiWriteFile"]));
            }
            set {
                this["AiWriteFile"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string aspSite {
            get {
                return ((string)(this["aspSite"]));
            }
            set {
                this["aspSite"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection AssortmentProductList {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["AssortmentProductList"]));
            }
            set {
                this["AssortmentProductList"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int AutoImageLoad {
            get {
                return ((int)(this["AutoImageLoad"]));
            }
            set {
                this["AutoImageLoad"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection Automations {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Automations"]));
            }
            set {
                this["Automations"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection AutoUpdatesLoaded {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["AutoUpdatesLoaded"]));
            }
            set {
                this["AutoUpdatesLoaded"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("50")]
        public long BarcodeScanner {
            get {
                return ((long)(this["BarcodeScanner"]));
            }
            set {
                this["BarcodeScanner"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection Bars {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Bars"]));
            }
            set {
                this["Bars"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection Bays {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Bays"]));
            }
            set {
                this["Bays"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection CalculatedClassifications {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["CalculatedClassifications"]));
            }
            set {
                this["CalculatedClassifications"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection CalculatedMeasures {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["CalculatedMeasures"]));
            }
            set {
                this["CalculatedMeasures"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection Chests {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Chests"]));
            }
            set {
                this["Chests"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection Classifications {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Classifications"]));
            }
            set {
                this["Classifications"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection ClassificationsImport {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["ClassificationsImport"]));
            }
            set {
                this["ClassificationsImport"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection CurvedShelves {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["CurvedShelves"]));
            }
            set {
                this["CurvedShelves"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Hardware")]
        public string DefaultVisualRender {
            get {
                return ((string)(this["DefaultVisualRender"]));
            }
            set {
                this["DefaultVisualRender"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DocumentsLastDir {
            get {
                return ((string)(this["DocumentsLastDir"]));
            }
            set {
                this["DocumentsLastDir"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public int FacadePixelsPerMetre {
            get {
                return ((int)(this["FacadePixelsPerMetre"]));
            }
            set {
                this["FacadePixelsPerMetre"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection FavouriteTables {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["FavouriteTables"]));
            }
            set {
                this["FavouriteTables"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Top2Bottom")]
        public string FittingsNumbering {
            get {
                return ((string)(this["FittingsNumbering"]));
            }
            set {
                this["FittingsNumbering"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string guid {
            get {
                return ((string)(this["guid"]));
            }
            set {
                this["guid"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public int HighlightImagesPixels {
            get {
                return ((int)(this["HighlightImagesPixels"]));
            }
            set {
                this["HighlightImagesPixels"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int HoldLocalAILogs {
            get {
                return ((int)(this["HoldLocalAILogs"]));
            }
            set {
                this["HoldLocalAILogs"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection ImageSearchMethods {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["ImageSearchMethods"]));
            }
            set {
                this["ImageSearchMethods"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string InventoryModel {
            get {
                return ((string)(this["InventoryModel"]));
            }
            set {
                this["InventoryModel"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection LabelCodes {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["LabelCodes"]));
            }
            set {
                this["LabelCodes"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int licencing {
            get {
                return ((int)(this["licencing"]));
            }
            set {
                this["licencing"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("mm")]
        public string Measurement {
            get {
                return ((string)(this["Measurement"]));
            }
            set {
                this["Measurement"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection Measures {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Measures"]));
            }
            set {
                this["Measures"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection Movement {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Movement"]));
            }
            set {
                this["Movement"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection PalletFittings {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["PalletFittings"]));
            }
            set {
                this["PalletFittings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection Pegboards {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Pegboards"]));
            }
            set {
                this["Pegboards"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection PointsOfSale {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["PointsOfSale"]));
            }
            set {
                this["PointsOfSale"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int PositionLabelDisplayIndex {
            get {
                return ((int)(this["PositionLabelDisplayIndex"]));
            }
            set {
                this["PositionLabelDisplayIndex"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection PresetImages {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["PresetImages"]));
            }
            set {
                this["PresetImages"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection PresetPlanograms {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["PresetPlanograms"]));
            }
            set {
                this["PresetPlanograms"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PreviousLatest {
            get {
                return ((string)(this["PreviousLatest"]));
            }
            set {
                this["PreviousLatest"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection ProductLibraries {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["ProductLibraries"]));
            }
            set {
                this["ProductLibraries"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection ProductMatrices {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["ProductMatrices"]));
            }
            set {
                this["ProductMatrices"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int PromptProductLibraryExport {
            get {
                return ((int)(this["PromptProductLibraryExport"]));
            }
            set {
                this["PromptProductLibraryExport"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int PSACaseUnitCost {
            get {
                return ((int)(this["PSACaseUnitCost"]));
            }
            set {
                this["PSACaseUnitCost"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection PSAClassificationExportMap {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["PSAClassificationExportMap"]));
            }
            set {
                this["PSAClassificationExportMap"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PSAClassificationExportSelection {
            get {
                return ((string)(this["PSAClassificationExportSelection"]));
            }
            set {
                this["PSAClassificationExportSelection"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PSACost {
            get {
                return ((string)(this["PSACost"]));
            }
            set {
                this["PSACost"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PSAMovement {
            get {
                return ((string)(this["PSAMovement"]));
            }
            set {
                this["PSAMovement"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PSAPrice {
            get {
                return ((string)(this["PSAPrice"]));
            }
            set {
                this["PSAPrice"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PSAShare {
            get {
                return ((string)(this["PSAShare"]));
            }
            set {
                this["PSAShare"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection PSATax {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["PSATax"]));
            }
            set {
                this["PSATax"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PSATaxOut {
            get {
                return ((string)(this["PSATaxOut"]));
            }
            set {
                this["PSATaxOut"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string response {
            get {
                return ((string)(this["response"]));
            }
            set {
                this["response"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection SalesDataInterfaces {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["SalesDataInterfaces"]));
            }
            set {
                this["SalesDataInterfaces"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection ScaleColours {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["ScaleColours"]));
            }
            set {
                this["ScaleColours"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection ScorecardExport {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["ScorecardExport"]));
            }
            set {
                this["ScorecardExport"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SelectedAssortmentProductList {
            get {
                return ((string)(this["SelectedAssortmentProductList"]));
            }
            set {
                this["SelectedAssortmentProductList"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection Shapes {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Shapes"]));
            }
            set {
                this["Shapes"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection ShapesPaths {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["ShapesPaths"]));
            }
            set {
                this["ShapesPaths"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection SharePointSync {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["SharePointSync"]));
            }
            set {
                this["SharePointSync"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection Shelves {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Shelves"]));
            }
            set {
                this["Shelves"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SubstitutesSalesColumn {
            get {
                return ((string)(this["SubstitutesSalesColumn"]));
            }
            set {
                this["SubstitutesSalesColumn"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0.5")]
        public double SubstitutionShare {
            get {
                return ((double)(this["SubstitutionShare"]));
            }
            set {
                this["SubstitutionShare"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Support {
            get {
                return ((string)(this["Support"]));
            }
            set {
                this["Support"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />")]
        public global::System.Collections.Specialized.StringCollection TableFittings {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["TableFittings"]));
            }
            set {
                this["TableFittings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Time1Time2 {
            get {
                return ((string)(this["Time1Time2"]));
            }
            set {
                this["Time1Time2"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("50")]
        public int Undos {
            get {
                return ((int)(this["Undos"]));
            }
            set {
                this["Undos"] = value;
            }
        }
        
    }
}
