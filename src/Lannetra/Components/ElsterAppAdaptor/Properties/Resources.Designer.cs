namespace Lannetra.Components.ElsterAppAdaptor.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Lannetra.Components.ElsterAppAdaptor.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string AdaptorTools_CheckTestmerkerSetByApplication_Sie_haben_dem_Testversand_nicht_zugestimmt
        {
            get
            {
                return ResourceManager.GetString("AdaptorTools_CheckTestmerkerSetByApplication_Sie_haben_dem_Testversand_nicht_zuges" +
                        "timmt", resourceCulture);
            }
        }

        internal static string AdaptorTools_CheckTestmerkerSetByApplication_Testversand
        {
            get
            {
                return ResourceManager.GetString("AdaptorTools_CheckTestmerkerSetByApplication_Testversand", resourceCulture);
            }
        }

        internal static string AdaptorTools_CheckTestmerkerSetByApplication_Testzustand_ist_von_Anwendung_aktiviert_worden
        {
            get
            {
                return ResourceManager.GetString("AdaptorTools_CheckTestmerkerSetByApplication_Testzustand_ist_von_Anwendung_aktiviert" +
                        "_worden", resourceCulture);
            }
        }

        internal static string AdaptorTools_ELSTER
        {
            get
            {
                return ResourceManager.GetString("AdaptorTools_ELSTER", resourceCulture);
            }
        }

        internal static string AdaptorTools_ExecSetDataSingleCase_Beim_Bestaetigen_der_Aenderungsliste_ist_ein_Fehler_aufgetreten
        {
            get
            {
                return ResourceManager.GetString("AdaptorTools_ExecSetDataSingleCase_Beim_Bestaetigen_der_Aenderungsliste_ist_ein_Feh" +
                        "ler_aufgetreten", resourceCulture);
            }
        }

        internal static string AdaptorTools_ExecSetDataSingleCase_ELSTER_Versand
        {
            get
            {
                return ResourceManager.GetString("AdaptorTools_ExecSetDataSingleCase_ELSTER_Versand", resourceCulture);
            }
        }

        internal static string AdaptorTools_PreparePreview_Elster_Datenbereitsteller
        {
            get
            {
                return ResourceManager.GetString("AdaptorTools_PreparePreview_Elster_Datenbereitsteller", resourceCulture);
            }
        }

        internal static string AdaptorTools_PreparePreview_VorschauNotPossible
        {
            get
            {
                return ResourceManager.GetString("AdaptorTools_PreparePreview_VorschauNotPossible", resourceCulture);
            }
        }

        internal static string AdaptorTools_ProcessDataXmlForSerialization_Elster_AppAdaptor__Fehler_in_ProcessDataXmlForSerialization
        {
            get
            {
                return ResourceManager.GetString("AdaptorTools_ProcessDataXmlForSerialization_Elster_AppAdaptor__Fehler_in_ProcessDat" +
                        "aXmlForSerialization", resourceCulture);
            }
        }

        internal static string AdaptorTools_RunElsterExe_AnwendungNichtGefunden
        {
            get
            {
                return ResourceManager.GetString("AdaptorTools_RunElsterExe_AnwendungNichtGefunden", resourceCulture);
            }
        }

        internal static string AdaptorTools_RunElsterExe_ApplicationPathNotFound
        {
            get
            {
                return ResourceManager.GetString("AdaptorTools_RunElsterExe_ApplicationPathNotFound", resourceCulture);
            }
        }

        internal static string AdaptorTools_SetTestmerkerStateToDataXml_TestmerkerNotPossible
        {
            get
            {
                return ResourceManager.GetString("AdaptorTools_SetTestmerkerStateToDataXml_TestmerkerNotPossible", resourceCulture);
            }
        }

        internal static string AdaptorTools_ShowDataXmlIfLogKeyIsSet_Fehler_beim_Zugriff_auf_die_Sendedaten_Xml_
        {
            get
            {
                return ResourceManager.GetString("AdaptorTools_ShowDataXmlIfLogKeyIsSet_Fehler_beim_Zugriff_auf_die_Sendedaten_Xml_", resourceCulture);
            }
        }

        internal static string AdaptorTools_ShowDataXmlIfLogKeyIsSet_Logging_Funktionalitaet
        {
            get
            {
                return ResourceManager.GetString("AdaptorTools_ShowDataXmlIfLogKeyIsSet_Logging_Funktionalitaet", resourceCulture);
            }
        }

        internal static string Error
        {
            get
            {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
    }
}
