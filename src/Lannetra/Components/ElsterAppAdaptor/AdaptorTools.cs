using System;
using System.Xml;
using System.IO;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Windows.Forms;
using Tallatix.WizardFramework;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Common.UI.TaskDialog;

using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.DbUtilities;
using Lannetra.Components.ElsterUtilities;
using Lannetra.Components.ElsterDataServerUtilities;
using Lannetra.Components.ElsterUiLibrary;
using LstbStateChecker = Lannetra.Components.Elster.LstbStateChecker.LstbStateChecker;

using VALVAVEL.Core.Diagnostics;

namespace Lannetra.Components.ElsterAppAdaptor
{
    using VALVAVEL.Core.Diagnostics.LoggingV4;

    /// <summary>
    /// Interface der Elster-Bausteine für das Homeline-Produkt Mandantenassistent
    /// </summary>
    public partial class AdaptorTools : Valvavel.Components.ElsterControl20.IElsterContext
    {
        #region Member 

        private Lannetra.Components.Elster.DataServer.IDataServer _elsterDataServer;
        private XmlNamespaceManager _nsmgr;
        private string _taxTypeText;
        private const string ThisModuleName = "Lannetra.Components.ElsterAppAdaptor.dll";

        /// <summary>
        /// Import bzw. Export folien UstVA/LoBsch/Euer/USTE/EbilDv
        /// </summary>
        private const string ElsterSchemeNameV11 = "elsterV11";

        private const string ElsterSchemeContentV11 = "http://www.elster.de/elsterxml/schema/v11";

        /// <summary>
        /// The placeholder takes the schema version. For example, with 32 the name becomes
        /// "Ustva32" and the namespace becomes the ustva v32 URI. Name and content must be
        /// formatted with the same value so that the prefix maps to the matching namespace.
        /// </summary>
        private const string ElsterSchemeNameUstvaTemplate = "Ustva{0}";

        /// <summary>
        /// z.B. 2024 - http://finkonsens.de/elster/elsteranmeldung/ustva/v32
        /// </summary>
        private const string ElsterSchemeContentUstvaTemplate = "http://finkonsens.de/elster/elsteranmeldung/ustva/v{0}";

        private const string ElsterSchemeNameLstaTemplate = "Lsta{0}";

        /// <summary>
        /// z.B. 2024 - http://finkonsens.de/elster/elsteranmeldung/lsta/v30
        /// </summary>
        private const string ElsterSchemeContentLstaTemplate = "http://finkonsens.de/elster/elsteranmeldung/lsta/v{0}";

        private const string ElsterSchemeNameUsteTemplate = "Uste{0}";

        /// <summary>
        /// z.B. 2024 - http://finkonsens.de/elster/elstererklaerung/ust/e50/v23704
        /// </summary>
        private const string ElsterSchemeContentUsteTemplate = "http://finkonsens.de/elster/elstererklaerung/ust/e50/v{0}";

        private const string ElsterSchemeNameEuerTemplate = "Euer{0}";

        /// <summary>
        /// z.B. 2024 - http://finkonsens.de/elster/elstererklaerung/euer/e77/v20354
        /// </summary>
        private const string ElsterSchemeContentEuerTemplate = "http://finkonsens.de/elster/elstererklaerung/euer/e77/v{0}";

        private const string ElsterSchemeNameCovid2021 = "Covid2021";

        /// <summary>
        /// z.B. 2024 - http://finkonsens.de/elster/elsternachricht/steuererleichterungcovid/v2
        /// </summary>
        private const string ElsterSchemeContentCovid2021 =
            "http://finkonsens.de/elster/elsternachricht/steuererleichterungcovid/v2";

        /// <summary>
        /// Import bzw. Export Lstb2011
        /// </summary>
        [Obsolete]
        private const string ElsterSchemeContentLstbTemplateDeprecated = "http://www.elsterlohn.de/{0}-{1}/XMLSchema";

        /// <summary>
        /// The two placeholders are filled in order, so "Lstb{0}{1}" with 20 and 24 becomes
        /// "Lstb2024".
        /// </summary>
        private const string ElsterSchemeNameLstbTemplate = "Lstb{0}{1}";
        private const string ElsterSchemeContentLstbTemplate = "http://finkonsens.de/rms/elo/lstb/v{0}";

        private const string ElsterXmlHeader = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";

        /// <summary>
        /// Verwendung XMLSchema für elster49
        /// </summary>
        private const string TransferHeaderVersion = "8";
        // required for Testmerker
        /// <summary>
        /// Verwendung XMLSchema für Steuerdaten
        /// wird von ELSTER bei Prüfung nicht verwendet
        /// </summary>
        private const string NutzdatenHeaderVersion = "10";

        // Nutzdatenbereich
        private const string ElsdatElsterDaten = "ElsterDaten";
        private const string ElsdatZentrale = "Zentrale";
        private const string ElsdatDatenbereitsteller = "DatenBereitsteller";
        private const string ElsdatKonfiguration = "Konfiguration";
        private const string ElsdatSendcase = "SendCase";
        private const string ElsdatGuid = "GUID";

