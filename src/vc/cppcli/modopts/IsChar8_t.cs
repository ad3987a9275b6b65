namespace vc.cppcli.modopts
{
  /// <summary>Identifies an attribute in a C++ CLI assembly that contains <c>modopt(char8_t)</c>.</summary>
  internal class IsChar8_t
  {
    /// <summary>Initializes a new instance of the IsChar8_t class.</summary>
    public IsChar8_t()
    {
    }
  }
}
