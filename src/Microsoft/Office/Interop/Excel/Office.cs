/*
 * Declares a slice of the Excel COM object model (tables, workbook, sheets, worksheet and range)
 * as IDispatch interfaces marked for type equivalence, so calls are matched to Excel's objects at
 * run time by GUID and DispId. A workbook gives Sheets collections. A worksheet gives Ranges for
 * its cells, columns and used area, and a ListObjects collection of tables that can be resized to
 * a Range. Members typed dynamic are bound only when called. The enums carry Excel's own constants
 * for AddEx, Insert, Delete and Find.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary />
    [ComImport]
    [Guid("00024470-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface ListObjects : IEnumerable
    {
        /// <summary>
        /// Holds the place of interface slots that are not declared here, so the members after it
        /// keep their positions in the COM vtable; removing it would shift every later member.
        /// </summary>
        void _VtblGap1_4();

        /// <summary>
        /// Default member: one table, looked up by an Index passed to Excel as a VARIANT.
        /// </summary>
        [IndexerName("_Default")]
        [DispId(0)]
        ListObject this[[MarshalAs(UnmanagedType.Struct), In] object Index] { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(0)][return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// A further placeholder for undeclared slots between the indexer and Count, kept for the
        /// same reason.
        /// </summary>
        void _VtblGap2_2();

        [DispId(118)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(118)] get; }

        /// <summary>
        /// Creates a table. Omitted object arguments go to Excel as missing; SourceType defaults to
        /// a range source, and the header flag defaults to letting Excel guess.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(181)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ListObject AddEx([In, Optional, DefaultParameterValue(XlListObjectSourceType.xlSrcRange)] XlListObjectSourceType SourceType, [MarshalAs(UnmanagedType.Struct), In, Optional] object Source, [MarshalAs(UnmanagedType.Struct), In, Optional] object LinkSource, [In, Optional, DefaultParameterValue(XlYesNoGuess.xlGuess)] XlYesNoGuess XlListObjectHasHeaders, [MarshalAs(UnmanagedType.Struct), In, Optional] object Destination, [MarshalAs(UnmanagedType.Struct), In, Optional] object TableStyleName);
    }

    /// <summary />
    [ComImport]
    [Guid("00024471-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    [DefaultMember("_Default")]
    public interface ListObject
    {
        /// <summary>
        /// Placeholder for the undeclared slots ahead of Resize; without it Resize would land on
        /// the wrong slot.
        /// </summary>
        void _VtblGap1_9();

        /// <summary>
        /// Changes the table's extent to the range given.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(256)]
        void Resize([MarshalAs(UnmanagedType.Interface), In] Range Range);

        /// <summary>
        /// DefaultMember names this string as the member read when the table object itself is used
        /// as a value.
        /// </summary>
        [DispId(0)]
        string _Default { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    /// <summary>
    /// A workbook: its worksheets and all its sheets.
    /// </summary>
    [ComImport]
    [Guid("000208DA-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface Workbook
    {
        [DispId(494)]
        Sheets Worksheets { get; }

        [DispId(485)]
        Sheets Sheets { get; }
    }

    /// <summary>
    /// The sheets of a workbook, by index (from 1) or name.
    /// </summary>
    [ComImport]
    [Guid("000208D7-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface Sheets : IEnumerable
    {
        [DispId(118)]
        int Count { get; }

        /// <summary>
        /// The result is dynamic, so a member name used on it is checked only at run time and a
        /// wrong name fails there.
        /// </summary>
        [IndexerName("_Default")]
        [DispId(0)]
        dynamic this[object Index] { get; }

        /// <summary>
        /// Adds a sheet before or after the sheet given (Type.Missing for neither).
        /// </summary>
        [DispId(181)]
        dynamic Add(object Before, object After, object Count, object Type);
    }

    /// <summary>
    /// A worksheet: its name, cells, rows and columns, tables and the range in use.
    /// </summary>
    [ComImport]
    [Guid("000208D8-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface Worksheet
    {
        /// <summary>
        /// Setting Name renames the sheet in Excel.
        /// </summary>
        [DispId(110)]
        string Name { get; set; }

        [DispId(304)]
        void Activate();

        [DispId(238)]
        Range Cells { get; }

        [DispId(241)]
        Range Columns { get; }

        [DispId(2259)]
        ListObjects ListObjects { get; }

        /// <summary>
        /// The block Excel counts as in use; its Row and Column give its top-left corner, so it
        /// need not start at A1.
        /// </summary>
        [DispId(412)]
        Range UsedRange { get; }
    }

    /// <summary>
    /// A range of cells; indexed by row and column it gives a cell.
    /// </summary>
    [ComImport]
    [Guid("00020846-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface Range : IEnumerable
    {
        /// <summary>
        /// Cell at RowIndex and ColumnIndex, both counted from 1 and relative to this range's
        /// top-left cell.
        /// </summary>
        [IndexerName("_Default")]
        [DispId(0)]
        dynamic this[object RowIndex, object ColumnIndex] { get; set; }

        /// <summary>
        /// For a single cell this is its value; for a block of cells Excel returns a
        /// two-dimensional array.
        /// </summary>
        [DispId(6)]
        dynamic Value { get; set; }

        /// <summary>
        /// Number of the range's first row on the sheet, counted from 1.
        /// </summary>
        [DispId(257)]
        int Row { get; }

        [DispId(240)]
        int Column { get; }

        [DispId(258)]
        Range Rows { get; }

        [DispId(241)]
        Range Columns { get; }

        /// <summary>
        /// The range from cell Cell1 to Cell2, e.g. "A2" to "A200".
        /// </summary>
        [DispId(197)]
        Range get_Range(object Cell1, object Cell2);

        /// <summary>
        /// Shift takes an XlInsertShiftDirection value passed as object.
        /// </summary>
        [DispId(252)]
        dynamic Insert(object Shift, object CopyOrigin);

        /// <summary>
        /// Shift takes XlDeleteShiftDirection.xlShiftUp so the cells below move up into the gap.
        /// </summary>
        [DispId(117)]
        dynamic Delete(object Shift);

        /// <summary>
        /// The first cell that holds What; null when none does.
        /// </summary>
        [DispId(398)]
        Range Find(object What, object After, object LookIn, object LookAt, object SearchOrder, XlSearchDirection SearchDirection, object MatchCase, object MatchByte, object SearchFormat);

        /// <summary>
        /// Sizes the rows or columns of the range to fit their contents.
        /// </summary>
        [DispId(237)]
        dynamic AutoFit();
    }

    /// <summary>
    /// These enums each hold a few of Excel's constants. The numbers are sent to Excel unchanged,
    /// so they must keep these exact values.
    /// </summary>
    public enum XlListObjectSourceType
    {
        xlSrcRange = 1
    }

    public enum XlYesNoGuess
    {
        xlGuess = 0,
        xlYes = 1
    }

    /// <summary>
    /// Negative values are Excel's codes for the shift directions; a different number would make
    /// Insert shift the wrong way or fail.
    /// </summary>
    public enum XlInsertShiftDirection
    {
        xlShiftDown = -4121,
        xlShiftToRight = -4161
    }

    public enum XlDeleteShiftDirection
    {
        xlShiftUp = -4162
    }

    public enum XlLookAt
    {
        xlWhole = 1
    }

    public enum XlSearchDirection
    {
        xlNext = 1
    }
}
