using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.DbUtilities;
using LXBASELib;
using USERMGRSERVICELib;

namespace Lannetra.Components.ElsterAppAdaptor {
  /// <summary>
  ///   This interface defines all the methods that will be exposed to COM.
  /// </summary>
  /// <remarks>
  ///   The IElsterAppAdaptor interface includes methods to handle data operations
  ///   such as setting data in different formats, handling streams, and managing
  ///   data links. It also provides methods to check the validity of offline data
  ///   and metadata. The interface is marked with ComVisible(true) to allow access
  ///   from COM clients and is implemented with the Guid and InterfaceType attributes
  ///   for interoperability with COM.
  /// </remarks>
  [ComVisible(true)]
  [Guid("88F93D5E-8FB5-4C9E-9874-C5C330E5D5A9")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IElsterAppAdaptor {
    /// <summary>
    ///   This method sets data in XML format.
    /// </summary>
    /// <param name="xmlMetaData">The XML containing the metadata.</param>
    /// <param name="xmlData">The XML containing the main data.</param>
    /// <param name="parentWnd">The handle to the parent window of the user dialog.</param>
    /// <param name="guidOut">
    ///   Output parameter: Returns an XML document containing a GUID as a reference to the business assistant.
    /// </param>
    /// <param name="errCode">Output parameter: Returns the error code.</param>
    /// <param name="errText">Output parameter: Returns the error text.</param>
    void SetData(String xmlMetaData, String xmlData, nint parentWnd, out String guidOut,
      out ElsterDbDeclarations.ErrorCode errCode, out String errText);

    /// <summary>
    ///   This method sets data from streams.
    /// </summary>
    /// <param name="streamMetaData">The stream containing the metadata.</param>
    /// <param name="streamData">The stream containing the main data.</param>
    /// <param name="parentWnd">The handle to the parent window of the user dialog.</param>
    /// <param name="guidOut">
    ///   Output parameter: Returns an XML document containing a GUID as a reference to the business assistant.
    /// </param>
    /// <param name="errCode">Output parameter: Returns the error code.</param>
    /// <param name="errText">Output parameter: Returns the error text.</param>
    void SetDataStream(System.IO.Stream streamMetaData, System.IO.Stream streamData, nint parentWnd, out String guidOut,
      out ElsterDbDeclarations.ErrorCode errCode, out String errText);

    /// <summary>
    ///   This method sets data from a list of XML documents.
    /// </summary>
    /// <param name="xmlMetaData">The XML containing the metadata.</param>
    /// <param name="xmlData">The list of XML documents containing the main data.</param>
    /// <param name="parentWnd">The handle to the parent window of the user dialog.</param>
    /// <param name="guidOutList">Output parameter: Returns a list of GUIDs.</param>
    /// <param name="errCode">Output parameter: Returns the error code.</param>
    /// <param name="errText">Output parameter: Returns the error text.</param>
    void SetDataList(String xmlMetaData, IList<String> xmlData, nint parentWnd, out String guidOutList,
      out ElsterDbDeclarations.ErrorCode errCode, out String errText);

    /// <summary>
    ///   This method sets data from a list of streams.
    /// </summary>
    /// <param name="streamMetaData">The stream containing the metadata.</param>
    /// <param name="streamData">The list of streams containing the main data.</param>
    /// <param name="parentWnd">The handle to the parent window of the user dialog.</param>
    /// <param name="guidOutList">Output parameter: Returns a list of GUIDs.</param>
    /// <param name="errCode">Output parameter: Returns the error code.</param>
    /// <param name="errText">Output parameter: Returns the error text.</param>
    void SetDataListStream(System.IO.Stream streamMetaData, IList<System.IO.Stream> streamData, nint parentWnd,
      out String guidOutList, out ElsterDbDeclarations.ErrorCode errCode, out String errText);

    /// <summary>
    ///   This method sets data from a link.
    /// </summary>
    /// <param name="xmlMetaData">The XML containing the metadata.</param>
    /// <param name="linkData">The data as a URL.</param>
    /// <param name="parentWnd">The handle to the parent window of the user dialog.</param>
    /// <param name="guidOut">
    ///   Output parameter: Returns an XML document containing a GUID as a reference to the business assistant.
    /// </param>
    /// <param name="errCode">Output parameter: Returns the error code.</param>
    /// <param name="errText">Output parameter: Returns the error text.</param>
    void SetDataLink(String xmlMetaData, String linkData, nint parentWnd, out String guidOut,
      out ElsterDbDeclarations.ErrorCode errCode, out String errText);

    /// <summary>
    ///   This method sets metadata without any main data.
    /// </summary>
    /// <param name="xmlMetaData">The XML containing the metadata.</param>
    /// <param name="parentWnd">The handle to the parent window of the user dialog.</param>
    /// <param name="guidOut">
    ///   Output parameter: Returns an XML document containing a GUID as a reference to the business assistant.
    /// </param>
    /// <param name="errCode">Output parameter: Returns the error code.</param>
    /// <param name="errText">Output parameter: Returns the error text.</param>
    void SetMetaData(String xmlMetaData, nint parentWnd, out String guidOut,
      out ElsterDbDeclarations.ErrorCode errCode, out String errText);

    /// <summary>
    ///   This method checks the validity of offline data.
    /// </summary>
    /// <param name="xmlMetaData">The XML containing the metadata.</param>
    /// <param name="xmlData">The XML containing the main data.</param>
    /// <param name="errCode">Output parameter: Returns the error code.</param>
    /// <param name="errText">Output parameter: Returns the error text.</param>
    /// <returns>Returns true if the offline data is valid, otherwise false.</returns>
    bool IsOfflineDataCheckValid(String xmlMetaData, String xmlData, out ElsterDbDeclarations.ErrorCode errCode,
      out String errText);

    /// <summary>
    ///   This method checks the validity of offline data from streams.
    /// </summary>
    /// <param name="streamMetaData">The stream containing the metadata.</param>
    /// <param name="streamData">The stream containing the main data.</param>
    /// <param name="errCode">Output parameter: Returns the error code.</param>
    /// <param name="errText">Output parameter: Returns the error text.</param>
    /// <returns>Returns true if the offline data is valid, otherwise false.</returns>
    bool IsOfflineDataStreamCheckValid(System.IO.Stream streamMetaData, System.IO.Stream streamData,
      out ElsterDbDeclarations.ErrorCode errCode, out String errText);

    /// <summary>
    ///   This method checks the validity of offline data from a list of XML documents.
    /// </summary>
    /// <param name="xmlMetaData">The XML containing the metadata.</param>
    /// <param name="xmlData">The list of XML documents containing the main data.</param>
    /// <param name="errCode">Output parameter: Returns the error code.</param>
    /// <param name="errText">Output parameter: Returns the error text.</param>
    /// <returns>Returns true if the offline data is valid, otherwise false.</returns>
    bool IsOfflineDataListCheckValid(String xmlMetaData, IList<String> xmlData, out ElsterDbDeclarations.ErrorCode errCode,
      out String errText);

    /// <summary>
    ///   This method checks the validity of offline data from a list of streams.
    /// </summary>
    /// <param name="streamMetaData">The stream containing the metadata.</param>
    /// <param name="streamData">The list of streams containing the main data.</param>
    /// <param name="errCode">Output parameter: Returns the error code.</param>
    /// <param name="errText">Output parameter: Returns the error text.</param>
    /// <returns>Returns true if the offline data is valid, otherwise false.</returns>
    bool IsOfflineDataListStreamCheckValid(System.IO.Stream streamMetaData, IList<System.IO.Stream> streamData,
      out ElsterDbDeclarations.ErrorCode errCode, out string errText);

    /// <summary>
    ///   This method checks the validity of offline data from a link.
    /// </summary>
    /// <param name="xmlMetaData">The XML containing the metadata.</param>
    /// <param name="linkData">The data as a URL.</param>
    /// <param name="errCode">Output parameter: Returns the error code.</param>
    /// <param name="errText">Output parameter: Returns the error text.</param>
    /// <returns>Returns true if the offline data is valid, otherwise false.</returns>
    bool IsOfflineDataLinkCheckValid(String xmlMetaData, String linkData, out ElsterDbDeclarations.ErrorCode errCode,
      out String errText);

    /// <summary>
    ///   This method checks the validity of offline metadata.
    /// </summary>
    /// <param name="xmlMetaData">The XML containing the metadata.</param>
    /// <param name="errCode">Output parameter: Returns the error code.</param>
    /// <param name="errText">Output parameter: Returns the error text.</param>
    /// <returns>Returns true if the offline metadata is valid, otherwise false.</returns>
    bool IsOfflineMetaDataCheckValid(string xmlMetaData, out ElsterDbDeclarations.ErrorCode errCode, out string errText);

    /// <summary>
    ///   This method sets data in XML format and a protocol.
    /// </summary>
    /// <param name="xmlMetaData">The XML containing the metadata.</param>
    /// <param name="xmlData">The XML containing the main data.</param>
    /// <param name="protocol">The protocol as an XML document.</param>
    /// <param name="parentWnd">The handle to the parent window of the user dialog.</param>
    /// <param name="guidOut">
    ///   Output parameter: Returns an XML document containing a GUID as a reference to the business assistant.
    /// </param>
    /// <param name="errCode">Output parameter: Returns the error code.</param>
    /// <param name="errText">Output parameter: Returns the error text.</param>
    void SetDataProt(string xmlMetaData, string xmlData, string protocol, nint parentWnd,
      out String guidOut, out ElsterDbDeclarations.ErrorCode errCode, out string errText);

    /// <summary>
    ///   This method sets data from streams and a protocol.
    /// </summary>
    /// <param name="streamMetaData">The stream containing the metadata.</param>
    /// <param name="streamData">The stream containing the main data.</param>
    /// <param name="protocol">The protocol as an XML document.</param>
    /// <param name="parentWnd">The handle to the parent window of the user dialog.</param>
    /// <param name="guidOut">
    ///   Output parameter: Returns an XML document containing a GUID as a reference to the business assistant.
    /// </param>
    /// <param name="errCode">Output parameter: Returns the error code.</param>
    /// <param name="errText">Output parameter: Returns the error text.</param>
    void SetDataProtStream(System.IO.Stream streamMetaData, System.IO.Stream streamData, String protocol,
      nint parentWnd, out String guidOut, out ElsterDbDeclarations.ErrorCode errCode, out String errText);

    /// <summary>
    ///   This method sets data from a list of XML documents and a list of protocols.
    /// </summary>
    /// <param name="xmlMetaData">The XML containing the metadata.</param>
    /// <param name="xmlData">The list of XML documents containing the main data.</param>
    /// <param name="protocols">The list of protocols as XML documents.</param>
    /// <param name="parentWnd">The handle to the parent window of the user dialog.</param>
    /// <param name="guidOutList">Output parameter: Returns a list of GUIDs.</param>
    /// <param name="errCode">Output parameter: Returns the error code.</param>
    /// <param name="errText">Output parameter: Returns the error text.</param>
    void SetDataProtList(String xmlMetaData, IList<String> xmlData, IList<String> protocols,
      nint parentWnd, out String guidOutList, out ElsterDbDeclarations.ErrorCode errCode, out String errText);

    /// <summary>
    ///   This method sets data from a list of streams and a list of protocols.
    /// </summary>
    /// <param name="streamMetaData">The stream containing the metadata.</param>
    /// <param name="streamData">The list of streams containing the main data.</param>
    /// <param name="protocols">The list of protocols as XML documents.</param>
    /// <param name="parentWnd">The handle to the parent window of the user dialog.</param>
    /// <param name="guidOutList">Output parameter: Returns a list of GUIDs.</param>
    /// <param name="errCode">Output parameter: Returns the error code.</param>
    /// <param name="errText">Output parameter: Returns the error text.</param>
    void SetDataProtListStream(System.IO.Stream streamMetaData, IList<System.IO.Stream> streamData,
      IList<String> protocols, nint parentWnd, out String guidOutList, out ElsterDbDeclarations.ErrorCode errCode,
      out String errText);
  }
}
