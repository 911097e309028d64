/*
 * Base for client classes that own one disposable WCF client object and release it on Dispose.
 */
using System;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    public class AgentClientBase<
        TWCFClient> : IDisposable
        where TWCFClient : IDisposable
    {
        #region Constructor

        internal AgentClientBase(TWCFClient conn)
        {
            this.Connection = conn;
        }

        /// <summary>
        /// The finalizer only marks the object disposed; the held client is released only through
        /// Dispose().
        /// </summary>
        ~AgentClientBase()
        {
            Dispose(false);
        }

        #endregion

        #region Properties

        protected TWCFClient Connection { get; set; }

        #endregion

        #region IDisposable

        private bool disposed;

        public void Dispose()
        {
            Dispose(true);
            // ファイナライザ抑制
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    this.Connection?.Dispose();
                    // Clearing the reference after disposing means a later access finds the
                    // default value instead of a disposed object.
                    this.Connection = default(TWCFClient);
                }

                disposed = true;
            }
        }

        #endregion
    }
}
