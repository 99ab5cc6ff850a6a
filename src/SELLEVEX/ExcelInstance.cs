/*
 * Wraps an Excel workbook and edits worksheets that serve as schema grids. Row 1 holds headers,
 * column A lists field names from row 2, column B holds field types, and model names fill row 1
 * from column C. Fields and models are kept in sorted order, and each cell at a field row and
 * model column holds that field's mode for that model. Static helpers find rows and columns by
 * exact cell match, and AddRunningExcelInstances collects open workbooks from the COM Running
 * Object Table.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace SELLEVEX
{
  public class ExcelInstance
  {
    public string Title { get; set; }
    public Workbook Workbook { get; set; }

    public Worksheet SelectWorksheet(string aSheetName)
    {
      Worksheet lWorksheet = FindWorksheet(aSheetName);
      lWorksheet?.Activate();
      return lWorksheet;
    }

    /// <summary>
    /// Worksheets are indexed from 1, and names are matched ordinally and case-insensitively. Any
    /// COM error yields null, the same result as no match.
    /// </summary>
    public Worksheet FindWorksheet(string aSheetName)
    {
      try
      {
        for (int lIndex = 1; lIndex <= Workbook.Worksheets.Count; lIndex++)
        {
          Worksheet lWorksheet = Workbook.Worksheets[lIndex] as Worksheet;
          if (lWorksheet.Name.Equals(aSheetName, StringComparison.OrdinalIgnoreCase))
            return lWorksheet;
        }
        return null;
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Walks back from the last sheet while its name sorts after the new name, then inserts after
    /// the sheet where it stops. With sheets A, C and D, adding B passes D and C and stops at A.
    /// The loop stops at index 1, so a new sheet never goes before the first sheet. Here the
    /// comparison uses culture-sensitive CompareTo, unlike the lookup in FindWorksheet.
    /// </summary>
    public Worksheet AddWorksheetSorted(string aSheetName)
    {
      int lCount = Workbook.Worksheets.Count;
      if (lCount > 0)
      {
        Worksheet lWorksheet = Workbook.Worksheets[lCount] as Worksheet;
        string lName = lWorksheet.Name;
        while ((lCount > 1) &&
               (lName.CompareTo(aSheetName) > 0))
        {
          lCount--;
          lWorksheet = Workbook.Worksheets[lCount] as Worksheet;
          lName = lWorksheet.Name;
        }

        Worksheet lNewWorksheet = Workbook.Sheets.Add(Type.Missing, lWorksheet, Type.Missing, Type.Missing) as Worksheet;
        // If the rename fails, for example because the name is already in use, the sheet keeps the
        // name Excel gave it.
        try { lNewWorksheet.Name = aSheetName; }
        catch (Exception) { }
        return lNewWorksheet;
      }
      else
      {
        Worksheet lWorksheet = Workbook.Sheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing) as Worksheet;
        lWorksheet.Name = aSheetName;
        return lWorksheet;
      }
    }

    public Worksheet AddNewDefaultWorksheet(string aSchemaName)
    {
      Worksheet lWorksheet = AddWorksheetSorted(aSchemaName);
      if (lWorksheet != null) 
      {
        // These headers fix the layout that the field and model helpers rely on: fields start at
        // row 2 and models start at column C.
        lWorksheet.Cells[1, 1] = "FieldName";
        lWorksheet.Cells[1, 2] = "FieldType";
      }
      return lWorksheet;
    }

    public static void ReApplyTableFormat(Worksheet aWorksheet)
    {
      // Grows the first table to the used range, or creates one with row 1 taken as headers.
      if (aWorksheet.ListObjects.Count > 0)
        aWorksheet.ListObjects[1].Resize(aWorksheet.UsedRange);
      else
        aWorksheet.ListObjects.AddEx(XlListObjectSourceType.xlSrcRange, Type.Missing, Type.Missing, XlYesNoGuess.xlYes, aWorksheet.UsedRange, "TableStyleMedium7");
    }

    public static Range SelectRow(Worksheet aWorksheet, int aRow)
    {
      if (aRow > 0)
      {
        aWorksheet.Activate();
        // Indexing the whole row with [1] gives its first cell. Rows not above zero return null.
        dynamic lCell = aWorksheet.Cells[aRow, Type.Missing][1];
        lCell.Select();
        lCell.Activate();
        return lCell;
      }
      return null;
    }

    public static bool AddFieldToWorksheet(Worksheet aWorksheet, string aFieldName, string aFieldType)
    {
      int lRow = 2;
      string lKey = (aWorksheet.Cells[lRow, 1] as Range).Value as string;
      // The scan stops at the first empty cell or at the first name that does not sort before the
      // new one. With A2 alpha and A3 gamma, adding beta stops at row 3 and inserts there, so
      // gamma moves to row 4.
      while (!string.IsNullOrEmpty(lKey) && (lKey.CompareTo(aFieldName) < 0))
      {
        lRow += 1;
        lKey = (aWorksheet.Cells[lRow, 1] as Range).Value as string;
      }
      if ((lKey == null) || (lKey.CompareTo(aFieldName) != 0))
      {
        // A row is inserted only when the stop cell is occupied; an empty cell is simply filled.
        if (!string.IsNullOrEmpty(lKey))
          (aWorksheet.Cells.Rows[lRow, Type.Missing] as Range).Insert(XlInsertShiftDirection.xlShiftDown, Type.Missing);
        (aWorksheet.Cells[lRow, 1] as Range).Value = aFieldName;
      }
      // A null type leaves any existing type cell unchanged. The method returns true in every path
      // that gets past the scan.
      if (aFieldType != null)
        (aWorksheet.Cells[lRow, 2] as Range).Value = aFieldType;
      try { (aWorksheet.Columns[1, Type.Missing] as Range).AutoFit(); } catch { }
      try { (aWorksheet.Columns[2, Type.Missing] as Range).AutoFit(); } catch { }
      return true;
    }

    public static bool RemoveFieldFromWorksheet(Worksheet aWorksheet, string aFieldName)
    {
      int lRow = FindFieldRow(aWorksheet, aFieldName);
      if (lRow >= 1)
      {
        (aWorksheet.Cells.Rows[lRow, Type.Missing] as Range).Delete(XlDeleteShiftDirection.xlShiftUp);
        return true;
      }
      else
        return false;
    }

    public static int FindFieldRow(Worksheet aWorksheet, string aFieldName)
    {
      // Only A2:A200 is searched with a whole-cell match, so field names below row 200 are not
      // found. A miss returns -1.
      Range lRange = aWorksheet.Cells.get_Range("A2", "A200").Find(
        aFieldName, Type.Missing, Type.Missing, XlLookAt.xlWhole,  Type.Missing, XlSearchDirection.xlNext,
        Type.Missing, Type.Missing, Type.Missing);
      if (lRange != null)
        return lRange.Row;
      else
        return -1;
    }

    public static bool AddModelToWorksheet(Worksheet aWorksheet, string aModelName)
    {
      // A model that already exists leaves the sheet unchanged and returns false. Otherwise the
      // model is placed in row 1 in sorted order, in the same way AddFieldToWorksheet places
      // fields.
      if (FindModelColumn(aWorksheet, aModelName) <= 0)
      {
        int lCol = 3;
        string lKey = (aWorksheet.Cells[1, lCol] as Range).Value as string;
        while (!string.IsNullOrEmpty(lKey) && (lKey.CompareTo(aModelName) < 0))
        {
          lCol += 1;
          lKey = (aWorksheet.Cells[1, lCol] as Range).Value as string;
        }
        if (!string.IsNullOrEmpty(lKey))
          (aWorksheet.Cells.Columns[lCol, Type.Missing] as Range).Insert(XlInsertShiftDirection.xlShiftToRight, Type.Missing);
        (aWorksheet.Cells[1, lCol] as Range).Value = aModelName;

        (aWorksheet.Columns[lCol, Type.Missing] as Range).AutoFit();
        return true;
      }
      return false;
    }

    public static bool SetModelModeForFieldToWorksheet(Worksheet aWorksheet, string aFieldName, string aModelName, string aModelMode)
    {
      int lRow = FindFieldRow(aWorksheet, aFieldName);
      int lCol = FindModelColumn(aWorksheet, aModelName);
      // Both the field and the model must already exist; the mode is written only when both
      // lookups succeed.
      if ((lRow > 0) && (lCol > 0))
      {
        (aWorksheet.Cells[lRow, lCol] as Range).Value = aModelMode;
        return true;
      }
      return false;
    }

    public static string GetModelStateForFieldOnWorksheet(Worksheet aWorksheet, int aRow, int aColumn)
    {
      // A -1 from either lookup gives null instead of reading a cell.
      string lState = (aRow > 0) && (aColumn > 0) ? (aWorksheet.Cells[aRow, aColumn] as Range).Value : null;
      return lState;
    }

    public static string GetModelStateForFieldOnWorksheet(Worksheet aWorksheet, string aFieldName, string aModelName)
    {
      int lRow = FindFieldRow(aWorksheet, aFieldName);
      int lCol = FindModelColumn(aWorksheet, aModelName);
      return GetModelStateForFieldOnWorksheet(aWorksheet, lRow, lCol);
    }

    public static int FindModelColumn(Worksheet aWorksheet, string aModelName)
    {
      // Model headers are searched from C1 to AAA1.
      Range lRange = aWorksheet.Cells.get_Range("C1", "AAA1").Find(
        aModelName, Type.Missing, Type.Missing, XlLookAt.xlWhole, Type.Missing, XlSearchDirection.xlNext,
        Type.Missing, Type.Missing, Type.Missing);
      if (lRange != null)
        return lRange.Column;
      else
        return -1;
    }

    /// <summary>
    /// Native COM functions used to enumerate the Running Object Table.
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern int CreateBindCtx(uint reserved, out IBindCtx ppbc);
    [DllImport("ole32.dll")]
    private static extern void GetRunningObjectTable(int reserved, out IRunningObjectTable prot);
    public static void AddRunningExcelInstances(ObservableCollection<ExcelInstance> aExcelSources)
    {
      try
      {
        Dictionary<string, object> foundApps = FindRunningApps();
        foreach (var kvp in foundApps)
        {
          // Only ROT entries whose object is a Workbook are kept, and each is titled with its
          // moniker display name. An exception stops the process quietly, and instances added
          // before it stay in the collection.
          if (kvp.Value is Workbook workbook)
          {
            var lInstance = new ExcelInstance { Title = kvp.Key, Workbook = workbook };
            aExcelSources.Add(lInstance);
          }
        }
      }
      catch { }
    }

    static Dictionary<string, object> FindRunningApps()
    {
      var runningApps = new Dictionary<string, object>();
      IntPtr numFetched = IntPtr.Zero;
      IMoniker[] monikers = new IMoniker[1];
      GetRunningObjectTable(0, out IRunningObjectTable rot);
      rot.EnumRunning(out IEnumMoniker enumMoniker);
      enumMoniker.Reset();
      // Fetches one moniker at a time until Next reports nothing more. A new bind context is
      // created for each display-name lookup. Entries with the same display name overwrite one
      // another in the dictionary.
      while (enumMoniker.Next(1, monikers, numFetched) == 0)
      {
        CreateBindCtx(0, out IBindCtx bindCtx);
        monikers[0].GetDisplayName(bindCtx, null, out string displayName);
        rot.GetObject(monikers[0], out object app);
        runningApps[displayName] = app;
      }
      return runningApps;
    }
  }
}
