namespace Spanner2.Properties {
    
    
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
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
    }
}
