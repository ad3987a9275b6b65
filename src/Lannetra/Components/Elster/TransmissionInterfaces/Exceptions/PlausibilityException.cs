using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Text;

namespace Lannetra.Components.Elster.TransmissionInterfaces.Exceptions
{
    /// <summary>
    /// Raised when plausibility checks on a payload fail; it carries every violation found.
    /// </summary>
    [Serializable]
    public class PlausibilityException : TransmissionException
    {
        #region .ctor

        public PlausibilityException(int errorCode, string subCode, string errorMessage, IEnumerable<IPlausibilityError> errors, string message)
            : base(errorCode, subCode, errorMessage, message)
        {
            // Errors is set only by this constructor; with any other one it stays null and Message
            // lists no violations.
            this.Errors = errors;
        }

        public PlausibilityException()
        {
        }

        public PlausibilityException(string message)
            : base(message)
        {
        }

        public PlausibilityException(string message, Exception ex)
            : base(message, ex)
        {
        }

        protected PlausibilityException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion

        /// <summary>
        /// Gets the error.
        /// </summary>
        public IEnumerable<IPlausibilityError> Errors { get; private set; }

        /// <summary>
        /// Adds four lines per violation to the base text, for example two violations give eight
        /// extra lines.
        /// </summary>
        public override string Message
        {
            get
            {
                string message = string.Empty;

                // If memory runs out while building the text, an empty string is returned instead
                // of a second exception being thrown from the Message getter.
                try
                {
                    // base.Message already holds the error code line and the text from
                    // TransmissionException.
                    var builder = new StringBuilder(base.Message);
                    if (this.Errors != null)
                    {
                        foreach (var error in this.Errors)
                        {
                            builder.AppendFormat(CultureInfo.InvariantCulture, "Nutzdatenticket: {0}{1}", error.NutzdatenTicket, Environment.NewLine);
                            builder.AppendFormat(CultureInfo.InvariantCulture, "Error code: {0}{1}", error.ErrorCode, Environment.NewLine);
                            builder.AppendFormat(CultureInfo.InvariantCulture, "Error message: {0}{1}", error.ErrorMessage, Environment.NewLine);
                            builder.AppendFormat(CultureInfo.InvariantCulture, "Violated rule: {0}{1}", error.ViolatedRule, Environment.NewLine);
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
            // ErrorCode, SubCode, ErrorMessage and Error are not written into the
            // SerializationInfo, so they are lost when the exception is serialized.
            base.GetObjectData(info, context);
        }
    }
}
