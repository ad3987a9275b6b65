/*
 * Decides whether the current user may run the ELSTER functions for a program and tax type, and
 * provides helpers used before sending. The rights check asks a running host application, through
 * interop assemblies loaded from the executable's folder and late-bound calls, for its database
 * and user-management services. It then combines a supervisor flag, a company right and a
 * permission row read by SQL. The other members cover display text per tax type, a two-letter code
 * per numeric state id, and a state checker created once and cached. Two pre-send checks warn the
 * user: one for a missing runtime, one for a test tax number sent without the test marker.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Lannetra.Common.UI.TaskDialog;
using Lannetra.Components.ElsterAppAdaptor.Properties;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.LstbStateChecker;
using Valvavel.Components.ElsterControl20;
using Lannetra.Components.ElsterUtilities;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using LXBASELib;
using USERMGRSERVICELib;

namespace Lannetra.Components.ElsterAppAdaptor
{
    public partial class AdaptorTools: IElsterContext
    {
        /// <summary>
        /// Shared by the instance methods and the static dialog callback to log warnings.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// pgmName must not be null, as ToLower runs outside the try block. Returns true at once
        /// when the skip option is set, when the program is neither of the two guarded names, when
        /// the user is a supervisor, or when the decoded company text is "unbestimmt". Otherwise
        /// the result is true only when the host is running, the user holds the company right and
        /// the permission query returns a positive value. Any exception inside the try is logged
        /// and shown, and the result is false.
        /// </summary>
        public bool GetProgramRights(string pgmName, string sCompanyId, string sCompany, ElsterDbDeclarations.TaxType taxType)
        {
            if (Options.IsSkipRightsCheckRegKeySet)
                return true;
            if (pgmName.ToLower() != BhPro && pgmName.ToLower() != LogePro)
            {
                return true; // andere Programme sind immer freigeschaltet.
            }
            bool retVal = false;

            int permId = 0;
            bool hasMandantPerm = false;

            // Folds the tax type into one of four groups so that only two permission ids are
            // needed. For example EBilanz becomes Ustva and gets 2010, and ElstamUm becomes LstB
            // and gets 5003. Any other type, such as Este, becomes Unknown and leaves permId at 0.
            switch (taxType)
            {
                case ElsterDbDeclarations.TaxType.Ustva:
                    taxType = ElsterDbDeclarations.TaxType.Ustva;
                    break;
                case ElsterDbDeclarations.TaxType.LstA:
                    taxType = ElsterDbDeclarations.TaxType.LstA;
                    break;
                case ElsterDbDeclarations.TaxType.LstB:
                    taxType = ElsterDbDeclarations.TaxType.LstB;
                    break;
                case ElsterDbDeclarations.TaxType.UstDv:
                    taxType = ElsterDbDeclarations.TaxType.UstDv;
                    break;
                case ElsterDbDeclarations.TaxType.Zm:
                case ElsterDbDeclarations.TaxType.EBilanz:
                case ElsterDbDeclarations.TaxType.EUeR:
                case ElsterDbDeclarations.TaxType.Uste:
                    taxType = ElsterDbDeclarations.TaxType.Ustva;
                    break;
                case ElsterDbDeclarations.TaxType.ElstamAn:
                case ElsterDbDeclarations.TaxType.ElstamAb:
                case ElsterDbDeclarations.TaxType.ElstamUm:
                case ElsterDbDeclarations.TaxType.ElstamAenListAbh:
                    taxType = ElsterDbDeclarations.TaxType.LstB;
                    break;
                default:
                    taxType = ElsterDbDeclarations.TaxType.Unknown;
                    break;
            }

            if (taxType == ElsterDbDeclarations.TaxType.Ustva || taxType == ElsterDbDeclarations.TaxType.UstDv)
            {
                permId = 2010;
            }
            else if (taxType == ElsterDbDeclarations.TaxType.LstA || taxType == ElsterDbDeclarations.TaxType.LstB)
            {
                permId = 5003;
            }

            int userPermId = 0;

            try
            {
                // The interop assemblies are loaded from the main executable's folder. An empty
                // folder makes Path.Combine yield the bare file name.
                var pgmDir = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                if (string.IsNullOrEmpty(pgmDir))
                    pgmDir = string.Empty;

                var assemblyHelper = new AssemblyHelper(Path.Combine(pgmDir, "Interop.ModuleManager.dll"), "ModuleManager.FrameMonikerClass");
                var arguments = new object[] { "Tallatix professional"};
                // When the host is not running, none of the checks below run and the method
                // returns false.
                var isRunning = (bool)assemblyHelper.Invoke("IsRunning", ref arguments);
                if (isRunning)
                {
                    var assemblyHelperFramework = new AssemblyHelper(Path.Combine(pgmDir, "Interop.Framework.dll"));
                    assemblyHelperFramework.InitType("Framework.IApplication2");
                    var frameworkType = assemblyHelperFramework.GetTypeByName("Framework.IApplication2");
                    // Reuses the same arguments array, so GetFrame gets the same application name
                    // as IsRunning.
                    var framemoniker = assemblyHelper.Invoke("GetFrame", ref arguments);
                    if (framemoniker != null)
                    {
                        arguments = new [] {"DBManager"};
                        // Services are fetched by name through reflection on the frame object,
                        // since the frame is only known as an object here.
                        ILXDBManager2 dbManager = (ILXDBManager2)frameworkType.InvokeMember("GetService",
                            BindingFlags.InvokeMethod, null, framemoniker, arguments);
                        if (dbManager != null)
                        {
                            ILxActiveUser4 activeUser = (ILxActiveUser4)dbManager.ActiveUser;
                            if (activeUser != null)
                            {
                                int isSupervisor = 0;
                                // The flag comes back through the ref parameter. Only the value 1
                                // grants access without the company and permission checks.
                                activeUser.isSupervisor(ref isSupervisor);
                                if (isSupervisor == 1)
                                    return true;

                                // Reads a host parameter. The value 1 selects the branch below
                                // that keeps the permission id and the table choice.
                                var beraterOffice = assemblyHelperFramework.GetEnumObject("Framework.eAppParam", "paramBeraterOffice");
                                arguments = new[] {beraterOffice};
                                var isBeraterOffice = (int)frameworkType.InvokeMember("GetParam",
                                    BindingFlags.InvokeMethod, null, framemoniker, arguments);
                                // Decodes the five XML entity references, with &amp; handled last.
                                // For example "&amp;lt;" becomes "&lt;", not "<".
                                sCompany = sCompany.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
                                if (sCompany == "unbestimmt")
                                    return true;

                                int userId = activeUser.ID;

                                // Permissions are then looked up for the group id, except when the
                                // group is 2 or -1.
                                int userGroupId = activeUser.getGroupID();
                                if (userGroupId != 2 && userGroupId != -1) //-1 = Maklerteam
                                    userId = userGroupId;

                                ILXDatabase2 globalDatabase = (ILXDatabase2)dbManager.GlobalDatabase;
                                if (globalDatabase != null)
                                {
                                    globalDatabase.IsOpen();
                                }

                                string sqlTablePermission;
                                int theCompanyId = -1;
                                // A non-numeric id makes int.Parse throw, which ends in the catch
                                // block with false. When the id matches the own company, the user
                                // table is used, otherwise the mandant table. Without an id, the
                                // own company's name is compared case-sensitively with the decoded
                                // company text.
                                if (!string.IsNullOrEmpty(sCompanyId))
                                {
                                    theCompanyId = int.Parse(sCompanyId.Trim());
                                    int ownCompanyId = dbManager.GetOwnCompanyID();
                                    sqlTablePermission = theCompanyId == ownCompanyId
                                                             ? "LXG_USERAPPPERM"
                                                             : "LXG_USERAPPPERM_MANDANT";
                                }
                                else
                                {
                                    var theCompanyName = dbManager.GetOwnCompanyName();
                                    sqlTablePermission = theCompanyName.Equals(sCompany)
                                                             ? "LXG_USERAPPPERM"
                                                             : "LXG_USERAPPPERM_MANDANT";
                                }
                                // Outside office mode, the ids are mapped 2010→2000 and 5003→5000,
                                // and the user table is always used. A permId of 0 for Unknown
                                // types stays 0.
                                if (isBeraterOffice == 1)
                                {
                                    userPermId = permId;
                                }
                                else
                                {
                                    if (permId == 2010)
                                        userPermId = 2000;
                                    else if (permId == 5003)
                                        userPermId = 5000;
                                    sqlTablePermission = "LXG_USERAPPPERM";
                                }

                                // Joins the user table with the chosen permission table for this
                                // user or group and permission id. If the global database is null,
                                // ownCompanyRight stays null and access is refused.
                                string sqlCommand =
                                    $"SELECT VALUE FROM LXG_USER a, {sqlTablePermission} b WHERE b.USER_ID = {userId} AND b.PERM_ID = {userPermId} AND a.USER_ID = b.USER_ID";
                                int? ownCompanyRight = globalDatabase?.Command("Select1Field", sqlCommand, null);

                                arguments = new[] {"UMAgent4"};
                                ILxUMAgent4 agent = (ILxUMAgent4)frameworkType.InvokeMember("GetService",
                                    BindingFlags.InvokeMethod, null, framemoniker, arguments);
                                // Without a given id, the company is resolved by name. A negative
                                // result skips the right check, so the method returns false.
                                if (theCompanyId < 0)
                                    theCompanyId = agent.getCompanyIdByName(sCompany);

                                if (theCompanyId >= 0)
                                {
                                    if (agent.hasActiveUserRightOnCompany(theCompanyId) == 1)
                                        hasMandantPerm = true;
                                    // Both the agent's right on the company (value 1) and a
                                    // positive value from the permission query are required.
                                    if (hasMandantPerm && ownCompanyRight != null && ownCompanyRight > 0)
                                    {
                                        retVal = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The user sees the raw exception message, and the method returns false.
                Log.Warn(e, "AdaptorTools::GetProgramRights");
                MessageBox.Show(e.Message);
            }

            return retVal;
        }

        /// <summary>
        /// Unlisted types, such as Unknown, get the text "Meldung". Este has a text here even
        /// though GetProgramRights folds it to Unknown.
        /// </summary>
        public string GetSteuerText(ElsterDbDeclarations.TaxType taxType)
        {
            string text = "Meldung";
            switch (taxType)
            {
                case ElsterDbDeclarations.TaxType.Ustva:
                    text = TaxtextUstVa;
                    break;
                case ElsterDbDeclarations.TaxType.LstA:
                    text = TaxtextLstA;
                    break;
                case ElsterDbDeclarations.TaxType.LstB:
                    text = TaxtextLstB;
                    break;
                case ElsterDbDeclarations.TaxType.UstDv:
                    text = TaxtextUstDv;
                    break;
                case ElsterDbDeclarations.TaxType.Este:
                    text = TaxtextEste;
                    break;
                case ElsterDbDeclarations.TaxType.Zm:
                    text = TaxtextZm;
                    break;
                case ElsterDbDeclarations.TaxType.EBilanz:
                    text = TaxtextEbilanz;
                    break;
                case ElsterDbDeclarations.TaxType.EUeR:
                    text = TaxtextEueR;
                    break;
                case ElsterDbDeclarations.TaxType.ElstamAn:
                    text = TaxtextElstamAn;
                    break;
                case ElsterDbDeclarations.TaxType.ElstamAb:
                    text = TaxtextElstamAb;
                    break;
                case ElsterDbDeclarations.TaxType.ElstamUm:
                    text = TaxtextElstamUm;
                    break;
                case ElsterDbDeclarations.TaxType.ElstamAenListAbh:
                    text = TaxtextElstamAenListAbh;
                    break;
                case ElsterDbDeclarations.TaxType.Uste:
                    text = TaxtextUste;
                    break;
            }
            return text;
        }

        /// <summary>
        /// Ids 0 to 15 map to fixed codes. Any other id, including negative ones, gives an empty
        /// string.
        /// </summary>
        private static string GetBundesLandShort(int bundesLandId)
        {
            switch (bundesLandId)
            {
                case 0: return "BW";
                case 1: return "BY";
                case 2: return "BE";
                case 3: return "BB";
                case 4: return "HB";
                case 5: return "HH";
                case 6: return "HE";
                case 7: return "MV";
                case 8: return "NI";
                case 9: return "NW";
                case 10: return "RP";
                case 11: return "SL";
                case 12: return "SN";
                case 13: return "ST";
                case 14: return "SH";
                case 15: return "TH";
            }
            return string.Empty;
        }

        /// <summary>
        /// Created and initialised with ElsterDataServer on first access, then reused from the
        /// field. ElsterDataServer must be ready by the time of that first access.
        /// </summary>
        private LstbStateChecker LstbStateErrorChecker
        {
            get
            {
                if (this._lstbStateErrorChecker == null)
                {
                    this._lstbStateErrorChecker = new LstbStateChecker();
                    this._lstbStateErrorChecker.Init(this.ElsterDataServer);
                }
                return this._lstbStateErrorChecker;
            }
        }

        /// <summary>
        /// Runs only for the two program flags and only for LstA or LstB. In every other case it
        /// does nothing.
        /// </summary>
        public void CheckTaxCases()
        {
            if (!(this._isLogePro || this._isLogeStd))
                return;

            if (this.TaxTypeFlag != ElsterDbDeclarations.TaxType.LstA
                && this.TaxTypeFlag != ElsterDbDeclarations.TaxType.LstB)
                return;
                
            this.LstbStateErrorChecker.CheckTaxCases();

        }

        /// <summary>
        /// Returns true when the runtime check with false succeeds and, in a 64-bit process only,
        /// the check with true succeeds as well. Otherwise it shows a modal warning with a
        /// hyperlink and returns false after the dialog closes.
        /// </summary>
        private static bool EnsureVcRedist22IsInstalled(IntPtr parentWnd)
        {
            if (VcRedist.IsVcRedist22Installed(false))
            {
                if (!VcRedist.IsThisA64BitProcess || VcRedist.IsVcRedist22Installed(true))
                {
                    return true; // All is well
                }
            }
            new VistaTaskDialog
                {
                    EnableHyperlinks = true,
                    Content = "Der Versand der ELSTER-Daten ist nicht möglich, da nicht alle notwendigen Komponenten für eine korrekte Funktion des ELSTER-Moduls installiert sind.\n" +
                              "\n" +
                              "Der Vorgang wurde in der ELSTER-Zentrale zum Versenden bereit abgelegt.\n" +
                              "\n" +
                              "Bitte führen Sie vor dem Versand die Installation des Reparatursetups durch:\n" +
                              "<A HREF=\"https://support.example/faq/faq-beitrag/000025054/ \">Link zum Setup</A>",
                    MainInstruction = @"Visual C++ Redistributable 22 nicht installiert",
                    WindowTitle = @"ELSTER-Setupüberprüfung",
                    CommonButtons = VistaTaskDialogCommonButtons.Ok,
                    Callback = delegate(VistaActiveTaskDialog dialog, VistaTaskDialogNotificationArgs args, object data)
                        {
                            // A click on the link opens its target with Process.Start. A failure
                            // is only logged, so the dialog stays open.
                            if (args.Notification == VistaTaskDialogNotification.HyperlinkClicked)
                            {
                                try
                                {
                                    System.Diagnostics.Process.Start(args.Hyperlink);
                                }
                                catch (Exception ex)
                                {
                                    Log.Warn(ex, "Fehler in AdapterTools::EnsureVcRedist22IsInstalled");
                                }
                            }
                            return false;
                        },
                    MainIcon = VistaTaskDialogIcon.Warning,
                    Width = 230
                }.Show(parentWnd);

            return false;            
        }

        /// <summary>
        /// Returns true only when sending must be blocked. It returns false when either XML node is
        /// missing, when the test marker is set by registry or by the application, when the number
        /// cannot be parsed, or when the logging option is set.
        /// </summary>
        private bool IsTestTaxNumberUsedWithoutTestmarker(IWin32Window parent, XmlNode metaDataXml)
        {
            var landNode = metaDataXml.SelectSingleNode("//BundesLand");
            if (landNode == null)
                return false;

            var steuerNrNode = metaDataXml.SelectSingleNode("//SteuerNr");
            if (steuerNrNode == null)
                return false;

            CheckTestmerkerRegKeySet();
            CheckTestmerkerSetByApplication();

            if (IsTestmerkerSet() || IsTestmerkerSetByApplication())
                return false;

            // The number is interpreted together with the state text from the metadata. A null
            // result means it could not be parsed, and sending is not blocked.
            var taxNr = TaxNumber.CreateFromAny(steuerNrNode.InnerText, landNode.InnerText);

            if (taxNr == null)
                return false;
            
            var blocked = false;
            string warning = string.Empty;
            
            // The test tax office case is checked first, so a number matching both cases gets only
            // the first message. The logging option suppresses both blocks.
            if (taxNr.IsForTestTaxOffice && !Options.IsLoggingRegKeySet)
            {
                warning = "Die verwendete Steuernummer ist einem Testfinanzamt zugeordnet.\r\n" +
                          "Der Versand kann nur erfolgen, wenn entweder\r\n" +
                          "- der Testmerker gesetzt wird, oder\r\n" +
                          "- eine Steuernummer verwendet wird, die nicht auf ein Testfinanzamt weist.";
                blocked = true;
            }
                
            else if (taxNr.IsTestTaxNumber && !Options.IsLoggingRegKeySet)
            {
                warning = @"Teststeuernummern dürfen nicht ohne Testmerker gesendet werden.";
                blocked = true;
            }

            if (!blocked)
                return false;
            
            // The warning is modal to parent. The method returns true after the user closes it,
            // and the caller is expected to stop sending.
            MessageBox.Show(parent,
                warning,
                Resources.AdaptorTools_ELSTER,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            
            return true;
        }


        /// <summary>
        /// Delegate type for a callback that receives a single XmlNode.
        /// </summary>
        delegate void DelegateOnXmlNode(XmlNode node);
    }
}
