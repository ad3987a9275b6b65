/*
 * A COM-visible entry point for ELSTER filing that hands each request to one shared AdaptorTools
 * instance and returns its results through out parameters. Data arrives as XML strings, streams,
 * lists of either, or a link that is first resolved to XML. Each overload's argument types pick an
 * ExecSetData overload, along with the protocol passed: empty, null or caller-supplied. The only
 * state is the tools instance, and DeactivateContextHelpForUnitTest sets a flag on it.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Lannetra.Components.Elster.DbDeclarations;

namespace Lannetra.Components.ElsterAppAdaptor
{
    /// <summary>
    /// ELSTER filing for COM-clients
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("96A4A8F4-B18B-4636-9C22-2BE97429464D")]
    [System.Runtime.InteropServices.ProgId("Lannetra.Components.ElsterAppAdaptor")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComDefaultInterface(typeof(IElsterAppAdaptor))]
    public class AppAdaptor : IElsterAppAdaptor
    {
        /// <summary>
        /// Every COM entry point passes its call to this one tools instance.
        /// </summary>
        private readonly AdaptorTools _tools = new AdaptorTools();

        /// <summary>
        /// Single XML document with no protocol; the protocol argument is an empty string.
        /// </summary>
        public void SetData(string xmlMetaData, string xmlData, System.IntPtr parentWnd, out string guidOut,
                            out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            // ExecSetData fills guidOut, errCode and errText directly, and this method adds
            // nothing to them.
            this._tools.ExecSetData(xmlMetaData, xmlData, parentWnd, out guidOut, out errCode, out errText, string.Empty);
        }

        /// <summary>
        /// The (string) cast gives the null protocol the static type string. Overload resolution
        /// then treats it as a single protocol, not a list, next to the two Stream arguments.
        /// </summary>
        public void SetDataStream(Stream streamMetaData, Stream streamData, System.IntPtr parentWnd, out string guidOut,
                            out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            // Stream variant; the protocol argument here is null, unlike the empty string used by
            // SetData.
            this._tools.ExecSetData(streamMetaData, streamData, parentWnd, out guidOut, out errCode, out errText, (string)null);
        }

        /// <summary>
        /// One metadata string goes with every document in xmlData. The bare null protocol sits
        /// beside IList&lt;string&gt; data, so the list overload of ExecSetData is chosen by the
        /// data type.
        /// </summary>
        public void SetDataList(string xmlMetaData, IList<string> xmlData, System.IntPtr parentWnd,
                                out string guidOutList, out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            // List variant; guidOutList receives the results for the whole list.
            this._tools.ExecSetData(xmlMetaData, xmlData, parentWnd, out guidOutList, out errCode, out errText, null);
        }

        /// <summary>
        /// This is the stream counterpart of SetDataList. A whole list of data streams still yields
        /// one guidOutList string.
        /// </summary>
        public void SetDataListStream(Stream streamMetaData, IList<Stream> streamData, System.IntPtr parentWnd,
            out string guidOutList, out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            // There is no protocol, so null is passed, as in the other list variant.
            this._tools.ExecSetData(streamMetaData, streamData, parentWnd, out guidOutList, out errCode, out errText, null);
        }

        /// <summary>
        /// The link is resolved to XML text first. After that it takes the same path as SetData,
        /// including its empty-string protocol.
        /// </summary>
        public void SetDataLink(string xmlMetaData, string linkData, System.IntPtr parentWnd, out string guidOut,
                                out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            // GetLinkData assigns this. It is only used when GetLinkData returns true.
            string xmlData;
            // An unresolvable link returns eucGuiDiffer with an empty GUID and never reaches
            // ExecSetData.
            if (!this._tools.GetLinkData(linkData, out xmlData))
            {
                // C# requires every out parameter to be assigned before the early return, so all
                // three are set here.
                guidOut = "";
                errCode = ElsterDbDeclarations.ErrorCode.eucGuiDiffer;

                // This message goes back to the COM client as errText. It is the only text this
                // path produces.
                errText = "Der übergebene Link ist ungültig.";

                // Returning here means ExecSetData is never called for an invalid link. No GUID is
                // produced.
                return;
            }
            // From here on, a resolved link behaves like SetData called with the same XML, because
            // the argument list is identical.
            this._tools.ExecSetData(xmlMetaData, xmlData, parentWnd, out guidOut, out errCode, out errText, string.Empty);
        }

        /// <summary>
        /// Always reports incomplete metadata with eucGuiDiffer. Nothing is stored.
        /// </summary>
        public void SetMetaData(string xmlMetaData, System.IntPtr parentWnd, out string guidOut, out ElsterDbDeclarations.ErrorCode errCode,
                            out string errText)
        {
            guidOut = "";
            errCode = ElsterDbDeclarations.ErrorCode.eucGuiDiffer;

            errText = "Die übergebenen Metadaten sind unvollständig.";
        }

        /// <summary>
        /// Shows a message box and then always reports success with eucOk.
        /// </summary>
        public bool IsOfflineDataCheckValid(string xmlMetaData, string xmlData, out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            MessageBox.Show(@"IElsterAppAdaptor: Interface function IsOfflineDataCheckValid not implemented");
            errCode = ElsterDbDeclarations.ErrorCode.eucOk;
            errText = "";

            return true;
        }

        public bool IsOfflineDataStreamCheckValid(Stream streamMetaData, Stream streamData, out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            MessageBox.Show(@"IElsterAppAdaptor: Interface function IsOfflineDataStreamCheckValid not implemented");
            errCode = ElsterDbDeclarations.ErrorCode.eucOk;
            errText = "";

            return true;
        }

        public bool IsOfflineDataListCheckValid(string xmlMetaData, IList<string> xmlData, out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            MessageBox.Show(@"IElsterAppAdaptor: Interface function IsOfflineDataListCheckValid not implemented");
            errCode = ElsterDbDeclarations.ErrorCode.eucOk;
            errText = "";

            return true;
        }

        public bool IsOfflineDataListStreamCheckValid(Stream streamMetaData, IList<Stream> streamData, out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            MessageBox.Show(@"IElsterAppAdaptor: Interface function IsOfflineDataListStreamCheckValid not implemented");
            errCode = ElsterDbDeclarations.ErrorCode.eucOk;
            errText = "";

            return true;
        }

        public bool IsOfflineMetaDataCheckValid(string xmlMetaData, out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            MessageBox.Show(@"IElsterAppAdaptor: Interface function IsOfflineMetaDataCheckValid not implemented");
            errCode = ElsterDbDeclarations.ErrorCode.eucOk;
            errText = "";

            return true;
        }

        public bool IsOfflineDataLinkCheckValid(string xmlMetaData, string linkData, out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            MessageBox.Show(@"IElsterAppAdaptor: Interface function IsOfflineDataLinkCheckValid not implemented");
            errCode = ElsterDbDeclarations.ErrorCode.eucOk;
            errText = "";

            return true;
        }

        /// <summary>
        /// The Prot variants pass the caller's protocol through to ExecSetData in place of an empty
        /// or null one.
        /// </summary>
        public void SetDataProt(string xmlMetaData, string xmlData, string protocol, System.IntPtr parentWnd, out string guidOut,
            out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            // The protocol is forwarded exactly as given. A caller passing null or an empty string
            // therefore reaches ExecSetData with that same value, not with a default from this
            // class.
            this._tools.ExecSetData(xmlMetaData, xmlData, parentWnd, out guidOut, out errCode, out errText, protocol);
        }

        /// <summary>
        /// This is the stream form of SetDataProt. The string-typed protocol selects the
        /// single-protocol overload, just as the cast does in SetDataStream.
        /// </summary>
        public void SetDataProtStream(Stream streamMetaData, Stream streamData, string protocol, System.IntPtr parentWnd, out string guidOut,
            out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            this._tools.ExecSetData(streamMetaData, streamData, parentWnd, out guidOut, out errCode, out errText, protocol);
        }

        /// <summary>
        /// The protocols list travels with the xmlData list to the list overload. This method does
        /// not check that the two lists have the same number of entries.
        /// </summary>
        public void SetDataProtList(string xmlMetaData, IList<string> xmlData, IList<string> protocols, System.IntPtr parentWnd,
                                    out string guidOutList, out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            // Any pairing of protocols with data entries happens inside ExecSetData, not here.
            this._tools.ExecSetData(xmlMetaData, xmlData, parentWnd, out guidOutList, out errCode, out errText, protocols);
        }

        /// <summary>
        /// This is the stream counterpart of SetDataProtList. It keeps the same rule: one metadata
        /// stream, a list of data streams and a list of protocols.
        /// </summary>
        public void SetDataProtListStream(Stream streamMetaData, IList<Stream> streamData, IList<string> protocols, System.IntPtr parentWnd,
                                          out string guidOutList, out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            // The results for the whole list come back in the single guidOutList string.
            this._tools.ExecSetData(streamMetaData, streamData, parentWnd, out guidOutList, out errCode, out errText, protocols);
        }

        /// <summary>
        /// Turns off context help so tests can run without the help UI.
        /// </summary>
        public void DeactivateContextHelpForUnitTest()
        {
            // The flag is set on the shared _tools instance, so it stays in effect for every later
            // call through this adaptor object. Nothing in this class sets it back to true.
            this._tools.ContextHelpActivationState = false;
        }
    }
}
