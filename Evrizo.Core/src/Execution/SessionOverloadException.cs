using System;

namespace Evrizo.Core.Execution
{
    // A bounded run's pending external firings exceeded its cap — a source is
    // firing faster than runs complete.
    public sealed class SessionOverloadException : Exception
    {
        public SessionOverloadException(int cap)
            : base("Pending trigger firings exceeded the session cap of " + cap +
                   " — a source is firing faster than runs complete.") { }
    }
}
