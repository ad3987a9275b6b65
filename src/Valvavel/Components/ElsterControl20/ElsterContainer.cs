using System;
using System.Collections.ObjectModel;
using System.Xml;
using Lannetra.Components.ElsterBsObjectLibrary;

namespace Valvavel.Components.ElsterControl20
{
    /// <summary>
    /// Shows the form preview of one filing: the ERiC print of its ELSTER data.
    /// </summary>
    public class ElsterContainer : IDisposable
    {
        /// <summary>
        /// The filing is a Steuerdaten document (its RealData is printed) or the ELSTER data
        /// itself.
        /// </summary>
        public void PrintPreview(string steuerdaten, int parentWnd)
        {
            var document = new XmlDocument();
            document.LoadXml(steuerdaten);
            var realData = document.SelectSingleNode("//RealData");
            var preview = PreviewObject.Create(realData != null ? realData.InnerXml : document.OuterXml);
            new ContentDialog().ShowModalPreview(new IntPtr(parentWnd), new Collection<PreviewObject> { preview });
        }

        public void Dispose()
        {
        }
    }
}
