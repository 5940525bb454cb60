#pragma warning disable 1591

namespace Spanner2 {
    
    
    /// <summary>
    /// SettingsEditor
    /// </summary>
    public partial class SettingsEditor : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.14.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.KeyDown += new System.Windows.Input.KeyEventHandler(this.Window_KeyDown);
            return;
            case 2:
            this.ComboBox_MeasurementOptions = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 3:
            this.ComboBox_CountFittings = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 4:
            this.TextBox_Image_Directory = ((System.Windows.Controls.TextBox)(target));
            return;
            case 5:
            this.ComboBox_Image_Key = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 6:
            this.ComboBox_Image_Oreintation = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 7:
            
            #line 50 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddImageMethod_Click);
            
            #line default
            #line hidden
            return;
            case 12:
            this.CheckBox_AutoImageLoad = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 16:
            
            #line 46 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_LoadShape_Click);
            
            #line default
            #line hidden
            return;
            case 17:
            
            #line 47 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_CopyApplicationShape_Click);
            
            #line default
            #line hidden
            return;
            case 26:
            this.ComboBox_PositionLabelDisplayIndex = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 27:
            
            #line 50 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddPositionLabel_Click);
            
            #line default
            #line hidden
            return;
            case 37:
            this.JellyButton_AddClassification = ((JellyButton)(target));
            return;
            case 38:
            this.TextBox_Time1 = ((System.Windows.Controls.TextBox)(target));
            return;
            case 39:
            this.TextBox_Time2 = ((System.Windows.Controls.TextBox)(target));
            return;
            case 40:
            this.TextBox_TimePrevious = ((System.Windows.Controls.TextBox)(target));
            return;
            case 41:
            this.TextBox_TimeLatest = ((System.Windows.Controls.TextBox)(target));
            return;
            case 42:
            this.TextBox_LargeImageSize = ((System.Windows.Controls.TextBox)(target));
            return;
            case 43:
            this.RadioButton_DefaultSofware = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 44:
            this.RadioButton_DefaultHardware = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 45:
            this.TextBox_LicenceKeyFile = ((System.Windows.Controls.TextBox)(target));
            
            #line 92 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            this.TextBox_LicenceKeyFile.LostFocus += new System.Windows.RoutedEventHandler(this.TextBox_LicenceKeyFile_LostFocus);
            
            #line default
            #line hidden
            return;
            case 46:
            this.TextBox_HelpLink = ((System.Windows.Controls.TextBox)(target));
            return;
            case 47:
            this.TextBox_SupportEmail = ((System.Windows.Controls.TextBox)(target));
            return;
            case 48:
            this.TextBox_HardwareAdjustment = ((System.Windows.Controls.TextBox)(target));
            return;
            case 49:
            this.TextBox_BarcodeScannerLatency = ((System.Windows.Controls.TextBox)(target));
            return;
            case 50:
            this.CheckBox_PromptProductLibraryExport = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 150:
            this.TextBlock_PlanCode = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 151:
            
            #line 191 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddPresetPlanogram_Click);
            
            #line default
            #line hidden
            return;
            case 158:
            
            #line 208 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.ToolTip)(target)).Opened += new System.Windows.RoutedEventHandler(this.ToolTip_Errors_Opened);
            
            #line default
            #line hidden
            return;
            case 159:
            
            #line 240 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddMeasure_Click);
            
            #line default
            #line hidden
            return;
            case 167:
            this.Popup_NumberFormat = ((System.Windows.Controls.Primitives.Popup)(target));
            return;
            case 168:
            
            #line 255 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddNumberFormat_Click);
            
            #line default
            #line hidden
            return;
            case 174:
            this.Rectangle_CalculatedCode = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 175:
            this.Rectangle_CalculatedGroup = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 176:
            this.Rectangle_CalculatedDesc = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 177:
            this.Rectangle_CalculatedType = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 178:
            this.Rectangle_CalculatedCalc = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 179:
            
            #line 309 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_CalcultedFieldMove_Click);
            
            #line default
            #line hidden
            return;
            case 189:
            this.Popup_CalculatedMeasuresNumberFormats = ((System.Windows.Controls.Primitives.Popup)(target));
            return;
            case 190:
            
            #line 322 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_MoveCalculatedFieldNumberFormat_Click);
            
