namespace CommunicationLayer_GWPAuth.Properties {
    
    
    // The service addresses the generated proxies start with (the wrapper sets its own before each call):
    // the GWP, Secure and GMS stand-ins of stubs/gwp on 127.0.0.1.
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:18080/GWPService.asmx")]
        public string CommunicationLayer_GWPAuth_GWPService_GWPService {
            get {
                return ((string)(this["CommunicationLayer_GWPAuth_GWPService_GWPService"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:18080/GWPSecureService.asmx")]
        public string CommunicationLayer_GWPAuth_GWPSecureService_GWPSecureService {
            get {
                return ((string)(this["CommunicationLayer_GWPAuth_GWPSecureService_GWPSecureService"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:18080/GMService.asmx")]
        public string CommunicationLayer_GWPAuth_GMSService_GMService {
            get {
                return ((string)(this["CommunicationLayer_GWPAuth_GMSService_GMService"]));
            }
        }
    }
}
