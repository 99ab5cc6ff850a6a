/*
 * Compares collections or matrices held in two TWDData bins and reports every finding as OR-ed bit
 * flags, logging each difference up to a limit. CompareItems checks that both bins exist and then
 * compares either one named pair or every item name found in the two bins, flagging names present
 * on one side only. CompareItem first matches the two schemas through CompareSchemas and then
 * compares values only on the shared field names it returns. Collection rows are paired by their
 * Guid id and checked field by field in CompareRows, while matrices are checked index by index and
 * then cell by cell. Floating values use the relative tolerance in AboutEqual.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using Newtonsoft.Json;
using Proj4Net;
using static SELLEVEX.ODMatrixTypeChecker;
using static System.Reflection.Metadata.BlobBuilder;
using static System.Runtime.CompilerServices.RuntimeHelpers;

namespace SELLEVEX
{
    public static class Compare
    {
        /// <summary>
        /// Result flags are powers of two so one int can carry several findings at once, and
        /// callers OR them together. For example, a schema mismatch plus a value difference gives
        /// ccSchema | ccData = 2 | 8 = 10, while ccSame (0) means no flag was set.
        /// </summary>
        public const int ccSame = 0;
        public const int ccError = 1;
        public const int ccSchema = 1 << 1;
        public const int ccRow = 1 << 2;
        public const int ccData = 1 << 3;
        public const int ccDataNotFound = 1 << 4;
        public const int ccBins = 1 << 5;
        public const int ccIndex = 1 << 6;
        public const int ccField = 1 << 7;


        //compare collections:
        public const int ctCollections = 1;

        //compare matrices
        public const int ctMatrices = 2;

        /// <summary>
        /// Relative tolerance for AboutEqual: two values pass when their difference is at most this
        /// fraction of the larger magnitude. For example, 1000 and 1000.0005 pass because 0.0005
        /// &lt;= 1000.0005 * 0.000001 ≈ 0.001. DefaultMaxDifferenceCount caps how many differences
        /// are written to the log for one compared item, but counting goes on past it.
        /// </summary>
        public const double DefaultEpsilon = 0.000001;
        public const int DefaultMaxDifferenceCount = 25;

        /// <summary>
        /// Returns ccBins when either bin is missing; bin 2 is only checked once bin 1 is known to
        /// exist, so at most one bin error is logged. When both item names are non-empty only that
        /// pair is compared. If either name is empty, every item of the chosen compare type
        /// (ctCollections or ctMatrices) in both bins is compared, and the flags from all items are
        /// OR-ed into one result.
        /// </summary>
        public static int CompareItems(int aCompareType, TWDData aData1, string  aBinName1, String aItemName1, TWDData aData2, string  aBinName2, String aItemName2, bool aCheckKeys = false, HashSet<string>? aCheckFieldNames = null, double aEpsilon = DefaultEpsilon, int aMaxDifferenceLogCount = DefaultMaxDifferenceCount)
        {
            int r = 0;

            if (aData1.BinExists(aBinName1))
            {
                if (aData2.BinExists(aBinName2))
                {

                    if ((aItemName1.Length > 0) && (aItemName2.Length > 0))
                    {
                        //single item 
                        r = CompareItem(aCompareType, aData1, aBinName1, aItemName1, aData2, aBinName2, aItemName2, aCheckKeys, aCheckFieldNames, aEpsilon, aMaxDifferenceLogCount);
                    } else
                    {
                        //all items

                        Log.WriteLn("compare ALL items of specified type in both bins");

                        //construct a union of all names in both bins (and the stats are only going to print 0 for in bin 1 (or in 2).

                        List<String> lItemList1 = ReadItemNames(aCompareType, aData1, aBinName1);
                        List<String> lItemList2 = ReadItemNames(aCompareType, aData2, aBinName2);

                        // Items are paired by equal name only: a name from bin 1 that also appears
                        // in bin 2 is compared under that same name on both sides, so aItemName1
                        // and aItemName2 play no part here. List.Contains scans linearly, so the
                        // cost grows with the product of both list sizes.
                        foreach (String lItemName1 in lItemList1)
                        {
                            if (lItemList2.Contains(lItemName1))
                            {
                                int lResult = CompareItem(aCompareType, aData1, aBinName1, lItemName1, aData2, aBinName2, lItemName1, aCheckKeys, aCheckFieldNames, aEpsilon, aMaxDifferenceLogCount);

                                if (lResult == Compare.ccSame)
                                {
                                    Log.WriteLn(lItemName1 + ": the same", LogLevel.llNormal, 2);
                                } else
                                {
                                    Log.WriteLn($"{lItemName1}: differs ({lResult})", LogLevel.llWarning, 2);
                                }

                                r |= lResult;
                            } else
                            {
                                Log.WriteLn(lItemName1 + ": in 1 but NOT in 2", LogLevel.llWarning, 2);
                                // A name missing from bin 2 is flagged but nothing else is
                                // compared for it, so only ccDataNotFound records this case.
                                r |= Compare.ccDataNotFound;
                            }
                        }
                        // This second pass only reports names unique to bin 2; shared names were
                        // already compared in the first pass, so no pair is compared twice.
                        foreach (String lItemName2 in lItemList2)
                        {
                            if (!lItemList1.Contains(lItemName2))
                            {
                                Log.WriteLn(lItemName2 + ": in 2 but NOT in 1", LogLevel.llWarning, 2);
                                r |= Compare.ccDataNotFound;
                            }
                        }

                    }

                } else
                {
                    Log.WriteLn("bin 2 " + aBinName2 + " does not exist", LogLevel.llError);
                    r |= Compare.ccBins;
                }
            } else
            {
                Log.WriteLn("bin 1 " + aBinName1 + " does not exist", LogLevel.llError);
                r |= Compare.ccBins;
            }

            return r;

        }


        /// <summary>
        /// Fills lNames through the first list argument of ListOfItems for ctCollections and
        /// through the third for ctMatrices. Any other compare type leaves the list empty, so
        /// CompareItems then finds nothing to compare for that bin.
        /// </summary>
        public static List<String> ReadItemNames(int aCompareType, TWDData aData, String aBinName)
        {

            List<String> lNames = new List<String>();
            TWDBin lBin = aData.GetBin(aBinName, true);

            switch (aCompareType)
            {
                case ctCollections:
                    {
                        lBin.ListOfItems(lNames, null, null);
                    }
                    break;

                case ctMatrices:
                    {
                        lBin.ListOfItems(null, null, lNames);
                    }
                    break;
            }


            return lNames;
        }


        //compare items
        public static int CompareItem(int aCompareType, TWDData aData1, string aBinName1, String aItemName1, TWDData aData2, string aBinName2, String aItemName2, bool aCheckKeys, HashSet<string>? aCheckFieldNames, double aEpsilon, int aMaxDifferenceLogCount)
        {

            // Compares one item pair and returns OR-ed flags. The schema check runs first and its
            // shared field list drives every later value comparison, so a field that is missing or
            // typed differently on either side is never compared by value. An unknown compare type
            // skips both branches, and the result then holds only the schema outcome.
            Log.WriteLn($"compare 1 {aData1.Connection.RemoteURI()}  - {aBinName1} - {aItemName1}", LogLevel.llNormal, 1);
            Log.WriteLn($"compare 2 {aData2.Connection.RemoteURI()}  - {aBinName2} - {aItemName2}", LogLevel.llNormal, 1);

            int r = 0;

            List<String> lSharedFieldNames;
            bool lAllFields;

            // A schema mismatch sets ccSchema but does not stop the comparison. Values are still
            // compared on whatever fields both schemas share with the same type, the same options
            // and, when requested, the same key.
            if (!CompareSchemas(aData1.Connection, aItemName1, aData2.Connection, aItemName2, aCheckKeys, aCheckFieldNames, out lSharedFieldNames, out lAllFields))
            {
                r |= Compare.ccSchema;
            }

            // lAllFields is false when a schema could not be read or when a common field differs
            // in type, options or key. Only then is the shared field list logged, so the reader
            // can see which fields were actually compared.
            if (!lAllFields)
            {
                if (lSharedFieldNames.Count > 0)
                {
                    Log.WriteLn("going to compare shared fields " + String.Join(",",lSharedFieldNames), LogLevel.llNormal,2);
                }
                else
                {
                    Log.WriteLn("no shared fields found to compare", LogLevel.llWarning, 2);
                }
            }

            // Counts every difference found for this item across rows, indices and fields, and is
            // passed by ref into each helper. As a result the log limit applies to the whole item,
            // not to each row or field. Each logging site writes only while the count has not
            // passed aMaxDifferenceLogCount; with the default 25, differences counted 0 through 25
            // are logged and later ones are only counted.
            int lDifferenceCount = 0;

            TWDBin lBin1 = aData1.GetBin(aBinName1, true);
            TWDBin lBin2 = aData2.GetBin(aBinName2, true);

            switch (aCompareType)
            {
                case ctCollections:
                    {
                        //fetch everything as the data should not be that large to read it in memroy (save connection stress), match rows using hash tables later 
                        TWDDataTable lTable1 = new TWDDataTable(lBin1, aItemName1, 8192 * 10, 4096 * 100, true, false, aConvertDataTypes: true);
                        TWDDataTable lTable2 = new TWDDataTable(lBin2, aItemName2, 8192 * 10, 4096 * 100, true, false, aConvertDataTypes: true);

                        // A row count mismatch is flagged once here, and the per-row passes below
                        // still flag each unmatched id. The same gap therefore sets ccRow and adds
                        // to the count more than once.
                        if (lTable1.Rows.Count != lTable2.Rows.Count)
                        {
                            Log.WriteLn($"row counts differ: {lTable1.Rows.Count} <> {lTable2.Rows.Count}", LogLevel.llWarning,2);
                            r |= Compare.ccRow;
                            lDifferenceCount++;
                        }

                        //index each row in table one and compare it to the same row - id in table 2
                        foreach (var lRow1_ in lTable1.Rows)
                        {

                            var lRow1 = lRow1_ as DataRow;
                            if (lRow1 != null)
                            {
                                // The id column must hold a Guid or the cast throws. Rows.Find
                                // looks the id up through the table's primary key, which
                                // DataRowCollection requires to be set. When table 2 is empty the
                                // lookup is skipped and every row of table 1 counts as missing.
                                Guid lID = (Guid)lRow1["id"];
                                DataRow? lRow2 = (lTable2.Rows.Count == 0) ? null : (DataRow?)lTable2.Rows.Find(lID);

                                if (lRow2 != null)
                                {
                                    // Rows present in both tables are compared on the shared
                                    // fields only, and CompareRows raises lDifferenceCount itself,
                                    // once for each differing field.
                                    if (!CompareRows(lID, lRow1, lRow2, lSharedFieldNames, aEpsilon, ref lDifferenceCount, aMaxDifferenceLogCount))
                                    {
                                        r |= Compare.ccData;
                                    }
                                }
                                else
                                {
                                    if (lDifferenceCount <= aMaxDifferenceLogCount)
                                    {
                                        Log.WriteLn($"row {lID} not found in 2", LogLevel.llNormal, 3);
                                    }
                                    r |= Compare.ccRow;
                                    lDifferenceCount++;
                                }
                            }
                        }

                        //check if all rows in dataset 2 were also found in dataset 1
                        foreach (var lRow1_ in lTable2.Rows)
                        {
                            // This reverse pass only detects ids that are in table 2 but not in
                            // table 1; matched rows were already compared in the first pass, so
                            // their values are not checked twice. The variable names are reused
                            // from that pass, so lRow1 here is a row of table 2.
                            var lRow1 = lRow1_ as DataRow;
                            if (lRow1 != null)
                            {
                                Guid lID = (Guid)lRow1["id"];
                                DataRow? lRow2 = (lTable1.Rows.Count == 0) ? null : (DataRow?)lTable1.Rows.Find(lID);

                                if (lRow2 == null)
                                {
                                    if (lDifferenceCount <= aMaxDifferenceLogCount)
                                    {
                                        Log.WriteLn($"row {lID} not found in 1", LogLevel.llNormal, 3);
                                    }
                                    r |= Compare.ccRow;
                                    lDifferenceCount++;
                                }
                            }
                        }

                    }
                    break;

                case ctMatrices:
                    {

                        // Both matrices must report the same type code. The arguments 5u and true
                        // are passed to GetMatrixType as they are, and a code mismatch flags
                        // ccField without loading either matrix.
                        uint lType1 = ODMatrixTypeChecker.GetMatrixType(lBin1.Connection, aItemName1, 5u, true);
                        uint lType2 = ODMatrixTypeChecker.GetMatrixType(lBin2.Connection, aItemName2, 5u, true);

                        if (lType1 == lType2)
                        {

                            // Type code 1 loads both matrices with double cells and uses
                            // CompareMatrixFieldsDouble. Any other matching code loads float cells
                            // instead; apart from that the two branches are identical.
                            if (lType1 == 1u)
                            {
                                // Both matrices get Double.NaN as their constructor value. In
                                // AboutEqual, NaN cells on both sides count as equal, while NaN
                                // against a number counts as a difference.
                                ODMatrix4<double> lMatrix1 = new ODMatrix4<double>(lBin1, Double.NaN, aItemName1);
                                ODMatrix4<double> lMatrix2 = new ODMatrix4<double>(lBin2, Double.NaN, aItemName2);

                                // The index lists are compared before any field. A mismatch in
                                // index2x stops before index2y is checked, and either mismatch
                                // skips all field comparison and sets ccIndex, because cell
                                // positions would no longer correspond.
                                if (CompareMatrixIndices("index2x", lMatrix1.index2x, lMatrix2.index2x, ref lDifferenceCount, aMaxDifferenceLogCount))
                                {
                                    if (CompareMatrixIndices("index2y", lMatrix1.index2y, lMatrix2.index2y, ref lDifferenceCount, aMaxDifferenceLogCount))
                                    {

                                        foreach (var lFieldName in lSharedFieldNames)
                                        {
                                            // RegisterField may give null for a field the matrix
                                            // does not hold. The field names come from the shared
                                            // schema list, and a field that is null on both sides
                                            // adds nothing to the result or the count.
                                            var lField1 = lMatrix1.RegisterField(lFieldName);
                                            var lField2 = lMatrix2.RegisterField(lFieldName);

                                            if ((lField1 != null) && (lField2 != null))
                                            {
                                                // Cells are compared by position, which needs equal
                                                // data lengths. Unequal lengths flag ccField and
                                                // leave that field's cells uncompared.
                                                if (lField1.Data.Length == lField2.Data.Length)
                                                {
                                                    if (!CompareMatrixFieldsDouble(lFieldName, lField1, lField2, aEpsilon, ref lDifferenceCount, aMaxDifferenceLogCount))
                                                    {
                                                        r |= Compare.ccData;
                                                    }
                                                }
                                                else
                                                {
                                                    if (lDifferenceCount <= aMaxDifferenceLogCount)
                                                    {
                                                        Log.WriteLn($"field {lFieldName} differs in value size: {lField1.Data.Length} <> {lField2.Data.Length}", LogLevel.llWarning,3);
                                                    }
                                                    lDifferenceCount++;
                                                    r |= Compare.ccField;
                                                }
                                            } else
                                            {

                                                if ((lField1 != null) && (lField2 == null)) {
                                                    if (lDifferenceCount <= aMaxDifferenceLogCount) {
                                                        Log.WriteLn($"field {lFieldName} found in 1 but not in 2", LogLevel.llNormal, 3);
                                                    }
                                                    lDifferenceCount++;
                                                    r |= Compare.ccField;
                                                }

                                                if ((lField1 == null) && (lField2 != null)) {
                                                    if (lDifferenceCount <= aMaxDifferenceLogCount) {
                                                        Log.WriteLn($"field {lFieldName} found in 2 but not in 1", LogLevel.llNormal, 3);
                                                    }

                                                    lDifferenceCount++;
                                                    r |= Compare.ccField;
                                                }

                                            }

                                        }
                                    }
                                    else
                                    {
                                        r |= Compare.ccIndex;
                                    }
                                }
                                else
                                {
                                    r |= Compare.ccIndex;
                                }
                            }
                            else
                            {
                                // Mirrors the double branch above for float cells. Values are
                                // widened to double inside CompareMatrixFieldsFloat, so the same
                                // relative tolerance applies.
                                ODMatrix4<float> lMatrix1 = new ODMatrix4<float>(lBin1, Single.NaN, aItemName1);
                                ODMatrix4<float> lMatrix2 = new ODMatrix4<float>(lBin2, Single.NaN, aItemName2);

                                if (CompareMatrixIndices("index2x", lMatrix1.index2x, lMatrix2.index2x, ref lDifferenceCount, aMaxDifferenceLogCount))
                                {
                                    if (CompareMatrixIndices("index2y", lMatrix1.index2y, lMatrix2.index2y, ref lDifferenceCount, aMaxDifferenceLogCount))
                                    {

                                        foreach (var lFieldName in lSharedFieldNames)
                                        {
                                            var lField1 = lMatrix1.RegisterField(lFieldName);
                                            var lField2 = lMatrix2.RegisterField(lFieldName);

                                            if ((lField1 != null) && (lField2 != null))
                                            {
                                                if (lField1.Data.Length == lField2.Data.Length)
                                                {
                                                    if (!CompareMatrixFieldsFloat(lFieldName, lField1, lField2, aEpsilon, ref lDifferenceCount, aMaxDifferenceLogCount))
                                                    {
                                                        r |= Compare.ccData;
                                                    }
                                                }
                                                else
                                                {
                                                    if (lDifferenceCount <= aMaxDifferenceLogCount)
                                                    {
                                                        Log.WriteLn($"field {lFieldName} differs in value size: {lField1.Data.Length} <> {lField2.Data.Length}", LogLevel.llWarning, 3);
                                                    }
                                                    lDifferenceCount++;
                                                    r |= Compare.ccField;
                                                }
                                            }
                                            else
                                            {

                                                if ((lField1 != null) && (lField2 == null))
                                                {
                                                    if (lDifferenceCount <= aMaxDifferenceLogCount)
                                                    {
                                                        Log.WriteLn($"field {lFieldName} found in 1 but not in 2", LogLevel.llNormal, 3);
                                                    }
                                                    lDifferenceCount++;
                                                    r |= Compare.ccField;
                                                }

                                                if ((lField1 == null) && (lField2 != null))
                                                {
                                                    if (lDifferenceCount <= aMaxDifferenceLogCount)
                                                    {
                                                        Log.WriteLn($"field {lFieldName} found in 2 but not in 1", LogLevel.llNormal, 3);
                                                    }
                                                    lDifferenceCount++;
                                                    r |= Compare.ccField;
                                                }

                                            }

                                        }
                                    }
                                    else
                                    {
                                        r |= Compare.ccIndex;
                                    }
                                }
                                else
                                {
                                    r |= Compare.ccIndex;
                                }
                            }

                        } else
                        {
                            // Differing type codes are logged regardless of the log limit and are
                            // not added to lDifferenceCount.
                            Log.WriteLn($"matrix field types differ {lType1} <> {lType2}", LogLevel.llWarning, 3);
                            r |= Compare.ccField;
                        }

                    }
                    break;
            }

            // Reports how far the count went past the limit. The message is written once per item,
            // after all comparisons for that item are done.
            if (lDifferenceCount > aMaxDifferenceLogCount)
            {
                Log.WriteLn($"... suppressed {lDifferenceCount- aMaxDifferenceLogCount} difference", LogLevel.llNormal, 3);
            }

            return r;
        }

        /// <summary>
        /// Compares two index lists element by element and returns false on any mismatch. A count
        /// difference is logged regardless of the limit, does not raise aDifferenceCount and skips
        /// the element check. With equal counts, each differing position is logged and counted; for
        /// example, [3,5,7] against [3,6,7] reports index 1: 5 &lt;&gt; 6.
        /// </summary>
        public static bool CompareMatrixIndices(string aName, List<Int32> aIndex1, List<Int32> aIndex2, ref int aDifferenceCount, int aMaxDifferenceLogCount)
        {

            bool r = true;

            if (aIndex1.Count == aIndex2.Count)
            {
                for( int i = 0; i< aIndex1.Count; i++)
                {
                    if (aIndex1[i] != aIndex2[i])
                    {
                        
                        if (aDifferenceCount <= aMaxDifferenceLogCount)
                        {
                            Log.WriteLn($"{aName} differ on index {i}: {aIndex1[i]} <> {aIndex2[i]}",LogLevel.llWarning,3);
                        }
                        aDifferenceCount++;
                        r = false;
                    }
                }
            } else
            {
                Log.WriteLn($"{aName} differ in count: {aIndex1.Count} <> {aIndex2.Count}", LogLevel.llWarning,3);
                r = false;
            }


            return r;
        }

        /// <summary>
        /// Walks aField1's data by position and checks each pair with the double AboutEqual.
        /// aField2 must hold at least as many values, which CompareItem ensures by checking for
        /// equal lengths first. Every failing position adds one to aDifferenceCount and makes the
        /// result false.
        /// </summary>
        public static bool CompareMatrixFieldsDouble(string aName, TWDField<double> aField1, TWDField<double> aField2, double aEpsilon, ref int aDifferenceCount, int aMaxDifferenceLogCount)
        {

            bool r = true;

            for (int i = 0; i < aField1.Data.Length; i++)
            {
                double lValue1 = aField1.Data[i];
                double lValue2 = aField2.Data[i];
                double lDiff;
                double lFoundEpsilon;


                if (!AboutEqual(lValue1, lValue2, aEpsilon, out lDiff, out lFoundEpsilon))
                {
                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                    {
                        // The log shows the actual gap, the allowed gap (the larger magnitude
                        // times aEpsilon) and the relative gap found, so a reader can judge how
                        // far past the tolerance a value lies.
                        Log.WriteLn($"{aName} differs in value @ {i}: {lValue1} <> {lValue2} ({Math.Abs(lValue2 - lValue1)} > {lDiff}, eps: {lFoundEpsilon} > {aEpsilon})", LogLevel.llNormal, 3);
                    }
                    aDifferenceCount++;
                    r = false;
                }

            }

            return r;
        }

        /// <summary>
        /// Same as CompareMatrixFieldsDouble but for float cells. Each pair is widened to double
        /// before AboutEqual, so the double overload and a double aEpsilon are used, not the float
        /// overload's single-precision arithmetic.
        /// </summary>
        public static bool CompareMatrixFieldsFloat(string aName, TWDField<float> aField1, TWDField<float> aField2, double aEpsilon, ref int aDifferenceCount, int aMaxDifferenceLogCount)
        {

            bool r = true;

            for (int i = 0; i < aField1.Data.Length; i++)
            {

                float lValue1 = aField1.Data[i];
                float lValue2 = aField2.Data[i];
                double lDiff;
                double lFoundEpsilon;

                if (!AboutEqual((double)lValue1, (double)lValue2, aEpsilon, out lDiff, out lFoundEpsilon))
                {
                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                    {
                        Log.WriteLn($"{aName} differs in value @ {i}: {lValue1} <> {lValue2} ({Math.Abs(lValue2 - lValue1)} > {lDiff}, eps: {lFoundEpsilon} > {aEpsilon})", LogLevel.llNormal, 3);
                    }
                    aDifferenceCount++;
                    r = false;
                }

            }

            return r;
        }

        //compare two rows (collections) on values based on the given fields: values must match in type and value
        public static bool CompareRows(Guid aID, DataRow aRow1, DataRow aRow2, List<String> aSharedFieldNames, double aEpsilon, ref int aDifferenceCount, int aMaxDifferenceLogCount) {

            // Compares each shared field of two rows and requires the value in row 2 to have the
            // same runtime type as in row 1 before comparing content. An int against a double of
            // equal value therefore still counts as a type difference. The type of the row 1 value
            // picks the branch, and each field adds at most one to aDifferenceCount.
            bool r = true;

            foreach (String lFieldName in aSharedFieldNames)
            {

                // DataRow's indexer throws for a column name its table lacks, so every shared
                // field name must exist as a column in both tables.
                object? lValue1 = aRow1[lFieldName];
                object? lValue2 = aRow2[lFieldName];

                if (lValue1 != null)
                {
                    if (lValue2 != null)
                    {
                        //compare type first
                        if (lValue1 is Int32)
                        {
                            Int32 lValue1_32 = (Int32)lValue1;
                            if (lValue2 is Int32)
                            {
                                Int32 lValue2_32 = (Int32)lValue2;
                                // Ints, strings and Guids must match exactly; only the floating
                                // types use a tolerance.
                                if (lValue1_32 != lValue2_32)
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    {
                                        Log.WriteLn($"{aID}: {lFieldName} int differs in value: {lValue1_32} <> {lValue2_32} ({lValue2_32 - lValue1_32})", LogLevel.llNormal, 3);
                                    }
                                    aDifferenceCount++;
                                    r = false;
                                }
                            } else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                {
                                    Log.WriteLn($"{aID}: {lFieldName} int differs in type {lValue1_32} <> {lValue2.GetType().Name}", LogLevel.llNormal, 3);
                                }
                                aDifferenceCount++;
                                r = false;
                            }
                            
                        } else if (lValue1 is double)
                        {
                            double lValue1_d = (double)lValue1;
                            if (lValue2 is double)
                            {
                                double lValue2_d = (double)lValue2;

                                double lDiff;
                                double lFoundEpsilon;

                                // Doubles use the relative tolerance of AboutEqual, so a small
                                // rounding drift between the two sources is not reported.
                                if (!AboutEqual(lValue1_d, lValue2_d, aEpsilon, out lDiff, out lFoundEpsilon))
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    {
                                        Log.WriteLn($"{aID}: {lFieldName} double differs in value: {lValue1_d} <> {lValue2_d} ({Math.Abs(lValue2_d - lValue1_d)} > {lDiff}, eps: {lFoundEpsilon} > {aEpsilon})", LogLevel.llNormal, 3);
                                    }
                                    aDifferenceCount++;
                                    r = false;
                                }
                            } else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                {
                                    Log.WriteLn($"{aID}: {lFieldName} double differs in type {lValue1_d} <> {lValue2.GetType().Name}", LogLevel.llNormal, 3);
                                }
                                aDifferenceCount++;
                                r = false;
                            }
                        }
                        else if (lValue1 is float)
                        {
                            float lValue1_f = (float)lValue1;
                            if (lValue2 is float)
                            {
                                float lValue2_f = (float)lValue2;

                                float lDiff;
                                double lFoundEpsilon;

                                // Floats go through the float overload with the tolerance narrowed
                                // to float, so the allowed gap is computed in single precision.
                                if (!AboutEqual(lValue1_f, lValue2_f, (float)aEpsilon, out lDiff, out lFoundEpsilon))
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    {
                                        Log.WriteLn($"{aID}: {lFieldName} float differs in value: {lValue1_f} <> {lValue2_f} ({Math.Abs(lValue2_f - lValue1_f)} > {lDiff}, eps: {lFoundEpsilon} > {aEpsilon})", LogLevel.llNormal, 3);
                                    }
                                    aDifferenceCount++;
                                    r = false;
                                }
                            } else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                {
                                    Log.WriteLn($"{aID}: {lFieldName} float differs in type {lValue1_f} <> {lValue2.GetType().Name}", LogLevel.llNormal, 3);
                                }
                                aDifferenceCount++;
                                r = false;
                            }
                        }
                        else if (lValue1 is string)
                        {
                            string? lValue1_s = lValue1 as string;
                            if (lValue2 is string)
                            {
                                string? lValue2_s = lValue2 as string;

                                if (lValue1_s != lValue2_s)
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    {
                                        Log.WriteLn($"{aID}: {lFieldName} string differs in value: {lValue1_s} <> {lValue2_s}", LogLevel.llNormal, 3);
                                    }
                                    aDifferenceCount++;
                                    r = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                {
                                    Log.WriteLn($"{aID}: {lFieldName} string differs in type {lValue1_s} <> {lValue2.GetType().Name}", LogLevel.llNormal, 3);
                                }
                                aDifferenceCount++;
                                r = false;
                            }
                        }
                        else if (lValue1 is Guid)
                        {
                            Guid lValue1_g = (Guid)lValue1;
                            if (lValue2 is Guid)
                            {
                                Guid lValue2_g = (Guid)lValue2;
                                if (!lValue1_g.Equals(lValue2_g))
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    {
                                        Log.WriteLn($"{aID}: {lFieldName} guid differs in value: {lValue1_g} <> {lValue2_g}", LogLevel.llNormal, 3);
                                    }
                                    aDifferenceCount++;
                                    r = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                {
                                    Log.WriteLn($"{aID}: {lFieldName} guid differs in type {lValue1_g} <> {lValue2.GetType().Name}", LogLevel.llNormal, 3);
                                }
                                aDifferenceCount++;
                                r = false;
                            }
                        }
                        else if (lValue1 is TWDGeometry)
                        {
                            TWDGeometry lValue1_g = (TWDGeometry)lValue1;
                            if (lValue2 is TWDGeometry)
                            {
                                TWDGeometry lValue2_g = (TWDGeometry)lValue2;
                                // Geometries are compared by their GetJSON text with ordinal
                                // string equality, so any textual difference in the JSON counts as
                                // a difference. The palette branch below works the same way.
                                if (lValue1_g.GetJSON() != lValue2_g.GetJSON())
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    {
                                        Log.WriteLn($"{aID}: {lFieldName} TWDGeometry differs in value: {lValue1_g.GetJSON()} <> {lValue2_g.GetJSON()}", LogLevel.llNormal, 3);
                                    }
                                    aDifferenceCount++;
                                    r = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                {
                                    Log.WriteLn($"{aID}: {lFieldName} TWDGeometry differs in type {lValue1_g.GetJSON()} <> {lValue2.GetType().Name}", LogLevel.llNormal, 3);
                                }
                                aDifferenceCount++;
                                r = false;
                            }
                        }
                        else if (lValue1 is TWDPalette)
                        {
                            TWDPalette lValue1_g = (TWDPalette)lValue1;
                            if (lValue2 is TWDPalette)
                            {
                                TWDPalette lValue2_g = (TWDPalette)lValue2;
                                if (lValue1_g.GetJSON() != lValue2_g.GetJSON())
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    {
                                        Log.WriteLn($"{aID}: {lFieldName} TWDPalette differs in value: {lValue1_g.GetJSON()} <> {lValue2_g.GetJSON()}", LogLevel.llNormal, 3);
                                    }
                                    aDifferenceCount++;
                                    r = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                {
                                    Log.WriteLn($"{aID}: {lFieldName} TWDPalette differs in type {lValue1_g.GetJSON()} <> {lValue2.GetType().Name}", LogLevel.llNormal, 3);
                                }
                                aDifferenceCount++;
                                r = false;
                            }
                        } else if (lValue1 is DBNull)
                        {
                            // DBNull on both sides counts as equal, and DBNull in row 1 against
                            // any value in row 2 is a type difference. A value in row 1 against
                            // DBNull in row 2 lands in that value's own type-difference branch
                            // instead.
                            if (!(lValue2 is DBNull))
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                {
                                    Log.WriteLn($"{aID}: {lFieldName} DBNull differs in type {lValue1.GetType().Name} <> {lValue2.GetType().Name}", LogLevel.llNormal, 3);
                                }
                                aDifferenceCount++;
                                r = false;
                            }
                        }
                        else
                        {
                            // A type outside the handled set is logged at error level and counted
                            // as a difference, even if both values are equal.
                            if (aDifferenceCount <= aMaxDifferenceLogCount)
                            {
                                Log.WriteLn($"{aID}: {lFieldName} cannot parse type {lValue1.GetType().Name} ({lValue2.GetType().Name})", LogLevel.llError);
                            }
                            aDifferenceCount++;
                            r = false;
                        }

                    }
                    else
                    {
                        if (aDifferenceCount <= aMaxDifferenceLogCount)
                        {
                            Log.WriteLn($"{aID}: {lFieldName} not found in 2", LogLevel.llNormal, 3);
                        }
                        aDifferenceCount++;
                        r = false;
                    }
                }
                else
                {

                    if (lValue2 != null)
                    {
                        if (aDifferenceCount <= aMaxDifferenceLogCount)
                        {
                            Log.WriteLn($"{aID}: {lFieldName} not found in 1", LogLevel.llNormal, 3);
                        }
                        aDifferenceCount++;
                        r = false;

                    }

                }

            }

            return r;
        }


        /// <summary>
        /// Relative comparison: two values pass when their absolute difference is at most aEpsilon
        /// times the larger magnitude. For x = 2.0, y = 2.000001 and aEpsilon = 1e-6, the allowed
        /// gap is about 2.000001e-6 and the actual gap is 1e-6, so they pass. For x = 0 and y =
        /// 1e-12 the allowed gap is only 1e-18, so any non-zero value differs from zero.
        /// aMaxDifference returns the allowed gap and aFoundEpsilon returns the actual gap divided
        /// by the larger magnitude.
        /// </summary>
        public static bool AboutEqual(double x, double y, double aEpsilon, out double aMaxDifference, out double aFoundEpsilon)
        {

            // NaN never equals itself under !=, so it is handled first. Two NaNs count as equal
            // with zero reported gaps, while one NaN against a number fails with infinite gaps.
            if (double.IsNaN(x) || double.IsNaN(y))
            {
                if (Double.IsNaN(x) && Double.IsNaN(y))
                {
                    aMaxDifference = 0.0;
                    aFoundEpsilon = 0.0;
                    return true;
                }

                aMaxDifference = double.PositiveInfinity;
                aFoundEpsilon = double.PositiveInfinity;
                return false;
            }

            if (x != y)
            {
                double lMax = Math.Max(Math.Abs(x), Math.Abs(y));
                double lDiff = Math.Abs(x - y);

                aMaxDifference = lMax * aEpsilon;
                aFoundEpsilon = (lMax > 0.0) ? (lDiff / lMax) : Double.NaN;

                return lDiff <= aMaxDifference;
            }

            // Exactly equal values, including 0.0 and -0.0, return true with no relative gap to
            // report.
            aMaxDifference = 0;
            aFoundEpsilon = Double.NaN;

            return true;
        }

        /// <summary>
        /// Single-precision twin of the double overload, with the same NaN and relative rules. The
        /// allowed gap is computed in float, while the relative gap found is returned as a double.
        /// </summary>
        public static bool AboutEqual(float x, float y, float aEpsilon, out float aMaxDifference, out double aFoundEpsilon)
        {
            if (Single.IsNaN(x) || Single.IsNaN(y))
            {
                if (Single.IsNaN(x) && Single.IsNaN(y))
                {
                    aMaxDifference = 0;
                    aFoundEpsilon = 0;

                    return true;
                }

                aMaxDifference = Single.PositiveInfinity;
                aFoundEpsilon = Single.PositiveInfinity;
                return false;
            }

            if (x != y)
            {
                float lMax = Math.Max(Math.Abs(x), Math.Abs(y));
                float lDiff = Math.Abs(x - y);

                aMaxDifference = lMax * aEpsilon;
                aFoundEpsilon = (lMax > 0.0) ? (lDiff / lMax) : Double.NaN;

                return lDiff <= aMaxDifference;
            }

            aMaxDifference = 0;
            aFoundEpsilon = Double.NaN;

            return true;
        }

        /// <summary>
        /// Reads both schemas and builds aSharedFieldNames from fields present on both sides under
        /// the same key, with equal type and options and, when aCheckKeys is set, an equal key
        /// value. A non-empty aCheckFieldNames further restricts the list to names whose lowercase
        /// form it contains. Returns false when a schema cannot be read, a shared field differs, or
        /// a field exists on one side only. aAllFields turns false only on a read failure or a
        /// differing shared field.
        /// </summary>
        public static bool CompareSchemas(TConnection aConnection1, string aItemName1, TConnection aConnection2, String aItemName2, bool aCheckKeys, HashSet<string>? aCheckFieldNames, out List<String> aSharedFieldNames, out bool aAllFields)
        {

            bool r = true;
            aAllFields = true;

            aSharedFieldNames = new List<string>();

            Dictionary<String, TWDSchemaEntry> lSchema1 = new Dictionary<string, TWDSchemaEntry>();

            // A failed read sets both results to false, but the code still goes on to the loops
            // with the dictionaries as they stand.
            if (!IMB5ProtocolWorld.SchemaRead(aConnection1, aItemName1, lSchema1))
            {
                Log.WriteLn("Could not read schema for 1", LogLevel.llError);
                aAllFields = false;
                r = false;
            }


            Dictionary<String, TWDSchemaEntry> lSchema2 = new Dictionary<string, TWDSchemaEntry>();

            if (!IMB5ProtocolWorld.SchemaRead(aConnection2, aItemName2, lSchema2))
            {
                Log.WriteLn("Could not read schema for 2", LogLevel.llError);
                aAllFields = false;
                r = false;
            }

            // Fields are matched by dictionary key with case-sensitive ordinal equality, using a
            // nested scan rather than a lookup; the inner loop stops at the first match.
            foreach( KeyValuePair<String, TWDSchemaEntry> lPair1 in lSchema1)
            {
                bool lFound = false;
                foreach (KeyValuePair<String, TWDSchemaEntry> lPair2 in lSchema2)
                {
                    if (lPair1.Key.Equals(lPair2.Key))
                    {
                        bool lSameTypeAndKeys = true;

                        if (!lPair1.Value.type.Equals(lPair2.Value.type))
                        {
                            Log.WriteLn($"schema {lPair1.Key} type differs: {lPair1.Value.type} <> {lPair2.Value.type}",LogLevel.llNormal,3);
                            lSameTypeAndKeys = false;
                        }

                        if (!lPair1.Value.options.Equals(lPair2.Value.options))
                        {
                            Log.WriteLn($"schema {lPair1.Key} options differ: {lPair1.Value.options} <> {lPair2.Value.options}", LogLevel.llNormal,3);
                            lSameTypeAndKeys = false;
                        }

                        // Key values are compared only on request, so schemas that differ only in
                        // their key settings still share the field when aCheckKeys is false.
                        if (aCheckKeys)
                        {
                            if (lPair1.Value.key != lPair2.Value.key)
                            {
                                Log.WriteLn($"schema {lPair1.Key} key differs: {lPair1.Value.key} <> {lPair2.Value.key}", LogLevel.llNormal,3);
                                lSameTypeAndKeys = false;
                            }
                        }

                        //is the field ignored because it is not of interest and not being compared (e.g. ssID)
                        if (lSameTypeAndKeys)
                        {
                            //check if a list of names was specified to restrict validation to
                            if ((aCheckFieldNames != null) && (aCheckFieldNames.Count > 0))
                            {
                                //only add to the shared field if the name was in the list (changes allFields otherwise!)
                                if (aCheckFieldNames.Contains(lPair1.Value.name.ToLower()))
                                {
                                    // The filter set is probed with the lowercase name, so it must
                                    // hold lowercase entries: a set containing "Name" would never
                                    // match. The name added to the list keeps its original case.
                                    aSharedFieldNames.Add(lPair1.Value.name);
                                }

                            } else
                            {
                                //the name is not part of a restricted name checking list, so we can fully rely on all field checking
                                aSharedFieldNames.Add(lPair1.Value.name);
                            }
                        }
                        else
                        {
                            //the schemas differ in some way, so we have to abort all fields check, even if a part of the (sub) list names was compared)
                            r = false;
                            // Once false, aAllFields stays false for the rest of the call, since
                            // no later step sets it back to true.
                            aAllFields = false;
                        }

                        lFound = true;
                        break;

                    }
                }
                // A field that exists only in schema 1 makes the result false but leaves
                // aAllFields as it was.
                if (!lFound)
                {
                    Log.WriteLn($"schema {lPair1.Key} NOT in {aConnection2.RemoteURI()} - {aItemName2}", LogLevel.llNormal, 3);
                    r = false;
                }
            }

            //check the reverse, not all fields would be found
            foreach (KeyValuePair<String, TWDSchemaEntry> lPair2 in lSchema2)
            {
                // This reverse scan only reports keys missing from schema 1; shared keys were
                // already judged in the first scan.
                bool lFound = false;
                foreach (KeyValuePair<String, TWDSchemaEntry> lPair1 in lSchema1)
                {
                    if (lPair2.Key.Equals(lPair1.Key))
                    {
                        lFound = true;
                        break;
                    }
                }
                if (!lFound)   
                {
                    Log.WriteLn($"schema {lPair2.Key} NOT in {aConnection1.RemoteURI()} - {aItemName1}", LogLevel.llNormal, 3);
                    r = false;
                }
            }

            aSharedFieldNames.Remove("");   //drop the empty string "" entry - used to identify fields that have column names
            // Sorting gives a fixed order, so fields are compared and logged in the same order
            // whichever schema listed them first.
            aSharedFieldNames.Sort();

            return r;

        }

    }

}
