/*
 * Backs a grid view of a float matrix. It formats cells with three significant digits, scales and
 * offsets single cells, and parses in-place edits before storing and committing them. It also
 * totals the selected fields per row, per column and over the whole matrix. Cells are stored
 * row-major: a cell's index is row * CountX + column. The summary loop takes entries from the
 * shared queue under a lock, writes results into the shared summary stores, and arms the refresh
 * timer after each entry.
 */
using SELLEVEX;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

namespace storeeditor
{
  public class DataSetMatrixFloat : DataSetMatrix<float>
  {
    public DataSetMatrixFloat(Dispatcher aDispatcher, ODMatrix4<float> aMatrix) : base(aDispatcher, aMatrix)
    {
    }

    /// <summary>
    /// "G3" keeps three significant digits and switches to exponent form when needed, so 1234.5
    /// shows as "1.23E+03" and 0.5 as "0.5".
    /// </summary>
    override protected string GetValueOnIndexAsString(TWDField<float> aField, int aIndex)
    {
      return aField.GetValueOnIndex_nl(aIndex).ToString("G3");
    }

    override protected void HandleAdjustOnIndex(TWDField<float> aField, int aIndex, double aFactor, double aOffset)
    {
      // The math runs in double and is then cast back to float, so a cell of 2.5 with factor 2 and
      // offset 1 becomes 6.
      aField.Data[aIndex] = (float)(aField.Data[aIndex] * aFactor + aOffset);
    }

    override protected bool ApplyInPlaceEdit()
    {
      float vConvertedValue;

      // Parsing first uses the user's culture, as the grid displays values, and then falls back to
      // the invariant culture, so a period is also accepted as the decimal separator.
      if (float.TryParse(fInplaceEdit.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out vConvertedValue)
        || float.TryParse(fInplaceEdit.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out vConvertedValue))
      {
        // The in-memory value is set first, then a one-element commit buffer at the same index is
        // queued and committed.
        fInplaceEditField.WDField.SetValueOnIndex_nl(fInplaceEditIndex, vConvertedValue);

        fInplaceEditField.WDField.AddToCommitBuffer(fInplaceEditIndex, 1, vConvertedValue);
        fInplaceEditField.WDField.Commit();

        // Summaries are cleared before the refresh, so the grid does not show sums that predate
        // the edit.
        CancelInPlaceEdit();

        ClearSummary();
        Refresh();
        return true;
      }
      else
      {
        // On a parse failure the editor is left open and nothing is stored.
        return false;
      }
    }

    override protected void RunSummaryQueue()
    {
      SummaryQueueEntry vEntry = null;
      while (!fSummaryCanellationSource.Token.IsCancellationRequested)
      {
        lock (fSummaryQueue)
        {
          // Entries are handled oldest first, and the lock is released before the slow summing
          // starts.
          if (fSummaryQueue.Count > 0)
          {
            vEntry = fSummaryQueue[0];
            fSummaryQueue.RemoveAt(0);
          }
          else
          {
            vEntry = null;
          }
        }
        if (vEntry != null)
        {
          var vSelectedFields = "";
          var vSelectedValues = new List<double>();
          switch (vEntry.SummaryType)
          {
            // Index names a row, and the CountX consecutive cells from its start are summed; with
            // CountX 4 and Index 2 these are cells 8 to 11.
            case SummaryType.stX:
              {
                foreach (var vField in FieldList)
                {
                  // Only selected fields count, and only when SummaryMode is 1; otherwise the row
                  // gets an empty text and no values.
                  if (((vField?.Selected == true) && (SummaryMode == 1)))
                  {
                    double vSum = 0;
                    int rowBase = vEntry.Index * Matrix.CountX;
                    if (vField.WDField != null)
                    {
                      for (int j = 0; j < Matrix.CountX; j++)
                      {
                        vSum += vField.WDField.Data[rowBase + j];
                      }
                    }
                    // Each summed field adds one line and one value, in FieldList order.
                    vSelectedFields += $"{vSum:G3}\n";
                    vSelectedValues.Add(vSum);
                  }
                  if (fSummaryCanellationSource.Token.IsCancellationRequested)
                  {
                    // After cancellation the text turns to "??", while the values collected so far
                    // are still stored.
                    vSelectedFields = "??";
                    break;
                  }
                }
                lock (SummaryFieldsX)
                {
                  SummaryFieldsX[vEntry.Index] = new Tuple<string, double[]>(vSelectedFields, vSelectedValues.ToArray());
                }
              }
              break;
            case SummaryType.stY:
              {
                foreach (var vField in FieldList)
                {
                  if (((vField?.Selected == true) && (SummaryMode == 1)))
                  {
                    double vSum = 0;
                    // Index names a column, stepping by CountX; with CountX 4, CountY 3 and column
                    // 1 the cells are 1, 5 and 9.
                    int columnIndex = vEntry.Index;
                    if (vField.WDField != null)
                    {
                      for (int i = 0; i < Matrix.CountY; i++)
                      {
                        vSum += vField.WDField.Data[i * Matrix.CountX + columnIndex];
                      }
                    }
                    vSelectedFields += $"{vSum:G3}\n";
                    vSelectedValues.Add(vSum);
                  }
                  if (fSummaryCanellationSource.Token.IsCancellationRequested)
                  {
                    vSelectedFields = "??";
                    break;
                  }
                }
                lock (SummaryFieldsY)
                {
                  SummaryFieldsY[vEntry.Index] = new Tuple<string, double[]>(vSelectedFields, vSelectedValues.ToArray());
                }
              }
              break;
            // Sums every cell of each selected field into one total per field.
            case SummaryType.stXY:
              {
                foreach (var vField in FieldList)
                {
                  if ((vField?.Selected == true) && (SummaryMode == 1))
                  {
                    double vSumX2Y = 0;
                    try
                    {

                      for (int i = 0; i < Matrix.CountY; i++)
                      {
                        if (vField.WDField != null)
                        {
                          for (int j = 0; j < Matrix.CountX; j++)
                          {
                            vSumX2Y += vField.WDField.Data[i * Matrix.CountX + j];
                          }
                        }
                        if (fSummaryCanellationSource.Token.IsCancellationRequested)
                          break;
                      }

                      vSelectedFields += $"{vSumX2Y:G3}\n";
                      vSelectedValues.Add(vSumX2Y);
                    }
                    catch
                    {
                      // A failure replaces all text gathered so far with "##", and that field adds
                      // no value; later fields still append to the text.
                      vSelectedFields = "##";
                    }
                  }
                  if (fSummaryCanellationSource.Token.IsCancellationRequested)
                  {
                    vSelectedFields = "??";
                    break;
                  }
                }
                SummaryFieldsXY = new Tuple<string, double[]>(vSelectedFields, vSelectedValues.ToArray());
              }
              break;
          }
          // Arms the refresh timer so the grid picks up the new summary.
          fRefreshTimer.Arm();
        }
        else
        {
          // With an empty queue the loop polls every 200 ms until cancelled.
          Thread.Sleep(200);
        }
      }
    }
  }
}
