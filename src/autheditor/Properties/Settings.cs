using System.Configuration;

namespace autheditor.Properties
{
    /// <summary>
    /// The user settings MainWindow reads: the hub to connect to with its history, the name the
    /// connection gives, and the certificates of a tls connection.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>The hub URI last connected to.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("tcp://localhost:4005")]
        public string Remote
        {
            get { return (string)this["Remote"]; }
            set { this["Remote"] = value; }
        }

        /// <summary>The hub URIs used before, separated by '|'.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string RemoteHistory
        {
            get { return (string)this["RemoteHistory"]; }
            set { this["RemoteHistory"] = value; }
        }

        /// <summary>The model name the connection gives the hub.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("autheditor")]
        public string ModelName
        {
            get { return (string)this["ModelName"]; }
            set { this["ModelName"] = value; }
        }

        /// <summary>The client certificate file of a tls connection; empty for none.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ConnectionCertificate
        {
            get { return (string)this["ConnectionCertificate"]; }
            set { this["ConnectionCertificate"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ConnectionCertificatePassword
        {
            get { return (string)this["ConnectionCertificatePassword"]; }
            set { this["ConnectionCertificatePassword"] = value; }
        }

        /// <summary>The root certificate file the hub's certificate is checked against.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string RootCertificate
        {
            get { return (string)this["RootCertificate"]; }
            set { this["RootCertificate"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool StrictCertificateCheck
        {
            get { return (bool)this["StrictCertificateCheck"]; }
            set { this["StrictCertificateCheck"] = value; }
        }
    }
}
