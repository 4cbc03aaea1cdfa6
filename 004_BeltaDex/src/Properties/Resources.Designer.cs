namespace BeltaDex.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("BeltaDex.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 오류가 발생했습니다. 잠시 후 다시 시도해 주세요..
        /// </summary>
        internal static string GenericErrorMessage {
            get {
                return ResourceManager.GetString("GenericErrorMessage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 업데이트 준비 완료.
        /// </summary>
        internal static string UpdateReady {
            get {
                return ResourceManager.GetString("UpdateReady", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 새 버전이 준비되었습니다. 확인을 누르면 프로그램이 다시 시작되어 업데이트가 적용됩니다..
        /// </summary>
        internal static string UpdateReadyMessage {
            get {
                return ResourceManager.GetString("UpdateReadyMessage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to BeltaDex 알림.
        /// </summary>
        internal static string ZenroZoNotificationTitle {
            get {
                return ResourceManager.GetString("ZenroZoNotificationTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 로그아웃.
        /// </summary>
        internal static string LogoutConfirm {
            get {
                return ResourceManager.GetString("LogoutConfirm", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 로그아웃 하시겠습니까?.
        /// </summary>
        internal static string LogoutConfirmMessage {
            get {
                return ResourceManager.GetString("LogoutConfirmMessage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 예.
        /// </summary>
        internal static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 아니요.
        /// </summary>
        internal static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 인쇄 경고.
        /// </summary>
        internal static string PrintWarningTitle {
            get {
                return ResourceManager.GetString("PrintWarningTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to PDF 저장 경로가 지정되지 않았습니다. 설정에서 PDF 저장 경로를 선택해 주세요..
        /// </summary>
        internal static string PrintWarningMessage {
            get {
                return ResourceManager.GetString("PrintWarningMessage", resourceCulture);
            }
        }
    }
}
