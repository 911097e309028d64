/*
 * Wraps one connection and forwards abort, reset and disposal to it, treating a missing connection
 * as nothing to do.
 */
using System;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    /// WCFクライアントの基底クラスです。
    /// </summary>
    public class AbstractAgentWCFClient<TConnection> : IAbstractAgentWCFClient, IDisposable
        where TConnection : IAbstractAgentConnection
    {
        #region プロパティ

        /// <summary>
        /// 通信経路を取得または設定します。
        /// </summary>
        public TConnection Connection { get; set; } // 変更不可

        #endregion
        #region 公開メソッド

        /// <summary>
        /// 通信経路を強制的に異常終了させます。
        /// </summary>
        public void AbortConnection()
        {
            if (this.Connection != null)
            {
                this.Connection.AbortSession();
            }
        }

        /// <summary>
        /// 異常状態の通信経路をリセットします。
        /// </summary>
        /// <returns>指定した通信経路から通信を再開できる状態かどうかを返します。</returns>
        public bool ResetAbortedConnection()
        {
            if (this.Connection != null)
            {
                return this.Connection.ResetAbortedSession();
            }

            // Without a connection nothing is blocked, so the reset counts as successful.
            return true;
        }
        #endregion
        #region IDisposable
        private bool disposed;

        public void Dispose()
        {
            Dispose(true);
            // ファイナライザ抑制
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Guarded by disposed, so repeated Dispose calls dispose the connection only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Disposing the client disposes the connection it holds. There is no
                    // finalizer, so this happens only through Dispose().
                    this.Connection?.Dispose();
                }

                disposed = true;
            }
        }
        #endregion
    }
}
