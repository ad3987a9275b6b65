using System;
using System.Net;

namespace Lannetra.Components.ElsterUtilities
{
    public class CElsterWebClient : WebClient
    {
        /// <summary>
        /// Timeout in milliseconds, used for both connect and read/write on HTTP requests.
        /// </summary>
        private int timeout = 2000;

        /// <summary>
        /// Initializes a new instance of the CElsterWebClient class. Stellt Webabfragen im Elster Online Portal bereit, jedoch
        /// mit einem zu setztenden Timeout.
        /// </summary>
        public CElsterWebClient()
        {
        }

        /// <summary>
        /// Gets or sets der Timeout.
        /// </summary>
        public int Timeout
        {
            get
            {
                return this.timeout;
            }

            set
            {
                this.timeout = value;
            }
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var result = base.GetWebRequest(address);

            // Only HttpWebRequest gets the timeout; other request types keep their defaults.
            if (result != null && result.GetType() == typeof(HttpWebRequest))
            {
                var httpWebRequest = (HttpWebRequest)result;
                httpWebRequest.ReadWriteTimeout = this.timeout;
                httpWebRequest.Timeout = this.timeout;
            }

            return result;
        }
    }
}