        // Steuerdatenbereich
        private const string ElsdatSteuerdaten = "Steuerdaten";
        private const string ElsdatKorbInfo = "KorbInfo";
        private const string ElsdatRealdata = "RealData";
        private const string ElsdatElster = "Elster";
        private const string ElsdatTransferHeader = "TransferHeader";
        private const string ElsdatVerfahren = "Verfahren";
        private const string ElsdatDatenArt = "DatenArt";
        private const string ElsdatVorgang = "Vorgang";
        private const string ElsdatElstDatenteil = "DatenTeil";
        private const string ElsdatNutzdatenblock = "Nutzdatenblock";
        private const string ElsdatNdblckNdhHeader = "NutzdatenHeader";
        private const string ElsdatNdblckNdhDaLi = "DatenLieferant";
        private const string ElsdatNdblckNutzdaten = "Nutzdaten";
        private const string ElsdatNdblckJste = "Jahressteuererklaerung";
        private const string ElsdatNdblckNdE50 = "E50";
        private const string ElsdatNdblckNdE77 = "E77";
        private const string ElsdatNdblckJsteVorsatz = "Vorsatz";
        private const string ElsdatNdblckJsteVorsatzStNr = "StNr";

        // Antwortdatenbereich
        private const string ElsdatEmpfaenger = "Empfaenger";
        private const string ElsdatAnmeldungsSteuern = "Anmeldungssteuern";
        private const string ElsdatNutzdatenTicket = "NutzdatenTicket";
        private const string ElsdatErstellungsdatum = "Erstellungsdatum";
        private const string ElsdatNdblckNdSteuernummer = "Steuernummer";
        private const string ElsdatNdblckNdDatenabholung = "Datenabholung";
        private const string ElsdatNdblckNdDatenabholungAbh = "Abholung";
        private const string ElsdatElstamEmpfangsbestaetigung = "Empfangsbestaetigung";

        // Merker für Testdaten wird verwendet zur Deutung der Sonderdaten z.B. Elster Receipt
        private const string ElsdatTestmerker = "Testmerker";

        private const string ElsnodeGuid = "GUID";
        private const string ElsnodeGuidList = "GuidList";

        /// <summary>
        /// Steuerkürzel zur Darstellung der Steuerart
        /// </summary>
        public const string TaxtextUstVa = "Umsatzsteuervoranmeldung";
        /// <summary>
        /// Steuertext für den Datenabruf
        /// </summary>
        public const string TaxtextLstA = "Lohnsteueranmeldung";
        /// <summary>
        /// Steuertext für den Datenabruf
        /// </summary>
        public const string TaxtextLstB = "Lohnsteuerbescheinigung";
        /// <summary>
        /// Steuertext für den Datenabruf
        /// </summary>
        public const string TaxtextUstDv = "Dauerfristverlängerung";
        /// <summary>
        /// Steuertext für den Datenabruf
        /// </summary>
        public const string TaxtextEste = "Einkommensteuererklärung";
        /// <summary>
        /// Steuertext für den Datenabruf
        /// </summary>
        public const string TaxtextZm = "Zusammenfassende Meldung";
        /// <summary>
        /// Steuertext für den Datenabruf
        /// </summary>
        public const string TaxtextEbilanz = "Elektronische Bilanz";
        /// <summary>
        /// Steuertext für den Datenabruf
        /// </summary>
        public const string TaxtextEueR = "Einnahmen-Überschussrechnung";
        /// <summary>
        /// Steuertext für den Datenabruf.
        /// </summary>
        public const string TaxtextElstamAn = "ELStAM Arbeitnehmer-Anmeldung";
        /// <summary>
        /// Steuertext für den Datenabruf.
        /// </summary>
        public const string TaxtextElstamAb = "ELStAM Arbeitnehmer-Abmeldung";
        /// <summary>
        /// Steuertext für den Datenabruf.
        /// </summary>
        public const string TaxtextElstamUm = "ELStAM Datenübermittler-Wechsel";
        public const string TaxtextElstamAenListAbh = "ELStAM Änderungslisten-Abholung";
        /// <summary>
        /// Steuertext für den Datenabruf.
        /// </summary>
        public const string TaxtextUste = "Umsatzsteuererklärung";
        /// <summary>
        /// Text für den Datenabruf.
        /// </summary>
        public const string TaxtextDefault = "Steuerdaten-Zusammenstellung";

        /// <summary>
        /// Steuernummer für Real-Steuerfall
        /// </summary>
        private const string RealTaxcase = "000000000";
        /// <summary>
        /// Steuernummer der Elster-Testfälle für UstVA und E50 (Endung 3000 für 2023, wird aber nur auf das Verfahren geprüft)
        /// </summary>
        private const string ProducerTestAst = "700000004";
        /// <summary>
        /// Steuernummer für eine LSTB-Bescheingung, wird vom App Adaptor aus einer Genericode entnommen.
        /// </summary>
        private const string ProducerTestLstb = "220002000";
        /// <summary>
        /// Steuernummer für einen ELSTAM-DEV Mock-Vorgang
        /// </summary>
        private const string ProducerTestElstamMock = "700000001";
        /// <summary>
        /// Software-Bezeichnung LohnSteuer Professional
        /// </summary>
        private const string LogePro = "logepro";
        /// <summary>
        /// Software-Bezeichnung LohnSteuer Standard
        /// </summary>
        private const string LogeStd = "loge32";
        /// <summary>
        /// Software-Bezeichnung Buchhalter Professional
        /// </summary>
        private const string BhPro = "pcbhpro";
        /// <summary>
        /// Software-Bezeichnung Buchhalter Standard
        /// </summary>
        private const string BhStd = "pcbh32";
        /// <summary>
        /// Software-Bezeichnung QuickBuchhalter Edition
        /// </summary>
        private const string Qbbe = "qbw32";

        /// <summary>
        /// Software-Bezeichnung Finanzmanager (Software in der 1Überblick-Linie)
        /// </summary>
        private const string Finanzmanager = "qw";

        /// <summary>
        /// flag abhängig vom Produkt
        /// </summary>
        private bool _isLogePro, _isLogeStd, _isQbbe, _isFinanzmanager;

