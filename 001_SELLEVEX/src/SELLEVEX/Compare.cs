/*
 * Compares two TWDData sources item by item and reports the outcome as a bit mask of cc codes
 * joined with bitwise OR, so 0 means no difference was found. CompareItems checks that both bins
 * exist, then either compares one named item or pairs up every item of the chosen kind by name.
 * CompareItem first reconciles the two schemas through CompareSchemas, then compares collection
 * rows by "id" with CompareRows, or matrix indices and fields with the index and field helpers.
 * Floating-point values go through AboutEqual, a relative tolerance test. One difference counter
 * is passed by reference through all helpers of a single item comparison, so the logging cap
 * covers the whole item, not each field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static SELLEVEX.DelayedLog;
using static SELLEVEX.FileSystem;
using static SELLEVEX.Tools;

namespace SELLEVEX {
  public static class Compare {
    /// <summary>
    /// Result codes; each nonzero code is a distinct bit so callers can OR them together and test
    /// each bit, e.g. a schema mismatch plus a missing row yields ccSchema | ccRow = 6.
    /// </summary>
    public const int ccSame = 0;
    public const int ccError = 1;
    public const int ccSchema = 2;
    public const int ccRow = 4;
    public const int ccData = 8;
    public const int ccDataNotFound = 16;
    public const int ccBins = 32;
    public const int ccIndex = 64;
    public const int ccField = 128;

    /// <summary>
    /// Item kinds accepted by aCompareType; any other value makes ReadItemNames return an empty
    /// list and makes CompareItem skip all data comparison after the schema check.
    /// </summary>
    public const int ctCollections = 1;
    public const int ctMatrices = 2;

    /// <summary>
    /// Relative tolerance for AboutEqual: two values match when their difference is at most this
    /// fraction of the larger magnitude.
    /// </summary>
    public const double DefaultEpsilon = 0.000001d;
    /// <summary>
    /// Logging cap only: differences past this count are still counted and still set result bits,
    /// but their detail lines are not written.
    /// </summary>
    public const int DefaultMaxDifferenceCount = 25;

    /// <summary>
    /// When both item names are non-empty, only that pair is compared. If either is empty, every
    /// item of the chosen kind in bin 1 is matched by identical name against bin 2 and the codes
    /// are ORed together. Names present on one side only add ccDataNotFound, and a missing bin
    /// returns ccBins alone without reading any item. A null item name throws when its Length is
    /// read.
    /// </summary>
    public static int CompareItems(int aCompareType, TWDData aData1, string aBinName1, string aItemName1, TWDData aData2, string aBinName2, string aItemName2, bool aCheckKeys = false, HashSet<string> aCheckFieldNames = null, double aEpsilon = DefaultEpsilon, int aMaxDifferenceLogCount = DefaultMaxDifferenceCount) {
      if (aData1.BinExists(aBinName1)) {
        if (aData2.BinExists(aBinName2)) {
          if ((aItemName1.Length > 0) && (aItemName2.Length > 0)) {
            return CompareItem(aCompareType, aData1, aBinName1, aItemName1, aData2, aBinName2, aItemName2, aCheckKeys, aCheckFieldNames, aEpsilon, aMaxDifferenceLogCount);
          }
          else {
            Log.WriteLn("compare ALL items of specified type in both bins");
            int xRetval = 0;
            List<string> xNames1 = ReadItemNames(aCompareType, aData1, aBinName1);
            List<string> xNames2 = ReadItemNames(aCompareType, aData2, aBinName2);            
            // Each name of bin 1 is compared with the same name in bin 2, so in this path item
            // names on the two sides must match exactly, unlike the single-item path where they
            // may differ.
            foreach (string xName in xNames1) {
              if (xNames2.Contains(xName)) {
                int xC = CompareItem(aCompareType, aData1, aBinName1, xName, aData2, aBinName2, xName, aCheckKeys, aCheckFieldNames, aEpsilon, aMaxDifferenceLogCount);
                if (xC == 0) {
                  Log.WriteLn($"{xName}: the same", LogLevel.llNormal, 2);
                }
                else {
                  Log.WriteLn($"{xName}: differs ({xC})", LogLevel.llWarning, 2);
                }
                // OR keeps every code seen across items, so one differing item marks the whole
                // result.
                xRetval |= xC;
              }
              else {
                Log.WriteLn($"{xName}: in 1 but NOT in 2", LogLevel.llWarning, 2);
                xRetval |= ccDataNotFound;
              }
            }
            // Second pass only reports names missing from bin 1; shared names were already
            // compared above, so none is compared twice.
            foreach (string xName in xNames2) {
              if (!xNames1.Contains(xName)) {
                Log.WriteLn($"{xName}: in 2 but NOT in 1", LogLevel.llWarning, 2);
                xRetval |= ccDataNotFound;
              }
            }
            return xRetval;
          }
        }
        else {
          Log.WriteLn("bin 2 " + aBinName2 + " does not exist", LogLevel.llError);
          return ccBins;
        }
      }
      else {
        Log.WriteLn("bin 1 " + aBinName1 + " does not exist", LogLevel.llError);
        return ccBins;
      }
    }

    /// <summary>
    /// Fills the list through ListOfItems, which takes separate output lists; collections are
    /// requested in the first slot and matrices in the third, leaving the others null.
    /// </summary>
    public static List<string> ReadItemNames(int aCompareType, TWDData aData, string aBinName) {
      List<string> retval = new List<string>();
      TWDBin xBin = aData.GetBin(aBinName, true);
      switch (aCompareType) {
        case ctCollections: xBin.ListOfItems(retval, null, null); break;
        case ctMatrices: xBin.ListOfItems(null, null, retval); break;
      }
      return retval;
    }

    /// <summary>
    /// Compares one item pair and returns the ORed codes: ccSchema from the schema check, then
    /// ccRow and ccData for collections, or ccIndex, ccField and ccData for matrices. Only the
    /// field names that CompareSchemas returns as shared are value-compared, so fields missing on a
    /// side or with mismatching schema entries are reported there and never read here.
    /// </summary>
    public static int CompareItem(int aCompareType, TWDData aData1, string aBinName1, string aItemName1, TWDData aData2, string aBinName2, string aItemName2, bool aCheckKeys, HashSet<string> aCheckFieldNames, double aEpsilon, int aMaxDifferenceLogCount) {
      Log.WriteLn($"compare 1 {aData1.Connection.RemoteURI()}  - {aBinName1} - {aItemName1}", LogLevel.llNormal, 1);
      Log.WriteLn($"compare 2 {aData2.Connection.RemoteURI()}  - {aBinName2} - {aItemName2}", LogLevel.llNormal, 1);
      int xRetval = 0;
      // A failed schema check sets ccSchema but does not stop the comparison, since the shared
      // field list it returns still drives the data comparison below.
      if (!CompareSchemas(aData1.Connection, aItemName1, aData2.Connection, aItemName2, aCheckKeys, aCheckFieldNames, out List<string> xSharedFieldNames, out bool xAllFields)) {
        xRetval |= ccSchema;
      }
      // aAllFields is false when a schema could not be read or a common field mismatched, so the
      // reduced field set is announced here.
      if (!xAllFields) {
        if (xSharedFieldNames.Count > 0) {
          Log.WriteLn("going to compare shared fields " + string.Join(",", xSharedFieldNames), LogLevel.llNormal, 2);
        }
        else {
          Log.WriteLn("no shared fields found to compare", LogLevel.llWarning, 2);
        }
      }
      // Counter shared by every helper below through ref; it only limits how many detail lines are
      // logged.
      int xDifferenceCount = 0;
      TWDBin xBin1 = aData1.GetBin(aBinName1, true);
      TWDBin xBin2 = aData2.GetBin(aBinName2, true);
      switch (aCompareType) {
        case ctCollections: {
            TWDDataTable xTable1 = new TWDDataTable(xBin1, aItemName1, 81920, 409600);
            TWDDataTable xTable2 = new TWDDataTable(xBin2, aItemName2, 81920, 409600);
            // A count mismatch is recorded once here; the per-row passes below then pinpoint which
            // ids are missing.
            if (xTable1.Rows.Count != xTable2.Rows.Count) {
              Log.WriteLn($"row counts differ: {xTable1.Rows.Count} <> {xTable2.Rows.Count}", LogLevel.llWarning, 2);
              xRetval |= ccRow;
              xDifferenceCount++;
            }
            foreach (object xObj in xTable1.Rows) {
              if (xObj is System.Data.DataRow xRow1) {
                // Every row needs a Guid in its "id" column, since the cast throws otherwise; rows
                // are matched by this id, not by position.
                Guid xID = (Guid)xRow1["id"];
                // Rows.Find searches table 2 by its primary key; an empty table yields null
                // directly, so each row of 1 is then reported as not found in 2.
                System.Data.DataRow xRow2 = (xTable2.Rows.Count > 0) ? xTable2.Rows.Find(xID) : null;
                if (xRow2 != null) {
                  if (!CompareRows(xID, xRow1, xRow2, xSharedFieldNames, aEpsilon, ref xDifferenceCount, aMaxDifferenceLogCount)) {
                    xRetval |= ccData;
                  }
                }
                else {
                  // Past the cap the line is skipped, but the counter and ccRow still change.
                  if (xDifferenceCount <= aMaxDifferenceLogCount) {
                    Log.WriteLn($"row {xID} not found in 2", LogLevel.llNormal, 3);
                  }
                  xRetval |= ccRow;
                  xDifferenceCount++;
                }
              }
            }
            // Second pass only looks for rows missing from table 1, as rows present in both were
            // compared above.
            foreach (object xObj in xTable2.Rows) {
              if (xObj is System.Data.DataRow xRow2) {
                Guid xID = (Guid)xRow2["id"];
                System.Data.DataRow xRow1 = (xTable1.Rows.Count > 0) ? xTable1.Rows.Find(xID) : null;
                if (xRow1 == null) {
                  if (xDifferenceCount <= aMaxDifferenceLogCount) {
                    Log.WriteLn($"row {xID} not found in 1", LogLevel.llNormal, 3);
                  }
                  xRetval |= ccRow;
                  xDifferenceCount++;
                }
              }
            }
            break;
          }
        case ctMatrices: {
            // Both matrices must report the same type before any value is read; type 1 is loaded
            // as double, every other value as float.
            uint xMatrixType1 = ODMatrixTypeChecker.GetMatrixType(xBin1.Connection, aItemName1, 5, true);
            uint xMatrixType2 = ODMatrixTypeChecker.GetMatrixType(xBin2.Connection, aItemName2, 5, true);
            if (xMatrixType1 == xMatrixType2) {
              if (xMatrixType1 == 1) {
                ODMatrix4<double> xMatrix1 = new ODMatrix4<double>(xBin1, double.NaN, aItemName1, int.MinValue, false);
                ODMatrix4<double> xMatrix2 = new ODMatrix4<double>(xBin2, double.NaN, aItemName2, int.MinValue, false);
                // Indices are checked before fields: a difference in index2x skips index2y and all
                // fields, and a difference in index2y skips the fields, each setting ccIndex,
                // since field values are compared by position.
                if (CompareMatrixIndices("index2x", xMatrix1.index2x, xMatrix2.index2x, ref xDifferenceCount, aMaxDifferenceLogCount)) {
                  if (CompareMatrixIndices("index2y", xMatrix1.index2y, xMatrix2.index2y, ref xDifferenceCount, aMaxDifferenceLogCount)) {
                    // RegisterField is called per shared name on both sides; a null result on one
                    // side counts as the field missing there, and null on both sides adds nothing.
                    foreach (string xFieldName in xSharedFieldNames) {
                      TWDField<double> xField1 = xMatrix1.RegisterField(xFieldName);
                      TWDField<double> xField2 = xMatrix2.RegisterField(xFieldName);
                      if ((xField1 != null) && (xField2 != null)) {
                        // Equal length is the precondition of CompareMatrixFieldsDouble, which
                        // walks only the length of field 1.
                        if (xField1.Data.Length == xField2.Data.Length) {
                          if (!CompareMatrixFieldsDouble(xFieldName, xField1, xField2, aEpsilon, ref xDifferenceCount, aMaxDifferenceLogCount)) {
                            xRetval |= ccData;
                          }
                        }
                        else {
                          if (xDifferenceCount <= aMaxDifferenceLogCount) {
                            Log.WriteLn($"field {xFieldName} differs in value size: {xField1.Data.Length} <> {xField2.Data.Length}", LogLevel.llWarning, 3);
                          }
                          xDifferenceCount++;
                          xRetval |= ccField;
                        }
                      }
                      else if ((xField1 != null) && (xField2 == null)) {
                        if (xDifferenceCount <= aMaxDifferenceLogCount) {
                          Log.WriteLn($"field {xFieldName} found in 1 but not in 2", LogLevel.llNormal, 3);
                        }
                        xDifferenceCount++;
                        xRetval |= ccField;
                      }
                      else if ((xField1 == null) && (xField2 != null)) {
                        if (xDifferenceCount <= aMaxDifferenceLogCount) {
                          Log.WriteLn($"field {xFieldName} found in 2 but not in 1", LogLevel.llNormal, 3);
                        }
                        xDifferenceCount++;
                        xRetval |= ccField;
                      }
                    }
                  }
                  else {
                    xRetval |= ccIndex;
                  }
                }
                else {
                  xRetval |= ccIndex;
                }
              }
              else {
                // Same sequence as the double branch, with float storage and
                // CompareMatrixFieldsFloat.
                ODMatrix4<float> xMatrix1 = new ODMatrix4<float>(xBin1, float.NaN, aItemName1, int.MinValue, false);
                ODMatrix4<float> xMatrix2 = new ODMatrix4<float>(xBin2, float.NaN, aItemName2, int.MinValue, false);
                if (CompareMatrixIndices("index2x", xMatrix1.index2x, xMatrix2.index2x, ref xDifferenceCount, aMaxDifferenceLogCount)) {
                  if (CompareMatrixIndices("index2y", xMatrix1.index2y, xMatrix2.index2y, ref xDifferenceCount, aMaxDifferenceLogCount)) {
                    foreach (string xFieldName in xSharedFieldNames) {
                      TWDField<float> xField1 = xMatrix1.RegisterField(xFieldName);
                      TWDField<float> xField2 = xMatrix2.RegisterField(xFieldName);
                      if ((xField1 != null) && (xField2 != null)) {
                        if (xField1.Data.Length == xField2.Data.Length) {
                          if (!CompareMatrixFieldsFloat(xFieldName, xField1, xField2, aEpsilon, ref xDifferenceCount, aMaxDifferenceLogCount)) {
                            xRetval |= ccData;
                          }
                        }
                        else {
                          if (xDifferenceCount <= aMaxDifferenceLogCount) {
                            Log.WriteLn($"field {xFieldName} differs in value size: {xField1.Data.Length} <> {xField2.Data.Length}", LogLevel.llWarning, 3);
                          }
                          xDifferenceCount++;
                          xRetval |= ccField;
                        }
                      }
                      else if ((xField1 != null) && (xField2 == null)) {
                        if (xDifferenceCount <= aMaxDifferenceLogCount) {
                          Log.WriteLn($"field {xFieldName} found in 1 but not in 2", LogLevel.llNormal, 3);
                        }
                        xDifferenceCount++;
                        xRetval |= ccField;
                      }
                      else if ((xField1 == null) && (xField2 != null)) {
                        if (xDifferenceCount <= aMaxDifferenceLogCount) {
                          Log.WriteLn($"field {xFieldName} found in 2 but not in 1", LogLevel.llNormal, 3);
                        }
                        xDifferenceCount++;
                        xRetval |= ccField;
                      }
                    }
                  }
                  else {
                    xRetval |= ccIndex;
                  }
                }
                else {
                  xRetval |= ccIndex;
                }
              }
            }
            else {
              // A type mismatch sets ccField without incrementing the difference counter, and no
              // index or value is compared.
              Log.WriteLn($"matrix field types differ {xMatrixType1} <> {xMatrixType2}", LogLevel.llWarning, 3);
              xRetval |= ccField;
            }
            break;
          }
      }
      // Example: 40 differences with a cap of 25 logs "suppressed 15".
      if (xDifferenceCount > aMaxDifferenceLogCount) {
        Log.WriteLn($"... suppressed {xDifferenceCount - aMaxDifferenceLogCount} difference", LogLevel.llNormal, 3);
      }
      return xRetval;
    }

    /// <summary>
    /// Compares two index lists element by element, counting one difference per mismatching
    /// position. Lists of different lengths are reported once and not compared element by element,
    /// and that case leaves the counter unchanged.
    /// </summary>
    public static bool CompareMatrixIndices(string aName, List<int> aIndex1, List<int> aIndex2, ref int aDifferenceCount, int aMaxDifferenceLogCount) {
      bool retval = true;
      if (aIndex1.Count == aIndex2.Count) {
        for (int i = 0; (i < aIndex1.Count); i++) {
          if (aIndex1[i] != aIndex2[i]) {
            if (aDifferenceCount <= aMaxDifferenceLogCount) {
              Log.WriteLn($"{aName} differ on index {i}: {aIndex1[i]} <> {aIndex2[i]}", LogLevel.llWarning, 3);
            }
            aDifferenceCount++;
            retval = false;
          }
        }
      }
      else {
        Log.WriteLn($"{aName} differ in count: {aIndex1.Count} <> {aIndex2.Count}", LogLevel.llWarning, 3);
        retval = false;
      }
      return retval;
    }

    /// <summary>
    /// Compares two double fields position by position with AboutEqual; the caller must ensure
    /// equal lengths, because the loop is bounded by field 1 only. NaN in both fields at a position
    /// counts as equal, NaN on one side as a difference.
    /// </summary>
    public static bool CompareMatrixFieldsDouble(string aName, TWDField<double> aField1, TWDField<double> aField2, double aEpsilon, ref int aDifferenceCount, int aMaxDifferenceLogCount) {
      bool retval = true;
      for (int i = 0; (i < aField1.Data.Length); i++) {
        double xValue1 = aField1.Data[i];
        double xValue2 = aField2.Data[i];
        if (!AboutEqual(xValue1, xValue2, aEpsilon, out double xMaxDifference, out double xFoundEpsilon)) {
          if (aDifferenceCount <= aMaxDifferenceLogCount) {
            Log.WriteLn($"{aName} differs in value @ {i}: {xValue1} <> {xValue2} ({Math.Abs(xValue2-xValue1)} > {xMaxDifference}, eps: {xFoundEpsilon} > {aEpsilon})", LogLevel.llNormal, 3);
          }
          aDifferenceCount++;
          retval = false;
        }
      }
      return retval;
    }

    /// <summary>
    /// Float variant of CompareMatrixFieldsDouble: each value is widened to double before the test,
    /// so the double AboutEqual and the same epsilon apply.
    /// </summary>
    public static bool CompareMatrixFieldsFloat(string aName, TWDField<float> aField1, TWDField<float> aField2, double aEpsilon, ref int aDifferenceCount, int aMaxDifferenceLogCount) {
      bool retval = true;
      for (int i = 0; (i < aField1.Data.Length); i++) {
        float xValue1 = aField1.Data[i];
        float xValue2 = aField2.Data[i];
        if (!AboutEqual((double)xValue1, (double)xValue2, aEpsilon, out double xMaxDifference, out double xFoundEpsilon)) {
          if (aDifferenceCount <= aMaxDifferenceLogCount) {
            Log.WriteLn($"{aName} differs in value @ {i}: {xValue1} <> {xValue2} ({Math.Abs(xValue2 - xValue1)} > {xMaxDifference}, eps: {xFoundEpsilon} > {aEpsilon})", LogLevel.llNormal, 3);
          }
          aDifferenceCount++;
          retval = false;
        }
      }
      return retval;
    }

    /// <summary>
    /// Compares the shared fields of two rows with the same id. The runtime type of the row 1 value
    /// selects the test, and the row 2 value must have exactly that type: an int 3 against a double
    /// 3.0 is a type difference, not a value match. Ints, strings and Guids must be equal, doubles
    /// and floats must pass AboutEqual, geometries and palettes compare their GetJSON output, and
    /// DBNull matches only DBNull.
    /// </summary>
    public static bool CompareRows(Guid aID, System.Data.DataRow aRow1, System.Data.DataRow aRow2, List<string> aSharedFieldNames, double aEpsilon, ref int aDifferenceCount, int aMaxDifferenceLogCount) {
      bool retval = true;
      foreach (string xName in aSharedFieldNames) {
        object o1 = aRow1[xName];
        object o2 = aRow2[xName];
        // Null on one side only is reported as the field missing on that side; null on both sides
        // counts as equal.
        if (o1 != null) {
          if (o2 != null) {
            if (o1 is int xInt1) {
              if (o2 is int xInt2) {
                if (xInt1 != xInt2) {
                  if (aDifferenceCount <= aMaxDifferenceLogCount) {
                    Log.WriteLn($"{aID}: {xName} int differs in value: {xInt1} <> {xInt2} ({xInt2 - xInt1})", LogLevel.llNormal, 3);
                  }
                  aDifferenceCount++;
                  retval = false;
                }
              }
              else {
                if (aDifferenceCount <= aMaxDifferenceLogCount) {
                  Log.WriteLn($"{aID}: {xName} int differs in type {xInt1} <> {o2.GetType().Name}", LogLevel.llNormal, 3);
                }
                aDifferenceCount++;
                retval = false;
              }
            }
            else if (o1 is double xDouble1) {
              if (o2 is double xDouble2) {
                if (!AboutEqual(xDouble1, xDouble2, aEpsilon, out double xMaxDifference, out double xFoundEpsilon)) {
                  if (aDifferenceCount <= aMaxDifferenceLogCount) {
                    Log.WriteLn($"{aID}: {xName} double differs in value: {xDouble1} <> {xDouble2} ({Math.Abs(xDouble2 - xDouble1)} > {xMaxDifference}, eps: {xFoundEpsilon} > {aEpsilon})", LogLevel.llNormal, 3);
                  }
                  aDifferenceCount++;
                  retval = false;
                }
              }
              else {
                if (aDifferenceCount <= aMaxDifferenceLogCount) {
                  Log.WriteLn($"{aID}: {xName} double differs in type {xDouble1} <> {o2.GetType().Name}", LogLevel.llNormal, 3);
                }
                aDifferenceCount++;
                retval = false;
              }
            }
            else if (o1 is float xFloat1) {
              if (o2 is float xFloat2) {
                // The float overload keeps the arithmetic in float, with the epsilon narrowed to
                // float.
                if (!AboutEqual(xFloat1, xFloat2, (float)aEpsilon, out float xMaxDifference, out double xFoundEpsilon)) {
                  if (aDifferenceCount <= aMaxDifferenceLogCount) {
                    Log.WriteLn($"{aID}: {xName} float differs in value: {xFloat1} <> {xFloat2} ({Math.Abs(xFloat2 - xFloat1)} > {xMaxDifference}, eps: {xFoundEpsilon} > {aEpsilon})", LogLevel.llNormal, 3);
                  }
                  aDifferenceCount++;
                  retval = false;
                }
              }
              else {
                if (aDifferenceCount <= aMaxDifferenceLogCount) {
                  Log.WriteLn($"{aID}: {xName} float differs in type {xFloat1} <> {o2.GetType().Name}", LogLevel.llNormal, 3);
                }
                aDifferenceCount++;
                retval = false;
              }
            }
            else if (o1 is string xString1) {
              if (o2 is string xString2) {
                if (xString1 != xString2) {
                  if (aDifferenceCount <= aMaxDifferenceLogCount) {
                    Log.WriteLn($"{aID}: {xName} string differs in value: {xString1} <> {xString2}", LogLevel.llNormal, 3);
                  }
                  aDifferenceCount++;
                  retval = false;
                }
              }
              else {
                if (aDifferenceCount <= aMaxDifferenceLogCount) {
                  Log.WriteLn($"{aID}: {xName} string differs in type {xString1} <> {o2.GetType().Name}", LogLevel.llNormal, 3);
                }
                aDifferenceCount++;
                retval = false;
              }
            }
            else if (o1 is Guid xGuid1) {
              if (o2 is Guid xGuid2) {
                if (!xGuid1.Equals(xGuid2)) {
                  if (aDifferenceCount <= aMaxDifferenceLogCount) {
                    Log.WriteLn($"{aID}: {xName} guid differs in value: {xGuid1} <> {xGuid2}", LogLevel.llNormal, 3);
                  }
                  aDifferenceCount++;
                  retval = false;
                }
              }
              else {
                if (aDifferenceCount <= aMaxDifferenceLogCount) {
                  Log.WriteLn($"{aID}: {xName} guid differs in type {xGuid1} <> {o2.GetType().Name}", LogLevel.llNormal, 3);
                }
                aDifferenceCount++;
                retval = false;
              }
            }
            else if (o1 is TWDGeometry xGeometry1) {
              if (o2 is TWDGeometry xGeometry2) { 
                if (xGeometry1.GetJSON() != xGeometry2.GetJSON()) {
                  if (aDifferenceCount <= aMaxDifferenceLogCount) {
                    Log.WriteLn($"{aID}: {xName} TWDGeometry differs in value: {xGeometry1.GetJSON()} <> {xGeometry2.GetJSON()}", LogLevel.llNormal, 3);
                  }
                  aDifferenceCount++;
                  retval = false;
                }
              }
              else {
                if (aDifferenceCount <= aMaxDifferenceLogCount) {
                  Log.WriteLn($"{aID}: {xName} TWDGeometry differs in type {xGeometry1.GetJSON()} <> {o2.GetType().Name}", LogLevel.llNormal, 3);
                }
                aDifferenceCount++;
                retval = false;
              }
            }
            else if (o1 is TWDPalette xPalette1) {
              if (o2 is TWDPalette xPalette2) {
                if (xPalette1.GetJSON() != xPalette2.GetJSON()) {
                  if (aDifferenceCount <= aMaxDifferenceLogCount) {
                    Log.WriteLn($"{aID}: {xName} TWDPalette differs in value: {xPalette1.GetJSON()} <> {xPalette2.GetJSON()}", LogLevel.llNormal, 3);
                  }
                  aDifferenceCount++;
                  retval = false;
                }
              }
              else {
                if (aDifferenceCount <= aMaxDifferenceLogCount) {
                  Log.WriteLn($"{aID}: {xName} TWDPalette differs in type {xPalette1.GetJSON()} <> {o2.GetType().Name}", LogLevel.llNormal, 3);
                }
                aDifferenceCount++;
                retval = false;
              }
            }
            else if (o1 is DBNull) {
              if (!(o2 is DBNull)) {
                if (aDifferenceCount <= aMaxDifferenceLogCount) {
                  Log.WriteLn($"{aID}: {xName} DBNull differs in type {o1.GetType().Name} <> {o2.GetType().Name}", LogLevel.llNormal, 3);
                }
                aDifferenceCount++;
                retval = false;
              }
            }
            else {
              // Any other value type cannot be compared and always counts as a difference, logged
              // at error level.
              if (aDifferenceCount <= aMaxDifferenceLogCount) {
                Log.WriteLn($"{aID}: {xName} cannot parse type {o1.GetType().Name} ({o2.GetType().Name})", LogLevel.llError);
              }
              aDifferenceCount++;
              retval = false;
            }
          }
          else {
            if (aDifferenceCount <= aMaxDifferenceLogCount) {
              Log.WriteLn($"{aID}: {xName} not found in 2", LogLevel.llNormal, 3);
            }
            aDifferenceCount++;
            retval = false;
          }
        }
        else if (o2 != null)  {
          if (aDifferenceCount <= aMaxDifferenceLogCount) {
            Log.WriteLn($"{aID}: {xName} not found in 1", LogLevel.llNormal, 3);
          }
          aDifferenceCount++;
          retval = false;
        }
      }
      return retval;
    }

    /// <summary>
    /// Relative comparison: the allowed difference is aEpsilon times the larger absolute value.
    /// Example: 100 and 100.00005 with 1e-6 give a difference of 5e-5 against an allowance of about
    /// 1.0e-4, so they match, with a found epsilon near 5e-7. Because the allowance scales with
    /// magnitude, 0 against 1e-9 fails: largest 1e-9, allowance 1e-15.
    /// </summary>
    public static bool AboutEqual(double x, double y, double aEpsilon, out double aMaxDifference, out double aFoundEpsilon) {
      // Two NaNs count as equal; a NaN on one side fails with both outputs set to infinity.
      if (double.IsNaN(x) || double.IsNaN(y)) {
        if (double.IsNaN(x) && double.IsNaN(y)) {
          aMaxDifference = 0;
          aFoundEpsilon = 0;
          return true;
        }
        else {
          aMaxDifference = double.PositiveInfinity;
          aFoundEpsilon = double.PositiveInfinity;
          return false;
        }
      }
      else if (x != y) {
        double xLargest = Math.Max(Math.Abs(x), Math.Abs(y));
        double xDifference = Math.Abs(x - y);
        aMaxDifference = xLargest * aEpsilon;
        // The found epsilon is the difference relative to the larger magnitude, reported in the
        // log next to aEpsilon.
        aFoundEpsilon = (xLargest > 0) ? xDifference / xLargest : double.NaN;
        return xDifference <= aMaxDifference;
      }
      else {
        // Exactly equal values return true with a found epsilon of NaN, not 0.
        aMaxDifference = 0;
        aFoundEpsilon = double.NaN;
        return true;
      }
    }

    /// <summary>
    /// Float counterpart with the same rules, computed in float precision; only the found epsilon
    /// is returned as double.
    /// </summary>
    public static bool AboutEqual(float x, float y, float aEpsilon, out float aMaxDifference, out double aFoundEpsilon) {
      if (float.IsNaN(x) || float.IsNaN(y)) {
        if (float.IsNaN(x) && float.IsNaN(y)) {
          aMaxDifference = 0;
          aFoundEpsilon = 0;
          return true;
        }
        else {
          aMaxDifference = float.PositiveInfinity;
          aFoundEpsilon = double.PositiveInfinity;
          return false;
        }
      }
      else if (x != y) {
        float xLargest = Math.Max(Math.Abs(x), Math.Abs(y));
        float xDifference = Math.Abs(x - y);
        aMaxDifference = xLargest * (float)aEpsilon;
        aFoundEpsilon = (xLargest > 0) ? xDifference / xLargest : double.NaN;
        return xDifference <= aMaxDifference;
      }
      else {
        aMaxDifference = 0;
        aFoundEpsilon = double.NaN;
        return true;
      }
    }

    /// <summary>
    /// Reads both schemas and matches entries by key in both directions. A pair with the same key
    /// must agree on type and options, and on key when aCheckKeys is set; matching pairs contribute
    /// their name to aSharedFieldNames, optionally narrowed by aCheckFieldNames. The return value
    /// is false on any read failure, mismatch or one-sided entry, while aAllFields turns false only
    /// for read failures and mismatched pairs, not for entries present on one side.
    /// </summary>
    public static bool CompareSchemas(TConnection aConnection1, string aItemName1, TConnection aConnection2, string aItemName2, bool aCheckKeys, HashSet<string> aCheckFieldNames, out List<string> aSharedFieldNames, out bool aAllFields) {
      bool retval = true;
      aAllFields = true;
      aSharedFieldNames = new List<string>();
      Dictionary<string, TWDSchemaEntry> xSchema1 = new Dictionary<string, TWDSchemaEntry>();
      // A failed read only sets the flags; the comparison continues with that dictionary.
      if (!IMB5ProtocolWorld.SchemaRead(aConnection1, aItemName1, xSchema1)) {
        Log.WriteLn("Could not read schema for 1", LogLevel.llError);
        aAllFields = false;
        retval = false;
      }
      Dictionary<string, TWDSchemaEntry> xSchema2 = new Dictionary<string, TWDSchemaEntry>();
      if (!IMB5ProtocolWorld.SchemaRead(aConnection2, aItemName2, xSchema2)) {
        Log.WriteLn("Could not read schema for 2", LogLevel.llError);
        aAllFields = false;
        retval = false;
      }
      foreach (var x1 in xSchema1) {
        bool xFound = false;
        // Linear search over schema 2 for each entry of schema 1; keys match with string Equals,
        // so case matters.
        foreach (var x2 in xSchema2) {
          if (x1.Key.Equals(x2.Key)) {
            bool xFieldsMatch = true;
            if (!x1.Value.type.Equals(x2.Value.type)) {
              Log.WriteLn($"schema {x1.Key} type differs: {x1.Value.type} <> {x2.Value.type}", LogLevel.llNormal, 3);
              xFieldsMatch = false;
            }
            if (!x1.Value.options.Equals(x2.Value.options)) {
              Log.WriteLn($"schema {x1.Key} options differ: {x1.Value.options} <> {x2.Value.options}", LogLevel.llNormal, 3);
              xFieldsMatch = false;
            }
            if (aCheckKeys && (x1.Value.key != x2.Value.key)) {
              Log.WriteLn($"schema {x1.Key} key differs: {x1.Value.key} <> {x2.Value.key}", LogLevel.llNormal, 3);
              xFieldsMatch = false;
            }
            if (xFieldsMatch) {
              // A null or empty filter admits every matching field; otherwise the name is
              // lowercased before the lookup, so the filter set must hold lowercase names unless
              // it was built with a case-insensitive comparer.
              if ((aCheckFieldNames == null) || (aCheckFieldNames.Count == 0) || (aCheckFieldNames.Contains(x1.Value.name.ToLower()))) {
                // The entry's name, not the dictionary key, is what CompareRows and the matrix
                // code use to read values.
                aSharedFieldNames.Add(x1.Value.name);
              }
            }
            else {
              retval = false;
              aAllFields = false;
            }
            xFound = true;
            break;
          }
        }
        if (!xFound) {
          Log.WriteLn($"schema {x1.Key} NOT in {aConnection2.RemoteURI()} - {aItemName2}", LogLevel.llNormal, 3);
          retval = false;
        }
      }
      // Reverse pass only finds keys absent from schema 1; pairs were already checked above.
      foreach (var x2 in xSchema2) {
        bool xFound = false;
        foreach (var x1 in xSchema1) {
          if (x2.Key.Equals(x1.Key)) {
            xFound = true;
            break;
          }
        }
        if (!xFound) {
          Log.WriteLn($"schema {x2.Key} NOT in {aConnection1.RemoteURI()} - {aItemName1}", LogLevel.llNormal, 3);
          retval = false;
        }
      }
      aSharedFieldNames.Remove("");
      // Sorting gives the data comparison and its log a fixed field order.
      aSharedFieldNames.Sort();
      return retval;
    }

  }
}
