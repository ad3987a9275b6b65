namespace Lannetra.Common.Update2X
{
    /// <summary>
    /// The update-information service side of Update2X; the program's version is handed to it
    /// before each update-info request.
    /// </summary>
    public static class UpdateInfoServiceProxy
    {
        public static string CurrentVersion { get; set; }
    }
}
