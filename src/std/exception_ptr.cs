/*
 * Gives the 8-byte exception_ptr copy and destroy operations that both call into NativeModule.
 * CopyConstruct skips a null target and zeroes the target before the native copy.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
  /// <summary>Identifies a Standard Library type in a C++ CLI assembly.</summary>
  [NativeCppClass]
  [StructLayout(LayoutKind.Sequential, Size = 8)]
  internal struct exception_ptr
  {
    [SpecialName]
    public static unsafe void CopyConstruct(exception_ptr* target, exception_ptr* source)
    {
      if (target != null)
      {
        *target = default;
        NativeModule.__ExceptionPtrCopy((void*) target, (void*) source);
      }
    }

    [SpecialName]
    public static unsafe void Destroy(exception_ptr* target)
    {
      NativeModule.__ExceptionPtrDestroy((void*) target);
    }
  }
}