        /// <summary>
        /// eingefügt, weil im Engel ansonsten lange Seiten via "e.ToString()" erzeugt werden :-)
        /// </summary>
        protected const string ElsdatScaleOption = "ScaleOption";
        /// <summary>
        /// Eintrag im Engel zum Übermitteln des Felds "Einzelza" an ELO
        /// </summary>
        protected const string ElsdatScaleOptionSingle = "SINGLE";
        /// <summary>
        /// Eintrag im Engel, wenn der/die Anwender/in eine Konfiguration der Faktoren für Teilmonate erwirken wollen
        /// </summary>
        protected const string ElsdatScaleOptionConfig = "CONFIG";

        /// <summary>
        /// Lizenznummer des Buchhalters
        /// </summary>
        private const string BuchhalterIdentNr = "00215";
        /// <summary>
        /// Lizenznummer des QuickBuchhalters
        /// </summary>
        private const string QbbeIdentNr = "00263";
        /// <summary>
        /// Lizenznummer von LohnSteuer Standard
        /// </summary>
        private const string LogeStdIdentNr = "00216";
        /// <summary>
        /// Lizenznummer von LohnSteuer Professional
        /// </summary>
        private const string LogeProIdentNr = "00217";
 
        /// <summary>
        /// Caption for the Taskdialog that signalizes the lack of sufficient elster rights.
        /// </summary>
        private const string ElsterRightsCheckCaption = "Tallatix ELSTER Rechteprüfung";

        // Häufiger verwendete Meldungen bei Übertragungsversuch
        protected const string TextSuccess = "Der zu versendende Datensatz wurde in den Ausgangskorb der ELSTER Zentrale gelegt!";
        protected const string TextSuccesses = "Die zu versendenden Datensätze wurden in den Ausgangskorb\nder ELSTER Zentrale gelegt!";
        protected const string TextIncompleteDefault =
            "Der Steuerdatensatz kann nicht versendet werden, weil der Konfigurationsassistent mit unvollständigen Daten abgebrochen wurde. Stattdessen wurde der Steuerdatensatz in der ELSTER Zentrale im Reiter „Offene Vorgänge“ abgelegt. Dort können Sie die Konfiguration vervollständigen und den Steuerdatensatz anschließend mit der Funktion „Erneut senden“ versenden.";
        protected const string TextIncompletePro =
            "Der Steuerdatensatz kann nicht versendet werden, weil der Konfigurationsassistent mit unvollständigen Daten abgebrochen wurde. Stattdessen wurde der Steuerdatensatz in den Ausgangskorb der ELSTER Zentrale gelegt.Dort können Sie die Konfiguration vervollständigen und den Steuerdatensatz anschließend versenden.";
        protected const string TextIncompleteLgStd =
            "Der Steuerdatensatz kann nicht versendet werden, weil der Konfigurationsassistent mit unvollständigen Daten abgebrochen wurde. Stattdessen wurde der Steuerdatensatz in der ELSTER Antwortzentrale im Reiter „Offene Vorgänge“ abgelegt. Dort können Sie die Konfiguration vervollständigen und den Steuerdatensatz anschließend mit der Funktion „Erneut senden“ versenden.";
        protected const string TextIncompleteElstam =
            "Der Steuerdatensatz kann nicht versendet werden, weil der Konfigurationsassistent mit unvollständigen Daten abgebrochen wurde. Bitte vervollständigen Sie die Konfiguration und versenden Sie den Vorgang erneut.";

        // Maximale Länge der einzelnen Strings für die Absenderdaten
        internal const int ProviderNameMaxLength    = 45;
        internal const int ProviderStreetMaxLength  = 30;
        internal const int ProviderPidMaxLength     = 12;
        internal const int ProviderTownMaxLength    = 30;
        internal const int ProviderTelefonMaxLength = 20;
        internal const int ProviderEmailMaxLength   = 70;

        #endregion Member
        
        #region Eigenschaften - Settings

        /// <summary>
        /// Absendername - Mandantername
        /// </summary>
        private string _mandantName;
        /// <summary>
        /// Absenderstrasse - Mandantenstrasse
        /// </summary>
        private string _mandantStreet;
        /// <summary>
        /// Absenderplz - Mandantenplz
        /// </summary>
        private string _mandantPid;
        /// <summary>
        /// Absenderort - Mandantenort
        /// </summary>
        private string _mandantTown;
        /// <summary>
        /// Absendertelefon - Mandantentelefon
        /// </summary>
        private string _mandantTel;
        /// <summary>
        /// Absenderemail- Mandanteneamil
        /// </summary>
        private string _mandantEmail;
        /// <summary>
        /// Mandantenweb
        /// </summary>
        private string _mandantWeb;
        /// <summary>
        /// Wird das Zertifikat für die Übertragung an ELSTER mit einem Engel blockiert?
        /// </summary>
        private bool _sendCasesblockedByEngel;
        /// <summary>
        /// If set to {true} the resultier XMl will be a elstam empfangsbestaetigung
        /// </summary>
        public bool IsElstamEmpfangsbestaetigung;

        /// <summary>
        /// Absendername - Mandantername
        /// </summary>
        private string _providerName;
        /// <summary>
        /// Absenderstrasse - Mandantenstrasse
        /// </summary>
        private string _providerStreet;
        /// <summary>
        /// Absenderplz - Mandantenplz
        /// </summary>
        private string _providerPid;
        /// <summary>
        /// Absenderort - Mandantenort
        /// </summary>
        private string _providerTown;
        /// <summary>
        /// Absendertelefon - Mandantentelefon
        /// </summary>
        private string _providerTel;
        /// <summary>
        /// Absenderemail- Mandanteneamil
        /// </summary>
        private string _providerEmail;
        /// <summary>
        /// Komplettes Programmpaket
        /// </summary>
        public bool ShowAusgangskorbButton;

