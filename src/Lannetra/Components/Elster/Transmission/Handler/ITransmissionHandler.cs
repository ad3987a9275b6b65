/*
 * Declares the single entry point that runs one send case's transmission, reporting each
 * TransmissionStep through the callback.
 */
using System;

using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.Handler
{
    public interface ITransmissionHandler
    {
        ITransmissionResult Transmit(ISendCase sendCase, Action<TransmissionStep> progressCallback);
    }
}
