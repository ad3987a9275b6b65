namespace Lannetra.Common.Update2X
{
    using Lannetra.Common.Update2X.Extensions;
    using Microsoft.Win32;
    using VALVAVEL.Core.Diagnostics.LoggingV4;
    using Lannetra.Common.Update2X.Serial;

    /// <summary>
    /// Update software message.
    /// </summary>
    internal class Update20MessageItem
    {
        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>Title of the message.</value>
        internal string Title { get; set; }
        
        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>Message to be shown.</value>
        internal string Message { get; set; }
    }

    /// <summary>
    /// Holds a single pending notice; a later Set replaces one not yet read.
    /// </summary>
    public static class Update20MessageHelper
    {
        private static Update20MessageItem _message;

        public static void Set(string title, string message)
        {
            _message = new Update20MessageItem
            {
                Title = title,
                Message = message
            };
        }

        /// <summary>
        /// Gets the latest message.
        /// </summary>
        /// <returns>The latest message.</returns>
        public static (string title, string message) Obtain()
        {
            if (_message == null)
            {
                return (null, null);
            }

            var message = (_message.Title, _message.Message);

            _message = null;

            return message;
        }
    }
}
