namespace ExternDasiMethodsLib
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Provides a dual-interface COM callable object for external Dasi methods.
    /// </summary>
    [ComImport]
    [Guid("405588AC-2B03-45C9-8CCF-53EA4D0978DC")]
    [TypeIdentifier]
    public interface IExternDasiMethods
    {
        /// <summary>
        /// Gets or sets the application.
        /// </summary>
        /// <value>The application.</value>
        [DispId(101)]
        object Application
        {
            // These accessors are never run as managed code; calls go through COM to the object.
            // DispId and member order must match the type library, or late-bound and vtable calls
            // reach the wrong member.
            [MethodImpl(MethodImplOptions.InternalCall), DispId(101)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(101)]
            [param: In, MarshalAs(UnmanagedType.IDispatch)]
            set;
        }

        /// <summary>
        /// Gets or sets the parent.
        /// </summary>
        /// <value>The parent.</value>
        [DispId(102)]
        object Parent
        {
            // Same marshalling as Application; DispId 102 must stay stable for script callers.
            [MethodImpl(MethodImplOptions.InternalCall), DispId(102)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(102)]
            [param: In, MarshalAs(UnmanagedType.IDispatch)]
            set;
        }

        /// <summary>
        /// Gets the param.
        /// </summary>
        /// <param name="vtWhat">The vt what.</param>
        /// <returns>The result of the get param call.</returns>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1610743812)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetParam([In, MarshalAs(UnmanagedType.Struct)] object vtWhat);

        /// <summary>
        /// Sets the param.
        /// </summary>
        /// <param name="vtWhat">The vt what.</param>
        /// <param name="vtValue">The vt value.</param>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1610743813)]
        void SetParam([In, MarshalAs(UnmanagedType.Struct)] object vtWhat, [In, MarshalAs(UnmanagedType.Struct)] object vtValue);

        /// <summary>
        /// Does the action.
        /// </summary>
        /// <param name="lActionTyp">The l action typ.</param>
        /// <param name="bstrDasiPath">The BSTR dasi path.</param>
        /// <param name="lAppID">The l app ID.</param>
        /// <param name="lFirmaID">The l firma ID.</param>
        /// <param name="vtParam">The vt param.</param>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1610743814)]
        void DoAction([In] int lActionTyp, [In, MarshalAs(UnmanagedType.BStr)] string bstrDasiPath, [In] int lAppID, [In] int lFirmaID, [In, MarshalAs(UnmanagedType.Struct)] object vtParam);

        /// <summary>
        /// Gets the status.
        /// </summary>
        /// <returns>The result of the status call.</returns>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1610743815)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetStatus();
    }

    /// <summary>
    /// Provides additional parameter properties for the dual-interface COM callable object for external Dasi methods.
    /// </summary>
    [ComImport]
    [Guid("39477606-FDF2-419D-8F60-E60AF52D1F95")]
    [TypeIdentifier]
    public interface IExternDasiMethods2 : IExternDasiMethods
    {
        /// <summary>
        /// Gets or sets the application.
        /// </summary>
        /// <value>The application.</value>
        [DispId(101)]
        new object Application
        {
            // COM interfaces do not inherit vtable slots the way .NET does, so every base member
            // is declared again with "new" in the same order. Dropping or reordering one shifts
            // all later slots.
            [MethodImpl(MethodImplOptions.InternalCall), DispId(101)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(101)]
            [param: In, MarshalAs(UnmanagedType.IDispatch)]
            set;
        }

        /// <summary>
        /// Gets or sets the parent.
        /// </summary>
        /// <value>The parent.</value>
        [DispId(102)]
        new object Parent
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(102)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(102)]
            [param: In, MarshalAs(UnmanagedType.IDispatch)]
            set;
        }

        /// <summary>
        /// Gets the param.
        /// </summary>
        /// <param name="vtWhat">The vt what.</param>
        /// <returns>The result of the get param call.</returns>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1610743812)]
        [return: MarshalAs(UnmanagedType.Struct)]
        new object GetParam([In, MarshalAs(UnmanagedType.Struct)] object vtWhat);

        /// <summary>
        /// Sets the param.
        /// </summary>
        /// <param name="vtWhat">The vt what.</param>
        /// <param name="vtValue">The vt value.</param>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1610743813)]
        new void SetParam([In, MarshalAs(UnmanagedType.Struct)] object vtWhat, [In, MarshalAs(UnmanagedType.Struct)] object vtValue);

        /// <summary>
        /// Does the action.
        /// </summary>
        /// <param name="lActionTyp">The l action typ.</param>
        /// <param name="bstrDasiPath">The BSTR dasi path.</param>
        /// <param name="lAppID">The l app ID.</param>
        /// <param name="lFirmaID">The l firma ID.</param>
        /// <param name="vtParam">The vt param.</param>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1610743814)]
        new void DoAction([In] int lActionTyp, [In, MarshalAs(UnmanagedType.BStr)] string bstrDasiPath, [In] int lAppID, [In] int lFirmaID, [In, MarshalAs(UnmanagedType.Struct)] object vtParam);

        /// <summary>
        /// Gets the status.
        /// </summary>
        /// <returns>The result of the status call.</returns>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1610743815)]
        [return: MarshalAs(UnmanagedType.BStr)]
        new string GetStatus();

        /// <summary>
        /// Gets or sets a value indicating whether the Mahnvorlagen is to be used.
        /// </summary>
        /// <value>The Mahnvorlagen.</value>
        [DispId(201)]
        bool Mahnvorlagen
        {
            // New in version 2. These slots follow the base members, and DispIds 201 to 206 must
            // not collide with the base ones.
            [MethodImpl(MethodImplOptions.InternalCall), DispId(201)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(201)]
            [param: In]
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the DataNorm is to be used.
        /// </summary>
        /// <value>The DataNorm.</value>
        [DispId(202)]
        bool DataNorm
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(202)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(202)]
            [param: In]
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Elster is to be used.
        /// </summary>
        /// <value>The Elster.</value>
        [DispId(203)]
        bool Elster
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(203)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(203)]
            [param: In]
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Dakota is to be used.
        /// </summary>
        /// <value>The Dakota.</value>
        [DispId(204)]
        bool Dakota
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(204)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(204)]
            [param: In]
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the PC migration is to be used.
        /// </summary>
        /// <value>The PC migration.</value>
        [DispId(205)]
        bool PCMigration
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(205)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(205)]
            [param: In]
            set;
        }

        /// <summary>
        /// Gets or sets the material nummer.
        /// </summary>
        /// <value>The material nummer.</value>
        [DispId(206)]
        string MaterialNummer
        {
            // Strings cross as BSTR in both directions; a null managed string becomes a null BSTR.
            [MethodImpl(MethodImplOptions.InternalCall), DispId(206)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(206)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

    /// <summary>
    /// Provides additional parameter properties for the dual-interface COM callable object for external Dasi methods.
    /// </summary>
    [ComImport]
    [Guid("8CB84311-454C-4518-B56D-04A721AD4EA3")]
    [TypeIdentifier]
    public interface IExternDasiMethods3 : IExternDasiMethods2
    {
        /// <summary>
        /// Gets or sets the application.
        /// </summary>
        /// <value>The application.</value>
        [DispId(101)]
        new object Application
        {
            // Same DispId and marshalling as in the earlier versions. Both sets of attributes must
            // stay identical, or callers through the older interfaces break.
            [MethodImpl(MethodImplOptions.InternalCall), DispId(101)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(101)]
            [param: In, MarshalAs(UnmanagedType.IDispatch)]
            set;
        }

        /// <summary>
        /// Gets or sets the parent.
        /// </summary>
        /// <value>The parent.</value>
        [DispId(102)]
        new object Parent
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(102)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(102)]
            [param: In, MarshalAs(UnmanagedType.IDispatch)]
            set;
        }

        /// <summary>
        /// Gets the param.
        /// </summary>
        /// <param name="vtWhat">The vt what.</param>
        /// <returns>The result of the get param call.</returns>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1610743812)]
        [return: MarshalAs(UnmanagedType.Struct)]
        new object GetParam([In, MarshalAs(UnmanagedType.Struct)] object vtWhat);

        /// <summary>
        /// Sets the param.
        /// </summary>
        /// <param name="vtWhat">The vt what.</param>
        /// <param name="vtValue">The vt value.</param>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1610743813)]
        new void SetParam([In, MarshalAs(UnmanagedType.Struct)] object vtWhat, [In, MarshalAs(UnmanagedType.Struct)] object vtValue);

        /// <summary>
        /// Does the action.
        /// </summary>
        /// <param name="lActionTyp">The l action typ.</param>
        /// <param name="bstrDasiPath">The BSTR dasi path.</param>
        /// <param name="lAppID">The l app ID.</param>
        /// <param name="lFirmaID">The l firma ID.</param>
        /// <param name="vtParam">The vt param.</param>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1610743814)]
        new void DoAction([In] int lActionTyp, [In, MarshalAs(UnmanagedType.BStr)] string bstrDasiPath, [In] int lAppID, [In] int lFirmaID, [In, MarshalAs(UnmanagedType.Struct)] object vtParam);

        /// <summary>
        /// Gets the status.
        /// </summary>
        /// <returns>The result of the status call.</returns>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1610743815)]
        [return: MarshalAs(UnmanagedType.BStr)]
        new string GetStatus();

        /// <summary>
        /// Gets or sets a value indicating whether the Mahnvorlagen is to be used.
        /// </summary>
        /// <value>The Mahnvorlagen.</value>
        [DispId(201)]
        new bool Mahnvorlagen
        {
            // Redeclared in version-2 order so its vtable slots match; only the members after
            // MaterialNummer are new.
            [MethodImpl(MethodImplOptions.InternalCall), DispId(201)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(201)]
            [param: In]
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the DataNorm is to be used.
        /// </summary>
        /// <value>The DataNorm.</value>
        [DispId(202)]
        new bool DataNorm
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(202)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(202)]
            [param: In]
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Elster is to be used.
        /// </summary>
        /// <value>The Elster.</value>
        [DispId(203)]
        new bool Elster
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(203)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(203)]
            [param: In]
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Dakota is to be used.
        /// </summary>
        /// <value>The Dakota.</value>
        [DispId(204)]
        new bool Dakota
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(204)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(204)]
            [param: In]
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the PC migration is to be used.
        /// </summary>
        /// <value>The PC migration.</value>
        [DispId(205)]
        new bool PCMigration
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(205)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(205)]
            [param: In]
            set;
        }

        /// <summary>
        /// Gets or sets the material nummer.
        /// </summary>
        /// <value>The material nummer.</value>
        [DispId(206)]
        new string MaterialNummer
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(206)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(206)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the documents should be tranfered.
        /// </summary>
        /// <value>The documents.</value>
        [DispId(207)]
        bool Documents
        {
            // Slot after MaterialNummer with DispId 207. New members must go after Forms, never
            // between existing ones.
            [MethodImpl(MethodImplOptions.InternalCall), DispId(207)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(207)]
            [param: In]
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the forms should be tranfered.
        /// </summary>
        /// <value>The forms.</value>
        [DispId(208)]
        bool Forms
        {
            // Last slot in the vtable. Any member added later goes after this one, with a new
            // DispId.
            [MethodImpl(MethodImplOptions.InternalCall), DispId(208)]
            get;

            [MethodImpl(MethodImplOptions.InternalCall), DispId(208)]
            [param: In]
            set;
        }
    }
}
