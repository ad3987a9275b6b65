using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Text;

namespace Lannetra.Components.Elster.TransmissionInterfaces.Exceptions
{
    /// <summary>
    /// Raised for errors reported while the XML data is being processed, with transfer header and
    /// nutzdaten block detail.
    /// </summary>
    [Serializable]
    public class XmlDataException : TransmissionException
    {
        #region .ctor

        public XmlDataException(int errorCode, string subCode, string errorMessage, IXmlDataError error, string message)
            : base(errorCode, subCode, errorMessage, error, message)
        {
        }

        public XmlDataException() 
        {
        }

        public XmlDataException(string message) 
            : base(message)
        {
        }

        public XmlDataException(string message, Exception ex) 
            : base(message, ex)
        {
        }

        protected XmlDataException(SerializationInfo info, StreamingContext context) 
            : base(info, context)
        {
        }

        #endregion

        public override string Message
        {
            get
            {
                string message = string.Empty;

                try
                {
                    var builder = new StringBuilder(base.Message);
                    if (this.Error != null)
                    {
                        // The transfer ticket line is always written once Error exists, even when
                        // the ticket is empty.
                        builder.AppendFormat(CultureInfo.InvariantCulture, "Transferticket: {0}{1}", this.Error.TransferTicket, Environment.NewLine);

                        // The header message is printed only when a header error code exists, so a
                        // message with no code is dropped.
                        if (!string.IsNullOrEmpty(this.Error.TransferHeaderErrorCode))
                        {
                            builder.AppendFormat(CultureInfo.InvariantCulture, "Transferheader error code: {0}{1}", this.Error.TransferHeaderErrorCode, Environment.NewLine);
                            builder.AppendFormat(CultureInfo.InvariantCulture, "Transferheader error message: {0}{1}", this.Error.TransferHeaderErrorMessage, Environment.NewLine);
                        }

                        // One code and message pair is written per nutzdaten block error, in the
                        // order of the enumeration.
                        if (this.Error.NutzdatenHeaderErrors != null)
                        {
                            foreach (var item in this.Error.NutzdatenHeaderErrors)
                            {
                                builder.AppendFormat(CultureInfo.InvariantCulture, "Nutzdatenblock error code: {0}{1}", item.ErrorCode, Environment.NewLine);
                                builder.AppendFormat(CultureInfo.InvariantCulture, "Nutzdatenblock error message: {0}{1}", item.ErrorMessage, Environment.NewLine);
                            }
                        }
                    }

                    message = builder.ToString();
                }
                catch (OutOfMemoryException)
                {
                } // nothing to do here

                return message;
            }
        }

        /// <summary>
        /// When overridden in a derived class, sets the <see cref="T:System.Runtime.Serialization.SerializationInfo"/> with information about the exception.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// The <paramref name="info"/> parameter is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="T:System.Security.Permissions.SecurityPermission">
        /// The immediate caller does not have infrastructure permission. <see cref="F:System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter"/>
        /// </exception>
        /// <PermissionSet>
        ///   <IPermission class="System.Security.Permissions.FileIOPermission, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Read="*AllFiles*" PathDiscovery="*AllFiles*"/>
        ///   <IPermission class="System.Security.Permissions.SecurityPermission, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Flags="SerializationFormatter"/>
        ///   <IPermission class="System.Diagnostics.PerformanceCounterPermission, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Unrestricted="true"/>
        ///   <IPermission class="System.Diagnostics.EventLogPermission, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Unrestricted="true"/>
        /// </PermissionSet>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }
}
