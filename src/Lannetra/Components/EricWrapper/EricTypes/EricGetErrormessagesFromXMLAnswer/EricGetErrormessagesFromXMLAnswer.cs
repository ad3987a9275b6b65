namespace Lannetra.Components.EricWrapper.EricTypes.EricGetErrormessagesFromXMLAnswer {
    /// <summary>
    /// The NutzdatenHeader errors that EricGetErrorMessagesFromXmlAnswer reads from a server
    /// answer.
    /// </summary>
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.elster.de/EricXML/1.0/EricGetErrormessagesFromXMLAnswer")]
    [global::System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.elster.de/EricXML/1.0/EricGetErrormessagesFromXMLAnswer", IsNullable=false)]
    public class EricGetErrormessagesFromXMLAnswer {
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute("Fehler")]
        public FehlerTyp[] Fehler { get; set; }
    }
    
    /// <remarks/>
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.elster.de/EricXML/1.0/EricGetErrormessagesFromXMLAnswer")]
    public class FehlerTyp {
        
        /// <remarks/>
        public string Code { get; set; }
        
        /// <remarks/>
        public string Meldung { get; set; }
    }
}