        /// <summary>
        /// These identifiers name the entries that IsBlockedByCertificateEngel and the send case
        /// block are looked up by.
        /// </summary>
        private const string AppAdaptorCertificateEngelId = "Lannetra.Components.ElsterAppAdaptor.Certificate";
        private const string AppAdaptorSendCaseEngelId = "Lannetra.Components.ElsterAppAdaptor.SendCase";

        #endregion

        /// <summary>
        /// Wird der/die Testmerker von der Applikation gesetzt?
        /// </summary>
        private bool _testmerker;

        /// <summary>
        /// Wird der/die Testmerker von der Applikation gesetzt?
        /// </summary>
        private bool _testmerkerSetByApplication;

        private bool _outboxSetByApplication;
        private bool _previewSetByApplication;

        /// <summary>
        /// Besteht der zu versendende Vorgang aus mehreren Steuerfällen?
        /// </summary>
        private bool _multipleTaxCase;

        /// <summary>
        /// Doc für Nutzdaten
        /// </summary>
        private XmlDocument _docDataSerializable;
        /// <summary>
        /// Liste mit Doc f+r Nutzdaten
        /// </summary>
        private IList<XmlDocument>  _docDataSerializableList;

        /// <summary>
        /// Datenverzeichnis für ERiC-Toolbox und Stammdaten-Database
        /// </summary>
        private string _dataPath;

        private LstbStateChecker _lstbStateErrorChecker;

        /// <summary>
        /// Datenverzeichnis für ERiC-Toolbox und Stammdaten-Database
        /// </summary>
        public string DataPath
        {
            get { return _dataPath; }
            set 
            {
                try
                {
                    _dataPath = value;

                    // A null or empty path is normalised to an empty string, never null. A single
                    // trailing directory separator is removed, so "C:\Data\" becomes "C:\Data",
                    // which lets callers append a separator themselves. Only one trailing
                    // separator is removed.
                    if (string.IsNullOrEmpty(_dataPath))
                    {
                        _dataPath = string.Empty;
                    }
                    else if (_dataPath[_dataPath.Length - 1] == Path.DirectorySeparatorChar)
                    {
                        _dataPath = _dataPath.Substring(0, _dataPath.Length - 1);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "AdaptorTools::DataPath");
                    // After an exception the path is null, not empty, unlike the normalised case
                    // above.
                    _dataPath = null;
                }
            }
        }

        /// <summary>
        /// Programm-kennung für ERiC-Toolbox und Stammdaten-Database
        /// </summary>
        public string AppId { get; set; }

        public string ProgramPath { get; set; }

        public bool ContextHelpActivationState { get; set; }

        /// <summary>
        /// Handelt es sich um einen Steuerfall der E-Bilanz?
        /// </summary>
        internal bool IsEbilanzTaxCase
        {
            get { return TaxTypeFlag == ElsterDbDeclarations.TaxType.Eb; }
        }

        /// <summary>
        /// Wird der/die TestMerker/in von der Applikation gesetzt?
        /// </summary>
        public event ElsterAppAdaptorWizardProvider.MakeTestmerkerVisible ShowTestmerkerFlag;

        /// <summary>
        /// Steuerart wird applikationsseitig übergeben!!!
        /// </summary>
        public ElsterDbDeclarations.TaxType TaxTypeFlag { get; private set; }

        /// <summary>
        /// Absendername - Mandantername
        /// <summary>
        public string MandantName
        {
            // The getter never returns null, even before the property is set. The setter calls
            // Trim on the value, so assigning null throws NullReferenceException. The same holds
            // for all Mandant and Provider properties below.
            get { return _mandantName ?? string.Empty; }
            set { _mandantName = value.Trim(); }
        }

        /// <summary>
        /// Absenderstrasse - Mandantenstrasse
        /// <summary>
        public string MandantStreet
        {
            get { return _mandantStreet ?? string.Empty; }
            set { _mandantStreet = value.Trim(); }
        }

        /// <summary>
        /// Absenderplz - Mandantenplz
        /// <summary>
        public string MandantPid
        {
            get { return _mandantPid ?? string.Empty; }
            set { _mandantPid = value.Trim(); }
        }

        /// <summary>
        /// Absenderort - Mandantenort
        /// <summary>
        public string MandantTown
        {
            get { return _mandantTown ?? string.Empty; }
            set { _mandantTown = value.Trim(); }
        }

        /// <summary>
        /// Absendertelefon - Mandantentelefon
        /// <summary>
        public string MandantTel
        {
            get { return _mandantTel ?? string.Empty; }
            set { _mandantTel = value.Trim(); }
        }

        /// <summary>
        /// Absenderemail - Mandanteneamil
        /// <summary>
        public string MandantEmail
        {
            get { return _mandantEmail ?? string.Empty; }
            set { _mandantEmail = value.Trim(); }
        }

        /// <summary>
        /// Mandantenweb
        /// <summary>
        public string MandantWeb
        {
            get { return _mandantWeb ?? string.Empty; }
            set { _mandantWeb = value.Trim(); }
        }

        /// <summary>
        /// Prüfung TAX_CASE.LE_CALCLOCK des Steuerfalls mit der ProgrammId.
        /// </summary>
        public bool HasRight { get; private set; }

        /// <summary>
        /// Steuertext von [TAX_CASE.Tax_TYPE LIKE]
        /// </summary>
        public string TaxText { get; private set; }

