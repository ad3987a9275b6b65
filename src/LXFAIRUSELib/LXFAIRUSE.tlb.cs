/*
 * Declares the IFairUse8 and IFairUse9 COM interfaces so managed code can call a COM object
 * through them. Each method is bound by its DispId and marshals its strings as BSTRs, and
 * IFairUse9 extends IFairUse8, which extends IFairUse7.
 */
namespace LXFAIRUSELib
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The Guid is the interface ID used when the COM object is queried; with TypeIdentifier and
    /// ComImport, the runtime matches this type to other declarations with the same Guid rather
    /// than by assembly.
    /// </summary>
    [Guid("C9752E12-B4D0-4D89-B153-DB516EF0CCA1"), TypeIdentifier]
    [ComImport]
    public interface IFairUse8 : IFairUse7
    {

        /// <summary>
        /// InternalCall leaves the body to the runtime, which forwards the call to the COM object.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        void SetEnvironment([In, MarshalAs(UnmanagedType.BStr)] string bstrProductID, [In, MarshalAs(UnmanagedType.BStr)] string bstrDataPath);
        [DispId(5), MethodImpl(MethodImplOptions.InternalCall)]
        int ValidateSerialNr([In, MarshalAs(UnmanagedType.BStr)] string bstrSerialNr);
        [DispId(7), MethodImpl(MethodImplOptions.InternalCall)]
        void SaveSerialNr();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x1b)]
        void ReplaceSerialNr([In, MarshalAs(UnmanagedType.BStr)] string bstrOldSerialNr);
        /// <summary>
        /// The result is a COM interface pointer, wrapped as SerialNumberInfo, not a string.
        /// </summary>
        [DispId(0x23), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        SerialNumberInfo GetSerialNrInfo([MarshalAs(UnmanagedType.BStr)] string bstrSerialNr);
    }
    
    [Guid("D4D852AC-A58C-4A4F-BDB6-5D56EE64DDF5"), TypeIdentifier]
    [ComImport]
    public interface IFairUse9 : IFairUse8
    {

        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        void StartModule([In, MarshalAs(UnmanagedType.BStr)] string bstrStartKey);
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        void SetXMLOptions([In, MarshalAs(UnmanagedType.BStr)] string bstrXMLOptions);
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetProductID();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        void SetEnvironment([In, MarshalAs(UnmanagedType.BStr)] string bstrProductID, [In, MarshalAs(UnmanagedType.BStr)] string bstrDataPath);
        [DispId(13), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetSerialNrList();
        /// <summary>
        /// Passes a version year in and gets back an int result plus two more ints through the out
        /// parameters.
        /// </summary>
        [DispId(0x22), MethodImpl(MethodImplOptions.InternalCall)]
        int GetMaxUser([In] int lVersionYear, out int plDefaultUser, out int plDaysLeft);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x31)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetProductIdList();
    }
}
