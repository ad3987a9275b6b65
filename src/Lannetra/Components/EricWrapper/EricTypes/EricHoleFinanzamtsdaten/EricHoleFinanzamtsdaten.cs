/*
 * Describes, as XmlSerializer classes, an XML document in the EricHoleFinanzamtsdaten namespace
 * that carries the data of one tax office. The root class holds a single Finanzamtsdaten element
 * plus a version attribute. FinanzamtsdatenType holds the office number, a name, wrapped lists of
 * addresses, contacts, bank details, opening times and remarks, a Hauptstelle element and an
 * Aussenstellen text. Order values on the element attributes fix the sequence in which child
 * elements are written. Both classes only hold data, and their defaults come from their
 * constructors, which the serializer also runs before filling an instance from XML.
 */
namespace Lannetra.Components.EricWrapper.EricTypes.EricHoleFinanzamtsdaten {
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.elster.de/EricXML/1.0/EricHoleFinanzamtsdaten")]
    [global::System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.elster.de/EricXML/1.0/EricHoleFinanzamtsdaten", IsNullable=false)]
    public class EricHoleFinanzamtsdaten {
        
        /// <summary>
        /// Stays null when the XML has no Finanzamtsdaten element, and a null value is left out
        /// when serializing.
        /// </summary>
        private FinanzamtsdatenType finanzamtsdatenField;
        
        /// <summary>
        /// Written as the version attribute of the root element rather than as a child element.
        /// </summary>
        private string versionField;
        
        public EricHoleFinanzamtsdaten() {
            // The serializer runs this constructor before reading, so a document without a version
            // attribute still yields "1". A new instance writes version="1" unless the value is
            // changed.
            this.versionField = "1";
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public FinanzamtsdatenType Finanzamtsdaten {
            get {
                return this.finanzamtsdatenField;
            }
            set {
                this.finanzamtsdatenField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlAttributeAttribute()]
        public string version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
    }
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.elster.de/EricXML/1.0/EricHoleFinanzamtsdaten")]
    public class FinanzamtsdatenType {
        
        /// <summary>
        /// Office number kept as text, so no digits are lost or reformatted by numeric parsing.
        /// </summary>
        private string buFaNrField;
        
        /// <summary>
        /// Typed as object, so the serializer does not bind it to a fixed XML type. Code reading it
        /// must check the runtime type of the value instead of assuming a string.
        /// </summary>
        private object nameField;
        
        /// <summary>
        /// Each list is written as a wrapper element with one child per entry, such as AdresseListe
        /// holding Adresse children. Null entries are not written, and a null array leaves out the
        /// wrapper.
        /// </summary>
        private AdresseType[] adresseListeField;
        
        private KontaktType[] kontaktListeField;
        
        private BankverbindungType[] bankverbindungListeField;
        
        /// <summary>
        /// Opening times and remarks are plain strings per entry, with no structure or parsing
        /// applied here.
        /// </summary>
        private string[] oeffnungszeitListeField;
        
        private string[] bemerkungListeField;
        
        private FinanzamtsdatenTypeHauptstelle hauptstelleField;
        
        private string aussenstellenField;
        
        public FinanzamtsdatenType() {
            // Default text used when the XML has no Aussenstellen element. A new instance also
            // writes this text unless the property is changed or set to null.
            this.aussenstellenField = "zugehörige Außenstellen";
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string BuFaNr {
            get {
                return this.buFaNrField;
            }
            set {
                this.buFaNrField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public object Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlArrayAttribute(Order=2)]
        [global::System.Xml.Serialization.XmlArrayItemAttribute("Adresse", IsNullable=false)]
        public AdresseType[] AdresseListe {
            get {
                return this.adresseListeField;
            }
            set {
                this.adresseListeField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlArrayAttribute(Order=3)]
        [global::System.Xml.Serialization.XmlArrayItemAttribute("Kontakt", IsNullable=false)]
        public KontaktType[] KontaktListe {
            get {
                return this.kontaktListeField;
            }
            set {
                this.kontaktListeField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlArrayAttribute(Order=4)]
        [global::System.Xml.Serialization.XmlArrayItemAttribute("Bankverbindung", IsNullable=false)]
        public BankverbindungType[] BankverbindungListe {
            get {
                return this.bankverbindungListeField;
            }
            set {
                this.bankverbindungListeField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlArrayAttribute(Order=5)]
        [global::System.Xml.Serialization.XmlArrayItemAttribute("Oeffnungszeit", IsNullable=false)]
        public string[] OeffnungszeitListe {
            get {
                return this.oeffnungszeitListeField;
            }
            set {
                this.oeffnungszeitListeField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlArrayAttribute(Order=6)]
        [global::System.Xml.Serialization.XmlArrayItemAttribute("Bemerkung", IsNullable=false)]
        public string[] BemerkungListe {
            get {
                return this.bemerkungListeField;
            }
            set {
                this.bemerkungListeField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=7)]
        public FinanzamtsdatenTypeHauptstelle Hauptstelle {
            get {
                return this.hauptstelleField;
            }
            set {
                this.hauptstelleField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=8)]
        public string Aussenstellen {
            get {
                return this.aussenstellenField;
            }
            set {
                this.aussenstellenField = value;
            }
        }
    }
}
