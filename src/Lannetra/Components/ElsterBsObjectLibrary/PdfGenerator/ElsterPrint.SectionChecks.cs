/*
 * Decides which optional sections of the VAT forms get printed, and adds small helpers for the
 * print data. IsUstVA and IsUstErklaerung first ask IsZusatzinfoHeaderFieldAvailable whether a
 * header field carries a value. They then check flag nodes in the declaration XML through
 * GetNodeNsIndependent, keeping each hit in the shared _nodeWrk field. Unknown groups or areas
 * show a warning box and count as not printed. IsSupervisor asks the host application, over COM
 * interop, for the active user's supervisor flag, but only when AppId is empty.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.ElsterAccess;
using Lannetra.Components.ElsterUtilities;
using VALVAVEL.Core.Diagnostics.LoggingV4;
 
 
using Options = Lannetra.Components.ElsterUtilities.Options;
 
 
namespace Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator
{
    public partial class ElsterPrint : IElsterPrint20
    {
		// Logging instance
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Turns a 14-character timestamp into "day.month.year, hh:mm:ss". The input holds year (4
        /// chars), then month, day, hour, minute and second (2 chars each), so "12345678901234"
        /// gives "78.56.1234, 90:12:34". A value of any other length is returned unchanged.
        /// </summary>
        public string FormatDateTime(string value)
        {
            string result;
            if (value.Length == 14)
                result = value.Substring(6, 2) + "." + value.Substring(4, 2) + "." + value.Substring(0, 4) + ", " +
                         value.Substring(8, 2) + ":" + value.Substring(10, 2) + ":" + value.Substring(12, 2);
            else
            {
                result = value;
            }
            return result;
        }
        /// <summary>
        /// Returns true when a section of the VAT advance return should be printed. Group "B" and
        /// "U" areas depend on a flag node that must equal "1", or "44" for the period check. A
        /// missing node or a known area without a check gives false; an unknown area also gives
        /// false, but with a warning box.
        /// </summary>
        public bool IsUstVA(string gruppe, int bereich)
        {
			// A filled header field wins over every area check below.
			if (IsZusatzinfoHeaderFieldAvailable(gruppe, bereich)) return true;
            if (gruppe == "B")
            {
                switch (bereich)
                {
                    case 43:    // IF
                        _nodeWrk = GetNodeNsIndependent(_nodeIfVars, "IFKorr");
                        if (_nodeWrk != null)
                            return _nodeWrk.InnerText == "1";
                        break;
                    case 44:    // Einmalige Erklaerung
                        _nodeWrk = GetNodeNsIndependent(_nodeSteuerDetails, "Zeitraum");
                        if (_nodeWrk != null)
                            return _nodeWrk.InnerText == "44";
                        break;
                    case 45:    // IFSonderzusatzEU
                        _nodeWrk = GetNodeNsIndependent(_nodeIfVars, "IFTransferRefound");
                        if (_nodeWrk != null)
                            return _nodeWrk.InnerText == "1";
                        break;
                    case 57:    
						// Belegnummer
						return true; 
                    // Areas 46 and 66 are known areas that this method never prints; they break
                    // out to return false without a warning.
                    case 46:    // Sondervorauszahlung ohne Anmeldesteuern zahlen (Dauerfristverlängerungsverfahren)
                        break;
                    case 66:    // VAM: Anzeigemonat (abweichende Meldung)
                        break;
                        
                    default:
                        _warnMsg = "Funktion IsUstVA(): Unbekannter Bereich " + bereich + " in Gruppe " + gruppe;
                        MessageBox.Show(_warnMsg, WarnHdr);
                        break;
                }
                return false;
            }
            if (gruppe == "U")
            {
                switch (bereich)
                {
                    case 1003:  // Abweichende Unternehmer-Bezeichnung
                        // The "U" checks trim the flag, so surrounding whitespace still matches;
                        // the "B" checks above compare InnerText without trimming.
                        _nodeWrk = GetNodeNsIndependent(_nodeSteuerDetails, "Kz10");
                        if (_nodeWrk != null)
                            return _nodeWrk.InnerText.Trim() == "1";
                        break;
                    case 1005:  // Besonderere Vereinbarung zum Ausweis von Vomsteuerbeträgen
                        _nodeWrk = GetNodeNsIndependent(_nodeSteuerDetails, "Kz29");
                        if (_nodeWrk != null)
                            return _nodeWrk.InnerText.Trim() == "1";
                        break;
                    case 1006:  // Angabe der OrgNr / Steuer-Nummer / USt-Nummer
                        _nodeWrk = GetNodeNsIndependent(_nodeSteuerDetails, "Kz26");
                        if (_nodeWrk != null)
                            return _nodeWrk.InnerText.Trim() == "1";
                        break;
                    case 1007:  // Angabe des Anmeldezeitraums: immer zeigen
                        return true; 
                    case 1015:  // Neuer Kommanditist im Meldezeitraum
                        _nodeWrk = GetNodeNsIndependent(_nodeSteuerDetails, "Kz22");
                        if (_nodeWrk != null)
                            return _nodeWrk.InnerText.Trim() == "1";
                        break;
                    default:
                        _warnMsg = "Funktion IsUstVA(): Unbekannter Bereich " + bereich + " in Gruppe " + gruppe;
                        MessageBox.Show(_warnMsg, WarnHdr);
                        break;
                }
                return false;
            }
            // Any group other than "B" and "U" ends here with a warning and false.
            _warnMsg = "Funktion IsUstVA(): Unbekannte Gruppe " + gruppe;
            MessageBox.Show(_warnMsg, WarnHdr);
            return false;
        }
        /// <summary>
        /// Decides whether a section of the annual VAT declaration is printed. Only area 1 of group
        /// "Z" is handled, and it prints when Get returns a non-empty value for that group and
        /// area.
        /// </summary>
        public bool IsUstErklaerung(string gruppe, int bereich)
        {
            if (IsZusatzinfoHeaderFieldAvailable(gruppe, bereich)) return true;
            if (gruppe == "Z")
            {
                if (bereich == 1)   
                    // Zusammenfassende Meldung: Korrekturmeldung nach § 23 UStDV
			    {
                    if (!string.IsNullOrEmpty(Get(gruppe, bereich))) {
                        return true;
                    }
                }
                else
                {
                    _warnMsg = "Funktion IsUstErklaerung(): Unbekannter Bereich " + bereich + " in Gruppe " + gruppe;
                    MessageBox.Show(_warnMsg, WarnHdr);
                }
                // An empty value for area 1 falls through to false without a warning.
                return false;
            }
            _warnMsg = "Funktion IsUstErklaerung(): Unbekannte Gruppe " + gruppe;
            MessageBox.Show(_warnMsg, WarnHdr);
            return false;
        }
        /// <summary>
        /// Areas 1100 and 1200 of group "U" are the only ones accepted. The "U" areas that IsUstVA
        /// checks itself, such as 1003, pass silently here; other areas get a warning. Groups other
        /// than "P" and "U" pass silently.
        /// </summary>
        private bool IsZusatzinfoHeaderFieldAvailable(string gruppe, int bereich)
        {
            switch (gruppe)
            {
                case "P":
                    // Area 12 of group "P" counts when Get returns a non-empty value; any other
                    // "P" area shows a warning.
                    if (bereich == 12)
                    {
                        if (!string.IsNullOrEmpty(Get(gruppe, bereich)))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        _warnMsg = "Funktion IsZusatzinfoHeaderFieldAvailable(): Unbekannter Bereich " + bereich + " in Gruppe " + gruppe;
                        MessageBox.Show(_warnMsg, WarnHdr);
                    }
                    break;

				case "U":
                    switch (bereich)
                    {
                        case 1100:  // HinweisBearbeitungsdauer
                            if (!string.IsNullOrEmpty(Get(gruppe, bereich)))
                            {
                                return true;
                            }
                            break;
                        case 1200:  // Lohnsteuer
                            // Area 1200 also counts as present while
                            // Options.OnlyValidationNoTransmission is set, even when the field is
                            // empty.
                            if (!string.IsNullOrEmpty(Get(gruppe, bereich)) || Lannetra.Components.ElsterUtilities.Options.OnlyValidationNoTransmission)
                            {
                                return true;
                            }
                            break;
                        // IsUstVA checks these areas itself after this method returns false, so
                        // they pass here without a warning.
                        case 1003:
                        case 1005:
                        case 1006:
                        case 1007:
                        case 1015:
                            break;

                        default:
                            _warnMsg = "Funktion IsZusatzinfoHeaderFieldAvailable(): Unbekannter Bereich " + bereich + " in Gruppe " + gruppe;
                            MessageBox.Show(_warnMsg, WarnHdr);
                            break;
                    }
                    break;
            }
            return false;
        }
        /// <summary>
        /// Reports whether the logged-in user of the host application is a supervisor. It returns
        /// false when AppId is not empty, when the host isn't running, when any lookup yields null,
        /// or when the flag isn't 1.
        /// </summary>
        public bool IsSupervisor()
        {
            var result = false;
            if (!IsTallatixProLine())
                return false;
            // The interop assemblies are loaded from the folder of the running executable, not
            // from the working directory.
            string pfadProg = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
			AssemblyHelper ah = new AssemblyHelper(Path.Combine(pfadProg,"Interop.ModuleManager.dll"), "ModuleManager.FrameMonikerClass");
			object[] ahParameters = { "Tallatix professional" };
            // The same parameter array goes by reference to IsRunning and then to GetFrame, so the
            // application name serves both calls.
            if ((bool)ah.Invoke("IsRunning", ref ahParameters))
            {
				AssemblyHelper ah2 = new AssemblyHelper(Path.Combine(pfadProg, "Interop.Framework.dll"));
                ah2.InitType("Framework.IApplication2");                
                var iapp2Type = ah2.GetTypeByName("Framework.IApplication2");
                var iFrame = ah.Invoke("GetFrame", ref ahParameters);
                if (iFrame != null)
                {
                    // The array is replaced only after GetFrame, because GetService needs the
                    // service name in place of the application name.
                    ahParameters = new object[] { "DBManager" };
                    LXBASELib.ILXDBManager2 ldbManager = null;
                    // GetService is called late-bound on the frame object, through the
                    // IApplication2 type taken from the framework interop assembly.
                    ldbManager = (LXBASELib.ILXDBManager2)iapp2Type.InvokeMember("GetService", BindingFlags.InvokeMethod, null, iFrame, ahParameters);
                    if (ldbManager != null)
                    {
						USERMGRSERVICELib.ILxActiveUser4 activeUser = ldbManager.ActiveUser as USERMGRSERVICELib.ILxActiveUser4;

		                if (activeUser != null)
		                {
			                int isSupervisor = 0;
			                // The flag comes back through a ref int, and only the value 1 counts
			                // as supervisor.
			                activeUser.isSupervisor(ref isSupervisor);
			                if (isSupervisor == 1)
			                {
				                result = true;
			                }
		                }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// True when AppId is null or empty; IsSupervisor depends on this.
        /// </summary>
        public bool IsTallatixProLine()
        {
            return string.IsNullOrEmpty(AppId);
        }
    }
}
