using System;
using Lannetra.Components.EricWrapper;

namespace Lannetra.Components.ElsterAccess
{
    /// <summary>
    /// One ERiC session for the operations of ElsterExecuteOperation: the EricWrapper payload
    /// processor, released with this object.
    /// </summary>
    public sealed class EricAccess : IDisposable
    {
        internal PayloadProcessor Processor { get; private set; } = new PayloadProcessor();

        public void Dispose()
        {
            if (Processor != null)
            {
                Processor.Dispose();
                Processor = null;
            }
        }
    }
}
