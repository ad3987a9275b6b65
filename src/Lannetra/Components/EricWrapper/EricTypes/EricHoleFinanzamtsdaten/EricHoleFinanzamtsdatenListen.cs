namespace Lannetra.Components.EricWrapper.EricTypes.EricHoleFinanzamtsdaten {
    /// <summary>
    /// One address of a tax office; typ is "Hausanschrift" or "Postfachadresse".
    /// </summary>
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.elster.de/EricXML/1.0/EricHoleFinanzamtsdaten")]
    public class AdresseType {
        
        /// <remarks/>
        public string Strasse { get; set; }
        
        /// <remarks/>
        public string PLZ { get; set; }
        
        /// <remarks/>
        public string Ort { get; set; }
        
        /// <remarks/>
        public string Postfachnummer { get; set; }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlAttributeAttribute()]
        public string typ { get; set; }
    }
    
    /// <summary>
    /// One contact of a tax office; Bezeichnung is "Tel", "Fax" or "URL".
    /// </summary>
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.elster.de/EricXML/1.0/EricHoleFinanzamtsdaten")]
    public class KontaktType {
        
        /// <remarks/>
        public string Bezeichnung { get; set; }
        
        /// <remarks/>
        public string Inhalt { get; set; }
    }
    
    /// <remarks/>
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.elster.de/EricXML/1.0/EricHoleFinanzamtsdaten")]
    public class BankverbindungType {
        
        /// <remarks/>
        public string Finanzinstitut { get; set; }
        
        /// <remarks/>
        public string IBAN { get; set; }
        
        /// <remarks/>
        public string BIC { get; set; }
    }
    
    /// <summary>
    /// The main office an outpost belongs to.
    /// </summary>
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.elster.de/EricXML/1.0/EricHoleFinanzamtsdaten")]
    public class FinanzamtsdatenTypeHauptstelle {
        
        /// <remarks/>
        public string BuFaNr { get; set; }
        
        /// <remarks/>
        public string Name { get; set; }
    }
}
