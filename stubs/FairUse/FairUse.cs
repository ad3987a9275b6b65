// Stand-in for the licence COM server LXFAIRUSELib (coclass FairUse, IFairUse7, SerialNumberInfo).
// A licence service: it ALWAYS refuses. ValidateSerialNr answers 0 (invalid) for every serial,
// so nothing is ever validated and nothing can be saved; no start key, option, setting or date
// changes that. It keeps the serials of the FairUse.xml in the data path it is pointed at
// (SetEnvironment) and answers the list and info calls from them. File shape:
// <FairUse><Product Id="..." [MaxUser=".."] [DaysLeft=".."]><Serial Number="..." ProductCode="..."
//   FullProductCode="..." LicenseType="1" UpdateGuaranteeModel="false" InstallationDate="yyyy-MM-dd"
//   GuaranteeActivationDate="yyyy-MM-dd" GuaranteeStartDate="yyyy-MM-dd"/></Product></FairUse>
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace LXFAIRUSELib
{
    public interface IFairUse7
    {
    }

    public class SerialNumberInfo
    {
        public string SerialNumber { get; internal set; }
        public string ProductCode { get; internal set; }
        public string FullProductCode { get; internal set; }
        public int LicenseType { get; internal set; }
        public bool UpdateGuaranteeModel { get; internal set; }
        public DateTime InstallationDate { get; internal set; }
        public DateTime GuaranteeActivationDate { get; internal set; }
        public DateTime GuaranteeStartDate { get; internal set; }
    }

    public class FairUse : IFairUse9
    {
        private XElement _file = new XElement("FairUse");
        private string _productId;

        /// <summary>The stand-in has no modules to unlock: every key starts it, none lets a serial pass.</summary>
        public void StartModule(string bstrStartKey)
        {
        }

        /// <summary>Setup options; a ProductID they carry (attribute or element) becomes the product.</summary>
        public void SetXMLOptions(string bstrXMLOptions)
        {
            var options = XElement.Parse(bstrXMLOptions);
            _productId = options.DescendantsAndSelf().Select(e => (string)e.Attribute("ProductID")).FirstOrDefault(v => v != null)
                         ?? options.DescendantsAndSelf("ProductID").Select(e => e.Value).FirstOrDefault() ?? _productId;
        }

        public string GetProductID()
        {
            return _productId;
        }

        public void SetEnvironment(string bstrProductID, string bstrDataPath)
        {
            _productId = bstrProductID;
            var file = Path.Combine(bstrDataPath, "FairUse.xml");
            _file = File.Exists(file) ? XElement.Load(file) : new XElement("FairUse");
        }

        public string GetSerialNrList()
        {
            return string.Join(";", Serials().Select(s => (string)s.Attribute("Number")));
        }

        public int GetMaxUser(int lVersionYear, out int plDefaultUser, out int plDaysLeft)
        {
            var product = Product();
            plDefaultUser = (int?)product?.Attribute("MaxUser") ?? Serials().Count();
            plDaysLeft = (int?)product?.Attribute("DaysLeft") ?? -1;
            return plDefaultUser;
        }

        public string GetProductIdList()
        {
            return string.Join(";", _file.Elements("Product").Select(p => (string)p.Attribute("Id")));
        }

        /// <summary>Always 0: the stand-in refuses every serial.</summary>
        public int ValidateSerialNr(string bstrSerialNr)
        {
            return 0;
        }

        public void SaveSerialNr()
        {
            throw new InvalidOperationException("FairUse: no validated serial number to save.");
        }

        public void ReplaceSerialNr(string bstrOldSerialNr)
        {
            throw new InvalidOperationException("FairUse: no validated serial number to replace '" + bstrOldSerialNr + "'.");
        }

        public SerialNumberInfo GetSerialNrInfo(string bstrSerialNr)
        {
            var s = Serials().FirstOrDefault(e => (string)e.Attribute("Number") == bstrSerialNr);
            if (s == null)
            {
                return null;
            }

            return new SerialNumberInfo
            {
                SerialNumber = (string)s.Attribute("Number"),
                ProductCode = (string)s.Attribute("ProductCode"),
                FullProductCode = (string)s.Attribute("FullProductCode"),
                LicenseType = (int?)s.Attribute("LicenseType") ?? 1,
                UpdateGuaranteeModel = (bool?)s.Attribute("UpdateGuaranteeModel") ?? false,
                InstallationDate = Date(s, "InstallationDate"),
                GuaranteeActivationDate = Date(s, "GuaranteeActivationDate"),
                GuaranteeStartDate = Date(s, "GuaranteeStartDate")
            };
        }

        private XElement Product()
        {
            return _file.Elements("Product").FirstOrDefault(p => (string)p.Attribute("Id") == _productId);
        }

        private System.Collections.Generic.IEnumerable<XElement> Serials()
        {
            return Product()?.Elements("Serial") ?? Enumerable.Empty<XElement>();
        }

        private static DateTime Date(XElement serial, string name)
        {
            var value = (string)serial.Attribute(name);
            return value == null ? DateTime.MinValue : DateTime.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
