/*
 * A dialog that collects a file path and source and target EPSG codes for a polygon import. It
 * uses itself as its data context, so the XAML binds to FileName, SourceEPSG, TargetEPSG and
 * EPSGList, and each setter raises PropertyChanged to update the view. When a file is picked,
 * FileName is set first and then the OnAnalyse callback runs, so the owner can inspect the chosen
 * file and set the other properties before the user clicks Import. Import and Cancel set
 * DialogResult, so the dialog must be opened with ShowDialog.
 */
using System;
using System.Windows;
using ColorPicker;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;

namespace SELLEVEX {
    public partial class ImportPolygonDialog:Window, INotifyPropertyChanged {
        /// <summary>
        /// An optional hook that receives this dialog after a file is chosen. When it is null,
        /// choosing a file only sets FileName.
        /// </summary>
        public Action<ImportPolygonDialog> OnAnalyse;

        /// <summary>
        /// Filepath to the selected (polygon) file to import.
        /// </summary>
        private String fFileName = "";

        /// <summary>
        /// Collection of possible epsg formats.
        /// </summary>
        public ObservableCollection<String> EPSGList { get; } = new ObservableCollection<string>();

        /// <summary>
        /// EPSG of the source format.
        /// </summary>
        private String fSourceEPSG = "";

        /// <summary>
        /// EPSG of the target format.
        /// </summary>
        private String fTargetEPSG = "";

        public ImportPolygonDialog() {
            InitializeComponent();

            // Bindings resolve against the dialog's own properties rather than a separate model.
            this.DataContext = this;

            // These are the choices offered in the EPSG selectors; SourceEPSG and TargetEPSG start
            // empty until one is picked.
            EPSGList.Add("EPSG:4326");
            EPSGList.Add("EPSG:28992");
        }

        public string FileName {
            get {
                return fFileName;
            }

            set {
                fFileName = value;
                NotifyPropertyChanged();
            }
        }

        public string SourceEPSG {
            get {
                return fSourceEPSG;
            }

            set {
                fSourceEPSG = value;
                NotifyPropertyChanged();
            }
        }
        
        public string TargetEPSG {
            get {
                return fTargetEPSG;
            }

            set {
                fTargetEPSG = value;
                NotifyPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so the setters call this
        /// with no argument.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Button_Select_FileName_Click(object sender, RoutedEventArgs e) {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.InitialDirectory = "";
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            dlg.DefaultExt = ".shp";
            // FilterIndex counts from 1, so the first filter, shape files, is the one selected at
            // first.
            dlg.FilterIndex = 1;
            dlg.Filter = "Shape files (*.shp)|*.shp|CSV file (*.csv)|*.csv|Text file (*.txt)|*.txt|JSON file (*.json)|*.json|GeoJSON file (*.geojson)|*.geojson|All files (*.*)|*.*";

            // ShowDialog returns a nullable bool, so a null or false result is treated as a cancel
            // and FileName stays as it was.
            if(dlg.ShowDialog() == true) {
                FileName = dlg.FileName;

                OnAnalyse?.Invoke(this);
            }
        }

        private void Button_Import_Click(object sender, RoutedEventArgs e) {
            // Unlike EditParameter, this sets DialogResult without checking whether the dialog is
            // modal.
            this.DialogResult = true;
            this.Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e) {
            this.DialogResult = false;
            this.Close();
        }
    }
}
