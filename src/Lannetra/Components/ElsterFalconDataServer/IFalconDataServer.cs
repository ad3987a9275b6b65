using System;
using Lannetra.Components.Elster.DbDeclarations;

namespace Lannetra.Components.ElsterFalconDataServer
{
    /// <summary>
    /// The store of the certificates kept for tax cases until their protocol has been fetched
    /// (database Falcon.sdb in the database folder of the data path).
    /// </summary>
    public interface IFalconDataServer : IDisposable
    {
        bool Initialize();

        bool Initialize2();

        /// <summary>
        /// Failure is reported through errCode and errorText, not by an exception.
        /// </summary>
        void SetParam(ElsterDbDeclarations.ParamIdentifier identifier, string value, out ElsterDbDeclarations.ErrorCode errCode, out string errorText);

        /// <summary>
        /// The certificate and its PIN; ArgumentException when none is stored for the tax case.
        /// </summary>
        Tuple<byte[], string> GetCertificate(Guid taxCaseGuid);

        /// <summary>
        /// Stores the certificate of the tax case; one stored before is replaced.
        /// </summary>
        void SetCertificate(Guid taxCaseGuid, byte[] certificate, string pin);

        /// <summary>
        /// ArgumentException when none is stored for the tax case.
        /// </summary>
        void DeleteCertificate(Guid taxCaseGuid);
    }
}
