/*
 * Wraps the help item XML of a dialog and reports which kind of item its root element is. Create
 * returns null when the manager delivers no XML.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using LxContextHelpManagerLib;

namespace Lannetra.Components.ElsterUtilities
{
    public class ContextHelpItemHelper
    {
        private readonly XDocument _engel;
        
        private ContextHelpItemHelper(XDocument engel)
        {
            _engel = engel;
        }

        public static ContextHelpItemHelper Create(string xml)
        {
            var document = XDocument.Parse(xml);
            return new ContextHelpItemHelper(document);
        }

        public static ContextHelpItemHelper Create(ILXContextHelpManager contextHelpManager, string dialogId)
        {
            var xml = contextHelpManager.GetHelpItemXml(dialogId, 0);
            if (!string.IsNullOrEmpty(xml))
            {
                return Create(xml);
            }

            return null;
        }

        public bool IsEngel
        {
            get
            {
                // Elements on the document looks only at the root, so this is true when the root
                // element is named portalitem.
                return _engel.Elements("portalitem").Any();
            }
        }

        public bool IsActiveEngel
        {
            get
            {
                var element = _engel.Element("portalitem");
                if (element == null)
                {
                    return false;
                }
                // The item is active only when the root portalitem carries an important attribute
                // of exactly "1"; a missing attribute counts as inactive.
                var importantAttribute = element.Attribute("important");
                if (importantAttribute == null)
                {
                    return false;
                }
                return importantAttribute.Value == "1";
            }
        }

        public bool IsHelpItem
        {
            get
            {
                return _engel.Elements("helpitem").Any();
            }
        }
    }
}
