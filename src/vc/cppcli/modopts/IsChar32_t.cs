namespace vc.cppcli.modopts
{
  /// <summary>Identifies an attribute in a C++ CLI assembly that contains <c>modopt(char32_t)</c>.</summary>
  internal class IsChar32_t
  {
    /// <summary>Initializes a new instance of the IsChar32_t class.</summary>
    public IsChar32_t()
    {
    }
  }
}