        /// <summary>
        /// Absendername - Mandantername
        /// </summary>
        public string CompanyName { get; private set; }
       
        /// <summary>
        /// Wurde das Datenbank-Update abgelehnt oder ist es fehlgeschlagen?
        /// </summary>
        private bool DbUpdateRefusedOrFailed { get; set; }

        /// <summary>
        /// Absendername - Mandantername
        /// <summary>
        public string ProviderName
        {
            // The value is trimmed but not shortened. The Provider...MaxLength constants give the
            // limits.
            get { return _providerName ?? string.Empty; }
            set { _providerName = value.Trim(); }
        }
        /// <summary>
        /// Absenderstrasse - Mandantenstrasse
        /// <summary>
        public string ProviderStreet
        {
            get { return _providerStreet ?? string.Empty; }
            set { _providerStreet = value.Trim(); }
        }
        /// <summary>
        /// Absenderplz - Mandantenplz
        /// <summary>
        public string ProviderPid
        {
            get { return _providerPid ?? string.Empty; }
            set { _providerPid = value.Trim(); }
        }
        /// <summary>
        /// Absenderort - Mandantenort
        /// <summary>
        public string ProviderTown
        {
            get { return _providerTown ?? string.Empty; }
            set { _providerTown = value.Trim(); }
        }
        /// <summary>
        /// Absendertelefon - Mandantentelefon
        /// <summary>
        public string ProviderTel
        {
            get { return _providerTel ?? string.Empty; }
            set { _providerTel = value.Trim(); }
        }
        /// <summary>
        /// Absenderemail- Mandanteneamil
        /// <summary>
        public string ProviderEmail
        {
            get { return _providerEmail ?? string.Empty; }
            set { _providerEmail = value.Trim(); }
        }
        /// <summary>
        ///  Flag für Anbieter = Unternehmen (ArtDatenCode im <Zentrale>)
        /// </summary>
        public bool ProviderIsCompany = true;
        /// <summary>
        /// Absenderweb - Mandantenweb
        /// <summary>
        public string ProviderWeb = string.Empty;
        
        /// <summary>
        /// Vorschaubutton wird eingeblendet
        /// </summary>
        public bool ShowVorschauButton { get; set; }

        /// <summary>
        /// The time is taken when the instance is constructed, not when the first send happens.
        /// </summary>
        private DateTime _showAcceptedInHistoryBeforeTime = DateTime.Now;

        private readonly XmlDocument _config = new XmlDocument();

        /// <summary>
        /// Konstruktor
        /// </summary>
        public AdaptorTools()
        {
            _testmerker = false;
            _testmerkerSetByApplication = false;
            _outboxSetByApplication = false;
            _previewSetByApplication = false;
            ContextHelpActivationState = true;
            _multipleTaxCase = false;
            ShowAusgangskorbButton = true;
            DbUpdateRefusedOrFailed = false;
        }

        /// <summary>
        /// Liefert den Verweis auf den ElsterDataServer.
        /// </summary>
        public Lannetra.Components.Elster.DataServer.IDataServer ElsterDataServer
        {
            get
            {
                // The data server is created lazily, on first access. AppId and DataPath are read
                // once at that moment, so setting them afterwards does not affect an existing
                // instance unless a new one is assigned through the setter.
                if (_elsterDataServer == null)
                {
                    _elsterDataServer = new MagpieDataServer();
                    ElsterDbDeclarations.ErrorCode errorCode = default(ElsterDbDeclarations.ErrorCode);
                    string errorText = null;
                    // The error outputs of SetParam are overwritten by the second call and never
                    // checked.
                    _elsterDataServer.SetParam(ElsterDbDeclarations.ParamIdentifier.AppId, this.AppId, ref errorCode, ref errorText);
                    _elsterDataServer.SetParam(ElsterDbDeclarations.ParamIdentifier.DataPath, DataPath, ref errorCode, ref errorText);
                    _elsterDataServer.Initialize();
                }
                return _elsterDataServer;
            }
            // Assigning a server replaces the lazy creation, so SetParam and Initialize are not
            // called for the assigned instance.
            set { _elsterDataServer = value; }
        }

        #region Public Methods

