/*
 * Declares a COM-visible interface that clients can only call late-bound through IDispatch. Its
 * members cover start and end calls that take an int, a debug message, print XML, values by gruppe
 * and bereich, currency formatting, tag-based XML reads and loops, string replacement, an action
 * type and option checks.
 */
using System.Runtime.InteropServices;

namespace Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator
{
    /// <summary>
    /// IDispatch clients look members up by name at run time, so renaming or removing a member
    /// breaks existing callers.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("31CBE6D2-2144-418B-9300-00495C54A408")]

    /** @brief IElsterPrint20 interface for COM
    *
    */
    public interface IElsterPrint20
    {
        void OnInitData (int lReportInit);
        void OnExitData (int lReportExit);
        void DebugMsg (string msg);

        // für IValvavelDataProvider
        string GetPrintXML (string printTaxType, string printFormName);

        string Get(string gruppe, int bereich);
        double GetNumeric (string gruppe, int bereich);
        double GetCurrencyValue (string gruppe, int bereich, int CC_ID);
        string FormatCurrency (int CC_ID, int format, double Value);
        bool Is(string gruppe, int bereich);

        // für IECRQueryProvider
        void XMLWait() ;
        string XMLString(string tag) ;
        bool XMLBool(string tag) ;
        double XMLLong(string tag) ;
        double XMLDouble(string tag) ;
        bool XMLLoop(string tag) ;

        // für HMUtills
        string StringErsetzen (string eingabe, string such, string ersetz);
        void SetActionType (int actionType);
        bool IsOption(string option);        
    }
}    
