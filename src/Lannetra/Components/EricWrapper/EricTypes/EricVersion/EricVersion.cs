/*
 * Maps the EricVersion XML document, which lists library version information, to XmlSerializer
 * classes. The root holds repeated Bibliothek entries. Each BibliothekTyp gives a name, a product
 * version and a file version, followed by repeated PruefModul entries described by PruefModulTyp.
 * All version values are strings, so this code reads and writes them as text and never compares or
 * parses them.
 */
namespace Lannetra.Components.EricWrapper.EricTypes.EricVersion {
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.elster.de/EricXML/1.0/EricVersion")]
    [global::System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.elster.de/EricXML/1.0/EricVersion", IsNullable=false)]
    public class EricVersion {
        
        /// <summary>
        /// Unwrapped: each Bibliothek element sits directly under the root with no list element
        /// around it. The field is null when the document contains none.
        /// </summary>
        private BibliothekTyp[] bibliothekField;
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute("Bibliothek", Order=0)]
        public BibliothekTyp[] Bibliothek {
            get {
                return this.bibliothekField;
            }
            set {
                this.bibliothekField = value;
            }
        }
    }
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.elster.de/EricXML/1.0/EricVersion")]
    public class BibliothekTyp {
        
        /// <summary>
        /// The Order values on the properties fix the element sequence Name, Produktversion,
        /// Dateiversion, PruefModul when writing.
        /// </summary>
        private string nameField;
        
        /// <summary>
        /// Product and file version are kept as separate strings, read as given, with no check that
        /// they agree.
        /// </summary>
        private string produktversionField;
        
        private string dateiversionField;
        
        /// <summary>
        /// Repeated PruefModul elements placed directly inside Bibliothek after Dateiversion. A
        /// library may list any number of them, and the field is null when it lists none.
        /// </summary>
        private PruefModulTyp[] pruefModulField;
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string Produktversion {
            get {
                return this.produktversionField;
            }
            set {
                this.produktversionField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string Dateiversion {
            get {
                return this.dateiversionField;
            }
            set {
                this.dateiversionField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute("PruefModul", Order=3)]
        public PruefModulTyp[] PruefModul {
            get {
                return this.pruefModulField;
            }
            set {
                this.pruefModulField = value;
            }
        }
    }
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.elster.de/EricXML/1.0/EricVersion")]
    public class PruefModulTyp {
        
        /// <summary>
        /// Kept verbatim as text; Order 0 writes it first inside each PruefModul.
        /// </summary>
        private string datenartversionField;
        
        /// <summary>
        /// Label and Runtime follow in that order and are likewise free text, not validated here.
        /// </summary>
        private string labelField;
        
        private string runtimeField;
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string Datenartversion {
            get {
                return this.datenartversionField;
            }
            set {
                this.datenartversionField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string Label {
            get {
                return this.labelField;
            }
            set {
                this.labelField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string Runtime {
            get {
                return this.runtimeField;
            }
            set {
                this.runtimeField = value;
            }
        }
    }
}
