namespace PasswordPrompt.Resources
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class PasswordPromptStrings
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal PasswordPromptStrings()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("PasswordPrompt.Resources.PasswordPromptStrings", typeof(PasswordPromptStrings).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static string BitLockerStatusError
        {
            get
            {
                return ResourceManager.GetString("BitLockerStatusError", resourceCulture);
            }
        }

        public static string BitLockerStatusLocked
        {
            get
            {
                return ResourceManager.GetString("BitLockerStatusLocked", resourceCulture);
            }
        }

        public static string BitLockerStatusUnlocked
        {
            get
            {
                return ResourceManager.GetString("BitLockerStatusUnlocked", resourceCulture);
            }
        }

        public static string btnCancel
        {
            get
            {
                return ResourceManager.GetString("btnCancel", resourceCulture);
            }
        }

        public static string btnContinue
        {
            get
            {
                return ResourceManager.GetString("btnContinue", resourceCulture);
            }
        }

        public static string btnUnlock
        {
            get
            {
                return ResourceManager.GetString("btnUnlock", resourceCulture);
            }
        }

        public static string LabelAutoUnlock
        {
            get
            {
                return ResourceManager.GetString("LabelAutoUnlock", resourceCulture);
            }
        }

        public static string LabelLockOnCompletion
        {
            get
            {
                return ResourceManager.GetString("LabelLockOnCompletion", resourceCulture);
            }
        }

        public static string LabelPassword
        {
            get
            {
                return ResourceManager.GetString("LabelPassword", resourceCulture);
            }
        }

        public static string MsgAutoUnlock
        {
            get
            {
                return ResourceManager.GetString("MsgAutoUnlock", resourceCulture);
            }
        }

        public static string MsgAutoUnlockError
        {
            get
            {
                return ResourceManager.GetString("MsgAutoUnlockError", resourceCulture);
            }
        }

        public static string MsgBitLockerOff
        {
            get
            {
                return ResourceManager.GetString("MsgBitLockerOff", resourceCulture);
            }
        }

        public static string MsgBitLockerOn
        {
            get
            {
                return ResourceManager.GetString("MsgBitLockerOn", resourceCulture);
            }
        }

        public static string ToggleNo
        {
            get
            {
                return ResourceManager.GetString("ToggleNo", resourceCulture);
            }
        }

        public static string ToggleYes
        {
            get
            {
                return ResourceManager.GetString("ToggleYes", resourceCulture);
            }
        }
    }
}
