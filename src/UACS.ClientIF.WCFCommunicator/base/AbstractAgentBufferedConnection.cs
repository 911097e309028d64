/*
 * Runs one request-response call on a WCF proxy whose method returns a UACSRtnCode directly,
 * reusing the connection handling of AbstractAgentConnection. A call with no proxy first opens one
 * through OpenConnection. A call with a proxy goes ahead only while LastCommunicationStatus is
 * NORMAL; otherwise it returns that stored error without contacting the server. Calls run on the
 * read side of ConnectionLock, so several can proceed together, while opening, restarting or
 * gracefully ending the channel take the write side and wait for them to finish.
 */
using System;
using System.Net;
using System.ServiceModel;
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.ServerTool.Logger;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    /// 5004 Alarm Data Read&amp;Cancel以外の通信方式を行うWCFクライアント基底クラスです。
    /// </summary>
    public class AbstractAgentBufferedConnection<TProxy> : AbstractAgentConnection<TProxy>
    {
        #region コンストラクタ/デストラクタ

        internal AbstractAgentBufferedConnection(IPAddress serverIPAddress, int accessPort) : base(serverIPAddress, accessPort) { }

        /// <summary>
        /// Dispose(false) only marks the object disposed; the channel, endpoint and lock are
        /// released only through Dispose().
        /// </summary>
        ~AbstractAgentBufferedConnection()
        {
            Dispose(false);
        }
        #endregion
        #region 公開メソッド

        /// <summary>
        /// IAgent_UACSClientContract または IAgent_UACSAccessServerContract の実態のメソッドを引数 proxyFunc で指定して、実行します。
        /// </summary>
        /// <param name="proxyFunc">IAgent_UACSClientContract または IAgent_UACSAccessServerContract の実態で提供するメソッド。</param>
        /// <param name="rtn">プロキシ実行時の処理結果。</param>
        /// <param name="errMessage">プロキシ実行時のエラーメッセージ。</param>
        public void ExecuteProxyMethod(Func<TProxy, UACSRtnCode> proxyFunc, ref UACSRtnCode rtn, ref string errMessage)
        {
            if (this.IsDisconnect())
            {
                // Opening creates the channel, and if that succeeds the first call is made right
                // away in this same invocation rather than on the next one.
                rtn = this.OpenConnection();
                if (rtn == UACSRtnCode.NORMAL)
                {
                    var isLockRequired = !this.ConnectionLock.IsWriteLockHeld; // WriteLockを取得している場合はEnterしにいかない
                    if (isLockRequired)
                    {
                        this.ConnectionLock.EnterReadLock();
                    }

                    try
                    {
                        // AbortSession may have flagged the endpoint after the channel was opened.
                        // The call is then refused with UACS_UNAVAILABLE, and because EndRequest
                        // is not called the stored status stays as it was.
                        if (this.EndPoint.IsAborted)
                        {
                            rtn = UACSRtnCode.UACS_UNAVAILABLE;
                            errMessage = UACSRtnCode.UACS_UNAVAILABLE.ToString();
                            return;
                        }

                        UACSServerLogger.GetInstance().WriteDebug((uint)UACSRtnCode.NORMAL, string.Format("{0}[ID:{1}].{2} calling.", GetType().Name, ID, proxyFunc.Method.Name));
                        rtn = this.Proxy != null ? proxyFunc(this.Proxy) : UACSRtnCode.UACS_UNAVAILABLE;
                        if (rtn != UACSRtnCode.NORMAL)
                        {
                            UACSServerLogger.GetInstance().WriteInfo((uint)rtn, string.Format("{0}[ID:{1}].{2} returned with {3}.", GetType().Name, this.ID, proxyFunc.Method.Name, rtn));
                        }

                        // The channel is recorded as healthy even when the server returned a
                        // non-NORMAL code, because a reply did arrive; only exceptions move
                        // LastCommunicationStatus to an error.
                        this.EndRequest(UACSRtnCode.NORMAL, rtn.ToString());
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are mapped to TIMEOUT, SESSION_DISCONNECT or UACS_FAILURE and
                        // written back to rtn and errMessage.
                        this.HandleWCFOperationException(proxyFunc.Method.Name, ex, ref rtn, ref errMessage);
                        return;
                    }
                    finally
                    {
                        if (isLockRequired && this.ConnectionLock.IsReadLockHeld)
                        {
                            this.ConnectionLock.ExitReadLock();
                        }
                    }
                }
                else
                {
                    errMessage = "Failed to execute OpenConnection in ExecuteProxyMethod";
                    // Records the open failure. A SESSION_DISCONNECT result moves a NORMAL status
                    // to an error, while UACS_UNAVAILABLE leaves the status unchanged.
                    this.EndRequest(rtn, errMessage);
                    return;
                }
            }

            if (this.LastCommunicationStatus == UACSRtnCode.NORMAL)
            {
                var isLockRequired = !this.ConnectionLock.IsWriteLockHeld; // WriteLockを取得している場合はEnterしにいかない
                if (isLockRequired)
                {
                    this.ConnectionLock.EnterReadLock();
                }

                try
                {
                    if (this.EndPoint.IsAborted)
                    {
                        rtn = UACSRtnCode.UACS_UNAVAILABLE;
                        errMessage = UACSRtnCode.UACS_UNAVAILABLE.ToString();
                        return;
                    }

                    UACSServerLogger.GetInstance().WriteDebug((uint)UACSRtnCode.NORMAL, string.Format("{0}[ID:{1}].{2} calling.", GetType().Name, ID, proxyFunc.Method.Name));
                    rtn = this.Proxy != null ? proxyFunc(this.Proxy) : UACSRtnCode.UACS_UNAVAILABLE;
                    if (rtn != UACSRtnCode.NORMAL)
                    {
                        UACSServerLogger.GetInstance().WriteInfo((uint)rtn, string.Format("{0}[ID:{1}].{2} returned with {3}.", GetType().Name, this.ID, proxyFunc.Method.Name, rtn));
                    }

                    this.EndRequest(UACSRtnCode.NORMAL, rtn.ToString());
                    return;
                }
                catch (Exception ex)
                {
                    this.HandleWCFOperationException(proxyFunc.Method.Name, ex, ref rtn, ref errMessage);
                    return;
                }
                finally
                {
                    if (isLockRequired && this.ConnectionLock.IsReadLockHeld)
                    {
                        this.ConnectionLock.ExitReadLock();
                    }
                }
            }
            else
            {
                // After a communication error the existing channel is not retried here. rtn
                // repeats the stored error (for example TIMEOUT) until RequestRestartSession
                // brings the status back to NORMAL, and errMessage is left untouched.
                rtn = this.LastCommunicationStatus;
                return;
            }
        }
        #endregion
    }
}
