/*
 * Maps the EricHoleTestfinanzaemter XML document to XmlSerializer classes: a root class holding a
 * list of tax offices, each given by a number and a name.
 */
namespace Lannetra.Components.EricWrapper.EricTypes.EricHoleTestfinanzaemter {
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.elster.de/EricXML/1.0/EricHoleTestfinanzaemter")]
    [global::System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.elster.de/EricXML/1.0/EricHoleTestfinanzaemter", IsNullable=false)]
    public class EricHoleTestfinanzaemter {
        
        /// <summary>
        /// Unwrapped list: each entry is a Finanzamt element placed directly under the root, with
        /// no surrounding list element. It stays null when the document has none.
        /// </summary>
        private FinanzamtTyp[] itemsField;
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute("Finanzamt", Order=0)]
        public FinanzamtTyp[] Items {
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
        }
    }
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.elster.de/EricXML/1.0/EricHoleTestfinanzaemter")]
    public class FinanzamtTyp {
        
        /// <summary>
        /// Kept as a string so the number is passed through exactly as in the XML, including any
        /// leading zeros.
        /// </summary>
        private string buFaNummerField;
        
        /// <summary>
        /// Written after BuFaNummer because of the Order values on the two properties.
        /// </summary>
        private string nameField;
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string BuFaNummer {
            get {
                return this.buFaNummerField;
            }
            set {
                this.buFaNummerField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }
}
