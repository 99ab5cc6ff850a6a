using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SELLEVEX;

namespace storeeditor
{
    /// <summary>
    /// A matrix tab: the fields of one OD matrix, the selected field drawn one pixel per cell in
    /// an image (dark for high values), a tool tip with the cell under the mouse, in-place edit of
    /// a cell (double-click, Enter to apply, Escape to cancel) and row, column and total sums of
    /// the selected fields, summed in the background.
    /// </summary>
    public abstract class DataSetMatrix<T> : DataSetBase where T : struct, IConvertible
    {
        public ODMatrix4<T> Matrix { get; }
        public TWDData WDData;
        public ObservableCollection<MatrixField<T>> FieldList { get; } = new ObservableCollection<MatrixField<T>>();

        /// <summary>
        /// 1 sums the selected fields; any other value sums nothing.
        /// </summary>
        public int SummaryMode { get; set; } = 1;
        public Dictionary<int, Tuple<string, double[]>> SummaryFieldsX { get; } = new Dictionary<int, Tuple<string, double[]>>();
        public Dictionary<int, Tuple<string, double[]>> SummaryFieldsY { get; } = new Dictionary<int, Tuple<string, double[]>>();
        public Tuple<string, double[]> SummaryFieldsXY { get; set; }

        private string fToolTipText = "";
        public string ToolTipText { get => fToolTipText; set { fToolTipText = value; NotifyPropertyChanged(nameof(ToolTipText)); } }

        private ImageSource fImageSource;
        public ImageSource ImageSource { get => fImageSource; set { fImageSource = value; NotifyPropertyChanged(nameof(ImageSource)); } }

        protected readonly List<SummaryQueueEntry> fSummaryQueue = new List<SummaryQueueEntry>();
        protected readonly CancellationTokenSource fSummaryCanellationSource = new CancellationTokenSource();
        protected readonly SELLEVEX.Timer fRefreshTimer;

        protected TextBox fInplaceEdit = new TextBox
        {
            MinWidth = 60,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed
        };
        protected MatrixField<T> fInplaceEditField;
        protected int fInplaceEditIndex = -1;

        private Image fImage;
        private int fMouseIndex = -1;

        protected DataSetMatrix(Dispatcher aDispatcher, ODMatrix4<T> aMatrix) : base(aDispatcher)
        {
            Matrix = aMatrix;
            foreach (KeyValuePair<string, TWDSchemaEntry> entry in aMatrix.Schema.OrderBy(e => e.Key))
            {
                MatrixField<T> field = new MatrixField<T> { FieldName = entry.Key, Key = entry.Value.key, Exists = true };
                field.OnSelected = (aField) =>
                {
                    if (aField.Selected)
                        aField.WDField ??= Matrix.RegisterField(aField.Key, false, true);
                    ClearSummary();
                    Refresh();
                };
                FieldList.Add(field);
            }
            if (FieldList.Count > 0)
                FieldList[0].Selected = true;
            fRefreshTimer = Timers.CreateTimer((aTimer) => fDispatcher.BeginInvoke(new Action(() => Refresh())), false, false, 200, 1000);
            Task.Run(() => RunSummaryQueue());
        }

        protected abstract string GetValueOnIndexAsString(TWDField<T> aField, int aIndex);
        protected abstract void HandleAdjustOnIndex(TWDField<T> aField, int aIndex, double aFactor, double aOffset);
        protected abstract bool ApplyInPlaceEdit();
        protected abstract void RunSummaryQueue();

        /// <summary>
        /// The first selected field that holds data, or null.
        /// </summary>
        protected MatrixField<T> SelectedField => FieldList.FirstOrDefault(f => f.Selected && f.WDField != null);

        /// <summary>
        /// Empties the sums and queues them anew.
        /// </summary>
        public void ClearSummary()
        {
            lock (SummaryFieldsX)
                SummaryFieldsX.Clear();
            lock (SummaryFieldsY)
                SummaryFieldsY.Clear();
            SummaryFieldsXY = null;
            lock (fSummaryQueue)
            {
                fSummaryQueue.Clear();
                fSummaryQueue.Add(new SummaryQueueEntry { SummaryType = SummaryType.stXY, Index = -1 });
            }
        }

