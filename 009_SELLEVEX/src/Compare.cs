// Compares simulation set A with simulation set B.

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SELLEVEX
{
    /// <summary>
    /// Static helpers that compare simulation results stored in bins. Collections are compared as
    /// tables matched row by row on id, and matrices index by index and value by value. Each
    /// difference is logged, and the result is a bit set of the kinds of difference found.
    /// </summary>
    public static class Compare
    {
        /// <summary>
        /// Result flags are single bits so they can be ORed together, and zero means no difference;
        /// for example, a schema mismatch plus a missing row returns ccSchema | ccRow, which is 6.
        /// </summary>
        public const int ccSame              = 0b0000_0000;
        public const int ccError             = 0b0000_0001;
        public const int ccSchema            = 0b0000_0010;
        public const int ccRow               = 0b0000_0100;
        public const int ccData              = 0b0000_1000;
        public const int ccDataNotFound      = 0b0001_0000;
        public const int ccBins              = 0b0010_0000;
        public const int ccIndex             = 0b0100_0000;
        public const int ccField             = 0b1000_0000;

        /// <summary>
        /// Compare type selectors used by ReadItemNames and CompareItem; any other value skips the
        /// data comparison entirely.
        /// </summary>
        public const int ctCollections       = 1;
        public const int ctMatrices          = 2;

        /// <summary>
        /// Relative tolerance for AboutEqual: two numbers match when their difference is at most
        /// this fraction of the larger magnitude, so 1000 and 1000.0005 match while 0 and
        /// 0.000000001 do not.
        /// </summary>
        public const double DefaultEpsilon   = 0.000001;
        /// <summary>
        /// Cap on logged differences per compared item: logging continues while the running count
        /// is at most this value, so with 25 the first 26 differences are written and the rest are
        /// only counted.
        /// </summary>
        public const int    DefaultMaxDifferenceCount  = 25;

        /// <summary>
        /// Comparison of simulation results. The compare type determines what to compare:
        /// 1 = collections, 2 = matrices. Two bins and possibly different servers (ports and hosts)
        /// holding these bins.
        /// </summary>
        public static int CompareItems(int aCompareType, TWDData aData1, string aBinName1, string aItemName1, TWDData aData2, string aBinName2, string aItemName2, bool aCheckKeys = false, HashSet<string> aCheckFieldNames = null, double aEpsilon = DefaultEpsilon, int aMaxDifferenceLogCount = DefaultMaxDifferenceCount)
        {
            // A missing bin on either side ends the comparison at once with only ccBins, and no
            // item is compared.
            if (aData1.BinExists(aBinName1))
            {
                if (aData2.BinExists(aBinName2))
                {
                    // When both item names are given, that single pair is compared even if the
                    // names differ; if either is empty, every item of the chosen type is paired by
                    // identical name across the two bins and the given names are ignored.
                    if ((aItemName1.Length > 0) && (aItemName2.Length > 0))
                    {
                        return CompareItem(aCompareType, aData1, aBinName1, aItemName1, aData2, aBinName2, aItemName2, aCheckKeys, aCheckFieldNames, aEpsilon, aMaxDifferenceLogCount);
                    }
                    else
                    {
                        Log.WriteLn($"compare ALL items of specified type in both bins");
                        // Item results are ORed together, so the returned flags tell which kinds
                        // of difference occurred somewhere, while the log tells which items they
                        // belong to.
                        int lResult = ccSame;
                        List<string> lItems1 = ReadItemNames(aCompareType, aData1, aBinName1);
                        List<string> lItems2 = ReadItemNames(aCompareType, aData2, aBinName2);
                        foreach (string lItemName in lItems1)
                        {
                            // An item present in both bins is compared under the same name on both
                            // sides; List.Contains scans linearly, so this pairing costs time
                            // proportional to the product of the two item counts.
                            if (lItems2.Contains(lItemName))
                            {
                                int lItemResult = CompareItem(aCompareType, aData1, aBinName1, lItemName, aData2, aBinName2, lItemName, aCheckKeys, aCheckFieldNames, aEpsilon, aMaxDifferenceLogCount);
                                if (lItemResult == ccSame)
                                {
                                    Log.WriteLn($"{lItemName}: the same", LogLevel.llNormal, 2);
                                }
                                else
                                {
                                    Log.WriteLn($"{lItemName}: differs ({lItemResult})", LogLevel.llWarning, 2);
                                }
                                lResult |= lItemResult;
                            }
                            else
                            {
                                Log.WriteLn($"{lItemName}: in 1 but NOT in 2", LogLevel.llWarning, 2);
                                lResult |= ccDataNotFound;
                            }
                        }
                        // This second pass only reports items missing from bin 1; items present in
                        // both were already compared in the first loop.
                        foreach (string lItemName in lItems2)
                        {
                            if (!lItems1.Contains(lItemName))
                            {
                                Log.WriteLn($"{lItemName}: in 2 but NOT in 1", LogLevel.llWarning, 2);
                                lResult |= ccDataNotFound;
                            }
                        }
                        return lResult;
                    }
                }
                else
                {
                    Log.WriteLn($"bin 2 {aBinName2} does not exist", LogLevel.llError);
                    return ccBins;
                }
            }
            else
            {
                Log.WriteLn($"bin 1 {aBinName1} does not exist", LogLevel.llError);
                return ccBins;
            }
        }

        /// <summary>
        /// Collects the names of one kind of item in a bin: the list is passed as the first
        /// argument of ListOfItems for collections and as the third for matrices, with null in the
        /// other slots. Any other compare type returns an empty list, which makes CompareItems
        /// return ccSame for that bin pair.
        /// </summary>
        public static List<string> ReadItemNames(int aCompareType, TWDData aData, string aBinName)
        {
            List<string> lItems = new List<string>();
            // GetBin is called without an existence check here; CompareItems only calls this after
            // BinExists succeeded for the bin.
            TWDBin lBin = aData.GetBin(aBinName);
            switch (aCompareType)
            {
                case ctCollections:
                    lBin.ListOfItems(lItems, null, null);
                break;
                case ctMatrices:
                    lBin.ListOfItems(null, null, lItems);
                break;
            }
            return lItems;
        }

        /// <summary>
        /// Compares one item pair: the schemas are compared first to decide which fields are
        /// shared, then only those fields are compared as a table or a matrix, depending on the
        /// compare type. One difference counter runs through all helpers by ref, so the log cap
        /// applies to the whole item and the summary line at the end reports what was left out.
        /// </summary>
        public static int CompareItem(int aCompareType, TWDData aData1, string aBinName1, string aItemName1, TWDData aData2, string aBinName2, string aItemName2, bool aCheckKeys, HashSet<string> aCheckFieldNames, double aEpsilon, int aMaxDifferenceLogCount)
        {
            Log.WriteLn($"compare 1 {aData1.Connection.RemoteURI()}  - {aBinName1} - {aItemName1}", LogLevel.llNormal, 1);
            Log.WriteLn($"compare 2 {aData2.Connection.RemoteURI()}  - {aBinName2} - {aItemName2}", LogLevel.llNormal, 1);
            int lResult = ccSame;
            List<string> lSharedFieldNames;
            bool lAllFields;
            // A schema difference sets ccSchema but does not stop the data comparison; fields
            // whose schema entries differ are simply absent from lSharedFieldNames.
            if (!Compare.CompareSchemas(aData1.Connection, aItemName1, aData2.Connection, aItemName2, aCheckKeys, aCheckFieldNames, out lSharedFieldNames, out lAllFields))
            {
                lResult |= ccSchema;
            }
            // lAllFields is false after a failed schema read or a field with a differing type,
            // options or key, so the set of fields actually compared is logged; an empty shared
            // list means rows are still matched by id but no values are compared.
            if (!lAllFields)
            {
                if (lSharedFieldNames.Count > 0)
                {
                    Log.WriteLn($"going to compare shared fields {String.Join(",", lSharedFieldNames)}", LogLevel.llNormal, 2);
                }
                else
                {
                    Log.WriteLn($"no shared fields found to compare", LogLevel.llWarning, 2);
                }
            }
            // The counter starts at zero for each item; every helper logs only while it is at most
            // aMaxDifferenceLogCount and increments it afterwards.
            int lDifferenceCount = 0;
            TWDBin lBin1 = aData1.GetBin(aBinName1);
            TWDBin lBin2 = aData2.GetBin(aBinName2);
            switch (aCompareType)
            {
                case ctCollections:
                {
                    // Rows.Find below needs a primary key, since DataRowCollection.Find throws
                    // without one, so the table as loaded must be keyed on its Guid id column.
                    TWDDataTable lTable1 = new TWDDataTable(lBin1, aItemName1, 81920, 409600, true, false, false, null, null, true);
                    TWDDataTable lTable2 = new TWDDataTable(lBin2, aItemName2, 81920, 409600, true, false, false, null, null, true);
                    // A row count difference is logged regardless of the cap and counted once; the
                    // row-by-row matching still runs, so the missing rows are named as well.
                    if (lTable1.Rows.Count != lTable2.Rows.Count)
                    {
                        Log.WriteLn($"row counts differ: {lTable1.Rows.Count} <> {lTable2.Rows.Count}", LogLevel.llWarning, 2);
                        lResult |= ccRow;
                        lDifferenceCount++;
                    }
                    foreach(DataRow lRow1 in lTable1.Rows)
                    {
                        // Every row must have a Guid id value; the cast throws on any other type
                        // or on DBNull.
                        Guid lID = (Guid)lRow1["id"];
                        // Find is skipped on an empty table, and a null row2 means the id is
                        // missing from table 2.
                        DataRow lRow2 = lTable2.Rows.Count > 0 ? lTable2.Rows.Find(lID) : null;
                        if (lRow2 != null)
                        {
                            // Matched rows are compared only on the shared fields, and each
                            // differing field adds one to the counter.
                            if (!CompareRows(lID, lRow1, lRow2, lSharedFieldNames, aEpsilon, ref lDifferenceCount, aMaxDifferenceLogCount))
                            {
                                lResult |= ccData;
                            }
                        }
                        else
                        {
                            if (lDifferenceCount <= aMaxDifferenceLogCount)
                            {
                                Log.WriteLn($"row {lID} not found in 2", LogLevel.llNormal, 3);
                            }
                            lResult |= ccRow;
                            lDifferenceCount++;
                        }
                    }
                    // This pass only looks for ids missing from table 1, since rows present in
                    // both were compared in the first pass. With 10 rows in 1 and 12 in 2 sharing
                    // 10 ids, the count mismatch and the two extra rows add three differences.
                    foreach (DataRow lRow2 in lTable2.Rows)
                    {
                        Guid lID = (Guid)lRow2["id"];
                        DataRow lRow1 = lTable1.Rows.Count > 0 ? lTable1.Rows.Find(lID) : null;
                        if (lRow1 == null)
                        {
                            if (lDifferenceCount <= aMaxDifferenceLogCount)
                            {
                                Log.WriteLn($"row {lID} not found in 1", LogLevel.llNormal, 3);
                            }
                            lResult |= ccRow;
                            lDifferenceCount++;
                        }
                    }
                }
                break;
                case ctMatrices:
                {
                    ODMatrix4<double> lMatrix1 = new ODMatrix4<double>(lBin1, aItemName1, double.NaN, int.MinValue);
                    ODMatrix4<double> lMatrix2 = new ODMatrix4<double>(lBin2, aItemName2, double.NaN, int.MinValue);
                    // The x index is checked before the y index, and field values only when both
                    // indices match exactly, so values are compared position by position only
                    // between matrices laid out on identical indices. A mismatch in index2x skips
                    // index2y entirely, so its differences are neither logged nor counted.
                    if (CompareMatrixIndices("index2x", lMatrix1.index2x, lMatrix2.index2x, ref lDifferenceCount, aMaxDifferenceLogCount))
                    {
                        if (CompareMatrixIndices("index2y", lMatrix1.index2y, lMatrix2.index2y, ref lDifferenceCount, aMaxDifferenceLogCount))
                        {
                            foreach(string lFieldName in lSharedFieldNames)
                            {
                                // When RegisterField yields null on both sides, nothing is
                                // counted, because each of the branches below requires exactly one
                                // side to be null.
                                TWDField<double> lField1 = lMatrix1.RegisterField(lFieldName, double.NaN, false, true);
                                TWDField<double> lField2 = lMatrix2.RegisterField(lFieldName, double.NaN, false, true);
                                if (lField1 != null && lField2 != null)
                                {
                                    // The lengths must match because CompareMatrixFields walks
                                    // field 1's length and reads field 2 at the same positions; a
                                    // length difference counts once and sets ccField.
                                    if (lField1.Data.Length == lField2.Data.Length)
                                    {
                                        if (!CompareMatrixFields(lFieldName, lField1, lField2, aEpsilon, ref lDifferenceCount, aMaxDifferenceLogCount))
                                        {
                                            lResult |= ccData;
                                        }
                                    }
                                    else
                                    {
                                        if (lDifferenceCount <= aMaxDifferenceLogCount)
                                        {
                                            Log.WriteLn($"field {lFieldName} differs in value size: {lField1.Data.Length} <> {lField2.Data.Length}", LogLevel.llWarning, 3);
                                        }
                                        lDifferenceCount++;
                                        lResult |= ccField;
                                    }
                                }
                                else
                                {
                                    if (lField1 != null && lField2 == null)
                                    {
                                        if (lDifferenceCount <= aMaxDifferenceLogCount)
                                        {
                                            Log.WriteLn($"field {lFieldName} found in 1 but not in 2", LogLevel.llNormal, 3);
                                        }
                                        lDifferenceCount++;
                                        lResult |= ccField;
                                    }
                                    if (lField1 == null && lField2 != null)
                                    {
                                        if (lDifferenceCount <= aMaxDifferenceLogCount)
                                        {
                                            Log.WriteLn($"field {lFieldName} found in 2 but not in 1", LogLevel.llNormal, 3);
                                        }
                                        lDifferenceCount++;
                                        lResult |= ccField;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Any index mismatch sets ccIndex and skips all field comparison, so
                            // ccData and ccField cannot be set for this matrix pair.
                            lResult |= ccIndex;
                        }
                    }
                    else
                    {
                        lResult |= ccIndex;
                    }
                }
                break;
            }
            // With a cap of 25 and 30 differences counted, this reports 5 suppressed.
            if (lDifferenceCount > aMaxDifferenceLogCount)
            {
                Log.WriteLn($"... suppressed {lDifferenceCount - aMaxDifferenceLogCount} difference", LogLevel.llNormal, 3);
            }
            return lResult;
        }

        /// <summary>
        /// Compares two index lists element by element with exact equality, counting each differing
        /// position; for [1,2,3] against [1,5,3] it logs position 1 and adds one. A count mismatch
        /// is logged regardless of the cap, is not counted, and returns false without comparing
        /// elements.
        /// </summary>
        public static bool CompareMatrixIndices(string aName, List<int> aIndex1, List<int> aIndex2, ref int aDifferenceCount, int aMaxDifferenceLogCount)
        {
            bool lResult = true;
            if (aIndex1.Count == aIndex2.Count)
            {
                for(int i = 0; i < aIndex1.Count; i++)
                {
                    if (aIndex1[i] != aIndex2[i])
                    {
                        if (aDifferenceCount <= aMaxDifferenceLogCount)
                        {
                            Log.WriteLn($"{aName} differ on index {i}: {aIndex1[i]} <> {aIndex2[i]}", LogLevel.llWarning, 3);
                        }
                        aDifferenceCount++;
                        lResult = false;
                    }
                }
            }
            else
            {
                Log.WriteLn($"{aName} differ in count: {aIndex1.Count} <> {aIndex2.Count}", LogLevel.llWarning, 3);
                lResult = false;
            }
            return lResult;
        }

        /// <summary>
        /// Compares two fields, requires that they are of equal size
        /// </summary>
        public static bool CompareMatrixFields(string aName, TWDField<double> aField1, TWDField<double> aField2, double aEpsilon, ref int aDifferenceCount, int aMaxDifferenceLogCount)
        {
            bool lResult = true;
            // The loop walks field 1's length, so the caller must have checked that both lengths
            // are equal. Each position outside the tolerance counts once, and NaN in both fields
            // at the same position counts as equal.
            for (int i = 0; i < aField1.Data.Length; i++)
            {
                double lValue1 = aField1.Data[i];
                double lValue2 = aField2.Data[i];
                if (!AboutEqual(lValue1, lValue2, aEpsilon, out double lMaxDifference, out double lFoundEpsilon))
                {
                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                    {
                        // The log line shows the absolute difference, the allowed absolute
                        // difference and the relative difference found against the requested
                        // epsilon.
                        Log.WriteLn($"{aName} differs in value @ {i}: {lValue1} <> {lValue2} ({Math.Abs(lValue2 - lValue1)} > {lMaxDifference}, eps: {lFoundEpsilon} > {aEpsilon})", LogLevel.llNormal, 3);
                    }
                    aDifferenceCount++;
                    lResult = false;
                }
            }
            return lResult;
        }

        /// <summary>
        /// Compares this row with the other row and logs differences. Returns false if not equal, otherwise true.
        /// Per field within the epsilon range.
        /// </summary>
        public static bool CompareRows(Guid aID, DataRow aRow1, DataRow aRow2, List<string> aSharedFieldNames, double aEpsilon, ref int aDifferenceCount, int aMaxDifferenceLogCount)
        {
            // Dispatches on the runtime type of row 1's value and requires row 2's value to have
            // exactly the same type. Ints, strings and Guids must be equal, doubles and floats
            // must be within the relative tolerance, and geometries and palettes must serialize to
            // the same JSON text. Each differing field adds one to the shared counter, and the
            // method returns false if any field differed.
            bool lResult = true;
            foreach (string lItem in aSharedFieldNames)
            {
                // Indexing a DataRow by a name its table lacks throws, so every shared schema
                // field must also be a column in both tables.
                object lField1 = aRow1[lItem];
                object lField2 = aRow2[lItem];
                // A null on one side only is reported as the field not found on that side; a null
                // on both sides counts as equal.
                if (lField1 != null)
                {
                    if (lField2 != null)
                    {
                        // The type test is exact, so an Int32 in row 1 against an Int64 in row 2
                        // is a type difference even when the numbers are equal.
                        if (lField1 is Int32)
                        {
                            int lInt1 = (int)lField1;
                            if (lField2 is Int32)
                            {
                                int lInt2 = (int)lField2;
                                // The logged delta is row 2 minus row 1, so 7 against 10 logs 3.
                                if (lInt1 != lInt2)
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    {
                                        Log.WriteLn($"{aID}: {lItem} int differs in value: {lInt1} <> {lInt2} ({lInt2 - lInt1})", LogLevel.llNormal, 3);
                                    }
                                    aDifferenceCount++;
                                    lResult = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                {
                                    Log.WriteLn($"{aID}: {lItem} int differs in type {lInt1} <> {lField2.GetType().Name}", LogLevel.llNormal, 3);
                                }
                                aDifferenceCount++;
                                lResult = false;
                            }
                        }
                        else
                        if (lField1 is Double)
                        {
                            double lDouble1 = (double)lField1;
                            if (lField2 is Double)
                            {
                                double lDouble2 = (double)lField2;
                                if (!AboutEqual(lDouble1, lDouble2, aEpsilon, out double lMaxDifference, out double lFoundEpsilon))
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    {
                                        Log.WriteLn($"{aID}: {lItem} double differs in value: {lDouble1} <> {lDouble2} ({Math.Abs(lDouble2 - lDouble1)} > {lMaxDifference}, eps: {lFoundEpsilon} > {aEpsilon})", LogLevel.llNormal, 3);
                                    }
                                    aDifferenceCount++;
                                    lResult = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                {
                                    Log.WriteLn($"{aID}: {lItem} double differs in type {lDouble1} <> {lField2.GetType().Name}", LogLevel.llNormal, 3);
                                }
                                aDifferenceCount++;
                                lResult = false;
                            }
                        }
                        else
                        if (lField1 is Single)
                        {
                            float lFloat1 = (float)lField1;
                            if (lField2 is Single)
                            {
                                float lFloat2 = (float)lField2;
                                // The tolerance is cast to float for this overload, while the
                                // found epsilon still comes back as a double for the log line.
                                if (!AboutEqual(lFloat1, lFloat2, (float)aEpsilon, out float lMaxDifference, out double lFoundEpsilon))
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    {
                                        Log.WriteLn($"{aID}: {lItem} float differs in value: {lFloat1} <> {lFloat2} ({Math.Abs(lFloat2 - lFloat1)} > {lMaxDifference}, eps: {lFoundEpsilon} > {aEpsilon})", LogLevel.llNormal, 3);
                                    }
                                    aDifferenceCount++;
                                    lResult = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                {
                                    Log.WriteLn($"{aID}: {lItem} float differs in type {lFloat1} <> {lField2.GetType().Name}", LogLevel.llNormal, 3);
                                }
                                aDifferenceCount++;
                                lResult = false;
                            }
                        }
                        else
                        if (lField1 is String)
                        {
                            String lString1 = (String)lField1;
                            if (lField2 is String)
                            {
                                String lString2 = (String)lField2;
                                // String equality here is ordinal and case-sensitive, so values
                                // that differ only in case count as different.
                                if (lString1 != lString2)
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    {
                                        Log.WriteLn($"{aID}: {lItem} string differs in value: {lString1} <> {lString2}", LogLevel.llNormal, 3);
                                    }
                                    aDifferenceCount++;
                                    lResult = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                {
                                    Log.WriteLn($"{aID}: {lItem} string differs in type {lString1} <> {lField2.GetType().Name}", LogLevel.llNormal, 3);
                                }
                                aDifferenceCount++;
                                lResult = false;
                            }
                        }
                        else
                        if (lField1 is Guid)
                        {
                            Guid lGuid1 = (Guid)lField1;
                            if (lField2 is Guid)
                            {
                                Guid lGuid2 = (Guid)lField2;
                                if (!lGuid1.Equals(lGuid2))
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    {
                                        Log.WriteLn($"{aID}: {lItem} guid differs in value: {lGuid1} <> {lGuid2}", LogLevel.llNormal, 3);
                                    }
                                    aDifferenceCount++;
                                    lResult = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                {
                                    Log.WriteLn($"{aID}: {lItem} guid differs in type {lGuid1} <> {lField2.GetType().Name}", LogLevel.llNormal, 3);
                                }
                                aDifferenceCount++;
                                lResult = false;
                            }
                        }
                        else
                        if (lField1 is TWDGeometry)
                        {
                            TWDGeometry lGeometry1 = (TWDGeometry)lField1;
                            if (lField2 is TWDGeometry)
                            {
                                TWDGeometry lGeometry2 = (TWDGeometry)lField2;
                                // Geometries match only when their JSON texts are identical, so
                                // the same shape serialized differently counts as a difference.
                                if (lGeometry1.GetJSON() != lGeometry2.GetJSON())
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    {
                                        Log.WriteLn($"{aID}: {lItem} TWDGeometry differs in value: {lGeometry1.GetJSON()} <> {lGeometry2.GetJSON()}", LogLevel.llNormal, 3);
                                    }
                                    aDifferenceCount++;
                                    lResult = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                {
                                    Log.WriteLn($"{aID}: {lItem} TWDGeometry differs in type {lGeometry1.GetJSON()} <> {lField2.GetType().Name}", LogLevel.llNormal, 3);
                                }
                                aDifferenceCount++;
                                lResult = false;
                            }
                        }
                        else
                        if (lField1 is TWDPalette)
                        {
                            TWDPalette lPalette1 = (TWDPalette)lField1;
                            if (lField2 is TWDPalette)
                            {
                                TWDPalette lPalette2 = (TWDPalette)lField2;
                                // Palettes likewise compare by exact JSON text.
                                if (lPalette1.GetJSON() != lPalette2.GetJSON())
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    {
                                        Log.WriteLn($"{aID}: {lItem} TWDPalette differs in value: {lPalette1.GetJSON()} <> {lPalette2.GetJSON()}", LogLevel.llNormal, 3);
                                    }
                                    aDifferenceCount++;
                                    lResult = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                {
                                    Log.WriteLn($"{aID}: {lItem} TWDPalette differs in type {lPalette1.GetJSON()} <> {lField2.GetType().Name}", LogLevel.llNormal, 3);
                                }
                                aDifferenceCount++;
                                lResult = false;
                            }
                        }
                        else
                        if (lField1 is DBNull)
                        {
                            // DBNull matches only DBNull; a DBNull in row 2 against a value in row
                            // 1 is caught as a type difference by the branch for that value's
                            // type.
                            if (!(lField2 is DBNull))
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                {
                                    Log.WriteLn($"{aID}: {lItem} DBNull differs in type {lField1.GetType().Name} <> {lField2.GetType().Name}", LogLevel.llNormal, 3);
                                }
                                aDifferenceCount++;
                                lResult = false;
                            }
                        }
                        else
                        {
                            // Any other type in row 1, such as Int64, Boolean or DateTime, counts
                            // as a difference even when both values are equal, and is logged at
                            // error level.
                            if (aDifferenceCount <= aMaxDifferenceLogCount)
                            {
                                Log.WriteLn($"{aID}: {lItem} cannot parse type {lField1.GetType().Name} ({lField2.GetType().Name})", LogLevel.llError);
                            }
                            aDifferenceCount++;
                            lResult = false;
                        }
                    }
                    else
                    {
                        if (aDifferenceCount <= aMaxDifferenceLogCount)
                        {
                            Log.WriteLn($"{aID}: {lItem} not found in 2", LogLevel.llNormal, 3);
                        }
                        aDifferenceCount++;
                        lResult = false;
                    }
                }
                else
                if (lField2 != null)
                {
                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                    {
                        Log.WriteLn($"{aID}: {lItem} not found in 1", LogLevel.llNormal, 3);
                    }
                    aDifferenceCount++;
                    lResult = false;
                }
            }
            return lResult;
        }

        // https://floating-point-gui.de/errors/comparison/
        /// <summary>
        /// Compares the values within the given relative margin. Determines the relative margin to check as
        /// the ratio of the distance of points and the largest of both magnitudes.
        /// </summary>
        public static bool AboutEqual(double x, double y, double aEpsilon, out double aMaxDifference, out double aFoundEpsilon)
        {
            // Two NaNs count as equal; a single NaN never matches, and the infinite out values
            // make the log show it cannot be within tolerance.
            if (Double.IsNaN(x) || Double.IsNaN(y))
            {
                if (Double.IsNaN(x) && Double.IsNaN(y))
                {
                    aMaxDifference = 0.0;
                    aFoundEpsilon = 0.0;
                    return true;
                }
                else
                {
                    aMaxDifference = Double.PositiveInfinity;
                    aFoundEpsilon = Double.PositiveInfinity;
                    return false;
                }
            }

            // Unequal values are matched relative to the larger magnitude. For x = 1000 and y =
            // 1000.0005 with epsilon 0.000001, the difference 0.0005 is below 1000.0005 * 0.000001
            // (about 0.001), so they match with a found epsilon of about 0.0000005. By contrast, 0
            // against 0.000000001 gives a found epsilon of 1 and fails.
            if (x != y)
            {
                double lMaxValue = Math.Max(Math.Abs(x), Math.Abs(y));
                double lDifference = Math.Abs(x - y);
                aMaxDifference = lMaxValue * aEpsilon;
                aFoundEpsilon = lMaxValue > 0 ? (lDifference / lMaxValue) : Double.NaN;
                return lDifference <= aMaxDifference;
            }
            else
            {
                // catch the infinite case
                aMaxDifference = 0.0;
                // Callers only log the out values when the result is false, so those set on this
                // equal path are never shown.
                aFoundEpsilon = Double.NaN;
                return true;
            }
        }

        /// <summary>
        /// Compares the values within the given relative margin. Determines the relative margin to check as
        /// the ratio of the distance of points and the largest of both magnitudes.
        /// </summary>
        public static bool AboutEqual(float x, float y, float aEpsilon, out float aMaxDifference, out double aFoundEpsilon)
        {
            // Same rules as the double overload, computed in single precision, so the tolerance
            // and the found difference are limited by float accuracy.
            if (Single.IsNaN(x) || Single.IsNaN(y))
            {
                if (Single.IsNaN(x) && Single.IsNaN(y))
                {
                    aMaxDifference = 0.0F;
                    aFoundEpsilon = 0.0;
                    return true;
                }
                else
                {
                    aMaxDifference = Single.PositiveInfinity;
                    aFoundEpsilon = Double.PositiveInfinity;
                    return false;
                }
            }

            if (x != y)
            {
                float lMaxValue = Math.Max(Math.Abs(x), Math.Abs(y));
                float lDifference = Math.Abs(x - y);
                aMaxDifference = lMaxValue * aEpsilon;
                aFoundEpsilon = lMaxValue > 0 ? (lDifference / lMaxValue) : Double.NaN;
                return lDifference <= aMaxDifference;
            }
            else
            {
                // catch the infinite case
                aMaxDifference = 0.0F;
                aFoundEpsilon = Double.NaN;
                return true;
            }
        }

        /// <summary>
        /// Checks if schemas are equal. Returns a list of shared fields to test anyway (typically this means that one
        /// is less than both).
        /// </summary>
        public static bool CompareSchemas(TConnection aConnection1, string aItemName1, TConnection aConnection2, string aItemName2, bool aCheckKeys, HashSet<string> aCheckFieldNames, out List<string> aSharedFieldNames, out bool aAllFields)
        {
            // Returns false on any schema read failure, any field differing in type, options or
            // requested key, and any field present on one side only. aAllFields is cleared only by
            // read failures and differing fields, not by fields missing on one side.
            bool lResult = true;
            aAllFields = true;
            aSharedFieldNames = new List<string>();
            Dictionary<string, TWDSchemaEntry> lSchema1 = new Dictionary<string, TWDSchemaEntry>();
            if (!IMB5ProtocolWorld.SchemaRead(aConnection1, aItemName1, lSchema1))
            {
                Log.WriteLn($"Could not read schema for 1", LogLevel.llError);
                aAllFields = false;
                lResult = false;
            }
            Dictionary<string, TWDSchemaEntry> lSchema2 = new Dictionary<string, TWDSchemaEntry>();
            // Schema 2 is still read after a failure on schema 1, so both failures are logged.
            if (!IMB5ProtocolWorld.SchemaRead(aConnection2, aItemName2, lSchema2))
            {
                Log.WriteLn($"Could not read schema for 2", LogLevel.llError);
                aAllFields = false;
                lResult = false;
            }
            // Fields are matched by exact dictionary key through a linear scan of schema 2, and
            // only fields present on both sides can become shared.
            foreach (KeyValuePair<string, TWDSchemaEntry> lEntry1 in lSchema1)
            {
                bool lFound = false;
                foreach (KeyValuePair<string, TWDSchemaEntry> lEntry2 in lSchema2)
                {
                    if (lEntry1.Key.Equals(lEntry2.Key))
                    {
                        bool lSame = true;
                        if (!lEntry1.Value.type.Equals(lEntry2.Value.type))
                        {
                            Log.WriteLn($"schema {lEntry1.Key} type differs: {lEntry1.Value.type} <> {lEntry2.Value.type}", LogLevel.llNormal, 3);
                            lSame = false;
                        }
                        if (!lEntry1.Value.options.Equals(lEntry2.Value.options))
                        {
                            Log.WriteLn($"schema {lEntry1.Key} options differ: {lEntry1.Value.options} <> {lEntry2.Value.options}", LogLevel.llNormal, 3);
                            lSame = false;
                        }
                        // The key of a field is compared only when aCheckKeys is set; otherwise
                        // fields that differ only in key still count as shared.
                        if (aCheckKeys)
                        {
                            if (lEntry1.Value.key != lEntry2.Value.key)
                            {
                                Log.WriteLn($"schema {lEntry1.Key} key differs: {lEntry1.Value.key} <> {lEntry2.Value.key}", LogLevel.llNormal, 3);
                                lSame = false;
                            }
                        }
                        if (lSame)
                        {
                            // The filter is checked against the lowercased field name, so with a
                            // default HashSet comparer it must hold lowercase names; a null or
                            // empty filter admits every matching field. Filtered-out fields affect
                            // neither the result nor aAllFields.
                            if ((aCheckFieldNames == null) || 
                                (aCheckFieldNames.Count == 0) ||
                                aCheckFieldNames.Contains(lEntry1.Value.name.ToLower()))
                            {
                                // The list keeps the entry's name value rather than the dictionary
                                // key, and this name is later used to read the row column or
                                // matrix field.
                                aSharedFieldNames.Add(lEntry1.Value.name);                                
                            }
                        }
                        else
                        {
                            lResult = false;
                            aAllFields = false;
                        }
                        lFound = true;
                        break;
                    }
                }
                // A field missing from schema 2 clears the result but not aAllFields.
                if (!lFound)
                {
     
                    Log.WriteLn($"schema {lEntry1.Key} NOT in {aConnection2.RemoteURI()} - {aItemName2}", LogLevel.llNormal, 3);
                    lResult = false;
                }
            }

            // This pass only reports fields missing from schema 1; fields present in both were
            // handled above.
            foreach (KeyValuePair<string, TWDSchemaEntry> lEntry2 in lSchema2)
            {
                bool lFound = false;
                foreach (KeyValuePair<string, TWDSchemaEntry> lEntry1 in lSchema1)
                {
                    if (lEntry2.Key.Equals(lEntry1.Key))
                    {
                        lFound = true;
                        break;
                    }
                }
                if (!lFound)
                {
                    Log.WriteLn($"schema {lEntry2.Key} NOT in {aConnection1.RemoteURI()} - {aItemName1}", LogLevel.llNormal, 3);
                    lResult = false;
                }
            }
            // Remove drops only the first empty name, and Sort orders the rest with the default
            // string comparer, which fixes the order in which fields are compared and logged.
            aSharedFieldNames.Remove("");
            aSharedFieldNames.Sort();
            return lResult;
        }
    }
}
