namespace Lannetra.Components.EricWrapper.EricTypes.EricBearbeiteVorgang {
    /// <summary>
    /// Result XML of EricBearbeiteVorgang; only the rule check errors are read.
    /// </summary>
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.elster.de/EricXML/1.1/EricBearbeiteVorgang")]
    [global::System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.elster.de/EricXML/1.1/EricBearbeiteVorgang", IsNullable=false)]
    public class EricBearbeiteVorgang {
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute("FehlerRegelpruefung")]
        public FehlerRegelpruefungTyp[] Items { get; set; }
    }
    
    /// <remarks/>
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.elster.de/EricXML/1.1/EricBearbeiteVorgang")]
    public class FehlerRegelpruefungTyp {
        
        /// <remarks/>
        public string Nutzdatenticket { get; set; }
        
        /// <remarks/>
        public string RegelName { get; set; }
        
        /// <remarks/>
        public string FachlicheFehlerId { get; set; }
        
        /// <remarks/>
        public string Text { get; set; }
    }
}
