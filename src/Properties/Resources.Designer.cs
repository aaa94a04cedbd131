namespace FenteDex.Properties {
    /// <summary>
    ///   一個強類型的資源類別，用以尋找當地語系的字串等等。
    /// </summary>
    // 這個類別是自動產生的，originally by StronglyTypedResourceBuilder
    // 類別透過 ResGen 或 Visual Studio 這類工具來產生。
    // 若要加入或移除成員，請編輯您的 .ResX 檔，然後重新執行 ResGen
    // (以 /str 為命令選項)，或重建您的 VS 專案。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   傳回這個類別使用的快取過的 ResourceManager 執行個體。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("FenteDex.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   覆寫目前執行緒的 CurrentUICulture 屬性，對
        ///   所有資源查閱執行緒都會使用這項屬性。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap briveria_rog_adjustment {
            get {
                object obj = ResourceManager.GetObject("briveria_rog_adjustment", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap briveria_rog_btn_close_hover {
            get {
                object obj = ResourceManager.GetObject("briveria_rog_btn_close_hover", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap briveria_rog_btn_close_normal {
            get {
                object obj = ResourceManager.GetObject("briveria_rog_btn_close_normal", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap briveria_rog_btn_close_press {
            get {
                object obj = ResourceManager.GetObject("briveria_rog_btn_close_press", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap briveria_rog_btn_disable {
            get {
                object obj = ResourceManager.GetObject("briveria_rog_btn_disable", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap briveria_rog_btn_hover {
            get {
                object obj = ResourceManager.GetObject("briveria_rog_btn_hover", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap briveria_rog_btn_normal {
            get {
                object obj = ResourceManager.GetObject("briveria_rog_btn_normal", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap briveria_rog_complete_icn {
            get {
                object obj = ResourceManager.GetObject("briveria_rog_complete_icn", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap briveria_rog_dialog {
            get {
                object obj = ResourceManager.GetObject("briveria_rog_dialog", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap briveria_rog_disable_icn {
            get {
                object obj = ResourceManager.GetObject("briveria_rog_disable_icn", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap briveria_rog_ic_close {
            get {
                object obj = ResourceManager.GetObject("briveria_rog_ic_close", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap complete {
            get {
                object obj = ResourceManager.GetObject("complete", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap belvodex_btn_background_hover {
            get {
                object obj = ResourceManager.GetObject("belvodex_btn_background_hover", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap belvodex_btn_background_normal {
            get {
                object obj = ResourceManager.GetObject("belvodex_btn_background_normal", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap belvodex_btn_close_hover {
            get {
                object obj = ResourceManager.GetObject("belvodex_btn_close_hover", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap belvodex_btn_close_normal {
            get {
                object obj = ResourceManager.GetObject("belvodex_btn_close_normal", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap belvodex_btn_close_press {
            get {
                object obj = ResourceManager.GetObject("belvodex_btn_close_press", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap belvodex_btn_hover {
            get {
                object obj = ResourceManager.GetObject("belvodex_btn_hover", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap belvodex_btn_normal {
            get {
                object obj = ResourceManager.GetObject("belvodex_btn_normal", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   查詢類似 System.Drawing.Bitmap 的型別 (Bitmap) 的當地語系化資源。
        /// </summary>
        public static System.Drawing.Bitmap warning {
            get {
                object obj = ResourceManager.GetObject("warning", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
