using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TalbeVel
{
    // Summary:
    //     Defines the possible devices for printing
    [TypeIdentifier("a4cab230-9726-4ee3-8793-c07eae2c63a4", "TalbeVel.EDevice")]
    public enum EDevice
    {
        // Summary:
        //     printer device
        Device_Printer = 1,
        //
        // Summary:
        //     preview device
        Device_Preview = 2,
        //
        // Summary:
        //     file output device
        Device_File = 3,
        //
        // Summary:
        //     output device clipboard
        Device_Clipboard = 4,
        //
        // Summary:
        //     output device memory
        Device_Memfile = 5,
        //
        // Summary:
        //     pdf create device
        Device_PdfExport = 6
    }

    [Guid("36BA8578-C109-4663-BF89-532EAF8D43CB")]
    [ComImport]
    [TypeIdentifier]
    public interface IValvavelPrint3 : IValvavelPrint2
    {
        /// <summary>
        /// DispId values identify members for dispatch calls and must stay as they are.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        new void Print([In][MarshalAs(UnmanagedType.BStr)] string bstrFormular, [In] uint nDevice, [In][MarshalAs(UnmanagedType.IUnknown)] object pData);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(6)]
        void SetPrintFile([In][MarshalAs(UnmanagedType.BStr)] string bstrPrintFile);
    }
}
