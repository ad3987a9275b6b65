namespace vc.cppcli.modopts
{
  /// <summary>Identifies an attribute in a C++ CLI assembly that contains <c>modopt(char16_t)</c>.</summary>
  internal class IsChar16_t
  {
    /// <summary>Initializes a new instance of the IsChar16_t class.</summary>
    public IsChar16_t()
    {
    }
  }
}
