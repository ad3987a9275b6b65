// Stand-in for the DruckNT print engine (type library TalbeVel, coclass CLSID
// 389D1C1C-655E-48DA-B1E1-E3E5CFA1666E), a renderer: the interfaces the local IValvavelPrint3 copy
// in 003 does not declare, and the engine class. Print drives the IElsterPrint20 data provider the
// way a form does (OnInitData, GetPrintXML, the callbacks of the form's fields, OnExitData) and
// writes what it got into the print file: a plain PDF page for Device_PdfExport, text lines for the
// other devices when a print file is set. The form template must exist; its content is not read (the
// real templates are the engine's own; blank placeholders stand in for them): the fields come from
// PrintForms by file name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator;

namespace TalbeVel
{
    public interface IValvavelPrint2
    {
        void Print(string bstrFormular, uint nDevice, object pData);
    }

    public interface IValvavelPrint4 : IValvavelPrint3
    {
        void EnableProgressDialog(bool bEnable);

        void EnableChangeNotification(bool bEnable);
    }

    /// <summary>The coclass interface the engine is cast to after creation.</summary>
    public interface ValvavelDNTInterface : IValvavelPrint4
    {
    }

    [ComVisible(true)]
    [Guid("389D1C1C-655E-48DA-B1E1-E3E5CFA1666E")]
    [ClassInterface(ClassInterfaceType.None)]
    public class ValvavelDNTInterfaceClass : ValvavelDNTInterface
    {
        private string _printFile;

        public void SetPrintFile(string bstrPrintFile)
        {
            _printFile = bstrPrintFile;
        }

        /// <summary>This engine shows no progress dialog; there is nothing to switch.</summary>
        public void EnableProgressDialog(bool bEnable)
        {
        }

        /// <summary>This engine watches no templates for changes; there is nothing to switch.</summary>
        public void EnableChangeNotification(bool bEnable)
        {
        }

        public void Print(string bstrFormular, uint nDevice, object pData)
        {
            if (!(pData is IElsterPrint20 provider))
            {
                throw new COMException("The data object does not provide IElsterPrint20.", unchecked((int)0x80004002));
            }
            if (string.IsNullOrEmpty(bstrFormular) || !File.Exists(bstrFormular))
            {
                throw new COMException("Form template not found: " + bstrFormular, unchecked((int)0x80070002));
            }

            var form = PrintForms.For(bstrFormular);
            var lines = new List<string> { form.Title };
            provider.OnInitData(1);
            var result = provider.GetPrintXML(form.TaxType, bstrFormular);
            if (string.IsNullOrEmpty(result))
            {
                foreach (var field in form.Fields)
                {
                    field.Read(provider, lines, string.Empty);
                }
            }
            else
            {
                lines.Add("GetPrintXML: " + result);
            }
            provider.OnExitData(1);

            var device = (EDevice)nDevice;
            if (device == EDevice.Device_PdfExport)
            {
                if (string.IsNullOrEmpty(_printFile))
                {
                    throw new COMException("No print file set for the PDF export.", unchecked((int)0x80070057));
                }
                SimplePdf.Write(_printFile, lines);
            }
            else if (!string.IsNullOrEmpty(_printFile))
            {
                File.WriteAllLines(_printFile, lines, Encoding.UTF8);
            }
        }
    }
}
