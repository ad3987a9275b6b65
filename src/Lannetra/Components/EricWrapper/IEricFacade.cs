/*
 * Declares the managed ERiC operations: building the transfer header, repairing, validating and
 * processing payloads, decrypting answers, and certificate work. The optional KeyStoreHandler
 * parameters default to null.
 */
namespace Lannetra.Components.EricWrapper
{
	using System;
	using System.Collections.Generic;
	using Lannetra.Components.Elster.TransmissionInterfaces;
	using Lannetra.Components.ElsterInterfaces.V2;
	using NativeBindings.EricTypes;

	/// <summary>
	/// The ERiC operations the payload processor and the key store handler use. Calls without a
	/// key store handler (checks and previews) leave it null.
	/// </summary>
	public interface IEricFacade : IDisposable
	{
		string ApplyTransferHeader(string payload, ITransmissionSettings settings, KeyStoreHandler keyStoreHandler = null);

		string Repair(string payload, ElsterTaxType taxType);

		string Repair(string payload, ElsterTaxType taxType, IProviderInfo dataProvider);

		/// <summary>
		/// Of the two overloads, only the second takes a TransmissionProgressHandler, and there the
		/// key store handler must be passed explicitly, even when it is null.
		/// </summary>
		Tuple<string, string, bool> ProcessPayload(string payload, ITransmissionSettings settings, PayloadOperation operation,
			IEnumerable<string> transferTickets, IEnumerable<string> taxNumbers, IPdfFile pdfProtocol, KeyStoreHandler keyStoreHandler = null);

		Tuple<string, string, bool> ProcessPayload(string payload, ITransmissionSettings settings, PayloadOperation operation,
			IEnumerable<string> transferTickets, IEnumerable<string> taxNumbers, IPdfFile pdfProtocol, KeyStoreHandler keyStoreHandler,
			TransmissionProgressHandler progressHandler);

		string Validate(string payload, ITransmissionSettings settings);

		string Decrypt(KeyStoreHandler keyStoreHandler, string encryptedData);

		/// <summary>
		/// This overload takes a further handler for the stored sending key store, next to the
		/// current one.
		/// </summary>
		string Decrypt(KeyStoreHandler keyStoreHandler, KeyStoreHandler storedSendingKeyStoreHandler, string encryptedData);

		void MatchCertificates(ICertificateProperties certificateA, ICertificateProperties certificateB);

		/// <summary>
		/// The IntPtr in the result is the kind of value CloseCertificateHandle takes; a uint is
		/// returned alongside it.
		/// </summary>
		Tuple<IntPtr, uint> EstablishCertificateHandle(string keyStore);

		void CloseCertificateHandle(IntPtr handle);

		bool IsCertificatePinValid(string keyStore, string pin);

		string GetCertificateProperties(EricVerschluesselungsParameter cryptoParameter);

		string GetPublicKey(EricVerschluesselungsParameter cryptoParameter);
	}
}
