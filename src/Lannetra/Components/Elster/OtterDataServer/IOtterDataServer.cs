/*
 * Declares the contract of the otter data server component. It covers setup and data-path calls,
 * and lookup, existence check and deletion of otter files keyed by a tax case Guid plus a file
 * name with extension. It also covers a total count, access to the entity context, and parameter
 * setting with separate error title and detail getters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Hmg.Core.Persistence;

using Lannetra.Components.Elster.DbDeclarations;
using static Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations;

namespace Lannetra.Components.Elster.OtterDataServer
{
    #region Interface: IOtterDataServer
    [Guid("F4CDF485-5DD3-40B1-A4CF-5EB9C761F2AC")]
    #region Method: IOtterDataServer
    /// <summary>
    /// Schnittstellenbeschreibung für die OtterDataServer-Komponente
    /// </summary>
    public interface IOtterDataServer : IDisposable
    {
        #region Properties
        bool HideProgressBar { get; set; }         // Progressbar ausblenden
        #endregion

        #region Methods
        bool Initialize();
        bool SetDataPath(string path);
        IList<Tuple<string, String>> GetListOfOtterfilesOnlyFileNameWithExtension(Guid taxCaseGuid);
        Byte[] GetSingleOtterfileBlob(Guid taxCaseGuid, String fileNameWithExtension);
        OtterfilesEntity GetSingleOtterfile(Guid taxCaseGuid, String fileNameWithExtension);
        void DeleteSingleOtterfile(Guid taxCaseGuid, String fileNameWithExtension);
        bool OtterfileForTaxCaseGuidExist(Guid taxCaseGuid, String fileNameWithExtension);
        int OtterfilesCount();
        IEntityContext GetEntityContextScope();
        /// <summary>
        /// Failure is reported through errCode and errorText rather than through a return value.
        /// </summary>
        void SetParam(ParamIdentifier identifier, string value, out ErrorCode errCode, out string errorText);

        bool Initialize2();
        string GetErrorTitle();
        string GetErrorDetails();
        #endregion
    }
    #endregion
    #endregion
}