        /// <summary>
        /// Pr?ft die Sendedaten (Gesamtheit der Daten: Nutzdaten + Zentrale) und legt die Daten 
        /// im Verzeichnis "ausgangskorb" ab. Der ELSTER-DataServer holt daraufhin die Daten ab.
        /// Bei erfolgreicher Ablage wird die GUID dieses Steuerfalles in Parameter GUID geschrieben.
        /// </summary>
        /// <param name="inMetaDataXml">XML-Daten als Zeichenkette mit den Zentraledaten des Datenprovider</param>
        /// <param name="inDataXml">XML-Daten als Zeichenkette mit den Steuerdaten</param>
        /// <param name="parentWnd">Handle auf das Fenster, das die Meldungsdialoge anzeigen soll</param>
        /// <param name="guidOut">Die von ELSTER zurückgelieferte GUID</param>
        /// <param name="errCode">Fehlercode</param>
        /// <param name="errText">Die von ELSTER gelieferte Fehlermeldung</param>
        /// <param name="protocol">Pfad zu den Protokollen (Logs)</param>
        [Obsolete("Deprecated API (since .NET 4.6) - use function ExecSetData(Stream,Stream) oder ExecSetData(IList<string>,IList<string>). Deaktivieren mit #pragma warning disable 618")]
        public void ExecSetData(string inMetaDataXml, string inDataXml, IntPtr parentWnd, out string guidOut, out ElsterDbDeclarations.ErrorCode errCode, out string errText, string protocol)
        {
            // The Visual C++ 2022 runtime check comes first, before any XML is parsed. Without the
            // runtime nothing else in the send path is attempted, and guidOut is left empty.
            if (!EnsureVcRedist22IsInstalled(parentWnd))
            {
                guidOut = string.Empty;
                errCode = ElsterDbDeclarations.ErrorCode.RequiredApplicationInstallationsMissing;
                errText = "Visual C++ Redistributable 22 is not installed";
                return;
            }
            // The payload is logged before parsing, so input that fails to parse can still be
            // inspected when the log key is set.
            ShowDataXmlIfLogKeyIsSet(inDataXml, "Sendedaten");
            ShowDataXmlIfLogKeyIsSet(inMetaDataXml, "Metadaten");

            // guidOut must be assigned before the try block because it is an out parameter, and
            // some catch paths leave it unchanged.
            guidOut = "";
            try
            {
                var metaData = new System.Xml.XmlDocument();
                metaData.LoadXml(inMetaDataXml);
                SetApplicationFlags(metaData, out errCode, out errText);
                // Besides the error code, this overload also stops when the database update was
                // refused or failed during SetApplicationFlags. The errCode and errText set there
                // are returned as they are.
                if (errCode != ElsterDbDeclarations.ErrorCode.Success || DbUpdateRefusedOrFailed)
                {
                        return;
                }

                if (!DataServerTools.CertificateTypeIsValid(Elster.DataProvider.ConfigDataProvider.Create(this.ElsterDataServer)))
                {
                   // The thrown ParamName is the marker the catch block below tests for. Here it
                   // sends the user to the configuration dialog and reports Success, so renaming
                   // the string on only one side turns a missing configuration into an Unknown
                   // error.
                   throw new ArgumentOutOfRangeException("MissingConfigurationType");
                }

                // The certificate block check runs only while ContextHelpActivationState is true.
                // The constructor sets it to true, so a caller has to switch it off on purpose to
                // skip this check.
                if (ContextHelpActivationState && IsBlockedByCertificateEngel(parentWnd, ElsterDataServer))
                {
                    guidOut = string.Empty;
                    errCode = ElsterDbDeclarations.ErrorCode.NotPermittedByCertificateEngel;
                    errText = "ELSTER-Übertragungen sind mit dem von Ihnen verwendeten Zertifikat nicht möglich";

                    return;
                }

                // The data protection note must be acknowledged before any data is parsed or
                // stored. Declining returns EricDataProtectionNoteNotRead, and nothing is placed
                // in the outbox.
                if (!ElsterTaskDialogs.UserDidReadEricDataProtectionNote(Control.FromHandle(parentWnd)))
                {
                    guidOut = string.Empty;
                    errCode = ElsterDbDeclarations.ErrorCode.EricDataProtectionNoteNotRead;
                    errText = "Ohne Kenntnisnahme der \r\n\"Informationen zur Datenschutzgrundverordnung\" \r\nsind ELSTER-Übertragungen nicht möglich";

                    return;
                }
                // For VAT returns the note on temporary certificate storage is shown, but its
                // result is not checked, so declining it does not stop the send.
                if (TaxTypeFlag == ElsterDbDeclarations.TaxType.Ust)
                {
                    ElsterTaskDialogs.UserDidReadTemporaryCertificateStoringNote(Control.FromHandle(parentWnd));
                }

                // The tax data is parsed only after all the checks have passed, so malformed tax
                // data cannot stop the configuration or permission dialogs from appearing first.
                XmlDocument inDataXmlDocument = new XmlDocument();
                inDataXmlDocument.LoadXml(inDataXml);

                ExecSetDataSingleCase(metaData, inDataXmlDocument, parentWnd, out guidOut, out errCode, out errText, protocol);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // A missing configuration is not reported as a failure. The configuration dialog
                // is started and Success is returned with an empty text, while guidOut stays
                // empty, so callers must not take Success to mean the data was placed in the
                // outbox.
                if (ex.ParamName == "MissingConfigurationType")
                {
                    ElsterTaskDialogs.ShowMissingConfigurationTaskDialogAndStartConfig(AppId, DataPath);
                    errCode = ElsterDbDeclarations.ErrorCode.Success;
                    errText = string.Empty;
                }
                else
                {
                    errCode = ElsterDbDeclarations.ErrorCode.Unknown;
                    errText = "Die Steuerdaten sind unvollständig oder fehlerhaft.\n";
                    errText += ex.ToString();
                }
            }
                catch (Exception e)
            {
                Log.Warn(e, "AdaptorTools::ExecSetData");
                
                errCode = ElsterDbDeclarations.ErrorCode.Unknown;
                errText = "Die Steuerdaten sind unvollständig oder fehlerhaft. Ursache: " + e.ToString();
            }
        }

