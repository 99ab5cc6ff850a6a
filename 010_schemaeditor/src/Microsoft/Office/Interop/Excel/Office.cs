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
        /// Reserves vtable slots for the members before the indexer, so the declared members line
        /// up with the COM layout.
        /// </summary>
        void _VtblGap1_4();

        /// <summary>
        /// DispId 0 makes this the default member, so a list object can be fetched by index or
        /// name.
        /// </summary>
        [IndexerName("_Default")]
        [DispId(0)]
        ListObject this[[MarshalAs(UnmanagedType.Struct), In] object Index] { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(0)][return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// Reserves slots between the indexer and Count.
        /// </summary>
        void _VtblGap2_2();

        [DispId(118)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(118)] get; }

        /// <summary>
        /// Optional arguments may be left out. SourceType defaults to a range source and headers
        /// default to a guess.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(181)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ListObject AddEx([In] XlListObjectSourceType SourceType = XlListObjectSourceType.xlSrcRange, [MarshalAs(UnmanagedType.Struct), In, Optional] object Source, [MarshalAs(UnmanagedType.Struct), In, Optional] object LinkSource, [In] XlYesNoGuess XlListObjectHasHeaders = XlYesNoGuess.xlGuess, [MarshalAs(UnmanagedType.Struct), In, Optional] object Destination, [MarshalAs(UnmanagedType.Struct), In, Optional] object TableStyleName);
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
        /// Reserves the slots before Resize so its position matches the COM interface.
        /// </summary>
        void _VtblGap1_9();

        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(256)]
        void Resize([MarshalAs(UnmanagedType.Interface), In] Range Range);

        /// <summary>
        /// DispId 0 together with DefaultMember makes this the value read when the object is used
        /// without a member name.
        /// </summary>
        [DispId(0)]
        string _Default { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }
    }
}
