/*
 * Compares two data items, either collections read as tables or matrices, taken from bins on two
 * connections, and returns a bit set of difference flags. CompareItems checks that both bins exist
 * and then compares one named pair of items, or every item of the chosen kind found by name in
 * both bins. CompareItem first runs CompareSchemas to get the field names the two items share,
 * then compares table rows matched by their Guid "id", or the matrix index lists followed by the
 * field data. One difference counter per item is passed by ref through the helpers so that log
 * output stops after a set number of differences while counting continues. Numbers are compared
 * with a relative tolerance in AboutEqual.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SELLEVEX
{
    public static class Compare
    {
        /// <summary>
        /// Result codes are single bits, combined with |= so one return value can carry several
        /// kinds of difference; 0 means nothing differed. For example, a schema mismatch plus a
        /// missing row gives 2 | 4 = 6.
        /// </summary>
        public const int ccSame = 0;
        public const int ccError = 1;
        public const int ccSchema = 2;
        public const int ccRow = 4;   //rows differ in count
        public const int ccData = 8;   //data has some difference
        public const int ccDataNotFound = 16;
        public const int ccBins = 32;
        public const int ccIndex = 64;
        public const int ccField = 128;

        /// <summary>
        /// Selects the item kind. Collections are loaded as tables whose rows are matched by "id",
        /// and matrices are loaded as ODMatrix4 and compared position by position.
        /// </summary>
        public const int ctCollections = 1;
        public const int ctMatrices = 2;

        /// <summary>
        /// Relative tolerance: two numbers count as equal when their difference is at most the
        /// larger magnitude times this value. For example, 1000 and 1000.0005 differ by 0.0005,
        /// which is within 1000 * 0.000001 = 0.001, so they are equal.
        /// </summary>
        public const double DefaultEpsilon = 0.000001;
        /// <summary>
        /// Each difference is logged only while the running difference count is at or below this
        /// limit; later differences are still counted and flagged but not logged one by one.
        /// </summary>
        public const int DefaultMaxDifferenceCount = 25;

        /// <summary>
        /// Returns ccBins alone when either bin is missing, and then nothing else is compared. Both
        /// item names must be non-null because their Length is read. When both names are non-empty,
        /// only that pair is compared. If either name is empty, every item of aCompareType is
        /// compared by name across the two bins, and the given names are not used.
        /// </summary>
        public static int CompareItems(int aCompareType, TWDData aData1, string aBinName1, string aItemName1, TWDData aData2, string aBinName2, string aItemName2, bool aCheckKeys = false, HashSet<string> aCheckFieldNames = null, double aEpsilon = DefaultEpsilon, int aMaxDifferenceLogCount = DefaultMaxDifferenceCount)
        {
            if (aData1.BinExists(aBinName1))
            {
                if (aData2.BinExists(aBinName2))
                {
                    // Both names must be non-empty for a single-pair comparison; one empty name is
                    // enough to switch to comparing all items.
                    if (aItemName1.Length > 0 && aItemName2.Length > 0)
                    {
                        return CompareItem(aCompareType, aData1, aBinName1, aItemName1, aData2, aBinName2, aItemName2, aCheckKeys, aCheckFieldNames, aEpsilon, aMaxDifferenceLogCount);
                    }
                    else
                    {
                        Log.WriteLn("compare ALL items of specified type in both bins");

                        // In the all-items mode each item is compared with the item of the same
                        // name in the other bin, and the flags of all items are ORed into one
                        // result.
                        int aResult = ccSame;
                        List<string> aNameList1 = ReadItemNames(aCompareType, aData1, aBinName1);
                        List<string> aNameList2 = ReadItemNames(aCompareType, aData2, aBinName2);
                        // List.Contains is a linear search, so this pass costs the product of the
                        // two name counts. A name that exists only in bin 1 adds ccDataNotFound
                        // and is not compared further.
                        foreach (string aName in aNameList1)
                        {
                            if (aNameList2.Contains(aName))
                            {
                                int aCompareResult = CompareItem(aCompareType, aData1, aBinName1, aName, aData2, aBinName2, aName, aCheckKeys, aCheckFieldNames, aEpsilon, aMaxDifferenceLogCount);
                                if (aCompareResult == ccSame)
                                    Log.WriteLn($"{aName}: the same", LogLevel.llNormal, 2);
                                else
                                    Log.WriteLn($"{aName}: differs ({aCompareResult})", LogLevel.llWarning, 2);

                                // Each CompareItem call starts its own difference counter at 0, so
                                // the log limit applies per item and not across the whole bin.
                                aResult |= aCompareResult;
                            }
                            else
                            {
                                Log.WriteLn($"{aName}: in 1 but NOT in 2", LogLevel.llWarning, 2);
                                aResult |= ccDataNotFound;
                            }
                        }

                        // This second pass only reports names missing from bin 1. Names found in
                        // both lists were already compared in the first loop and are not compared
                        // again.
                        foreach (string aName in aNameList2)
                        {
                            if (!aNameList1.Contains(aName))
                            {
                                Log.WriteLn($"{aName}: in 2 but NOT in 1", LogLevel.llWarning, 2);
                                aResult |= ccDataNotFound;
                            }
                        }

                        return aResult;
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
        /// Fills the list through ListOfItems: collection names go into the first list argument and
        /// matrix names into the third. Any other aCompareType returns an empty list.
        /// </summary>
        public static List<string> ReadItemNames(int aCompareType, TWDData aData, string aBinName)
        {
            List<string> aList = new List<string>();
            TWDBin aBin = aData.GetBin(aBinName, true);
            switch (aCompareType)
            {
                case ctCollections:
                    {
                        aBin.ListOfItems(aList, null, null);
                        break;
                    }
                case ctMatrices:
                    {
                        aBin.ListOfItems(null, null, aList);
                        break;
                    }
            }
            return aList;
        }

        /// <summary>
        /// Compares one item pair and returns the ORed flags. A schema difference adds ccSchema,
        /// but the data comparison still runs over the fields the schemas share, so data flags can
        /// be set alongside ccSchema. aDifferenceCount is local to this call and is passed by ref
        /// to every helper, so all helpers add to one running count that drives the log limit.
        /// </summary>
        public static int CompareItem(int aCompareType, TWDData aData1, string aBinName1, string aItemName1, TWDData aData2, string aBinName2, string aItemName2, bool aCheckKeys, HashSet<string> aCheckFieldNames, double aEpsilon, int aMaxDifferenceLogCount)
        {
            Log.WriteLn($"compare 1 {aData1.Connection.RemoteURI()}  - {aBinName1} - {aItemName1}", LogLevel.llNormal, 1);
            Log.WriteLn($"compare 2 {aData2.Connection.RemoteURI()}  - {aBinName2} - {aItemName2}", LogLevel.llNormal, 1);

            // Flags only accumulate; no branch clears a bit once it is set.
            int aResult = ccSame;

            List<string> aSharedFieldNames;
            bool aAllFields;
            // A false return adds ccSchema. aSharedFieldNames still holds the usable fields,
            // possibly none, and the comparison below uses only those.
            if (CompareSchemas(aData1.Connection, aItemName1, aData2.Connection, aItemName2, aCheckKeys, aCheckFieldNames, out aSharedFieldNames, out aAllFields))
            {
                //ok
            }
            else
            {
                aResult |= ccSchema;
            }
            // aAllFields is false only when a schema could not be read or a field of the same name
            // differed in type, options or key. A field that exists in just one schema makes the
            // schemas differ but leaves aAllFields true, so this message is not written in that
            // case.
            if (!aAllFields)
            {
                if (aSharedFieldNames.Count > 0)
                {
                    Log.WriteLn("going to compare shared fields " + String.Join(",", aSharedFieldNames), LogLevel.llNormal, 2);
                }
                else
                {
                    Log.WriteLn("no shared fields found to compare", LogLevel.llWarning, 2);
                }
            }

            int aDifferenceCount = 0;

            TWDBin aBin1 = aData1.GetBin(aBinName1, true);
            TWDBin aBin2 = aData2.GetBin(aBinName2, true);

            switch (aCompareType)
            {
                case ctCollections:
                    {
                        TWDDataTable aTableIn1 = new TWDDataTable(aBin1, aItemName1);
                        TWDDataTable aTableIn2 = new TWDDataTable(aBin2, aItemName2);

                        // A row-count difference is flagged and counted, but the row-by-row
                        // matching still runs so that the individual missing rows are reported.
                        if (aTableIn1.Rows.Count != aTableIn2.Rows.Count)
                        {
                            Log.WriteLn($"row counts differ: {aTableIn1.Rows.Count} <> {aTableIn2.Rows.Count}", LogLevel.llWarning, 2);
                            aResult |= ccRow;
                            aDifferenceCount++;
                        }

                        // First pass: each row of table 1 is looked up by id in table 2. Matched
                        // rows are compared field by field, and unmatched rows add ccRow.
                        foreach (System.Data.DataRow Row1 in aTableIn1.Rows)
                        {
                            //all rows in table 1
                            System.Data.DataRow Row2;
                            if (Row1 != null)
                            {
                                // The "id" value must be a Guid or the cast throws. DataRow.Find
                                // searches the table's primary key, so the lookup matches only
                                // when that key holds this id.
                                Guid aID = (Guid)Row1["id"];
                                // The Count check skips the lookup on an empty table and treats
                                // the row as not found.
                                Row2 = aTableIn2.Rows.Count > 0 ? aTableIn2.Rows.Find(aID) : null;
                                if (Row2 != null)
                                {
                                    if (!CompareRows(aID, Row1, Row2, aSharedFieldNames, aEpsilon, ref aDifferenceCount, aMaxDifferenceLogCount))
                                    {
                                        //found a difference in the field data
                                        aResult |= ccData;
                                    }
                                }
                                else
                                {
                                    // The message is written only while the count is at or below
                                    // the limit, but the count and the flag always advance, so the
                                    // summary at the end can report how many messages were left
                                    // out.
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                        Log.WriteLn($"row {aID} not found in 2", LogLevel.llNormal, 3);

                                    aResult |= ccRow;
                                    aDifferenceCount++;
                                }
                            }
                        }

                        // Second pass: only rows of table 2 with no match in table 1 are handled
                        // here. Matched rows were already compared in the first pass and are not
                        // compared again.
                        foreach (System.Data.DataRow Row2 in aTableIn2.Rows)
                        {
                            //check all rows in table 2 exist in 1
                            if (Row2 != null)
                            {
                                Guid aID2 = (Guid)Row2["id"];
                                System.Data.DataRow aRow1 = aTableIn1.Rows.Count > 0 ? aTableIn1.Rows.Find(aID2) : null;
                                if (aRow1 == null)
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                        Log.WriteLn($"row {aID2} not found in 1", LogLevel.llNormal, 3);

                                    aResult |= ccRow;
                                    aDifferenceCount++;
                                }
                            }
                        }
                        break;
                    }
                case ctMatrices:
                    {
                        // Both matrices must report the same type before any data is read. The
                        // result decides whether the matrices are loaded with double or float
                        // fields.
                        uint aMatrixType1 = ODMatrixTypeChecker.GetMatrixType(aBin1.Connection, aItemName1, 5);
                        uint aMatrixType2 = ODMatrixTypeChecker.GetMatrixType(aBin2.Connection, aItemName2, 5);

                        if (aMatrixType1 == aMatrixType2)
                        {
                            // Type 1 is loaded as double matrices; any other matching type takes
                            // the float branch below.
                            if (aMatrixType1 == 1)
                            {
                                ODMatrix4<double> aMatrix1 = new ODMatrix4<double>(aBin1, double.NaN, aItemName1);
                                ODMatrix4<double> aMatrix2 = new ODMatrix4<double>(aBin2, double.NaN, aItemName2);

                                //make sure all index lists match in count and order
                                if (CompareMatrixIndices("index2x", aMatrix1.index2x, aMatrix2.index2x, ref aDifferenceCount, aMaxDifferenceLogCount))
                                {
                                    // index2y is checked only after index2x matches. Field data is
                                    // compared only when both index lists match in count and
                                    // order, because the field comparison pairs values by
                                    // position. Any index mismatch sets only ccIndex.
                                    if (CompareMatrixIndices("index2y", aMatrix1.index2y, aMatrix2.index2y, ref aDifferenceCount, aMaxDifferenceLogCount))
                                    {
                                        //go over all fields and compare data...
                                        foreach (string aFieldName in aSharedFieldNames)
                                        {
                                            // A null from RegisterField is treated as the field
                                            // being absent on that side of the comparison.
                                            TWDField<double>  aField1 = aMatrix1.RegisterField(aFieldName, false);
                                            TWDField<double>  aField2 = aMatrix2.RegisterField(aFieldName, false);

                                            if (aField1 != null && aField2 != null)
                                            {
                                                // The lengths must be equal because
                                                // CompareMatrixFieldsDouble walks field 1 and reads
                                                // field 2 at the same positions.
                                                if (aField1.Data.Length == aField2.Data.Length)
                                                {
                                                    if (!CompareMatrixFieldsDouble(aFieldName, aField1, aField2, aEpsilon, ref aDifferenceCount, aMaxDifferenceLogCount))
                                                    {
                                                        //found a difference in the field data
                                                        aResult |= ccData;
                                                    }
                                                }
                                                else
                                                {
                                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                                        Log.WriteLn($"field {aFieldName} differs in value size: {aField1.Data.Length} <> {aField2.Data.Length}", LogLevel.llWarning, 3);

                                                    aDifferenceCount++;

                                                    aResult |= ccField;
                                                }
                                            }
                                            else
                                            {
                                                // Only a field present on one side is flagged as a
                                                // difference. When both sides return null, nothing
                                                // is counted and no flag is set.
                                                if (aField1 != null && aField2 == null)
                                                {
                                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                                        Log.WriteLn("field " + aFieldName + " found in 1 but not in 2", LogLevel.llNormal, 3);

                                                    aDifferenceCount++;

                                                    aResult |= ccField;
                                                }
                                                if (aField1 == null && aField2 != null)
                                                {
                                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                                        Log.WriteLn("field " + aFieldName + " found in 2 but not in 1", LogLevel.llNormal, 3);

                                                    aDifferenceCount++;

                                                    aResult |= ccField;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        //index2y differs...
                                        aResult |= ccIndex;
                                    }
                                }
                                else
                                {
                                    //index2x differs...
                                    aResult |= ccIndex;
                                }

                            }
                            else
                            {
                                // This float branch follows the same steps as the double branch,
                                // using float matrices and CompareMatrixFieldsFloat.
                                ODMatrix4<float> aMatrix1 = new ODMatrix4<float>(aBin1, float.NaN, aItemName1);
                                ODMatrix4<float> aMatrix2 = new ODMatrix4<float>(aBin2, float.NaN, aItemName2);

                                //make sure all index lists match in count and order
                                if (CompareMatrixIndices("index2x", aMatrix1.index2x, aMatrix2.index2x, ref aDifferenceCount, aMaxDifferenceLogCount))
                                {
                                    if (CompareMatrixIndices("index2y", aMatrix1.index2y, aMatrix2.index2y, ref aDifferenceCount, aMaxDifferenceLogCount))
                                    {
                                        //go over all fields and compare data...
                                        foreach (string aFieldName in aSharedFieldNames)
                                        {
                                            TWDField<float> aField1 = aMatrix1.RegisterField(aFieldName, false);
                                            TWDField<float> aField2 = aMatrix2.RegisterField(aFieldName, false);

                                            if (aField1 != null && aField2 != null)
                                            {
                                                if (aField1.Data.Length == aField2.Data.Length)
                                                {
                                                    if (!CompareMatrixFieldsFloat(aFieldName, aField1, aField2, aEpsilon, ref aDifferenceCount, aMaxDifferenceLogCount))
                                                    {
                                                        //found a difference in the field data
                                                        aResult |= ccData;
                                                    }
                                                }
                                                else
                                                {
                                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                                        Log.WriteLn($"field {aFieldName} differs in value size: {aField1.Data.Length} <> {aField2.Data.Length}", LogLevel.llWarning, 3);

                                                    aDifferenceCount++;

                                                    aResult |= ccField;
                                                }
                                            }
                                            else
                                            {
                                                if (aField1 != null && aField2 == null)
                                                {
                                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                                        Log.WriteLn("field " + aFieldName + " found in 1 but not in 2", LogLevel.llNormal, 3);

                                                    aDifferenceCount++;

                                                    aResult |= ccField;
                                                }
                                                if (aField1 == null && aField2 != null)
                                                {
                                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                                        Log.WriteLn("field " + aFieldName + " found in 2 but not in 1", LogLevel.llNormal, 3);

                                                    aDifferenceCount++;

                                                    aResult |= ccField;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        //index2y differs...
                                        aResult |= ccIndex;
                                    }
                                }
                                else
                                {
                                    //index2x differs...
                                    aResult |= ccIndex;
                                }
                            }
                        }
                        else
                        {
                            // A type mismatch skips all index and data checks. This message
                            // ignores the log limit and does not add to the difference count.
                            Log.WriteLn($"matrix field types differ {aMatrixType1} <> {aMatrixType2}", LogLevel.llWarning, 3);
                            aResult |= ccField;
                        }
                        break;
                    }
            }
            // Reports the difference count minus the limit. For example, 30 differences with the
            // default limit of 25 report 5.
            if (aDifferenceCount > aMaxDifferenceLogCount)
                Log.WriteLn($"... suppressed {(aDifferenceCount - aMaxDifferenceLogCount)} difference", LogLevel.llNormal, 3);

            return aResult;
        }

        /// <summary>
        /// Compares two index lists position by position and returns false on any mismatch. Every
        /// mismatching position adds to the count. Two empty lists count as equal.
        /// </summary>
        public static bool CompareMatrixIndices(string aName, List<int> aIndex1, List<int> aIndex2, ref int aDifferenceCount, int aMaxDifferenceLogCount)
        {
            bool aResult = true;
            if (aIndex1.Count == aIndex2.Count)
            {
                for (int a = 0; a < aIndex1.Count; a++)
                {
                    if (aIndex1[a] != aIndex2[a])
                    {
                        if (aDifferenceCount <= aMaxDifferenceLogCount)
                            Log.WriteLn($"{aName} differ on index {a}: {aIndex1[a]} <> {aIndex2[a]}", LogLevel.llWarning, 3);

                        aDifferenceCount++;

                        aResult = false;
                    }
                }
            }
            else
            {
                // When the counts differ, no elements are compared. This message is written
                // regardless of the log limit and does not add to the count.
                Log.WriteLn($"{aName} differ in count: {aIndex1.Count} <> {aIndex2.Count}", LogLevel.llWarning, 3);
                aResult = false;
            }
            return aResult;
        }

        /// <summary>
        /// The caller must ensure both fields have the same length, since only field 1's length
        /// bounds the loop.
        /// </summary>
        public static bool CompareMatrixFieldsDouble(string aName, TWDField<double> aField1, TWDField<double> aField2, double aEpsilon, ref int aDifferenceCount, int aMaxDifferenceLogCount)
        {
            bool aResult = true;
            // The loop does not stop at the first difference, so every differing position is
            // counted.
            for (int a = 0; a < aField1.Data.Length; a++)
            {
                double aData1 = aField1.Data[a];
                double aData2 = aField2.Data[a];

                // Values that are NaN on both sides count as equal. A NaN on only one side is
                // always a difference.
                if (!AboutEqual(aData1, aData2, aEpsilon, out double aMaxDifference, out double aFoundEpsilon))
                {
                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                        Log.WriteLn($"{aName} differs in value @ {a}: {aData1} <> {aData2} ({Math.Abs(aData2 - aData1)} > {aMaxDifference}, eps: {aFoundEpsilon} > {aEpsilon})", LogLevel.llNormal, 3);

                    aDifferenceCount++;

                    aResult = false;
                }
            }

            return aResult;
        }

        /// <summary>
        /// Each float is widened to double and checked with the double overload of AboutEqual, so
        /// the tolerance is applied in double arithmetic. The difference written to the log is
        /// still computed in float.
        /// </summary>
        public static bool CompareMatrixFieldsFloat(string aName, TWDField<float> aField1, TWDField<float> aField2, double aEpsilon, ref int aDifferenceCount, int aMaxDifferenceLogCount)
        {
            bool aResult = true;
            for (int a = 0; a < aField1.Data.Length; a++)
            {
                float aData1 = aField1.Data[a];
                float aData2 = aField2.Data[a];

                if (!AboutEqual((double)aData1, (double)aData2, aEpsilon, out double aMaxDifference, out double aFoundEpsilon))
                {
                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                        Log.WriteLn($"{aName} differs in value @ {a}: {aData1} <> {aData2} ({Math.Abs(aData2 - aData1)} > {aMaxDifference}, eps: {aFoundEpsilon} > {aEpsilon})", LogLevel.llNormal, 3);

                    aDifferenceCount++;

                    aResult = false;
                }
            }

            return aResult;
        }

        /// <summary>
        /// Compares the shared fields of two rows and returns true when every field matches. The
        /// runtime type of the row-1 value picks the comparison, and the row-2 value must have
        /// exactly the same type or a type difference is counted. Ints, strings and Guids must
        /// match exactly; doubles and floats use the relative tolerance.
        /// </summary>
        public static bool CompareRows(Guid aID, DataRow aRow1, DataRow aRow2, List<string> aSharedFieldNames, double aEpsilon, ref int aDifferenceCount, int aMaxDifferenceLogCount)
        {
            bool aAllOK = true;

            foreach (string aName in aSharedFieldNames)
            {
                //1 and 2 both exist, check these fields match otherwise log...
                object aData1 = aRow1[aName];
                object aData2 = aRow2[aName];

                if (aData1 != null)
                {
                    if (aData2 != null)
                    {
                        // Type patterns are tried in order, int first, and the first one that
                        // matches decides how the two values are compared.
                        if (aData1 is int aInt1)
                        {
                            if (aData2 is int aInt2)
                            {
                                if (aInt1 != aInt2)
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                        Log.WriteLn($"{aID}: {aName} int differs in value: {aInt1} <> {aInt2} ({aInt2 - aInt1})", LogLevel.llNormal, 3);

                                    aDifferenceCount++;

                                    aAllOK = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    Log.WriteLn($"{aID}: {aName} int differs in type {aInt1} <> {aData2.GetType().Name}", LogLevel.llNormal, 3);

                                aDifferenceCount++;

                                aAllOK = false;
                            }
                        }
                        else if (aData1 is double aDouble1)
                        {
                            if (aData2 is double aDouble2)
                            {
                                if (!AboutEqual(aDouble1, aDouble2, aEpsilon, out double aMaxDifference, out double aFoundEpsilon))
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                        Log.WriteLn($"{aID}: {aName} double differs in value: {aDouble1} <> {aDouble2} ({Math.Abs(aDouble2 - aDouble1)} > {aMaxDifference}, eps: {aFoundEpsilon} > {aEpsilon})", LogLevel.llNormal, 3);

                                    aDifferenceCount++;
                                    aAllOK = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    Log.WriteLn($"{aID}: {aName} double differs in type {aDouble1} <> {aData2.GetType().Name}", LogLevel.llNormal, 3);

                                aDifferenceCount++;
                                aAllOK = false;
                            }
                        }
                        else if (aData1 is float aFloat1)
                        {
                            if (aData2 is float aFloat2)
                            {
                                // Uses the float overload of AboutEqual, with the epsilon narrowed
                                // to float, so the arithmetic runs in float precision.
                                if (!AboutEqual(aFloat1, aFloat2, (float)aEpsilon, out float aMaxDifference, out double aFoundEpsilon))
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                        Log.WriteLn($"{aID}: {aName} float differs in value: {aFloat1} <> {aFloat2} ({Math.Abs(aFloat2 - aFloat1)} > {aMaxDifference}, eps: {aFoundEpsilon} > {aEpsilon})", LogLevel.llNormal, 3);

                                    aDifferenceCount++;
                                    aAllOK = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    Log.WriteLn($"{aID}: {aName} float differs in type {aFloat1} <> {aData2.GetType().Name}", LogLevel.llNormal, 3);

                                aDifferenceCount++;
                                aAllOK = false;
                            }
                        }
                        else if (aData1 is string aString1)
                        {
                            if (aData2 is string aString2)
                            {
                                if (aString1 != aString2)
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                        Log.WriteLn($"{aID}: {aName} string differs in value: {aString1} <> {aString2}", LogLevel.llNormal, 3);

                                    aDifferenceCount++;
                                    aAllOK = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    Log.WriteLn($"{aID}: {aName} string differs in type {aString1} <> {aData2.GetType().Name}", LogLevel.llNormal, 3);

                                aDifferenceCount++;
                                aAllOK = false;
                            }
                        }
                        else if (aData1 is Guid aGUID1)
                        {
                            if (aData2 is Guid aGUID2)
                            {
                                if (!aGUID1.Equals(aGUID2))
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                        Log.WriteLn($"{aID}: {aName} guid differs in value: {aGUID1} <> {aGUID2}", LogLevel.llNormal, 3);

                                    aDifferenceCount++;
                                    aAllOK = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    Log.WriteLn($"{aID}: {aName} guid differs in type {aGUID1} <> {aData2.GetType().Name}", LogLevel.llNormal, 3);

                                aDifferenceCount++;
                                aAllOK = false;
                            }
                        }
                        else if (aData1 is TWDGeometry aTWDGeometry1)
                        {
                            if (aData2 is TWDGeometry aTWDGeometry2)
                            {
                                // Geometries, and palettes below, are compared by their GetJSON
                                // text, so any textual difference counts even if the shapes might
                                // be considered equal.
                                if (aTWDGeometry1.GetJSON() != aTWDGeometry2.GetJSON())
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                        Log.WriteLn($"{aID}: {aName} TWDGeometry differs in value: {aTWDGeometry1.GetJSON()} <> {aTWDGeometry2.GetJSON()}", LogLevel.llNormal, 3);

                                    aDifferenceCount++;
                                    aAllOK = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    Log.WriteLn($"{aID}: {aName} TWDGeometry differs in type {aTWDGeometry1.GetJSON()} <> {aData2.GetType().Name}", LogLevel.llNormal, 3);

                                aDifferenceCount++;
                                aAllOK = false;
                            }
                        }
                        else if (aData1 is TWDPalette aTWDPalette1)
                        {
                            if (aData2 is TWDPalette aTWDPalette2)
                            {
                                //compare palettes by their JSON strings
                                if (aTWDPalette1.GetJSON() != aTWDPalette2.GetJSON())
                                {
                                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                                        Log.WriteLn($"{aID}: {aName} TWDPalette differs in value: {aTWDPalette1.GetJSON()} <> {aTWDPalette2.GetJSON()}", LogLevel.llNormal, 3);

                                    aDifferenceCount++;
                                    aAllOK = false;
                                }
                            }
                            else
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    Log.WriteLn($"{aID}: {aName} TWDPalette differs in type {aTWDPalette1.GetJSON()} <> {aData2.GetType().Name}", LogLevel.llNormal, 3);

                                aDifferenceCount++;
                                aAllOK = false;
                            }
                        }
                        else if (aData1 is DBNull)
                        {
                            // Two DBNull values match. When row 1 holds a value and row 2 holds
                            // DBNull, the difference is caught by the type branch of the row-1
                            // value instead of here.
                            if (!(aData2 is DBNull))
                            {
                                if (aDifferenceCount <= aMaxDifferenceLogCount)
                                    Log.WriteLn($"{aID}: {aName} DBNull differs in type {aData1.GetType().Name} <> {aData2.GetType().Name}", LogLevel.llNormal, 3);

                                aDifferenceCount++;
                                aAllOK = false;
                            }
                        }
                        else
                        {
                            // A value of a type not listed above always counts as a difference,
                            // even when both rows hold the same value. It is logged at error
                            // level.
                            if (aDifferenceCount <= aMaxDifferenceLogCount)
                                Log.WriteLn($"{aID}: {aName} cannot parse type {aData1.GetType().Name} ({aData2.GetType().Name})", LogLevel.llError, 0);

                            aDifferenceCount++;
                            aAllOK = false;
                        }
                    }
                    else
                    {
                        // These null branches check for a missing value object; a DBNull value is
                        // not null and is handled by the DBNull branch above.
                        if (aDifferenceCount <= aMaxDifferenceLogCount)
                            Log.WriteLn($"{aID}: {aName} not found in 2", LogLevel.llNormal, 3);

                        aDifferenceCount++;
                        aAllOK = false;
                    }
                }
                else if (aData2 != null)
                {
                    if (aDifferenceCount <= aMaxDifferenceLogCount)
                        Log.WriteLn($"{aID}: {aName} not found in 1", LogLevel.llNormal, 3);

                    aDifferenceCount++;
                    aAllOK = false;
                }
            }

            return aAllOK;
        }

        /// <summary>
        /// Relative comparison: two values are equal when |x - y| is at most max(|x|, |y|) *
        /// aEpsilon. For example, 2.0 and 2.000001 differ by 1e-6, within the allowance of about
        /// 2e-6, so they are equal. Any non-zero value compared with 0 differs for an epsilon below
        /// 1, because the difference then equals the larger magnitude. aMaxDifference returns the
        /// allowed difference and aFoundEpsilon the observed relative difference; both are used
        /// only for logging.
        /// </summary>
        public static bool AboutEqual(double x, double y, double aEpsilon, out double aMaxDifference, out double aFoundEpsilon)
        {
            // NaN never equals itself with ==, so it is handled first. Two NaNs count as equal; a
            // single NaN is unequal, and both outputs are set to infinity.
            if (double.IsNaN(x) || double.IsNaN(y))
            {
                if (double.IsNaN(x) && double.IsNaN(y))
                {
                    aMaxDifference = 0.0;
                    aFoundEpsilon = 0.0;
                    return true;
                }
                aMaxDifference = double.PositiveInfinity;
                aFoundEpsilon = double.PositiveInfinity;
                return false;
            }
            // Values that are exactly equal skip the division and return true, with NaN as the
            // found epsilon.
            if (x != y)
            {
                double aMax = Math.Max(Math.Abs(x), Math.Abs(y));
                double aDiff = Math.Abs(x - y);
                aMaxDifference = aMax * aEpsilon;
                aFoundEpsilon = (aMax > 0.0) ? (aDiff / aMax) : double.NaN;
                return aDiff <= aMaxDifference;
            }
            aFoundEpsilon = double.NaN;
            aMaxDifference = 0.0;
            return true;
        }

        /// <summary>
        /// The same rule as the double overload, but computed in float precision. The relative
        /// difference is widened to double for the out value.
        /// </summary>
        public static bool AboutEqual(float x, float y, float aEpsilon, out float aMaxDifference, out double aFoundEpsilon)
        {
            if (Single.IsNaN(x) || Single.IsNaN(y))
            {
                if (Single.IsNaN(x) && Single.IsNaN(y))
                {
                    aMaxDifference = 0.0f;
                    aFoundEpsilon = 0.0;
                    return true;
                }
                aMaxDifference = float.PositiveInfinity;
                aFoundEpsilon = double.PositiveInfinity;
                return false;
            }
            if (x != y)
            {
                float aMax = Math.Max(Math.Abs(x), Math.Abs(y));
                float aDiff = Math.Abs(x - y);
                aMaxDifference = aMax * aEpsilon;
                aFoundEpsilon = (aMax > 0.0) ? (aDiff / aMax) : double.NaN;
                return aDiff <= aMaxDifference;
            }
            aFoundEpsilon = double.NaN;
            aMaxDifference = 0.0f;
            return true;
        }



        /// <summary>
        /// Reads both schemas, matches entries by key, and returns false on any read failure, on
        /// any entry found in only one schema, or on any shared entry whose type or options differ
        /// (and whose key differs, when aCheckKeys is set). A read failure does not stop the
        /// method; the rest runs on whatever was read. aSharedFieldNames receives the names of
        /// matching entries that pass the optional aCheckFieldNames filter.
        /// </summary>
        public static bool CompareSchemas(TConnection aConnection1, string aItemName1, TConnection aConnection2, string aItemName2, bool aCheckKeys, HashSet<string> aCheckFieldNames, out List<string> aSharedFieldNames, out bool aAllFields)
        {
            bool result = true;
            aAllFields = true;

            aSharedFieldNames = new List<string>();
            Dictionary<string, TWDSchemaEntry> Schema1 = new Dictionary<string, TWDSchemaEntry>();
            // A failed read also sets aAllFields to false. A read failure on one side then reports
            // every entry of the other side as missing.
            if (!IMB5ProtocolWorld.SchemaRead(aConnection1, aItemName1, Schema1))
            {
                Log.WriteLn("Could not read schema for 1", LogLevel.llError);
                aAllFields = false;
                result = false;
            }

            Dictionary<string, TWDSchemaEntry> Schema2 = new Dictionary<string, TWDSchemaEntry>();
            if (!IMB5ProtocolWorld.SchemaRead(aConnection2, aItemName2, Schema2))
            {
                Log.WriteLn("Could not read schema for 2", LogLevel.llError);
                aAllFields = false;
                result = false;
            }

            // Each key of schema 1 is found by a linear scan of schema 2 using ordinal string
            // equality.
            foreach (KeyValuePair<string, TWDSchemaEntry> pair1 in Schema1)
            {
                //find same name
                bool found = false;
                foreach (KeyValuePair<string, TWDSchemaEntry> pair2 in Schema2)
                {
                    if (pair1.Key.Equals(pair2.Key))
                    {
                        bool same = true;

                        if (!pair1.Value.type.Equals(pair2.Value.type))
                        {
                            Log.WriteLn($"schema {pair1.Key} type differs: {pair1.Value.type} <> {pair2.Value.type}", LogLevel.llNormal, 3);
                            same = false;
                        }
                        if (!pair1.Value.options.Equals(pair2.Value.options))
                        {
                            Log.WriteLn($"schema {pair1.Key} options differ: {pair1.Value.options} <> {pair2.Value.options}", LogLevel.llNormal, 3);
                            same = false;
                        }
                        // The key property is compared only when aCheckKeys is set.
                        if (aCheckKeys && (pair1.Value.key != pair2.Value.key))
                        {
                            Log.WriteLn($"schema {pair1.Key} key differs: {pair1.Value.key} <> {pair2.Value.key}", LogLevel.llNormal, 3);
                            same = false;
                        }
                        if (same)
                        {
                            // A null or empty filter keeps every matching field. Otherwise the
                            // entry name is lowercased before the lookup, so the filter set must
                            // hold lowercase names. The entry's name property is added to the
                            // list, not the dictionary key.
                            if (aCheckFieldNames == null || aCheckFieldNames.Count == 0 || aCheckFieldNames.Contains(pair1.Value.name.ToLower()))
                                aSharedFieldNames.Add(pair1.Value.name);
                        }
                        else
                        {
                            result = false;
                            aAllFields = false;
                        }
                        found = true;
                        break;
                    }
                }
                // A field found only in schema 1 makes the result false but leaves aAllFields
                // unchanged.
                if (!found)
                {
                    Log.WriteLn($"schema {pair1.Key} NOT in {aConnection2.RemoteURI()} - {aItemName2}", LogLevel.llNormal, 3);
                    result = false;
                }
            }

            // This pass only reports keys of schema 2 missing from schema 1; shared keys were
            // already checked above.
            foreach (KeyValuePair<string, TWDSchemaEntry> pair2 in Schema2)
            {
                //find same name
                bool found = false;
                foreach (KeyValuePair<string, TWDSchemaEntry> pair1 in Schema1)
                {
                    if (pair2.Key.Equals(pair1.Key))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    Log.WriteLn($"schema {pair2.Key} NOT in {aConnection1.RemoteURI()} - {aItemName1}", LogLevel.llNormal, 3);
                    result = false;
                }
            }

            // Remove drops only the first empty name in the list.
            aSharedFieldNames.Remove("");
            // Sorting with the default comparer makes the fields be compared and logged in a fixed
            // order.
            aSharedFieldNames.Sort();
            return result;
        }
    }
}
