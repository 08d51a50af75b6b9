namespace OBDEREN.Common.Resources {
    using System;
    using System.Resources;
    using System.Drawing;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("OBDEREN.Common.Resources.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static global::System.Drawing.Icon icoCheck {
            get {
                object obj = ResourceManager.GetObject("icoCheck", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
        
        public static global::System.Drawing.Icon icoCheckedBig {
            get {
                object obj = ResourceManager.GetObject("icoCheckedBig", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
        
        public static global::System.Drawing.Icon icoCheckedSingle {
            get {
                object obj = ResourceManager.GetObject("icoCheckedSingle", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
        
        public static global::System.Drawing.Icon icoCrossModern {
            get {
                object obj = ResourceManager.GetObject("icoCrossModern", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
        
        public static global::System.Drawing.Icon icoError {
            get {
                object obj = ResourceManager.GetObject("icoError", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
        
        public static global::System.Drawing.Icon icoErrorBig {
            get {
                object obj = ResourceManager.GetObject("icoErrorBig", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
        
        public static global::System.Drawing.Icon icoGreenPlus {
            get {
                object obj = ResourceManager.GetObject("icoGreenPlus", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
        
        public static global::System.Drawing.Icon icoSemaphGreen {
            get {
                object obj = ResourceManager.GetObject("icoSemaphGreen", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
        
        public static global::System.Drawing.Icon icoSemaphOrange {
            get {
                object obj = ResourceManager.GetObject("icoSemaphOrange", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
        
        public static global::System.Drawing.Icon icoSemaphRed {
            get {
                object obj = ResourceManager.GetObject("icoSemaphRed", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
        
        public static global::System.Drawing.Icon icoWarningModern {
            get {
                object obj = ResourceManager.GetObject("icoWarningModern", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
        
        public static string String {
            get {
                return ResourceManager.GetString("String", resourceCulture);
            }
        }
    }
}
