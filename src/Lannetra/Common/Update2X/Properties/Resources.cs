namespace Lannetra.Common.Update2X.Properties
{
    /// <summary>
    /// The part's Properties namespace (named by IUpdate20OptionReader); none of its resources is
    /// called by the code of the part.
    /// </summary>
    internal static class Resources
    {
    }
}
