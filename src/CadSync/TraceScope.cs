/*
 * Opens a trace on the session when constructed and ends it on Dispose, so a using block brackets
 * the traced work. With a null session, every call does nothing.
 */
using System;

namespace CadSync
{
    class TraceScope : IDisposable
    {
        private PdmSessionInfo sessionInfo;
        private bool disposed = false;
        /// <summary>
        /// Passed to EndTrace when the scope is disposed; defaults to true.
        /// </summary>
        private bool endTraceFlag = true;
        public TraceScope(string name, PdmSessionInfo session, bool flag = true)
        {
            sessionInfo = session;
            if (sessionInfo != null)
            {
                sessionInfo.BeginTrace(name);
            }
            endTraceFlag = flag;
        }
        public void WriteMessage(string message)
        {
            if (sessionInfo != null)
            {
                sessionInfo.StartTraceCall(message);
            }
        }
        public void Dispose()
        {
            this.DisposeCore(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void DisposeCore(bool disposing)
        {
            // The disposed flag makes repeated Dispose calls end the trace only once.
            if (!disposed)
            {
                if (disposing)
                {
                    if (sessionInfo != null)
                    {
                        sessionInfo.EndTrace(endTraceFlag);
                    }
                }
                disposed = true;
            }
        }
    }
}
