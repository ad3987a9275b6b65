// Stand-in for the vendor tracking library HMG.Core.Diagnostics.TrackingV4: Track.Scopes[name].Start(action)
// gives a scope to dispose; the scopes track nothing (no-op disposables).
using System;

namespace HMG.Core.Diagnostics.TrackingV4
{
    public static class Track
    {
        public static readonly TrackScopes Scopes = new TrackScopes();
    }

    public class TrackScopes
    {
        public TrackScope this[string name]
        {
            get { return new TrackScope(); }
        }
    }

    public class TrackScope : IDisposable
    {
        public IDisposable Start(string action)
        {
            return this;
        }

        public void Dispose()
        {
        }
    }
}
