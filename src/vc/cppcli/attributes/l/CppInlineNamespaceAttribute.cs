using System;

namespace vc.cppcli.attributes.l
{
  /// <summary>Identifies a C++ inline built-in namespace in a C++ CLI assembly.</summary>
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  internal class CppInlineNamespaceAttribute : Attribute
  {
    /// <summary>Initializes a new instance of the CppInlineNamespaceAttribute class.</summary>
    /// <param name="name">The C++ inline namespace name.</param>
    public CppInlineNamespaceAttribute(string name)
    {
    }
  }
}
