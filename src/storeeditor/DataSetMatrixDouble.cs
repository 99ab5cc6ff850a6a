/*
 * Shows and edits a matrix of doubles stored row by row, so cell (x, y) sits at Data[y * CountX +
 * x]. Cells are shown as three-significant-digit text, scaled by a factor and offset, or edited in
 * place, where a parsed value is written and committed and the summaries are then cleared and the
 * view refreshed. A background loop takes entries one at a time from a shared summary queue. For
 * each entry it sums the selected fields over a row, a column or the whole matrix and stores the
 * text and numbers in the shared summary slots. Cancelling the summary token ends the loop and
 * marks any summary in progress with "??".
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Threading;

namespace storeeditor
{
    public class DataSetMatrixDouble : DataSetMatrix<double>
    {
        public DataSetMatrixDouble(Dispatcher aDispatcher, SELLEVEX.ODMatrix4<double> aMatrix) : base(aDispatcher, aMatrix)
        {
        }

        /// <summary>
        /// G3 keeps three significant digits and switches to exponent form when needed, e.g. 1234.5
        /// shows as 1.23E+03, so the shown text can be coarser than the stored value.
        /// </summary>
        protected override string GetValueOnIndexAsString(SELLEVEX.TWDField<double> aField, int aIndex)
        {
            return aField.GetValueOnIndex_nl(aIndex).ToString("G3");
        }

        /// <summary>
        /// Scales and then shifts the stored value in place, e.g. 2.0 with factor 1.5 and offset
        /// 1.0 becomes 4.0; nothing is committed here.
        /// </summary>
        protected override void HandleAdjustOnIndex(SELLEVEX.TWDField<double> aField, int aIndex, double aFactor, double aOffset)
        {
            aField.Data[aIndex] = (aField.Data[aIndex] * aFactor) + aOffset;
        }

        protected override bool ApplyInPlaceEdit()
        {
            // The user's culture first, as the cell text is shown in it, then the invariant culture,
            // so '.' is also accepted. On a parse failure the editor stays open and false is returned.
            if (double.TryParse(fInplaceEdit.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var lValue)
                || double.TryParse(fInplaceEdit.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out lValue))
            {
                // The value goes into the field and into the commit buffer as a run of one element
                // at the edited index before Commit; the first parse pass rejects group
                // separators, so under en-US "1,500" only succeeds through the invariant retry, as
                // 1500.
                fInplaceEditField.WDField.SetValueOnIndex_nl(fInplaceEditIndex, lValue);
                fInplaceEditField.WDField.AddToCommitBuffer(fInplaceEditIndex, 1, lValue);
                fInplaceEditField.WDField.Commit();
                CancelInPlaceEdit();
                // Cached sums no longer match the edited cell, so they are dropped before the view
                // is refreshed.
                ClearSummary();
                Refresh();
                return true;
            }
            return false;
        }

        protected override void RunSummaryQueue()
        {
            SummaryQueueEntry lEntry = null;
            // Runs until the summary token is cancelled; each entry is taken off the shared queue
            // under its lock and summed outside it.
            while (!fSummaryCanellationSource.Token.IsCancellationRequested)
            {
                lock (fSummaryQueue)
                {
                    if (fSummaryQueue.Count > 0)
                    {
                        lEntry = fSummaryQueue[0];
                        fSummaryQueue.RemoveAt(0);
                    }
                    else
                    {
                        lEntry = null;
                    }
                }

                if (lEntry != null)
                {
                    string lText = "";
                    List<double> lValues = new();
                    switch (lEntry.SummaryType)
                    {
                        case SummaryType.stX:
                            foreach (var lField in FieldList)
                            {
                                // Only selected fields add a line, and only when SummaryMode is 1;
                                // otherwise the text stays empty and no values are stored.
                                if (lField?.Selected == true && SummaryMode == 1)
                                {
                                    double lSum = 0.0;
                                    // For stX the entry index picks a row: with CountX 4 and index
                                    // 2 the loop sums Data[8] through Data[11].
                                    int lCountYIndex = lEntry.Index * Matrix.CountX;
                                    if (lField.WDField != null)
                                    {
                                        for (int lIndex = 0; lIndex < Matrix.CountX; lIndex++)
                                        {
                                            lSum += lField.WDField.Data[lCountYIndex + lIndex];
                                        }
                                    }
                                    lText += $"{lSum:G3}\n";
                                    lValues.Add(lSum);
                                }
                                if (fSummaryCanellationSource.Token.IsCancellationRequested)
                                {
                                    // A cancellation part way through replaces the whole text with
                                    // "??", but the row slot is still written, with the sums
                                    // gathered so far.
                                    lText = "??";
                                    break;
                                }
                            }
                            lock (SummaryFieldsX)
                            {
                                SummaryFieldsX[lEntry.Index] = new(lText, lValues.ToArray());
                            }
                            break;
                        case SummaryType.stY:
                            foreach (var lField in FieldList)
                            {
                                if (lField?.Selected == true && SummaryMode == 1)
                                {
                                    double lSum = 0.0;
                                    // For stY the entry index picks a column and the loop steps by
                                    // CountX: with CountX 4, CountY 3 and index 1 it sums Data[1],
                                    // Data[5] and Data[9].
                                    int lCountXIndex = lEntry.Index;
                                    if (lField.WDField != null)
                                    {
                                        for (int lIndex = 0; lIndex < Matrix.CountY; lIndex++)
                                        {
                                            lSum += lField.WDField.Data[(lIndex * Matrix.CountX) + lCountXIndex];
                                        }
                                    }
                                    lText += $"{lSum:G3}\n";
                                    lValues.Add(lSum);
                                }
                                if (fSummaryCanellationSource.Token.IsCancellationRequested)
                                {
                                    lText = "??";
                                    break;
                                }
                            }
                            lock (SummaryFieldsY)
                            {
                                SummaryFieldsY[lEntry.Index] = new(lText, lValues.ToArray());
                            }
                            break;
                        case SummaryType.stXY:
                            foreach (var lField in FieldList)
                            {
                                if (lField?.Selected == true && SummaryMode == 1)
                                {
                                    double lSum = 0.0;
                                    try
                                    {
                                        // Sums every cell of the field; a cancellation inside the
                                        // row loop leaves a partial sum, which the check below
                                        // then marks with "??".
                                        for (int lYIndex = 0; lYIndex < Matrix.CountY; lYIndex++)
                                        {
                                            if (lField.WDField != null)
                                            {
                                                for (int lXIndex = 0; lXIndex < Matrix.CountX; lXIndex++)
                                                {
                                                    lSum += lField.WDField.Data[(lYIndex * Matrix.CountX) + lXIndex];
                                                }
                                            }
                                            if (fSummaryCanellationSource.Token.IsCancellationRequested)
                                            {
                                                break;
                                            }
                                        }
                                        lText += $"{lSum:G3}\n";
                                        lValues.Add(lSum);
                                    }
                                    catch
                                    {
                                        // Any exception while reading replaces all text so far
                                        // with "##", while sums added earlier stay in the values
                                        // list.
                                        lText = "##";
                                    }
                                }
                                if (fSummaryCanellationSource.Token.IsCancellationRequested)
                                {
                                    lText = "??";
                                    break;
                                }
                            }
                            // The whole-matrix result is a single slot, assigned without a lock,
                            // unlike the row and column tables.
                            SummaryFieldsXY = new(lText, lValues.ToArray());
                            break;
                    }
                    fRefreshTimer.Arm();
                }
                else
                {
                    // An empty queue is checked again after 200 ms, so a new request can wait up
                    // to that long.
                    Thread.Sleep(200);
                }
            }
        }
    }
}