        /// <summary>
        /// Draws the selected field in the image, scaled from its lowest (white) to its highest
        /// (black) value; the text of the cell under the mouse is renewed, as sums may have come.
        /// </summary>
        public void Refresh()
        {
            ToolTipOpening();
            MatrixField<T> field = SelectedField;
            if (field == null || Matrix.CountX == 0 || Matrix.CountY == 0)
            {
                ImageSource = null;
                return;
            }
            double[] values = new double[Matrix.DataSize];
            for (int i = 0; i < values.Length; i++)
                values[i] = Convert.ToDouble(field.WDField.Data[i]);
            double min = values.Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).Min();
            double max = values.Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).Max();
            byte[] pixels = new byte[values.Length];
            for (int i = 0; i < values.Length; i++)
                pixels[i] = (byte)(double.IsNaN(values[i]) || max <= min ? 255 : 255 - (int)(255 * (values[i] - min) / (max - min)));
            ImageSource = BitmapSource.Create(Matrix.CountX, Matrix.CountY, 96, 96, PixelFormats.Gray8, null, pixels, Matrix.CountX);
            if (fImage != null)
                fImage.Source = ImageSource;
        }

        public void Loaded(Image aImage)
        {
            fImage = aImage;
            // The edit box goes over the image shown now, in the panel that holds it.
            (fInplaceEdit.Parent as Panel)?.Children.Remove(fInplaceEdit);
            (aImage?.Parent as Panel)?.Children.Add(fInplaceEdit);
            Refresh();
        }

        public void SizeChanged()
        {
            Refresh();
        }

        /// <summary>
        /// The cell of the matrix under aPosition of the image, or -1.
        /// </summary>
        private int IndexAt(Point aPosition)
        {
            if (fImage == null || fImage.ActualWidth <= 0 || fImage.ActualHeight <= 0 || Matrix.CountX == 0 || Matrix.CountY == 0)
                return -1;
            int x = (int)(aPosition.X * Matrix.CountX / fImage.ActualWidth);
            int y = (int)(aPosition.Y * Matrix.CountY / fImage.ActualHeight);
            return x >= 0 && x < Matrix.CountX && y >= 0 && y < Matrix.CountY ? y * Matrix.CountX + x : -1;
        }

        /// <summary>
        /// The text of the tool tip and the top bar: the cell under the mouse, its value and the
        /// sums of the selected fields over its row, its column and the whole matrix.
        /// </summary>
        public void ToolTipOpening()
        {
            MatrixField<T> field = SelectedField;
            if (field != null && fMouseIndex >= 0 && fMouseIndex < Matrix.DataSize)
            {
                int y = fMouseIndex / Matrix.CountX;
                int x = fMouseIndex % Matrix.CountX;
                string row = SummaryText(SummaryFieldsX, SummaryType.stX, y);
                string column = SummaryText(SummaryFieldsY, SummaryType.stY, x);
                string total = SummaryText(SummaryFieldsXY);
                string value = GetValueOnIndexAsString(field.WDField, fMouseIndex);
                ToolTipText = $"{Matrix.index2y[y]} -> {Matrix.index2x[x]}: {value}   row: {row}   column: {column}   total: {total}";
            }
            else
                ToolTipText = "";
        }

        /// <summary>
        /// The sums of one row (stX) or column (stY); ones not there yet are queued, once, for
        /// RunSummaryQueue, and show as "..." until they come.
        /// </summary>
        private string SummaryText(Dictionary<int, Tuple<string, double[]>> aSummaries, SummaryType aType, int aIndex)
        {
            Tuple<string, double[]> summary;
            lock (aSummaries)
                aSummaries.TryGetValue(aIndex, out summary);
            if (summary == null)
            {
                lock (fSummaryQueue)
                {
                    if (!fSummaryQueue.Any(q => q.SummaryType == aType && q.Index == aIndex))
                        fSummaryQueue.Add(new SummaryQueueEntry { SummaryType = aType, Index = aIndex });
                }
            }
            return SummaryText(summary);
        }

        /// <summary>
        /// The sums of the selected fields on one line, or "..." while not summed.
        /// </summary>
        private static string SummaryText(Tuple<string, double[]> aSummary)
        {
            return aSummary?.Item1.Trim().Replace('\n', ' ') ?? "...";
        }

        public void ToolTipClosing()
        {
        }

        public void MouseMove(MouseEventArgs e)
        {
            if (fImage != null)
            {
                int index = IndexAt(e.GetPosition(fImage));
                if (index != fMouseIndex)
                {
                    fMouseIndex = index;
                    ToolTipOpening();
                }
            }
        }

        public void MouseWheel(MouseWheelEventArgs e)
        {
        }

        /// <summary>
        /// A double-click starts the in-place edit of the cell under the mouse: the edit box shows
        /// over the cell, kept inside the image, and takes the focus, so Enter and Escape reach
        /// KeyDown through the view's Matrix_KeyDown.
        /// </summary>
        public void MouseDown(MouseButtonEventArgs e)
        {
            MatrixField<T> field = SelectedField;
            if (e.ClickCount == 2 && field != null && fImage != null)
            {
                fInplaceEditIndex = IndexAt(e.GetPosition(fImage));
                if (fInplaceEditIndex >= 0)
                {
                    fInplaceEditField = field;
                    fInplaceEdit.Text = GetValueOnIndexAsString(field.WDField, fInplaceEditIndex);
                    ToolTipText = "edit: " + fInplaceEdit.Text;
                    fInplaceEdit.Margin = new Thickness();
                    fInplaceEdit.Visibility = Visibility.Visible;
                    fInplaceEdit.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    double left = fInplaceEditIndex % Matrix.CountX * fImage.ActualWidth / Matrix.CountX;
                    double top = fInplaceEditIndex / Matrix.CountX * fImage.ActualHeight / Matrix.CountY;
                    left = Math.Min(left, fImage.ActualWidth - fInplaceEdit.DesiredSize.Width);
                    top = Math.Min(top, fImage.ActualHeight - fInplaceEdit.DesiredSize.Height);
                    fInplaceEdit.Margin = new Thickness(Math.Max(0, left), Math.Max(0, top), 0, 0);
                    fInplaceEdit.Focus();
                    fInplaceEdit.SelectAll();
                }
            }
        }

        public void KeyDown(KeyEventArgs e)
        {
            if (fInplaceEditField == null)
                return;
            if (e.Key == Key.Escape)
                CancelInPlaceEdit();
            else if (e.Key == Key.Enter)
                e.Handled = ApplyInPlaceEdit();
        }

        protected void CancelInPlaceEdit()
        {
            fInplaceEditField = null;
            fInplaceEditIndex = -1;
            fInplaceEdit.Text = "";
            fInplaceEdit.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Offers the fields in a context menu; choosing one selects it alone.
        /// </summary>
        public void PopupFieldsContextMenu(object sender, ContextMenuEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                ContextMenu menu = new ContextMenu();
                foreach (MatrixField<T> field in FieldList)
                {
                    MenuItem item = new MenuItem { Header = field.FieldName, IsCheckable = true, IsChecked = field.Selected };
                    item.Click += (s, a) =>
                    {
                        foreach (MatrixField<T> other in FieldList)
                            if (other != field && other.Selected)
                                other.Selected = false;
                        field.Selected = true;
                    };
                    menu.Items.Add(item);
                }
                menu.Items.Add(new Separator());
                MenuItem gotoItem = new MenuItem { Header = "Go to OD..." };
                gotoItem.Click += (s, a) => GotoOD();
                menu.Items.Add(gotoItem);
                MenuItem adjustItem = new MenuItem { Header = "Adjust values..." };
                adjustItem.Click += (s, a) => AdjustValues();
                menu.Items.Add(adjustItem);
                element.ContextMenu = menu;
            }
        }

        /// <summary>
        /// Asks for an origin and destination (MatrixGotoOD) and shows the value of that cell of
        /// the selected field; the cell becomes the selected one for AdjustValues.
        /// </summary>
        public void GotoOD()
        {
            MatrixField<T> field = SelectedField;
            ViewerEditor.MatrixGotoOD dialog = new ViewerEditor.MatrixGotoOD { Owner = Application.Current.MainWindow };
            if (field != null && dialog.ShowDialog() == true)
            {
                if (Matrix.FindIndexY(dialog.Origin, out int iy) && Matrix.FindIndexX(dialog.Destination, out int ix))
                {
                    fMouseIndex = iy * Matrix.CountX + ix;
                    ToolTipText = $"{dialog.Origin} -> {dialog.Destination}: {GetValueOnIndexAsString(field.WDField, fMouseIndex)}";
                }
                else
                    MessageBoxes.ShowMessageBoxWarning($"No cell {dialog.Origin} -> {dialog.Destination} in matrix {Matrix.Name}", "Go to OD");
            }
        }

        /// <summary>
        /// Multiplies the values of the selected field by a factor and adds an offset
        /// (MatrixAdjustValue): all values, or only the selected cell (the one under the mouse or
        /// gone to); the field is then sent to the store.
        /// </summary>
        public void AdjustValues()
        {
            MatrixField<T> field = SelectedField;
            ViewerEditor.MatrixAdjustValue dialog = new ViewerEditor.MatrixAdjustValue { Owner = Application.Current.MainWindow, SubTitle = field?.FieldName ?? "" };
            if (field != null && dialog.ShowDialog() == true)
            {
                if (dialog.Affecting == 0)
                {
                    for (int i = 0; i < Matrix.DataSize; i++)
                        HandleAdjustOnIndex(field.WDField, i, dialog.Factor, dialog.Offset);
                }
                else if (fMouseIndex >= 0)
                    HandleAdjustOnIndex(field.WDField, fMouseIndex, dialog.Factor, dialog.Offset);
                field.WDField.SignalAllData();
                ClearSummary();
                Refresh();
            }
        }

        public override void Unlink()
        {
            fSummaryCanellationSource.Cancel();
            base.Unlink();
            Matrix.UnLink();
            WDData?.Cleanup(false);
        }

        protected override void Data_ColumnChanged(object sender, DataColumnChangeEventArgs e)
        {
        }

        protected override void Data_RowChanged(object sender, DataRowChangeEventArgs e)
        {
        }

        protected override void Data_RowDeleting(object sender, DataRowChangeEventArgs e)
        {
        }

        protected override void Data_TableNewRow(object sender, DataTableNewRowEventArgs e)
        {
        }
    }
}
