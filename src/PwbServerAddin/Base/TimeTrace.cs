/*
 * Times a section of work on a PdmSessionInfo. Construction pushes ContextString onto the
 * session's time trace stack, Log forwards messages, and Dispose pops the stack, passing
 * ObserveMinDurationAtDispose. With a null session every call does nothing. A using block pairs
 * the push with the pop.
 */
using System;

namespace PwbServerAddin.Base
{
    internal class TimeTrace : IDisposable
    {
        private PwbServerAddin.Base.PdmSessionInfo _PdmSessionInfoObj;
        private bool _IsDisposed;
        private bool _ObserveMinDurationAtDispose = true;

        public TimeTrace(string ContextString, PwbServerAddin.Base.PdmSessionInfo PdmSessionInfoObj, bool ObserveMinDurationAtDispose = true)
        {
            this._PdmSessionInfoObj = PdmSessionInfoObj;
            if (this._PdmSessionInfoObj != null)
            {
                this._PdmSessionInfoObj.PushTimeTraceStack(ContextString);
            }
            this._ObserveMinDurationAtDispose = ObserveMinDurationAtDispose;
        }

        public void Log(string LogString)
        {
            if (this._PdmSessionInfoObj != null)
            {
                this._PdmSessionInfoObj.TimeTrace(LogString);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// _IsDisposed makes repeated Dispose calls skip the pop, so one instance pops the stack at
        /// most once.
        /// </summary>
        protected virtual void Dispose(bool Disposing)
        {
            if ( !this._IsDisposed)
            {
                if (Disposing && this._PdmSessionInfoObj != null)
                {
                    this._PdmSessionInfoObj.PopTimeTraceStack(this._ObserveMinDurationAtDispose);
                }
                this._IsDisposed = true;
            }
        }
    }
}
