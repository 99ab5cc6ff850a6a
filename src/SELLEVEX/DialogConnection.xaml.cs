/*
 * Connection dialog whose bindings point at itself. It passes the URI and its history through to
 * ConnectionControl and exposes user name, row heights and URI editability as notifying
 * properties. When the protocol is tcp or tls, the label and edit heights drop to zero and the
 * window shrinks to match; any other protocol restores them. SetPassword fills the password box
 * from a SecureString, and the OK and Cancel handlers set DialogResult before closing.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security;
using System.Runtime.InteropServices;
using System.Windows;

namespace SELLEVEX
{
    public partial class DialogConnection : Window, INotifyPropertyChanged
    {
        private const double DEFAULT_LABEL_HEIGHT = 24;
        private const double DEFAULT_EDIT_HEIGHT = 24;
        private const double DEFAULT_WINDOW_HEIGHT = 250;

        public DialogConnection()
        {
            InitializeComponent();
            // Setting DataContext to the window lets the XAML bind to LabelHeight, EditHeight,
            // UserName and URIEditable through PropertyChanged.
            this.DataContext = this;
            this.Height = DEFAULT_WINDOW_HEIGHT;
            // The handler is attached first, then applied once to the current protocol so the
            // initial layout matches it.
            ConnectionControl.OnProtocolChanged = (s) => HandleProtocolChange(s);
            HandleProtocolChange(ConnectionControl.Protocol);
        }
        private string fUserName = "";
        private Double fLabelHeight = DEFAULT_LABEL_HEIGHT;
        private Double fEditHeight = DEFAULT_EDIT_HEIGHT;
        private Boolean fUriEditable = true;

        public String URI
        {
            get => ConnectionControl.URI;
            set
            {
                ConnectionControl.URI = value;
                // Setting the URI can change the protocol, so the layout is recomputed from
                // ConnectionControl afterwards.
                HandleProtocolChange(ConnectionControl.Protocol);
            }
        }

        public String URIHistory
        {
            get => ConnectionControl.URIHistory;
            set { ConnectionControl.URIHistory = value; }
        }
        public String UserName
        {
            get => fUserName;
            set
            {
                fUserName = value;
                NotifyPropertyChanged("UserName");
            }
        }
        public Double LabelHeight
        {
            get => fLabelHeight;
            set
            {
                fLabelHeight = value;
                NotifyPropertyChanged("LabelHeight");
            }
        }
        public Double EditHeight
        {
            get => fEditHeight;
            set
            {
                fEditHeight = value;
                NotifyPropertyChanged("EditHeight");
            }
        }
        public Boolean URIEditable
        {
            get => fUriEditable;
            set
            {
                fUriEditable = value;
                NotifyPropertyChanged("URIEditable");
            }
        }

        public void SetPassword(SecureString? aPassword)
        {
            // The SecureString is copied into an unmanaged BSTR to get a string for the
            // PasswordBox. The finally block zeroes and frees that BSTR even if the assignment
            // throws. Null clears the box.
            if (aPassword is not null)
            {
                IntPtr lPasswordPtr = IntPtr.Zero;
                try
                {
                    lPasswordPtr = Marshal.SecureStringToBSTR(aPassword);
                    Password.Password = Marshal.PtrToStringBSTR(lPasswordPtr);
                }
                finally
                {
                    if (lPasswordPtr != IntPtr.Zero)
                        Marshal.ZeroFreeBSTR(lPasswordPtr);
                }
            }
            else
                Password.Password = null;
        }

        private void Button_Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        private void HandleProtocolChange(String aProtocol)
        {
            // ToLower makes the check case-insensitive, so "TCP" also hides the rows.
            var lLow = aProtocol.ToLower();
            if ((lLow == "tcp") || (lLow == "tls"))
            {
                LabelHeight = 0;
                EditHeight = 0;
            }
            else
            {
                LabelHeight = DEFAULT_LABEL_HEIGHT;
                EditHeight = DEFAULT_EDIT_HEIGHT;
            }
            // The window shrinks by twice the hidden label-plus-edit height: for tcp, 250 − 2 ×
            // (48 − 0) = 154; for other protocols, 250 − 0 = 250.
            this.Height = DEFAULT_WINDOW_HEIGHT - 2 * (DEFAULT_LABEL_HEIGHT + DEFAULT_EDIT_HEIGHT - (LabelHeight + EditHeight));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
