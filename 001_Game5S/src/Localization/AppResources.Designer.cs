namespace Game5S.Localization {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class AppResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal AppResources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Game5S.Localization.AppResources", typeof(AppResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AlertVolverInicio {
            get {
                return ResourceManager.GetString("AlertVolverInicio", resourceCulture);
            }
        }
        
        internal static string DeseaContinuar {
            get {
                return ResourceManager.GetString("DeseaContinuar", resourceCulture);
            }
        }
        
        internal static string GRAL_Aceptar {
            get {
                return ResourceManager.GetString("GRAL_Aceptar", resourceCulture);
            }
        }
        
        internal static string GRAL_Cancelar {
            get {
                return ResourceManager.GetString("GRAL_Cancelar", resourceCulture);
            }
        }
        
        internal static string Opcion3 {
            get {
                return ResourceManager.GetString("Opcion3", resourceCulture);
            }
        }
    }
}
