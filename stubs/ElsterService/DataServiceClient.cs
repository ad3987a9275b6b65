// Stand-in for the error-info web service client Lannetra.Components.ElsterService (a generated
// service proxy: DataServiceClient, ErrorInfo, ServiceException). Its server can't be had here, so
// the client looks the error id up in the data file ErrorInfos.xml next to this assembly; an id
// the file does not hold gives null, as the service does for an unknown error. Without the file
// the service counts as unreachable (ServiceException).
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;

namespace Lannetra.Components.ElsterService
{
    public class DataServiceClient
    {
        public const string DataFileName = "ErrorInfos.xml";

        private readonly string _dataFile;

        public DataServiceClient()
            : this(Path.Combine(Path.GetDirectoryName(typeof(DataServiceClient).Assembly.Location) ?? string.Empty, DataFileName))
        {
        }

        public DataServiceClient(string dataFile)
        {
            _dataFile = dataFile;
        }

        /// <summary>
        /// The id is the error code, or "code_subcode" for an error with a subcode.
        /// </summary>
        public ErrorInfo GetErrorInfo(string errorId)
        {
            XDocument data;
            try
            {
                data = XDocument.Load(_dataFile);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is System.Xml.XmlException)
            {
                throw new ServiceException("Der Fehlerinfo-Dienst ist nicht erreichbar: " + exception.Message, exception);
            }

            var entry = data.Root?.Elements("ErrorInfo").FirstOrDefault(e => (string)e.Attribute("id") == errorId);
            if (entry == null)
            {
                return null;
            }

            return new ErrorInfo
            {
                Explanation = (string)entry.Element("Explanation"),
                Workaround = (string)entry.Element("Workaround"),
                AdditionalInfo = (string)entry.Element("AdditionalInfo"),
                ShowEricError = (bool?)entry.Attribute("showEricError") ?? true
            };
        }
    }

    /// <summary>
    /// The texts the service holds for one error id.
    /// </summary>
    public class ErrorInfo
    {
        public string Explanation { get; set; }

        public string Workaround { get; set; }

        public string AdditionalInfo { get; set; }

        public bool ShowEricError { get; set; }
    }

    [Serializable]
    public class ServiceException : Exception
    {
        public ServiceException()
        {
        }

        public ServiceException(string message) : base(message)
        {
        }

        public ServiceException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ServiceException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
