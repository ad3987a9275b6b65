/*
 * Declares a dual COM-imported database-manager interface whose members are reached by dispatch
 * ID; they return objects as IDispatch pointers, and company data as a 32-bit integer and a BSTR.
 * Warning 1591 is suppressed because the members have no XML documentation.
 */
#pragma warning disable 1591

namespace LXBASELib
{
    /// <summary>
    /// The interface represents access to the database.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.GuidAttribute("8A9A235D-381A-41B4-B01C-C6597643C018")]
    [System.Runtime.InteropServices.ComImport()]
    public interface ILXDBManager2 : LXBASELib.ILXDBManager
    {
        
        #region Methods and Properties
        
        [System.Runtime.InteropServices.DispIdAttribute(5)]
        object GlobalDatabase
        {
            // The result is marshaled as an IDispatch pointer, so callers get a late-bindable COM
            // object typed only as object.
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
            [System.Runtime.InteropServices.DispIdAttribute(5)]
            get;
        }
        
        [System.Runtime.InteropServices.DispIdAttribute(20)]
        object ActiveUser
        {
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
            [System.Runtime.InteropServices.DispIdAttribute(20)]
            get;
        }
        
        /// <summary>
        /// The I4 and BStr markers fix the native types of these results, while 57 and 61 are the
        /// dispatch IDs used by late-bound callers.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.I4)]
        [System.Runtime.InteropServices.DispIdAttribute(57)]
        int GetOwnCompanyID();
        
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.InteropServices.DispIdAttribute(61)]
        string GetOwnCompanyName();
        #endregion
    }
}

#pragma warning restore 1591
