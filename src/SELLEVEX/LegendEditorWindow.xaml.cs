using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;

namespace SELLEVEX
{
    /// <summary>
    /// Edits a palette (discrete or ramp) as a list of legend entries: description, colour and
    /// range; a ramp entry's value is its Min. OK writes the entries back into Palette.
    /// </summary>
    public partial class LegendEditorWindow : Window, INotifyPropertyChanged
    {
        private TWDPalette? fPalette;
        private string fPaletteDescription = "";
        /// <summary>The colours of each discrete entry as read, so OK keeps their outline and second fill.</summary>
        private readonly Dictionary<LegendEntry, TGeoColors> fDiscreteColors = new Dictionary<LegendEntry, TGeoColors>();

        public LegendEditorWindow()
        {
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>The entries shown, one per palette entry.</summary>
        public ObservableCollection<LegendEntry> Entries { get; } = new ObservableCollection<LegendEntry>();

        /// <summary>The palette's description as edited.</summary>
        public string PaletteDescription
        {
            get { return fPaletteDescription; }
            set { fPaletteDescription = value; NotifyPropertyChanged(); }
        }

        /// <summary>The palette edited; setting it shows its entries, OK changes it in place.</summary>
        public TWDPalette? Palette
        {
            get { return fPalette; }
            set
            {
                fPalette = value;
                ShowPalette();
            }
        }

        /// <summary>The palette as JSON (its GetJSON), or empty without a palette; setting it reads a palette.</summary>
        public string JSON
        {
            get { return fPalette?.GetJSON() ?? ""; }
            set { Palette = string.IsNullOrWhiteSpace(value) ? null : TWDPalette.FromJSON(JObject.Parse(value)); }
        }

        /// <summary>Fills Entries and PaletteDescription from Palette.</summary>
        private void ShowPalette()
        {
            Entries.Clear();
            fDiscreteColors.Clear();
            PaletteDescription = fPalette?.Description ?? "";
            if (fPalette is TDiscretePalette lDiscretePalette)
            {
                foreach (var lEntry in lDiscretePalette.Entries)
                {
                    LegendEntry lLegendEntry = new LegendEntry() { Description = lEntry.Description, Min = lEntry.MinValue, Max = lEntry.MaxValue };
                    lLegendEntry.AlphaRGBPixel = lEntry.Colors.Fill ?? TAlphaRGBPixel.Black;
                    fDiscreteColors[lLegendEntry] = lEntry.Colors;
                    Entries.Add(lLegendEntry);
                }
            }
            else if (fPalette is TRampPalette lRampPalette)
            {
                foreach (var lEntry in lRampPalette.Entries)
                {
                    LegendEntry lLegendEntry = new LegendEntry() { Description = lEntry.Description, Min = lEntry.Value, Max = lEntry.Value };
                    lLegendEntry.AlphaRGBPixel = lEntry.Color ?? TAlphaRGBPixel.Black;
                    Entries.Add(lLegendEntry);
                }
            }
            // A ramp entry has one value: Min.
            MaxColumn.Visibility = fPalette is TRampPalette ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Writes PaletteDescription and Entries back into Palette; ramp entries sorted by value.</summary>
        private void StorePalette()
        {
            if (fPalette == null)
                return;
            fPalette.Description = PaletteDescription;
            if (fPalette is TDiscretePalette lDiscretePalette)
            {
                lDiscretePalette.Entries.Clear();
                foreach (var lLegendEntry in Entries)
                {
                    TGeoColors lColors = fDiscreteColors.TryGetValue(lLegendEntry, out TGeoColors lOldColors) ? lOldColors : new TGeoColors();
                    lColors.Fill = lLegendEntry.AlphaRGBPixel;
                    lDiscretePalette.Entries.Add(new TDiscretePaletteEntry(lColors, lLegendEntry.Min, lLegendEntry.Max, lLegendEntry.Description ?? ""));
                }
            }
            else if (fPalette is TRampPalette lRampPalette)
            {
                lRampPalette.Entries.Clear();
                foreach (var lLegendEntry in Entries.OrderBy(lEntry => lEntry.Min))
                    lRampPalette.Entries.Add(new TRampPaletteEntry(lLegendEntry.AlphaRGBPixel, lLegendEntry.Min, lLegendEntry.Description ?? ""));
            }
        }

        /// <summary>A double click on an entry's colour opens the colour picker on it.</summary>
        private void Color_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2 && sender is FrameworkElement lElement && lElement.DataContext is LegendEntry lEntry)
            {
                ColorPickerWindow lPicker = new ColorPickerWindow() { Owner = this };
                lPicker.Color = lEntry.Color?.Color ?? Colors.Black;
                if (lPicker.ShowDialog() == true)
                    lEntry.Color = new SolidColorBrush(lPicker.Color);
                e.Handled = true;
            }
        }

        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            EntriesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            StorePalette();
            this.DialogResult = true;
            this.Close();
        }

        private void Cancel_Button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
