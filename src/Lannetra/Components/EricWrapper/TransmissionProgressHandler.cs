using System;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.EricWrapper.EricTypes;
using Lannetra.Components.EricWrapper.NativeBindings.EricTypes;

namespace Lannetra.Components.EricWrapper
{
	/// <summary>
	/// Adapts the native progress callback to a TransmissionStep action for callers.
	/// </summary>
	public class TransmissionProgressHandler
	{
		/// <summary>
		/// The delegate is kept in a field so it stays alive as long as this handler; passing a
		/// short-lived delegate to native code risks it being collected during the transfer.
		/// </summary>
		private readonly EricProgressCallback _ericProgressCallback;
		private readonly Action<TransmissionStep> _onProgress;

		/// <summary>
		/// Initializes a new instance of the <see cref="TransmissionProgressHandler"/> class.
		/// </summary>
		/// <param name="progressCallback">The progress callback.</param>
		public TransmissionProgressHandler( Action<TransmissionStep> progressCallback )
		{
			if ( progressCallback == null )
			{
				// A null callback becomes a no-op, so the report methods never need a null check.
				_onProgress += step => { };
			}
			else
			{
				_onProgress += progressCallback;
			}
			_ericProgressCallback += HandleEricProgress;
		}

		/// <summary>
		/// Reports the start.
		/// </summary>
		internal void ReportStart()
		{
			_onProgress( TransmissionStep.Start );
		}

		/// <summary>
		/// Reports the end.
		/// </summary>
		internal void ReportEnd()
		{
			_onProgress( TransmissionStep.Finished );
		}

		/// <summary>
		/// Every conversion returns the same stored delegate instance, not a new one.
		/// </summary>
		public static implicit operator EricProgressCallback( TransmissionProgressHandler progressHandler )
		{
			return ToEricProgressCallback(progressHandler);
		}

		/// <summary>
		/// Converts to ericprogresscallback.
		/// </summary>
		/// <param name="progressHandler">The progress handler.</param>
		/// <returns></returns>
		internal static EricProgressCallback ToEricProgressCallback( TransmissionProgressHandler progressHandler )
		{
			return progressHandler._ericProgressCallback;
		}

		/// <summary>
		/// Ist der ERIC-Progress-Callback, der den Status von Übertragungsvorgängen meldet.
		/// Der Callback kann innerhalb des Aufrufs des Übertragungsvorgangs aufgerufen werden
		/// und wird regelmäßig mit jedem Verarbeitungsschritt aufgerufen.
		/// Die Funktion gibt im Parameter id den aktuellen Verarbeitungsschritt. Der Wert von
		/// position gibt die Nummer des aktuellen Verarbeitungsschritts. Ist der aktuelle
		/// Verarbeitungsschritt bereits bekannt, so wird max mit der letzten Schrittnummer belegt.
		/// </summary>
		/// <param name="id">Verarbeitungsschrittkennung.</param>
		/// <param name="position">Nummer des aktuellen Schritts.</param>
		/// <param name="max">Ist die Verarbeitungsschrittzahl bekannt, so wird max mit der Letzten Schrittnummer belegt.</param>
		/// <param name="data">Anwenderdaten.</param>
		private void HandleEricProgress( EricProgressStep id, uint position, uint max, IntPtr data )
		{
			// Only sending and answer processing map to caller steps; start and finish come from
			// ReportStart and ReportEnd instead.
			switch ( id )
			{
				case EricProgressStep.EricSendeDaten:
					_onProgress( TransmissionStep.Transmission );
					break;
				case EricProgressStep.EricVerarbeiteAntwort:
					_onProgress( TransmissionStep.Transmission );
					break;
				case EricProgressStep.EricSchritteStarten:
				case EricProgressStep.PreProcessing:
				case EricProgressStep.PostProcessing:
				case EricProgressStep.Completed:
					// No mapping defined
					break;
				// An unknown step throws inside the native callback, so new step values have to be
				// added here.
				default:
					throw new ArgumentOutOfRangeException( nameof( id ) );
			}
		}
	}
}
