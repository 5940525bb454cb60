namespace Spanner2.Properties {
    
    
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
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
    }
}