            #line default
            #line hidden
            return;
            case 191:
            this.ItemsControl_CalculatedMeasuresNumberFormats = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 196:
            this.Rectangle_DefaultMovements = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 197:
            
            #line 512 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddMovement_Click);
            
            #line default
            #line hidden
            return;
            case 203:
            this.Border_TableID = ((System.Windows.Controls.Border)(target));
            return;
            case 204:
            this.Border_TableName = ((System.Windows.Controls.Border)(target));
            return;
            case 205:
            this.Border_TableType = ((System.Windows.Controls.Border)(target));
            return;
            case 206:
            this.Border_TableHeaderLevelsCount = ((System.Windows.Controls.Border)(target));
            return;
            case 207:
            this.Border_RowHeaderWidth = ((System.Windows.Controls.Border)(target));
            return;
            case 208:
            this.Border_TableSubTableID = ((System.Windows.Controls.Border)(target));
            return;
            case 209:
            this.Border_TableGridLinesSize = ((System.Windows.Controls.Border)(target));
            return;
            case 210:
            this.Border_TableGridLinesColour = ((System.Windows.Controls.Border)(target));
            return;
            case 211:
            this.Border_TableSort = ((System.Windows.Controls.Border)(target));
            return;
            case 212:
            this.Rectangle_TableSort = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 213:
            this.Border_TableFilter = ((System.Windows.Controls.Border)(target));
            return;
            case 214:
            this.Rectangle_TableFilter = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 215:
            this.Border_TableColumns = ((System.Windows.Controls.Border)(target));
            return;
            case 216:
            this.Rectangle_TableColumns = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 217:
            
            #line 800 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_MoveTableDefinition_Click);
            
            #line default
            #line hidden
            return;
            case 228:
            this.Popop_TableSort = ((System.Windows.Controls.Primitives.Popup)(target));
            return;
            case 229:
            
            #line 844 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddTableElement_Click);
            
            #line default
            #line hidden
            return;
            case 230:
            this.ItemsControl_EditTableSortColumnIndices = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 236:
            this.Popop_TableFilters = ((System.Windows.Controls.Primitives.Popup)(target));
            return;
            case 237:
            
            #line 896 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddTableElement_Click);
            
            #line default
            #line hidden
            return;
            case 238:
            this.ItemsControl_TableDefinitionsFilters = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 241:
            this.Popop_TableColumns = ((System.Windows.Controls.Primitives.Popup)(target));
            return;
            case 242:
            
            #line 948 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_MoveTableDefinitionElement_Click);
            
            #line default
            #line hidden
            return;
            case 249:
            this.Popup_TableColumnHeaders = ((System.Windows.Controls.Primitives.Popup)(target));
            return;
            case 250:
            this.ItemsControl_EditColumnColumnHeaders = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 252:
            
            #line 1041 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_MoveVisualExport_Click);
            
            #line default
            #line hidden
            return;
            case 253:
            this.ItemsControl_VisualExports = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 278:
            this.CheckBox_SynchroniseOnStart = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 279:
            this.TextBlock_SyncSource = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 280:
            this.TextBlock_SyncDestination = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 281:
            
            #line 1202 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_MoveSyncSetting_Click);
            
            #line default
            #line hidden
            return;
            case 285:
            
            #line 1218 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_MoveSharePointSync_Click);
            
            #line default
            #line hidden
            return;
            case 290:
            
            #line 1235 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_MoveCustomClassificationHighlight_Click);
            
            #line default
            #line hidden
            return;
            case 301:
            
            #line 1287 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddProductLibraryInterface_Click);
            
            #line default
            #line hidden
            return;
            case 318:
            
            #line 1297 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddSalesDataInterface_Click);
            
            #line default
            #line hidden
            return;
            case 342:
            
            #line 1341 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddProductNavigatorSales_Click);
            
            #line default
            #line hidden
            return;
            case 346:
            
            #line 1374 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_NewProductMatrix_Click);
            
            #line default
            #line hidden
            return;
            case 347:
            this.ItemsControl_ProductMatrices = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 369:
            
            #line 1432 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AssortmentDataList_Click);
            
            #line default
            #line hidden
            return;
            case 382:
            
            #line 1466 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddAutomation_Click);
            
            #line default
            #line hidden
            return;
            case 394:
            
