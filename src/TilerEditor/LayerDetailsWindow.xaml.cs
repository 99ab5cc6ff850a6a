/*
 * Shows a layer's settings in a WPF dialog that binds to its own properties, so every setter
 * stores its value and raises PropertyChanged for the bound controls. Two setters do more: Extent
 * also fills ExtentCoordinates with a readable string, and Palette redraws the colour swatches in
 * PalettePanel. The buttons open a legend editor on the palette, launch the layer URL in a browser
 * through a local helper page centred on the extent, or close the dialog with a true or false
 * result. StartURL and the browser lookup are static, so they work without a window instance.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Shapes;

namespace TilerEditor
{
    public partial class LayerDetailsWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the bound properties. Most values, including numeric-looking ones
        /// such as Radius or LineWidth, are kept as text, so nothing here parses or checks them.
        /// </summary>
        private System.String fID;
        private System.String fID10;
        private System.String fBin;
        private System.String fCollection;
        private System.String fProjection;
        public SELLEVEX.TWDExtent fExtent;
        private System.String fExtentCoordinates;
        private System.String fURL;
        private System.Int32 fMetaLayerObjectID;
        private System.String fDimensionID;
        private System.String fFieldNameX;
        private System.String fFieldNameY;
        private System.String fFieldNameGeometry;
        private System.String fReceptorEdgeLength;
        private System.String fRadius;
        private System.String fFieldNameRadius;
        private System.String fValueFactor;
        private System.String fTextureFactor;
        private System.String fLineWidth;
        private System.String fFieldNameValue;
        private System.String fFieldNameValue2;
        private System.String fFieldNameTexture;
        private System.String fFieldNameTexture2;
        private System.String fZoomLevelShowNumbers;
        private System.String fDiffCurrentLayerID;
        private System.String fDiffReferenceLayerID;
        private System.String fFieldNameLeftIntensity;
        private System.String fFieldNameRightIntensity;
        private System.String fFieldNameLeftCapacity;
        private System.String fFieldNameRightCapacity;
        private System.String fIntensityFactor;
        private System.String fCapacityFactor;
        private SELLEVEX.TWDPalette fPalette;
        private System.String fText;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged so bound controls refresh. The setters below pass their name
        /// explicitly, and when nothing has subscribed no event is raised.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] String propertyName = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public LayerDetailsWindow()
        {
            InitializeComponent();

            // Makes bindings in the XAML that have no source of their own resolve against this
            // window's properties, so setting a property updates the shown control.
            this.DataContext = this; // Binding to this class
        }

        public String ID { get { return this.fID; } set { this.fID = value; NotifyPropertyChanged("ID"); } }
        public String ID10 { get { return this.fID10; } set { this.fID10 = value; NotifyPropertyChanged("ID10"); } }
        public String Bin { get { return this.fBin; } set { this.fBin = value; NotifyPropertyChanged("Bin"); } }
        public String Collection { get { return this.fCollection; } set { this.fCollection = value; NotifyPropertyChanged("Collection"); } }
        public String Projection { get { return this.fProjection; } set { this.fProjection = value; NotifyPropertyChanged("Projection"); } }
        public SELLEVEX.TWDExtent Extent
        {
            get { return this.fExtent; }
            // Sets ExtentCoordinates after notifying Extent, so both bound views update. The four
            // bounds use N3 with the current culture, so XMin 1234.5 shows as "1,234.500" under an
            // English culture, and a null extent shows "<not-set>".
            set { this.fExtent = value; NotifyPropertyChanged("Extent"); this.ExtentCoordinates = this.Extent != null ? $"{this.Extent.XMin:N3}, {this.Extent.YMin:N3} x {this.Extent.XMax:N3}, {this.Extent.YMax:N3}" : "<not-set>"; }
        }
        public String ExtentCoordinates { get { return this.fExtentCoordinates; } set { this.fExtentCoordinates = value; NotifyPropertyChanged("ExtentCoordinates"); } }
        public String URL { get { return this.fURL; } set { this.fURL = value; NotifyPropertyChanged("URL"); } }

        public System.Int32 MetaLayerObjectID { get { return this.fMetaLayerObjectID; } set { this.fMetaLayerObjectID = value; NotifyPropertyChanged("MetaLayerObjectID"); } }

        public System.String DimensionID { get { return this.fDimensionID; } set { this.fDimensionID = value; NotifyPropertyChanged("DimensionID"); } }

        public String FieldNameX { get { return this.fFieldNameX; } set { this.fFieldNameX = value; NotifyPropertyChanged("FieldNameX"); } }
        public String FieldNameY { get { return this.fFieldNameY; } set { this.fFieldNameY = value; NotifyPropertyChanged("FieldNameY"); } }
        public String FieldNameGeometry { get { return this.fFieldNameGeometry; } set { this.fFieldNameGeometry = value; NotifyPropertyChanged("FieldNameGeometry"); } }

        public System.String ReceptorEdgeLength { get { return this.fReceptorEdgeLength; } set { this.fReceptorEdgeLength = value; NotifyPropertyChanged("ReceptorEdgeLength"); } }

        public System.String Radius { get { return this.fRadius; } set { this.fRadius = value; NotifyPropertyChanged("Radius"); } }
        public System.String FieldNameRadius { get { return this.fFieldNameRadius; } set { this.fFieldNameRadius = value; NotifyPropertyChanged("FieldNameRadius"); } }

        public System.String ValueFactor { get { return this.fValueFactor; } set { this.fValueFactor = value; NotifyPropertyChanged("ValueFactor"); } }
        public System.String TextureFactor { get { return this.fTextureFactor; } set { this.fTextureFactor = value; NotifyPropertyChanged("TextureFactor"); } }
        public System.String LineWidth { get { return this.fLineWidth; } set { this.fLineWidth = value; NotifyPropertyChanged("LineWidth"); } }
        public System.String FieldNameValue { get { return this.fFieldNameValue; } set { this.fFieldNameValue = value; NotifyPropertyChanged("FieldNameValue"); } }
        public System.String FieldNameValue2 { get { return this.fFieldNameValue2; } set { this.fFieldNameValue2 = value; NotifyPropertyChanged("FieldNameValue2"); } }
        public System.String FieldNameTexture { get { return this.fFieldNameTexture; } set { this.fFieldNameTexture = value; NotifyPropertyChanged("FieldNameTexture"); } }
        public System.String FieldNameTexture2 { get { return this.fFieldNameTexture2; } set { this.fFieldNameTexture2 = value; NotifyPropertyChanged("FieldNameTexture2"); } }

        public System.String ZoomLevelShowNumbers { get { return this.fZoomLevelShowNumbers; } set { this.fZoomLevelShowNumbers = value; NotifyPropertyChanged("ZoomLevelShowNumbers"); } }

        public System.String DiffCurrentLayerID { get { return this.fDiffCurrentLayerID; } set { this.fDiffCurrentLayerID = value; NotifyPropertyChanged("DiffCurrentLayerID"); } }
        public System.String DiffReferenceLayerID { get { return this.fDiffReferenceLayerID; } set { this.fDiffReferenceLayerID = value; NotifyPropertyChanged("DiffReferenceLayerID"); } }
        public System.String FieldNameLeftIntensity { get { return this.fFieldNameLeftIntensity; } set { this.fFieldNameLeftIntensity = value; NotifyPropertyChanged("FieldNameLeftIntensity"); } }
        public System.String FieldNameRightIntensity { get { return this.fFieldNameRightIntensity; } set { this.fFieldNameRightIntensity = value; NotifyPropertyChanged("FieldNameRightIntensity"); } }
        public System.String FieldNameLeftCapacity { get { return this.fFieldNameLeftCapacity; } set { this.fFieldNameLeftCapacity = value; NotifyPropertyChanged("FieldNameLeftCapacity"); } }
        public System.String FieldNameRightCapacity { get { return this.fFieldNameRightCapacity; } set { this.fFieldNameRightCapacity = value; NotifyPropertyChanged("FieldNameRightCapacity"); } }
        public System.String IntensityFactor { get { return this.fIntensityFactor; } set { this.fIntensityFactor = value; NotifyPropertyChanged("IntensityFactor"); } }
        public System.String CapacityFactor { get { return this.fCapacityFactor; } set { this.fCapacityFactor = value; NotifyPropertyChanged("CapacityFactor"); } }

        /// <summary>
        /// Any new palette, including one returned by the legend editor, also redraws the swatches
        /// in PalettePanel.
        /// </summary>
        public SELLEVEX.TWDPalette Palette { get { return this.fPalette; } set { this.fPalette = value; NotifyPropertyChanged("Palette"); this.RebuildPalette(this.fPalette); } }

        public System.String Text { get { return this.fText; } set { this.fText = value; NotifyPropertyChanged("Text"); } }

        /// <summary>
        /// Draws one 22 by 22 square per palette entry, in entry order, each with a light gray
        /// outline.
        /// </summary>
        private void RebuildPalette(SELLEVEX.TWDPalette aPalette)
        {
            // Discrete entries take their colour from Colors.Fill. Alpha is dropped because the
            // brush is built from R, G and B only, each cast to byte.
            if (aPalette is SELLEVEX.TDiscretePalette aDiscretePalette)
            {
                this.PalettePanel.Children.Clear();

                foreach (var lEntry in aDiscretePalette.Entries)
                {
                    SELLEVEX.TAlphaRGBPixel lColor = lEntry.Colors.Fill;
                    var lRect = new System.Windows.Shapes.Rectangle() { Width = 22, Height = 22, Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)lColor.R, (byte)lColor.G, (byte)lColor.B)), Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray), Margin = new Thickness(1) };
                    this.PalettePanel.Children.Add(lRect);
                }
            }
            else if (aPalette is SELLEVEX.TRampPalette aRampPalette)
            {
                // Ramp entries give their colour directly in Color. A palette of another type, or
                // null, matches neither branch, so the panel keeps the swatches it already had.
                this.PalettePanel.Children.Clear();

                foreach (var lEntry in aRampPalette.Entries)
                {
                    SELLEVEX.TAlphaRGBPixel lColor = lEntry.Color;
                    var lRect = new System.Windows.Shapes.Rectangle() { Width = 22, Height = 22, Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)lColor.R, (byte)lColor.G, (byte)lColor.B)), Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray), Margin = new Thickness(1) };
                    this.PalettePanel.Children.Add(lRect);
                }
            }
        }

        private void Palette_Edit_Button_Click(object sender, RoutedEventArgs e)
        {
            SELLEVEX.LegendEditorWindow lLegendEditor = new SELLEVEX.LegendEditorWindow() { Palette = this.Palette };
            var lResult = lLegendEditor.ShowDialog();
            // The editor starts from the current palette. Only an OK result (ShowDialog returning
            // true, not false or null) assigns its palette back, and that goes through the Palette
            // setter, which redraws the swatches.
            if (lResult == true)
                this.Palette = lLegendEditor.Palette;
        }

        private void Open_URL_Button_Click(object sender, RoutedEventArgs e)
        {
            // Uses the extent held by this window to centre the helper page on the layer.
            LayerDetailsWindow.StartURL(this.Extent, this.URL);
        }

        private void MetaLayer_Set_Button_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Opens tilerhelper.html from the program folder with the layer URL and the extent centre
        /// as query parameters. It uses the default browser when the registry names one and the
        /// shell otherwise.
        /// </summary>
        public static void StartURL(SELLEVEX.TWDExtent aExtent, string aURL)
        {
            // Longitude comes from the X centre and latitude from the Y centre; a null extent or a
            // NaN centre falls back to fixed coordinates. InvariantCulture keeps a dot as the
            // decimal separator, so a centre of 4.25 is sent as "4.25" even on a locale that
            // writes "4,25".
            String lLon = (aExtent != null && !double.IsNaN(aExtent.CenterX()) ? aExtent.CenterX() : 5176890.0 / 1000000.0).ToString(System.Globalization.CultureInfo.InvariantCulture);
            String lLat = (aExtent != null && !double.IsNaN(aExtent.CenterY()) ? aExtent.CenterY() : 52086100.0 / 1000000.0).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // HTML-escapes rather than percent-encodes: "&" becomes "&amp;" and a double quote
            // becomes "&quot;".
            String lEncodedTilerURL = System.Net.WebUtility.HtmlEncode(aURL);
            String lIndexHTML = System.IO.Path.Combine(SELLEVEX.Exe.Folder, "tilerhelper/tilerhelper.html");

            String lBrowserPath = GetDefaultBrowserPath();
            String lHelperURL = $"file:///{lIndexHTML}?layerURL={lEncodedTilerURL}&lat={lLat}&lon={lLon}";
            // An empty path means the registry lookup failed, and the URL is then handed to the
            // shell, which opens it with whatever handles file URLs. Otherwise the browser
            // executable receives the URL as its argument.
            if (String.IsNullOrEmpty(lBrowserPath))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(lHelperURL) { UseShellExecute = true });
            else
                System.Diagnostics.Process.Start(lBrowserPath, lHelperURL);
        }

        /// <summary>
        /// Reads the user's default web browser executable from the registry and returns it
        /// lowercased and without arguments, or an empty string when a key or value cannot be read.
        /// </summary>
        public static String GetDefaultBrowserPath()
        {
            string lUserChoice = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http";
            string lBrowser = @"$BROWSER$\shell\open\command";

            string lPath; // return variable
            Microsoft.Win32.RegistryKey lRegKey, lRegKeyB;
            try
            {
                // get the path of the default browser in Windows
                lRegKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(lUserChoice + "\\UserChoice", false);
                if (lRegKey == null)
                {
                    // Without a per-user choice, the HTTP class's open command is tried first,
                    // then the default value of the per-user http association key.
                    lRegKeyB = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("HTTP\\shell\\open\\command", false);
                    if (lRegKeyB == null)
                        lRegKeyB = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(lUserChoice, false);
                    lPath = CleanifyBrowserPath(lRegKeyB.GetValue(null) as string);
                    lRegKeyB.Close();
                    return lPath;
                }

                // get default browser
                string lProgId = lRegKey.GetValue("ProgId").ToString();
                lRegKey.Close();

                // get path
                string lKeypath = lBrowser.Replace("$BROWSER$", lProgId);
                lRegKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(lKeypath, false);
                lPath = CleanifyBrowserPath(lRegKey.GetValue(null) as string);
                lRegKey.Close();
            }
            catch (System.Exception)
            {
                // Any failure, such as a key or value that does not exist, ends here and yields an
                // empty string, which StartURL treats as no browser found.
                lPath = "";
            }

            return lPath;
        }

        /// <summary>
        /// Lowercases the command, removes double quotes and cuts off everything after the last
        /// ".exe" found by ordinal search. For example, "C:\Apps\Browser.exe" --url %1 becomes
        /// c:\apps\browser.exe. A command that already ends in ".exe" is returned after lowercasing
        /// and unquoting only.
        /// </summary>
        private static string CleanifyBrowserPath(string aPath)
        {
            string lPath = aPath.ToLower().Replace("\"", "");

            if (!lPath.EndsWith(".exe")) // when not end with .exe
                return lPath.Substring(0, lPath.LastIndexOf(".exe", System.StringComparison.Ordinal) + ".exe".Length);

            return lPath;
        }

        private void Apply_Button_Click(object sender, RoutedEventArgs e)
        {

        }

        private void Cancel_Button_Click(object sender, RoutedEventArgs e)
        {
            // Both closing buttons set DialogResult, which the caller receives from ShowDialog as
            // in Palette_Edit_Button_Click: Cancel gives false, OK gives true.
            this.DialogResult = false;
            Close();
        }

        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }
    }
}
