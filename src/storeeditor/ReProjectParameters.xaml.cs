/*
 * A modal dialog that collects the reprojection settings for a collection: either one geometry
 * field or an X and Y field pair, with the source and target EPSG codes. Its properties are bound
 * with the window as DataContext, and each setter raises PropertyChanged so the bound controls
 * follow changes made in code. The caller fills FieldNames and the fields before ShowDialog and
 * reads them back after OK.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace storeeditor
{
    /// <summary>
    /// Asks how to reproject a collection: its geometry field or its X and Y fields, from SrcEPSG
    /// to DstEPSG; OK returns true.
    /// </summary>
    public partial class ReProjectParameters : Window, INotifyPropertyChanged
    {
        private bool fShapeFieldChecked;
        private bool fXYFieldsChecked;
        private string fShapeFieldName = "";
        private string fXFieldName = "";
        private string fYFieldName = "";
        /// <summary>
        /// The source code starts as "EPSG:4326"; the target and all the field names start empty.
        /// </summary>
        private string fSrcEPSG = "EPSG:4326";
        private string fDstEPSG = "";

        public ObservableCollection<string> FieldNames { get; } = new ObservableCollection<string>();

        public ReProjectParameters()
        {
            InitializeComponent();
            // Setting the DataContext to the window itself lets the XAML bind straight to the
            // properties below and to FieldNames.
            DataContext = this;
        }

        /// <summary>
        /// The setters raise PropertyChanged even when the value is unchanged.
        /// </summary>
        public bool ShapeFieldChecked { get => fShapeFieldChecked; set { fShapeFieldChecked = value; NotifyPropertyChanged(); } }
        public bool XYFieldsChecked { get => fXYFieldsChecked; set { fXYFieldsChecked = value; NotifyPropertyChanged(); } }
        public string ShapeFieldName { get => fShapeFieldName; set { fShapeFieldName = value; NotifyPropertyChanged(); } }
        public string XFieldName { get => fXFieldName; set { fXFieldName = value; NotifyPropertyChanged(); } }
        public string YFieldName { get => fYFieldName; set { fYFieldName = value; NotifyPropertyChanged(); } }
        public string SrcEPSG { get => fSrcEPSG; set { fSrcEPSG = value; NotifyPropertyChanged(); } }
        public string DstEPSG { get => fDstEPSG; set { fDstEPSG = value; NotifyPropertyChanged(); } }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter can call this
        /// without passing an argument.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Button_Ok_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true makes ShowDialog return true; a window closed any other
            // way returns false.
            DialogResult = true;
            Close();
        }
    }
}
