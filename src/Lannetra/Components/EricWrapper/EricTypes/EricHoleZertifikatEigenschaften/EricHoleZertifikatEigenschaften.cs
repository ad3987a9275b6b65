/*
 * Maps the EricHoleZertifikatEigenschaften XML document in the 2.0 namespace to XmlSerializer
 * classes. The root holds two property sets of the same type, one for the signature certificate
 * and one for the encryption certificate. ZertifikateigenschaftenTyp carries dates, an algorithm,
 * key hashes and key length, issuer and subject name/value lists, and several typed values. Three
 * of those typed values are made optional by the serializer's companion Specified flags.
 * IssuerTypInfo and SubjektTypInfo have the same two string members but stay separate classes,
 * because each is bound to its own anonymous XML type. None of the classes sets explicit Order
 * values.
 */
namespace Lannetra.Components.EricWrapper.EricTypes.EricHoleZertifikatEigenschaften {
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.elster.de/EricXML/2.0/EricHoleZertifikatEigenschaften")]
    [global::System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.elster.de/EricXML/2.0/EricHoleZertifikatEigenschaften", IsNullable=false)]
    public class EricHoleZertifikatEigenschaften {
        
        /// <summary>
        /// Signature certificate data. It is null when the element is absent, and a null value is
        /// not written.
        /// </summary>
        private ZertifikateigenschaftenTyp signaturzertifikateigenschaftenField;
        
        /// <summary>
        /// Encryption certificate data, of the same type as the signature entry, so both are read
        /// the same way.
        /// </summary>
        private ZertifikateigenschaftenTyp verschluesselungszertifikateigenschaftenField;
        
        /// <remarks/>
        public ZertifikateigenschaftenTyp Signaturzertifikateigenschaften {
            get {
                return this.signaturzertifikateigenschaftenField;
            }
            set {
                this.signaturzertifikateigenschaftenField = value;
            }
        }
        
        /// <remarks/>
        public ZertifikateigenschaftenTyp Verschluesselungszertifikateigenschaften {
            get {
                return this.verschluesselungszertifikateigenschaftenField;
            }
            set {
                this.verschluesselungszertifikateigenschaftenField = value;
            }
        }
    }
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.elster.de/EricXML/2.0/EricHoleZertifikatEigenschaften")]
    public class ZertifikateigenschaftenTyp {
        
        /// <summary>
        /// Issue date kept as the raw text from the XML. No date parsing happens here, so format
        /// checks fall to the caller.
        /// </summary>
        private string ausgestelltAmField;
        
        /// <summary>
        /// Expiry date, also raw text; comparing it against the current time requires parsing it
        /// first.
        /// </summary>
        private string gueltigBisField;
        
        private string signaturalgorithmusField;
        
        /// <summary>
        /// Both key fingerprints are plain strings passed through as read, and their encoding is
        /// not interpreted in this class.
        /// </summary>
        private string publicKeyMD5Field;
        
        private string publicKeySHA1Field;
        
        /// <summary>
        /// Value type without a Specified flag, so it is always written; an instance where it was
        /// never set writes 0.
        /// </summary>
        private uint publicKeyBitLengthField;
        
        /// <summary>
        /// Written as an Issuer element wrapping one Info child per entry, and null entries are
        /// skipped on write.
        /// </summary>
        private IssuerTypInfo[] issuerField;
        
        /// <summary>
        /// Same wrapping as Issuer, with a Subjekt element around its Info children.
        /// </summary>
        private SubjektTypInfo[] subjektField;
        
        /// <summary>
        /// Has no Specified companion, so it is always written, using the field's default when
        /// never set.
        /// </summary>
        private Identifikationsmerkmaltyp identifikationsmerkmaltypField;
        
        /// <summary>
        /// Optional: only written when RegistrierertypSpecified is true.
        /// </summary>
        private Registrierertyp registrierertypField;
        
        /// <summary>
        /// Companion flag read by the serializer. When false, Registrierertyp is left out on write,
        /// and on read it is set true only if the element was present. Setting Registrierertyp
        /// alone does not make it appear in the output.
        /// </summary>
        private bool registrierertypFieldSpecified;
        
        private VerifikationsartTyp verifikationsartField;
        
        /// <summary>
        /// Works like the Registrierertyp flag, here for Verifikationsart: set it to true whenever
        /// the value should be written.
        /// </summary>
        private bool verifikationsartFieldSpecified;
        
        /// <summary>
        /// Always written, like Identifikationsmerkmaltyp, because it has no Specified flag.
        /// </summary>
        private TokenTyp tokenTypField;
        
        private bool testzertifikatField;
        
        /// <summary>
        /// If Testzertifikat is false while this flag is false, the element was absent; the
        /// certificate is not known to be a non-test certificate. Check this flag before relying on
        /// the value.
        /// </summary>
        private bool testzertifikatFieldSpecified;
        
        /// <remarks/>
        public string AusgestelltAm {
            get {
                return this.ausgestelltAmField;
            }
            set {
                this.ausgestelltAmField = value;
            }
        }
        
        /// <remarks/>
        public string GueltigBis {
            get {
                return this.gueltigBisField;
            }
            set {
                this.gueltigBisField = value;
            }
        }
        
        /// <remarks/>
        public string Signaturalgorithmus {
            get {
                return this.signaturalgorithmusField;
            }
            set {
                this.signaturalgorithmusField = value;
            }
        }
        
        /// <remarks/>
        public string PublicKeyMD5 {
            get {
                return this.publicKeyMD5Field;
            }
            set {
                this.publicKeyMD5Field = value;
            }
        }
        
        /// <remarks/>
        public string PublicKeySHA1 {
            get {
                return this.publicKeySHA1Field;
            }
            set {
                this.publicKeySHA1Field = value;
            }
        }
        
        /// <remarks/>
        public uint PublicKeyBitLength {
            get {
                return this.publicKeyBitLengthField;
            }
            set {
                this.publicKeyBitLengthField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlArrayItemAttribute("Info", IsNullable=false)]
        public IssuerTypInfo[] Issuer {
            get {
                return this.issuerField;
            }
            set {
                this.issuerField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlArrayItemAttribute("Info", IsNullable=false)]
        public SubjektTypInfo[] Subjekt {
            get {
                return this.subjektField;
            }
            set {
                this.subjektField = value;
            }
        }
        
        /// <remarks/>
        public Identifikationsmerkmaltyp Identifikationsmerkmaltyp {
            get {
                return this.identifikationsmerkmaltypField;
            }
            set {
                this.identifikationsmerkmaltypField = value;
            }
        }
        
        /// <remarks/>
        public Registrierertyp Registrierertyp {
            get {
                return this.registrierertypField;
            }
            set {
                this.registrierertypField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool RegistrierertypSpecified {
            // XmlIgnore keeps the flag itself out of the XML; it only controls whether the paired
            // element is emitted.
            get {
                return this.registrierertypFieldSpecified;
            }
            set {
                this.registrierertypFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public VerifikationsartTyp Verifikationsart {
            get {
                return this.verifikationsartField;
            }
            set {
                this.verifikationsartField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool VerifikationsartSpecified {
            get {
                return this.verifikationsartFieldSpecified;
            }
            set {
                this.verifikationsartFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public TokenTyp TokenTyp {
            get {
                return this.tokenTypField;
            }
            set {
                this.tokenTypField = value;
            }
        }
        
        /// <remarks/>
        public bool Testzertifikat {
            get {
                return this.testzertifikatField;
            }
            set {
                this.testzertifikatField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool TestzertifikatSpecified {
            get {
                return this.testzertifikatFieldSpecified;
            }
            set {
                this.testzertifikatFieldSpecified = value;
            }
        }
    }
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.elster.de/EricXML/2.0/EricHoleZertifikatEigenschaften")]
    public class IssuerTypInfo {
        
        /// <summary>
        /// Name of one issuer attribute, with Wert holding its value. Entries keep their document
        /// order.
        /// </summary>
        private string nameField;
        
        private string wertField;
        
        /// <remarks/>
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        public string Wert {
            get {
                return this.wertField;
            }
            set {
                this.wertField = value;
            }
        }
    }
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.4084.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.elster.de/EricXML/2.0/EricHoleZertifikatEigenschaften")]
    public class SubjektTypInfo {
        
        /// <summary>
        /// Same shape as IssuerTypInfo, kept as its own class for the subject's anonymous XML type.
        /// </summary>
        private string nameField;
        
        private string wertField;
        
        /// <remarks/>
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        public string Wert {
            get {
                return this.wertField;
            }
            set {
                this.wertField = value;
            }
        }
    }
}
