/*
 * Declares the managed surface over the native Otto library, where handles travel as raw IntPtr
 * values and most calls report an OttoStatusCode while real results come back through out
 * parameters. A handle returned by one call is the input to others: the instance from
 * InstanzErzeugen feeds the certificate, checksum, buffer, send and receive calls, and the send
 * handle from OttoVersandBeginnen feeds OttoVersandFortsetzen, OttoVersandAbschliessen and
 * OttoVersandBeenden.
 */
using Lannetra.Components.OttoWrapper.NativeBindings;

namespace Lannetra.Components.OttoWrapper
{
	using System;
	using NativeBindings.OttoTypes;

	/// <summary>
	/// Extends IDisposable, so holders of an implementation take on its disposal.
	/// </summary>
	public interface IOttoFacade : IDisposable
	{
		IOttoNativeBindings NativeBindings { get; }

		OttoStatusCode InstanzErzeugen(string logPfad, OttoLogCallback logCallback, IntPtr logCallbackBenutzerdaten,
			out IntPtr instance);

		OttoStatusCode OttoZertifikatOeffnen(IntPtr instance, string pathCertificate, string certificatePassword,
			out IntPtr certificateHandle);

		OttoStatusCode OttoPruefsummeErzeugen(IntPtr instance, out IntPtr pruefsumme);

		OttoStatusCode OttoRueckgabepufferErzeugen(IntPtr instance, out IntPtr rueckgabepuffer);

		OttoStatusCode OttoVersandBeginnen(IntPtr instance, IntPtr signiertePruefsumme, string herstellerId,
			out IntPtr versand);

		OttoStatusCode OttoVersandFortsetzen(IntPtr versand, IntPtr datenBlock, ulong datenBlockGroesse);

		OttoStatusCode OttoVersandAbschliessen(IntPtr versand, out IntPtr objektId);

		OttoStatusCode OttoVersandBeenden(IntPtr versand);

		OttoStatusCode OttoEmpfangBeginnen(IntPtr instance, string objectUuid, IntPtr certificateHandle,
			string developerId, out IntPtr downloadHandle);

		OttoStatusCode OttoEmpfangFortsetzen(IntPtr empfang, IntPtr datenBlock);

		/// <summary>
		/// Unlike most members, this returns the buffer size directly rather than a status code.
		/// </summary>
		ulong OttoRueckgabepufferGroesse(IntPtr rueckgabepuffer);

		/// <summary>
		/// Returns a raw pointer to the buffer contents; reading it needs the size from
		/// OttoRueckgabepufferGroesse.
		/// </summary>
		IntPtr OttoRueckgabepufferInhalt(IntPtr rueckgabepuffer);

		OttoStatusCode OttoRueckgabepufferFreigeben(IntPtr rueckgabepuffer);

		OttoStatusCode OttoDatenAbholen(IntPtr instance, string objectUuid, uint size, string pathCertificate,
			string certificatePassword, string developerId, string certificateHandle, IntPtr contentHandle);

		OttoStatusCode InstanzFreigeben(IntPtr ottoInstanz);

		OttoStatusCode OttoEmpfangBeenden(IntPtr empfang);

		OttoStatusCode OttoZertifikatSchliessen(IntPtr zertifikat);

		OttoStatusCode OttoProxyKonfigurationSetzen(IntPtr instance, OttoProxyKonfiguration proxyKonfiguration);

		/// <summary>
		/// Returns a native pointer rather than a string, so the text has to be marshalled before
		/// use.
		/// </summary>
		IntPtr OttoHoleFehlertext(OttoStatusCode statuscode);
	}
}
