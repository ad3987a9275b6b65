/*
 * A PDF file path with preview and existence flags, which the caller must dispose.
 */
using System;

namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    public interface IPdfFile : IDisposable
    {
        string FilePath { get; }
        bool IsPreview { get; }
        bool Exists { get; }
    }
}