            #line 1476 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.TextBox)(target)).LostFocus += new System.Windows.RoutedEventHandler(this.TextBox_PSATax_LostFocus);
            
            #line default
            #line hidden
            return;
            case 395:
            
            #line 1476 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.TextBox)(target)).LostFocus += new System.Windows.RoutedEventHandler(this.TextBox_PSATax_LostFocus);
            
            #line default
            #line hidden
            return;
            case 396:
            
            #line 1476 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.TextBox)(target)).LostFocus += new System.Windows.RoutedEventHandler(this.TextBox_PSATax_LostFocus);
            
            #line default
            #line hidden
            return;
            case 397:
            
            #line 1476 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.TextBox)(target)).LostFocus += new System.Windows.RoutedEventHandler(this.TextBox_PSATax_LostFocus);
            
            #line default
            #line hidden
            return;
            case 398:
            
            #line 1476 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.TextBox)(target)).LostFocus += new System.Windows.RoutedEventHandler(this.TextBox_PSATax_LostFocus);
            
            #line default
            #line hidden
            return;
            case 399:
            
            #line 1476 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.TextBox)(target)).LostFocus += new System.Windows.RoutedEventHandler(this.TextBox_PSATax_LostFocus);
            
            #line default
            #line hidden
            return;
            case 400:
            
            #line 1476 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.TextBox)(target)).LostFocus += new System.Windows.RoutedEventHandler(this.TextBox_PSATax_LostFocus);
            
            #line default
            #line hidden
            return;
            case 401:
            
            #line 1476 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.TextBox)(target)).LostFocus += new System.Windows.RoutedEventHandler(this.TextBox_PSATax_LostFocus);
            
            #line default
            #line hidden
            return;
            case 402:
            
            #line 1476 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.TextBox)(target)).LostFocus += new System.Windows.RoutedEventHandler(this.TextBox_PSATax_LostFocus);
            
            #line default
            #line hidden
            return;
            case 403:
            
            #line 1476 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.TextBox)(target)).LostFocus += new System.Windows.RoutedEventHandler(this.TextBox_PSATax_LostFocus);
            
            #line default
            #line hidden
            return;
            case 404:
            
            #line 1516 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddPSADataExport_Click);
            
            #line default
            #line hidden
            return;
            case 408:
            
            #line 1527 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddPSADataExport_Click);
            
            #line default
            #line hidden
            return;
            case 412:
            
            #line 1538 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddPSADataExport_Click);
            
            #line default
            #line hidden
            return;
            case 416:
            
            #line 1549 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddPSADataExport_Click);
            
            #line default
            #line hidden
            return;
            case 420:
            
            #line 1560 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddPSADataExport_Click);
            
            #line default
            #line hidden
            return;
            case 424:
            this.ComboBox_SelectedExportMap = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 425:
            
            #line 1576 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddClassMap_Click);
            
            #line default
            #line hidden
            return;
            case 434:
            this.TextBlock_ImageCode = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 435:
            
            #line 1520 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_PasteImageCode_Click);
            
            #line default
            #line hidden
            return;
            case 444:
            
            #line 1747 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_MoveClassImport_Click);
            
            #line default
            #line hidden
            return;
            case 452:
            this.TextBlock_FolderPath = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 456:
            
            #line 2009 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Buttun_CustomColourScaleItemMove_Click);
            
            #line default
            #line hidden
            return;
            case 466:
            this.TextBlock_UseSpaceModel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 467:
            
            #line 2102 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddSpaceModel_Click);
            
            #line default
            #line hidden
            return;
            case 475:
            this.TextBlock_UseCoverageModel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 482:
            this.TextBlock_UseDemandModel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 483:
            
            #line 2137 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddDemandModel_Click);
            
            #line default
            #line hidden
            return;
            case 491:
            
            #line 2315 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddCompareDisplaySetting_Click);
            
            #line default
            #line hidden
            return;
            case 496:
            
            #line 2361 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddPlanogramAutomation_Click);
            
            #line default
            #line hidden
            return;
            case 498:
            
            #line 2782 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddGraph_Click);
            
            #line default
            #line hidden
            return;
            case 515:
            this.TextBlock_AIMerchDetails = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 516:
            
            #line 2836 "..\..\..\..\Dialogs\SettingsEditors\SettingsEditor.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_AddAIMerchandisingRule_Click);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
