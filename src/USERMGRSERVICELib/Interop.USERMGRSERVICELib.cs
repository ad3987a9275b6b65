/*
 * Declares two dual COM-imported interfaces, each derived from an earlier numbered interface. One
 * reads properties of the active user. The other checks that user's right on a company and looks
 * up a company ID by name. Each member carries the dispatch ID that late-bound callers use, and
 * warning 1591 is suppressed for the undocumented members.
 */
#pragma warning disable 1591

namespace USERMGRSERVICELib
{
    /// <summary>
    /// The interface represents read only access to the properties of the current active user.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.GuidAttribute("62180EE2-A9EB-479F-A5A5-4A774CA00468")]
    [System.Runtime.InteropServices.ComImport()]
    public interface ILxActiveUser4 : USERMGRSERVICELib.ILxActiveUser3
    {
        
        #region Methods and Properties
        
        /// <summary>
        /// The supervisor flag comes back through the ref int argument rather than a return value,
        /// so callers pass a variable to receive it.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        void isSupervisor(ref int bIsSupervisor);
        
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.I4)]
        [System.Runtime.InteropServices.DispIdAttribute(21)]
        int getGroupID();
        
        /// <summary>
        /// The property and its getter share DispId 34, so property access and the get call map to
        /// one dispatch member.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(34)]
        int ID
        {
            [System.Runtime.InteropServices.DispIdAttribute(34)]
            get;
        }
        #endregion
    }

    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.GuidAttribute("0FB9BCD8-5F67-4786-92BD-FD568D0658FC")]
    [System.Runtime.InteropServices.ComImport()]
    public interface ILxUMAgent4 : USERMGRSERVICELib.ILxUMAgent3
    {
        
        #region Methods and Properties
        
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.I4)]
        [System.Runtime.InteropServices.DispIdAttribute(32)]
        int hasActiveUserRightOnCompany([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.I4)] int lCompanyID);
        
        /// <summary>
        /// The company name is passed in as a BSTR, and the ID comes back as a 32-bit integer, the
        /// same type that hasActiveUserRightOnCompany takes.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.I4)]
        [System.Runtime.InteropServices.DispIdAttribute(33)]
        int getCompanyIdByName([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrCompany);
        #endregion
    }
}
#pragma warning restore 1591