        /// <summary>
        /// Pr?ft die Sendedaten (Gesamtheit der Daten: Nutzdaten + Zentrale) und legt die Daten 
        /// im Verzeichnis "ausgangskorb" ab. Der ELSTER-DataServer holt daraufhin die Daten ab.
        /// Bei erfolgreicher Ablage wird die GUID dieses Steuerfalles in Parameter GUID geschrieben.
        /// </summary>
        /// <param name="inMetaDataXml">XML-Daten als Zeichenkette mit den Zentrale-Daten des Producer</param>
        /// <param name="inDataXml">XML-Daten als Zeichenkette mit den Steuerdaten</param>
        /// <param name="parentWnd">Handle auf das Fenster, das die Meldungsdialoge anzeigen soll</param>
        /// <param name="guidOut">Die von ELSTER zurückgelieferte GUID</param>
        /// <param name="errCode">Fehlercode</param>
        /// <param name="errText">Fehlertext</param>
        /// <param name="protocol">Pfad zu den Protokollen (Logs)</param>
        public void ExecSetData(Stream inMetaDataXml, Stream inDataXml, IntPtr parentWnd, out string guidOut, out ElsterDbDeclarations.ErrorCode errCode, out string errText, string protocol = null)
        {
            if (!EnsureVcRedist22IsInstalled(parentWnd))
            {
                guidOut = string.Empty;
                errCode = ElsterDbDeclarations.ErrorCode.RequiredApplicationInstallationsMissing;
                errText = "Visual C++ Redistributable 22 is not installed";
                return;
            }
            // Stream.ToString() is passed here, not the stream's contents.
            ShowDataXmlIfLogKeyIsSet(inDataXml.ToString(), "Sendedaten");
            ShowDataXmlIfLogKeyIsSet(inMetaDataXml.ToString(), "Metadaten");

            guidOut = "";
      
            try
            {
                var metaData = new System.Xml.XmlDocument();
                // XmlDocument.Load reads the stream from its current position, so callers must
                // hand over streams positioned at the start of the XML.
                metaData.Load(inMetaDataXml);
                this.SetApplicationFlags(metaData, out errCode, out errText);
                // Unlike the string overload, only the error code from SetApplicationFlags decides
                // whether to stop here.
                if (errCode != ElsterDbDeclarations.ErrorCode.Success)
                {
                    return;
                }

                if (!DataServerTools.CertificateTypeIsValid(Elster.DataProvider.ConfigDataProvider.Create(this.ElsterDataServer)))
                {
                    throw new ArgumentOutOfRangeException("MissingConfigurationType");
                }

                if (ContextHelpActivationState && IsBlockedByCertificateEngel(parentWnd, ElsterDataServer))
                {
                    guidOut = string.Empty;
                    errCode = ElsterDbDeclarations.ErrorCode.NotPermittedByCertificateEngel;
                    errText = "Das ausgewählte Zertifikat ist für die Übertragung nicht zugelassen.";

                    return;
                }

                if (!ElsterTaskDialogs.UserDidReadEricDataProtectionNote(Control.FromHandle(parentWnd)))
                {
                    guidOut = string.Empty;
                    errCode = ElsterDbDeclarations.ErrorCode.EricDataProtectionNoteNotRead;
                    errText = "Der Anwender hat die ERiC-Datenschutzerklärung nicht bestätigt.";

                    return;
                }

                if (TaxTypeFlag == ElsterDbDeclarations.TaxType.Ust)
                {
                    ElsterTaskDialogs.UserDidReadTemporaryCertificateStoringNote(Control.FromHandle(parentWnd));
                }

                XmlDocument inDataXmlDocument = new XmlDocument();
                // The tax data stream is read only after all the checks, so it stays unread when
                // the method returns early.
                inDataXmlDocument.Load(inDataXml);

                ExecSetDataSingleCase(metaData, inDataXmlDocument, parentWnd, out guidOut, out errCode, out errText, protocol);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                if (ex.ParamName == "MissingConfigurationType")
                {
                    ElsterTaskDialogs.ShowMissingConfigurationTaskDialogAndStartConfig(AppId, DataPath);
                    errCode = ElsterDbDeclarations.ErrorCode.Success;
                    errText = string.Empty;
                }
                else
                {
                    errCode = ElsterDbDeclarations.ErrorCode.Unknown;
                    errText = "Die Steuerdaten sind unvollständig oder fehlerhaft.\n";
                    errText += ex.ToString();
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "AdaptorTools::ExecSetData");
                
                errCode = ElsterDbDeclarations.ErrorCode.Unknown;
                errText = "Die Steuerdaten sind unvollständig oder fehlerhaft.\n";
                errText += e.ToString();
            }
        }

