using System;
using System.Runtime.Serialization;
using System.Text;

namespace Lannetra.Components.Elster.TransmissionInterfaces.Exceptions
{
    /// <summary>
    /// Base exception for transmission failures, holding a numeric code, a sub code and an optional
    /// XML error detail.
    /// </summary>
    [Serializable]
    public class TransmissionException : Exception
    {
        #region .ctor

        public TransmissionException(int errorCode, string subCode, string errorMessage, IXmlDataError error, string message)
            : base(message)
        {
            this.ErrorCode = errorCode;
            this.SubCode = subCode;
            this.ErrorMessage = errorMessage;
            this.Error = error;
        }

        /// <summary>
        /// Leaves Error null; use the other constructor when transfer header details exist.
        /// </summary>
        public TransmissionException(int errorCode, string subCode, string errorMessage, string message)
            : base(message)
        {
            this.ErrorCode = errorCode;
            this.SubCode = subCode;
            this.ErrorMessage = errorMessage;
        }

        public TransmissionException()
        {
        }

        public TransmissionException(string message)
            : base(message)
        {
        }

        public TransmissionException(string message, Exception ex)
            : base(message, ex)
        {
        }

        protected TransmissionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
        /// <summary>
        /// Gets the error code.
        /// </summary>
        public int ErrorCode { get; private set; }

        /// <summary>
        /// Gets the sub code.
        /// </summary>
        public string SubCode { get; private set; }

        /// <summary>
        /// Gets the error message.
        /// </summary>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Gets the error.
        /// </summary>
        public IXmlDataError Error { get; private set; }

        /// <summary>
        /// Shape is "Error #&lt;code&gt;: &lt;text&gt;" followed by the message passed in; an
        /// ErrorCode of 0 also shows for the parameterless constructors.
        /// </summary>
        public override string Message
        {
            get
            {
                string message = string.Empty;

                try
                {
                    var builder = new StringBuilder();
                    builder.Append("Error #");
                    builder.AppendFormat("{0}: ", this.ErrorCode);
                    // A missing error text prints "<unknown>" so the line never ends in a bare
                    // colon.
                    builder.AppendLine(!string.IsNullOrEmpty(this.ErrorMessage) ? this.ErrorMessage : "<unknown>");

                    // base.Message is the message passed to the constructor, or a default
                    // framework text when none was given.
                    if (!string.IsNullOrEmpty(base.Message))
                        builder.AppendLine(base.Message);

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
            // Only the base Exception state is serialized; the added properties are not written
            // out.
            base.GetObjectData(info, context);
        }
    }
}
