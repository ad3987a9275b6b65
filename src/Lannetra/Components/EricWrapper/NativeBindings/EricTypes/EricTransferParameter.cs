using System;

namespace Lannetra.Components.EricWrapper.NativeBindings.EricTypes
{
    /// <summary>
    /// Transfer parameter of EricBearbeiteVorgang: the handle that ties the requests of one data
    /// retrieval together.
    /// </summary>
    public class EricTransferParameter
    {
        public IntPtr TransferHandle;
    }
}
