/*
 * Computes summary statistics and a 50-bin histogram for a list of numbers and shows them in a
 * window bound to itself. The caller sets Values, ColumnName and TotalRowCount and then calls
 * Generate. Generate makes one pass for range and sum and a second for variance and bin counts. It
 * then writes StatisticsText and fills the histogram series that SetupGraph prepares on
 * DataDistributionGraph. The statistics text can be copied to the clipboard from its text block.
 */
using SELLEVEX;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;

namespace storeeditor
{
    public partial class ColumnStaticsWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Created once and reused; SetupGraph rebuilds its axes and series on each run.
        /// </summary>
        public PlotModel DataDistributionGraph { get; } = new PlotModel();

        private string fStatisticsText;
        public string StatisticsText { get => fStatisticsText; set { fStatisticsText = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Set by the caller and only echoed in the text, in contrast to Values.Count, which is the
        /// number of points actually used.
        /// </summary>
        private int fTotalRowCount;
        public int TotalRowCount { get => fTotalRowCount; set { fTotalRowCount = value; NotifyPropertyChanged(); } }

        private List<double> fValues;
        public List<double> Values { get => fValues; set { fValues = value; NotifyPropertyChanged(); } }

        private string fColumnName;
        public string ColumnName { get => fColumnName; set { fColumnName = value; NotifyPropertyChanged(); } }

        public ColumnStaticsWindow()
        {
            InitializeComponent();
            DataContext = this;
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged( [CallerMemberName] string propertyName = "" )
        {
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }

        #endregion

        public void Generate()
        {
            // Both bounds start at the infinities so the first value sets them; with an empty list
            // they stay there, mean and stdDev become NaN and no bins are added.
            double minValue = double.PositiveInfinity;
            double maxValue = double.NegativeInfinity;
            double sum = 0;
            foreach( double value in Values )
            {
                if( minValue > value ) minValue = value;
                if( maxValue < value ) maxValue = value;
                sum += value;
            }

            int binCount = 50;
            double binSize = ( maxValue - minValue ) / binCount;
            // When all values are equal the range is zero; a width of 1 then puts them all in bin
            // 0 instead of dividing by zero.
            if( binSize == 0 ) binSize = 1;
            // Sparse map from bin index to count; empty bins never get an entry and so produce no
            // histogram item.
            var binCounts = new Dictionary<Int32, Int32>();
            double mean = Values.Count > 0 ? sum / Values.Count : double.NaN;
            double sumS = 0;
            foreach( double value in Values )
            {
                double valueMin = value - mean;
                sumS += valueMin * valueMin;

                // The maximum lands exactly on index 50, so it is clamped into the last bin: for a
                // range of 0..100 the width is 2, and value 100 gives floor(100/2)=50, stored as
                // 49.
                Int32 bin = Math.Min( (Int32)Math.Floor( ( value - minValue ) / binSize ), binCount - 1 );
                if( !binCounts.TryGetValue( bin, out int count ) )
                    count = 0;

                binCounts[bin] = count + 1;
            }
            // Population standard deviation: the squared deviations are divided by the count, not
            // by count minus one.
            double stdDev = Values.Count > 0 ? Math.Sqrt( sumS / Values.Count ) : double.NaN;

            this.StatisticsText = $"Total data points: {this.TotalRowCount}\n"
                                + $"Data points used: {Values.Count}\n"
                                + $"Value range: {minValue} .. {maxValue}\n"
                                + $"Mean: {mean}\n"
                                + $"Bin count: {binCount}\n"
                                + $"Bin size: {binSize}\n"
                                + $"StdDev: {stdDev}\n"
                                + $"Sum: {sum}";

            var items = SetupGraph();
            foreach( var entry in binCounts )
            {
                var bin = entry.Key;
                var binMin = minValue + bin * binSize;
                var binMax = binMin + binSize;
                var numValues = entry.Value;
                // HistogramSeries derives bar height from area divided by width, so width times
                // count makes each bar as tall as its count.
                var areaY = binSize * numValues;

                items.Add( new HistogramItem( binMin, binMax, areaY, numValues ) );
            }
        }

        public List<HistogramItem> SetupGraph()
        {
            this.DataDistributionGraph.Title = "Distribution of data in column " + this.ColumnName;

            // Clearing axes and series first keeps repeated Generate calls from stacking plots.
            this.DataDistributionGraph.Axes.Clear();
            this.DataDistributionGraph.Axes.Add( new LinearAxis { Position = AxisPosition.Left, Title = "count" } );
            this.DataDistributionGraph.Axes.Add( new LinearAxis { Position = AxisPosition.Bottom, Title = "bin" } );

            this.DataDistributionGraph.Series.Clear();
            HistogramSeries? series = new HistogramSeries()
            {
                FillColor = OxyColors.Green,
                StrokeColor = OxyColors.LightGreen,
                StrokeThickness = 1,
            };
            this.DataDistributionGraph.Series.Add( series );
            return series.Items;
        }

        private void TextBlock_MouseRightButtonDown( object sender, MouseButtonEventArgs e )
        {
            System.Windows.Clipboard.SetText( StatisticsText );
        }

        private void TextBlock_KeyDown( object sender, KeyEventArgs e )
        {
            // Ctrl+C and Ctrl+Insert both copy; extra modifiers held with Control are also
            // accepted.
            if( ( e.Key == Key.C || e.Key == Key.Insert ) && ( Keyboard.Modifiers & ModifierKeys.Control ) != 0 )
            {
                System.Windows.Clipboard.SetText( StatisticsText );
            }
        }
    }
}
