using System.Linq;

namespace Lannetra.Components.ElsterAccess
{
    /// <summary>
    /// ERiC operations on a complete ELSTER document, run through the EricWrapper payload processor
    /// of an EricAccess session.
    /// </summary>
    public class ElsterExecuteOperation
    {
        /// <summary>ErrorCode of a preview ERiC did not create.</summary>
        public const int PreviewNotCreated = 1;

        private readonly EricAccess _access;

        public ElsterExecuteOperation(EricAccess access)
        {
            _access = access;
        }

        /// <summary>
        /// ERiC checks the document and prints its preview into pdfPath (ErrorCode 0). When it
        /// refuses, the rule-check errors of the document come back as ServerResult.
        /// </summary>
        public IProcessResult ElsterPreview(string payload, string pdfPath)
        {
            var settings = PreviewSettings.FromPayload(payload);
            using (var pdf = new PreviewPdfFile(pdfPath))
            {
                if (_access.Processor.CreatePreview(payload, settings, pdf))
                {
                    return new ProcessResult(0, string.Empty, null);
                }
            }

            var errors = _access.Processor.CheckPlausibilities(payload, settings).ToList();
            return new ProcessResult(PreviewNotCreated, string.Empty, new RuleCheckResult(errors));
        }
    }
}
