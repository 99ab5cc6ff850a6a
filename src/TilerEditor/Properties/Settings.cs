/*
 * Gives typed access to the editor's configuration values. Each property reads or writes its entry
 * by name through the indexer of ApplicationSettingsBase and falls back to its DefaultSettingValue
 * string, converted to the property's type, when nothing is stored. User-scoped values have
 * setters and are kept per user once saved; ModelName is application-scoped and read-only.
 */
namespace TilerEditor.Properties {

    /// <summary>
    /// The settings MainWindow reads: the hub to connect to and its history, the name the window
    /// connects under, and the certificates of a tls connection.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        /// <summary>
        /// Synchronized wraps the instance so its properties can be used from several threads;
        /// Default hands out this one shared instance.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("tcp://localhost:4005")]
        public string Remote {
            get {
                // The indexer key must match the property name; without a stored user value, the
                // default string applies.
                return ((string)(this["Remote"]));
            }
            set {
                this["Remote"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RemoteHistory {
            get {
                return ((string)(this["RemoteHistory"]));
            }
            set {
                this["RemoteHistory"] = value;
            }
        }

        /// <summary>
        /// Being application-scoped, this setting has no setter and is read as configured for the
        /// program.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("TilerEditor")]
        public string ModelName {
            get {
                return ((string)(this["ModelName"]));
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("client.pfx")]
        public string ConnectionCertificate {
            get {
                return ((string)(this["ConnectionCertificate"]));
            }
            set {
                this["ConnectionCertificate"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<CERTIFICATE_PASSWORD>")]
        public string ConnectionCertificatePassword {
            get {
                return ((string)(this["ConnectionCertificatePassword"]));
            }
            set {
                this["ConnectionCertificatePassword"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("root-ca-sellevex.crt")]
        public string RootCertificate {
            get {
                return ((string)(this["RootCertificate"]));
            }
            set {
                this["RootCertificate"] = value;
            }
        }

        /// <summary>
        /// The default string "False" is converted to the property's bool type.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool StrictCertificateCheck {
            get {
                return ((bool)(this["StrictCertificateCheck"]));
            }
            set {
                this["StrictCertificateCheck"] = value;
            }
        }
    }
}
