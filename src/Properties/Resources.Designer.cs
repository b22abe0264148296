namespace SharpRadio.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("SharpRadio.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap Play {
            get {
                return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("Play")));
            }
        }

        internal static global::System.Drawing.Bitmap Stop {
            get {
                return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("Stop")));
            }
        }

        internal static global::System.Drawing.Bitmap Record {
            get {
                return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("Record")));
            }
        }

        internal static global::System.Drawing.Bitmap Mute {
            get {
                return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("Mute")));
            }
        }

        internal static global::System.Drawing.Bitmap NotesFly {
            get {
                return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("NotesFly")));
            }
        }
    }
}
