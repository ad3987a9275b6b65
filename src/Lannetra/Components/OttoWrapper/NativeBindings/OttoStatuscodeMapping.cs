/*
 * Turns an Otto status code into one fixed German message for display. The only logic is a switch
 * with fall-through groups, so several related codes can share one message. Any code without its
 * own case gets a generic transfer-error message. The method reads no state and returns the same
 * text for the same code.
 */
using Lannetra.Components.OttoWrapper.NativeBindings.OttoTypes;

namespace Lannetra.Components.OttoWrapper.NativeBindings
{
	/// <summary>
	/// Liegt basierend auf dem Statuscode von Otto, ein Erfolgreiches Mapping vor wird dieses zurückgegeben-<br/>
	/// Die MessageHash Komponente unterstützt keine E/F-Laendertexte, daher wird an dieser Stelle bereits eine Übersetzung stattfinden. 
	/// </summary>
	public class OttoStatuscodeMapping
	{
		/// <summary>
		/// Liegt basierend auf dem Antwort- bzw- Status-Code von Otto eine Mehrsprachige Fehlermeldung für Sachbearbeiter vor, so wird diese zurückgegeben.<br/>
		/// Die MessageHash Komponente unterstützt keine E/F-Laendertexte, daher wird an dieser Stelle bereits eine Übersetzung stattfinden. 
		/// </summary>
		public static string GetOttoErrortextFromReturncode( OttoStatusCode statuscode )
		{
			// Every path returns a non-empty literal, so callers never receive null; any code not
			// named below, whatever it means, gets the generic message from the default branch.
			switch ( statuscode )
			{
				// These five network failures fall through to one shared message. For example,
				// NET_TIMEOUT has no body of its own and returns the same text as NET_SEND_FAILED,
				// which points to otto.log for details.
				case OttoStatusCode.BATPLUGIN_STATUS_CODE_NET_SEND_FAILED:
				case OttoStatusCode.BATPLUGIN_STATUS_CODE_NET_RECEIVE_FAILED:
				case OttoStatusCode.BATPLUGIN_STATUS_CODE_NET_CONNECTION_FAILED:
				case OttoStatusCode.BATPLUGIN_STATUS_CODE_NET_TIMEOUT:
				case OttoStatusCode.BATPLUGIN_STATUS_CODE_NET_INTERNAL_ERROR:
					return "Bei der Datenübertragung ist ein Fehler aufgetreten, Details stehen im otto.log. Sollte das Problem weiterhin bestehen, kontaktieren Sie bitte den Support";

				case OttoStatusCode.BATPLUGIN_STATUS_CODE_NET_AUTHORISATION_FAILED:
					return "Es konnte keine Verbindung zum Server aufgebaut werden. Prüfen Sie Ihre Einstellungen und versuchen Sie es bitte erneut.";

				case OttoStatusCode.BATPLUGIN_STATUS_CODE_NET_IO_EXCEPTION:
					return "Bei der Datenübertragung kam es zu einer Zeitüberschreitung. Versuchen Sie es bitte erneut.";

				// An HTTP 401 from the server is reported as the user's identification number
				// having no ELSTER account.
				case OttoStatusCode.BATPLUGIN_STATUS_CODE_NET_HTTP_401:
					return "Für die Identifikationsnummer des Benutzers existiert kein Konto bei ELSTER.";

				// Proxy connect, configuration and authentication failures, together with
				// EXPECTATION_FAILED and the API's invalid proxy configuration code, all share one
				// proxy message.
				case OttoStatusCode.BATPLUGIN_STATUS_CODE_NET_PROXY_CONNECT_FAILED:
				case OttoStatusCode.BATPLUGIN_STATUS_CODE_NET_EXPECTATION_FAILED:
				case OttoStatusCode.BATPLUGIN_STATUS_CODE_NET_PROXY_CONFIG_FAILED:
				case OttoStatusCode.BATPLUGIN_STATUS_CODE_NET_PROXY_AUTHENTICATION_FAILED:
				case OttoStatusCode.BATPLUGIN_STATUS_CODE_API_INVALID_PROXY_CONFIGURATION:
					return "Es konnte keine Verbindung zum Proxy aufgebaut werden. Prüfen Sie Ihre Proxy-Einstellungen und versuchen Sie es bitte erneut.";

				// A missing or invalid PKCS12 file, an SSL connect error and an untrusted
				// certificate chain all map to the same message asking the user to contact the
				// hotline.
				case OttoStatusCode.BATPLUGIN_STATUS_CODE_SEC_PKCS12_FILE_NOT_FOUND:
				case OttoStatusCode.BATPLUGIN_STATUS_CODE_SEC_PKCS12_INVALID:
				case OttoStatusCode.BATPLUGIN_STATUS_CODE_NET_SSLCONNECT_ERROR:
				case OttoStatusCode.BATPLUGIN_STATUS_CODE_SEC_CERT_CHAIN_NOT_TRUSTED:
					return "Zertifikatsfehler: Es ist ein Problem mit dem Zertifikat aufgetreten. Kontaktieren Sie bitte die Hotline.";

				case OttoStatusCode.BATPLUGIN_STATUS_CODE_NET_SSLCONNECT_SYSCALL:
					return "Es ist nicht genügend Arbeitsspeicher vorhanden.";

				// A wrong password or PIN gets its own message instead of the generic certificate
				// text above.
				case OttoStatusCode.BATPLUGIN_STATUS_CODE_API_WRONG_CERTIFICATE_PASSWORD:
					return "Zertifikatsfehler: Für das Zertifikat wurde ein falsches Passwort bzw. eine falsche PIN angegeben.";

				// This message asks the user to correct the ELSTER configuration and repeat the
				// send.
				case OttoStatusCode.BATPLUGIN_STATUS_CODE_API_CERTIFICATE_NOT_FOUND:
					return "Zertifikatsfehler: Auf das in der ELSTER Konfiguration hinterlegte Zertifikat kann nicht zugegriffen werden. Bitte korrigieren Sie Ihre Einstellungen und wiederholen Sie den Versand. ";

				case OttoStatusCode.BATPLUGIN_STATUS_CODE_API_INVALID_CERTIFICATE:
					return "Zertifikatsfehler: Das Zertifikat wurde nicht erkannt, Details stehen ggf. im otto.log.";

				case OttoStatusCode.BATPLUGIN_STATUS_CODE_API_CANNOT_OPEN_LOGFILE:
					return "Die Protokolldatei konnte nicht erzeugt oder geöffnet werden. Überprüfen Sie ihre Rechte und versuchen Sie es bitte erneut.";

				case OttoStatusCode.BATPLUGIN_STATUS_CODE_API_DATASET_SIZE_EXCEEDED:
					return "Die Versanddaten dürfen die Maximalgröße nicht überschreiten.";

				// Reached for every code without a case above.
				default:
					return "Bei der Datenübertragung ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut. Sollte das Problem weiterhin bestehen, kontaktieren Sie bitte den Support.";
			}
		}
	}
}
