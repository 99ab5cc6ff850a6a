using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SELLEVEX
{
    /// <summary>
    /// A hub URI to pick or type (with the URIs used before) and a connect button that raises the
    /// routed event OnConnect with the URI and the updated history.
    /// </summary>
    public partial class UserControlConnection : UserControl
    {
        /// <summary>The most URIs URIHistory keeps.</summary>
        private const int MAX_URI_HISTORY = 20;
        /// <summary>Separates the URIs in URIHistory.</summary>
        private const char URI_HISTORY_SEPARATOR = '|';
        private const string PROTOCOL_SEPARATOR = "://";

        /// <summary>Handler of OnConnect.</summary>
        public delegate void ConnectURIEventHandler(object aSender, ConnectURIEventArgs e);

        /// <summary>The routed event behind OnConnect; it bubbles.</summary>
        public static readonly RoutedEvent ConnectEvent = EventManager.RegisterRoutedEvent(
            "OnConnect", RoutingStrategy.Bubble, typeof(ConnectURIEventHandler), typeof(UserControlConnection));

        /// <summary>The URI to connect to and the history of URIs, most recent first.</summary>
        public class ConnectURIEventArgs : RoutedEventArgs
        {
            public ConnectURIEventArgs(RoutedEvent aRoutedEvent, string aURI, string aURIHistory) : base(aRoutedEvent)
            {
                URI = aURI;
                URIHistory = aURIHistory;
            }

            public string URI { get; }
            public string URIHistory { get; }

            protected override void InvokeEventHandler(Delegate aGenericHandler, object aGenericTarget)
            {
                ((ConnectURIEventHandler)aGenericHandler)(aGenericTarget, this);
            }
        }

        private string fProtocol = "";

        public UserControlConnection()
        {
            InitializeComponent();
        }

        /// <summary>Raised by the connect button.</summary>
        public event ConnectURIEventHandler OnConnect
        {
            add { AddHandler(ConnectEvent, value); }
            remove { RemoveHandler(ConnectEvent, value); }
        }

        /// <summary>Called with the new protocol whenever the protocol of the URI changes.</summary>
        public Action<string>? OnProtocolChanged;

        /// <summary>The URI shown, e.g. tcp://localhost:4005.</summary>
        public string URI
        {
            get => URIComboBox.Text;
            set
            {
                URIComboBox.Text = value ?? "";
                CheckProtocol();
            }
        }

        /// <summary>The URIs used before, most recent first, separated by '|'.</summary>
        public string URIHistory
        {
            get
            {
                List<string> lURIs = new List<string>();
                foreach (var lItem in URIComboBox.Items)
                    lURIs.Add(lItem.ToString() ?? "");
                return string.Join(URI_HISTORY_SEPARATOR, lURIs);
            }
            set
            {
                string lURI = URIComboBox.Text;
                URIComboBox.Items.Clear();
                foreach (var lEntry in (value ?? "").Split(URI_HISTORY_SEPARATOR, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (!URIComboBox.Items.Contains(lEntry) && URIComboBox.Items.Count < MAX_URI_HISTORY)
                        URIComboBox.Items.Add(lEntry);
                }
                URIComboBox.Text = lURI;
            }
        }

        /// <summary>The protocol (scheme) of URI, the text before "://"; empty when it has none.</summary>
        public string Protocol
        {
            get
            {
                string lURI = URI.Trim();
                int lPos = lURI.IndexOf(PROTOCOL_SEPARATOR, StringComparison.Ordinal);
                return lPos > 0 ? lURI.Substring(0, lPos) : "";
            }
        }

        /// <summary>The caption of the connect button.</summary>
        public string ConnectCaption
        {
            get => ConnectButton.Content as string ?? "";
            set { ConnectButton.Content = value; }
        }

        /// <summary>
        /// Builds a connection (not yet connected) to the hub at aURI through
        /// MCService.ConnectToIMBOnURI; a tls URI with a client certificate given here is built with
        /// that certificate. Returns null for a URI that is not valid or has another scheme than
        /// tcp or tls.
        /// </summary>
        public static TConnection? ConnectToIMBOnURI(string aURI, string aModelName, string aModelVersion, string aPrefix,
            string aEventNameFilter = "", string aCertificate = "", string aCertificatePassword = "", string aRootCertificate = "",
            bool aStrictCertificateCheck = false)
        {
            if (!Uri.TryCreate(aURI?.Trim(), UriKind.Absolute, out Uri? lURI))
            {
                Log.WriteLn("not a valid hub URI: " + aURI, LogLevel.llError);
                return null;
            }
            if (!string.IsNullOrEmpty(aCertificate) && lURI.Scheme.Equals(TConnectionTLS.Scheme, StringComparison.InvariantCultureIgnoreCase))
                return new TConnectionTLS(aCertificate, aCertificatePassword, aRootCertificate, aStrictCertificateCheck,
                    aModelName, aModelVersion, aPrefix, aEventNameFilter, lURI.Host, lURI.Port, false);
            return MCService.ConnectToIMBOnURI(lURI, aModelName, aModelVersion, aPrefix, aEventNameFilter);
        }

        /// <summary>Puts the URI in front of the history and raises OnConnect.</summary>
        private void Button_Connect_Click(object sender, RoutedEventArgs e)
        {
            string lURI = URI.Trim();
            if (lURI != "")
            {
                URIComboBox.Items.Remove(lURI);
                URIComboBox.Items.Insert(0, lURI);
                while (URIComboBox.Items.Count > MAX_URI_HISTORY)
                    URIComboBox.Items.RemoveAt(URIComboBox.Items.Count - 1);
                URIComboBox.Text = lURI;
            }
            RaiseEvent(new ConnectURIEventArgs(ConnectEvent, lURI, URIHistory));
        }

        private void URIComboBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckProtocol();
        }

        /// <summary>Tells OnProtocolChanged when the protocol differs from the last one told.</summary>
        private void CheckProtocol()
        {
            string lProtocol = Protocol;
            if (lProtocol != fProtocol)
            {
                fProtocol = lProtocol;
                OnProtocolChanged?.Invoke(lProtocol);
            }
        }
    }
}
