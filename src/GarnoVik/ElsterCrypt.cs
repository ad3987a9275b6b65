/*
 * Wraps four native operations on an XML file by path. Each method copies the managed file name
 * into unmanaged memory as an ANSI string, passes that pointer to the matching NativeModule
 * function, frees the buffer afterwards, and returns the native boolean unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace GarnoVik
{
   public class ElsterCrypt
   {
      [return: MarshalAs(UnmanagedType.U1)]
      public static unsafe bool EncryptXmlFile(String fileNameIn)
      {
         // The ANSI conversion means characters outside the system code page cannot reach the
         // native side intact.
         IntPtr pchFileNameIn = Marshal.StringToHGlobalAnsi(fileNameIn);
         bool isValid = NativeModule.EncryptXmlFile((sbyte*)pchFileNameIn.ToPointer());
         Marshal.FreeHGlobal(pchFileNameIn);

         return isValid;
      }

      [return: MarshalAs(UnmanagedType.U1)]
      public static unsafe bool DecryptXmlFileIfEncrypted(String fileNameIn)
      {
         IntPtr pchFileNameIn = Marshal.StringToHGlobalAnsi(fileNameIn);
         bool isValid = NativeModule.DecryptXmlFileIfEncrypted((sbyte*)pchFileNameIn.ToPointer());
         Marshal.FreeHGlobal(pchFileNameIn);

         return isValid;
      }

      [return: MarshalAs(UnmanagedType.U1)]
      public static unsafe bool GetContentOfPossiblyEncryptedXmlFile(String fileName, ref String XmlString)
      {
         IntPtr pchFileName = Marshal.StringToHGlobalAnsi(fileName);
         // XmlString is handed by reference straight to the native call, so whatever that call
         // assigns reaches the caller.
         bool isRead = NativeModule.GetContentOfPossiblyEncryptedXmlFile((sbyte*)pchFileName.ToPointer(), ref XmlString);
         Marshal.FreeHGlobal(pchFileName);

         return isRead;
      }

      [return: MarshalAs(UnmanagedType.U1)]
      public static unsafe bool IsFileEncrypted(String fileNameIn)
      {
         IntPtr pchFileNameIn = Marshal.StringToHGlobalAnsi(fileNameIn);
         bool isEncrypted = NativeModule.IsFileEncrypted((sbyte*)pchFileNameIn.ToPointer());
         Marshal.FreeHGlobal(pchFileNameIn);

         return isEncrypted;
      }
   }
}