        /// <summary>
        /// Same as:
        /// ExecSetData(string inMetaDataXml, string inData, <see cref="IntPtr" />, out string guidOut, out <see cref="ElsterDbDeclarations.ErrorCode"/> errCode, out string errText, string protocol) 
        /// but for multiple cases.
        /// </summary>
        /// <param name="inMetaDataXml">XML-Daten als Zeichenkette mit den Zentraledaten des Datenprovider</param>
        /// <param name="inListDataXml">XML-Daten als Zeichenkette mit den Steuerdaten.</param>
        /// <param name="parentWnd">Handle auf das Fenster, das die Meldungsdialoge anzeigen soll</param>
        /// <param name="guidOut">Die von ELSTER zurückgelieferte GUIDListe</param>
        /// <param name="errCode">Fehlercode</param>
        /// <param name="errText">Die von ELSTER gelieferte Fehlermeldung</param>
        /// <param name="protocols">Pfade zu den protokoll-Files</param>
        public void ExecSetData(string inMetaDataXml, IList<string> inListDataXml, IntPtr parentWnd, out string guidOut, out ElsterDbDeclarations.ErrorCode errCode, out string errText, IList<string> protocols = null)
        {
            // The output is filled with one placeholder entry per input document before any check
            // runs, so a caller that returns early still gets a list whose length matches the
            // input. For three inputs it holds three entries that each carry Guid.Empty. The
            // branches below that fail the data protection note or reach the send step clear it to
            // an empty string instead.
            guidOut = EmptyGuidListXmlDocument(inListDataXml.Count);
            if (!EnsureVcRedist22IsInstalled(parentWnd))
            {
                errCode = ElsterDbDeclarations.ErrorCode.RequiredApplicationInstallationsMissing;
                errText = "Visual C++ Redistributable 22 is not installed";
                return;
            }
            ShowDataXmlIfLogKeyIsSet(inMetaDataXml, "Metadaten");

            try
            {
                XmlDocument metaData = new System.Xml.XmlDocument();
                metaData.LoadXml(inMetaDataXml);
                this.SetApplicationFlags(metaData, out errCode, out errText);
                if (errCode != ElsterDbDeclarations.ErrorCode.Success)
                {
                    return;
                }

                if (!DataServerTools.CertificateTypeIsValid(Elster.DataProvider.ConfigDataProvider.Create(this.ElsterDataServer)))
                {
                    throw new ArgumentOutOfRangeException("MissingConfigurationType");
                }

                if (ContextHelpActivationState && IsBlockedByCertificateEngel(parentWnd, ElsterDataServer))
                {
                    errCode = ElsterDbDeclarations.ErrorCode.NotPermittedByCertificateEngel;
                    errText = "Das ausgewählte Zertifikat ist für die Übertragung nicht zugelassen.";
                    return;
                }

                if (!ElsterTaskDialogs.UserDidReadEricDataProtectionNote(Control.FromHandle(parentWnd)))
                {
                    guidOut = string.Empty;
                    errCode = ElsterDbDeclarations.ErrorCode.EricDataProtectionNoteNotRead;
                    errText = "Der Anwender hat die ERiC-Datenschutzerklärung nicht bestätigt.";

                    return;
                }
                // Every document is parsed and processed before anything is sent. The first
                // document that fails aborts the whole batch with that document's error code, and
                // none of the cases are sent.
                IList<XmlDocument> documents = new List<XmlDocument>(inListDataXml.Count);

                int count = 0;
                foreach (string dataxml in inListDataXml)
                {
                    // The running number in the log caption is zero-based and matches the position
                    // in inListDataXml.
                    ShowDataXmlIfLogKeyIsSet(dataxml, string.Format("Sendedaten mit lfd.Nr. {0}", count));
                    XmlDocument inDataXmlDocument = new XmlDocument();
                    inDataXmlDocument.LoadXml(dataxml);
                    // The processed document is added to the list before its error code is
                    // checked, but on a failure the list is discarded because the method returns.
                    documents.Add(this.ProcessDataXmlForSerialization(metaData, inDataXmlDocument, out errCode, out errText));
                    if (errCode != ElsterDbDeclarations.ErrorCode.Success)
                    {
                        return;
                    }
                    ++count;
                }

                // The tax type flags are derived only after all documents have been processed, so
                // the VAT note and the right check below rely on state that processing set.
                SetTaxTypeFlags();
                if (TaxTypeFlag == ElsterDbDeclarations.TaxType.Ust)
                {
                    ElsterTaskDialogs.UserDidReadTemporaryCertificateStoringNote(Control.FromHandle(parentWnd));
                }

                // Without the right, a warning is shown but errCode keeps the Success value from
                // processing. The placeholder list is returned and nothing is sent.
                if (!HasRight)
                {
                    MessageBox.Show(GetMissingRightsText(), ElsterRightsCheckCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    // The placeholder list is cleared before the multi-case send, so on this path
                    // guidOut holds only what ExecSetDataMultiCase writes.
                    guidOut = string.Empty;
                    this.ExecSetDataMultiCase(metaData, documents, parentWnd, out guidOut, out errCode, out errText, protocols);
                }
            }
            catch (ElsterTimeRangeException ex)
            {
                Log.Debug(ex, "AdaptorTools::ExecSetData");
                errCode = ElsterDbDeclarations.ErrorCode.Success;
                errText = string.Empty;
            }
            catch (ArgumentOutOfRangeException ex)
            {
                if (ex.ParamName == "MissingConfigurationType")
                {
                    ElsterTaskDialogs.ShowMissingConfigurationTaskDialogAndStartConfig(AppId, DataPath);
                    errCode = ElsterDbDeclarations.ErrorCode.Success;
                    errText = string.Empty;
                }
                else
                {
                    errCode = ElsterDbDeclarations.ErrorCode.Unknown;
                    errText = "Die Steuerdaten sind unvollständig oder fehlerhaft.\n";
                    errText += ex.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "AdaptorTools::ExecSetData");
                
                errCode = ElsterDbDeclarations.ErrorCode.Unknown;
                errText = "Die Steuerdaten sind unvollständig oder fehlerhaft.\n";
                errText += ex.ToString();
            }
        }

        /// <summary>
        /// Builds the placeholder GUID list that the multi-case overload returns when it never
        /// reaches the send step. A count of zero gives an empty string rather than an empty list
        /// element. Otherwise each entry is passed to AddGuidToGuidlist in turn, so the result has
        /// the same shape as a list of real GUIDs.
        /// </summary>
        private string EmptyGuidListXmlDocument( int count)
        {
            if (count == 0) return string.Empty;

            string guidList = string.Empty;

            for (int i=0; i<count; ++i)
            {                
                AddGuidToGuidlist(EmptyGuidXmlDocument(), ref guidList);
            }
            
            return guidList;
        }

        private static string EmptyGuidXmlDocument()
        {
            // Each placeholder is a GuidList element that wraps one GUID element holding
            // Guid.Empty. Guid.Empty formats as 00000000-0000-0000-0000-000000000000, so callers
            // can tell a placeholder from a real GUID by that value.
            return string.Format("<{0}>\r\n<{1}>{2}</{1}>\r\n</{0}>", ElsnodeGuidList, ElsnodeGuid,
                System.Guid.Empty);
        }


        #endregion
    }
}
