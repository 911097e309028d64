/*
 * Runs a WCF call whose reply carries both a UACSRtnCode and an alarm data stream, following the
 * same connection and locking rules as AbstractAgentBufferedConnection. The reply's RtnCode
 * becomes rtn, and its AlarmData is handed to the caller through stream without being disposed
 * here. With no channel, the call opens one first. With a channel, it proceeds only while
 * LastCommunicationStatus is NORMAL and otherwise returns the stored error.
 */
using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.ServerTool.Logger;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    /// 5004 Alarm Data Read&amp;Cancel付きのWCFクライアント基底クラスです。
    /// </summary>
    public class AbstractAgentStreamingConnection<TProxy> : AbstractAgentConnection<TProxy>
    {
        #region コンストラクタ/デストラクタ

        internal AbstractAgentStreamingConnection(IPAddress serverIPAddress, int accessPort) : base(serverIPAddress, accessPort) { }

        ~AbstractAgentStreamingConnection()
        {
            Dispose(false);
        }
        #endregion
        #region 公開メソッド

        /// <summary>
        /// IAgent_UACSClientContract または IAgent_UACSAccessServerContract の実態のメソッドを引数 proxyFunc で指定して、実行します。
        /// </summary>
        /// <typeparam name="TReturnContract">proxyFunc パラメータで指定するメソッドの戻り値の型。IAlarmDataReply に定義されたメンバを持つとき指定できます。</typeparam>
        /// <param name="proxyFunc">IAgent_UACSClientContract または IAgent_UACSAccessServerContract の実態で提供するメソッド。</param>
        /// <param name="rtn">プロキシ実行時の処理結果。</param>
        /// <param name="stream">proxyFunc の戻り値に AlarmData が存在する時メモリに確保したストリーム</param>
        public void ExecuteProxyMethod<TReturnContract>(Func<TProxy, TReturnContract> proxyFunc, ref UACSRtnCode rtn, ref Stream stream)
            where TReturnContract : IAlarmDataReply
        {
            var reply = default(TReturnContract);
            // Filled only by exception handling and not passed back to the caller.
            var errMessage = string.Empty;

            // Both outputs are reset first, so every path that is refused or fails before a reply
            // arrives leaves stream null.
            rtn = UACSRtnCode.NORMAL;
            stream = null;
            if (this.IsDisconnect())
            {
                // A missing channel is opened first, and on success the call goes ahead in the
                // same invocation.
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
                        // An abort that lands after opening refuses the call with UACS_UNAVAILABLE
                        // and leaves the stored status as it was.
                        if (this.EndPoint.IsAborted)
                        {
                            rtn = UACSRtnCode.UACS_UNAVAILABLE;
                            return;
                        }

                        UACSServerLogger.GetInstance().WriteDebug((uint)UACSRtnCode.NORMAL, string.Format("{0}[ID:{1}].{2} calling.", GetType().Name, ID, proxyFunc.Method.Name));
                        if (this.Proxy != null)
                        {
                            // The stream is passed out exactly as received in the reply; reading
                            // and closing it are left to the caller.
                            reply = proxyFunc(this.Proxy);
                            stream = reply.AlarmData;
                            rtn = reply.RtnCode;
                        }
                        else
                        {
                            rtn = UACSRtnCode.UACS_UNAVAILABLE;
                        }

                        if (rtn != UACSRtnCode.NORMAL)
                        {
                            UACSServerLogger.GetInstance().WriteInfo((uint)rtn, string.Format("{0}[ID:{1}].{2} returned with {3}.", GetType().Name, this.ID, proxyFunc.Method.Name, rtn));
                        }

                        // A reply means the channel works, so the status is recorded as NORMAL
                        // even when the reply's code is an error.
                        this.EndRequest(UACSRtnCode.NORMAL, rtn.ToString());
                        return;
                    }
                    catch (Exception ex)
                    {
                        // A timeout or communication failure here moves the status to an error,
                        // which blocks later calls until a restart. In abort mode the channel is
                        // also dropped, so the next call reopens it.
                        this.HandleWCFOperationException(proxyFunc.Method.Name, ex, ref rtn, ref errMessage);
                        return;
                    }
                    finally
                    {
                        // Only a read lock this method took is released; a write lock held by the
                        // caller stays in place.
                        if (isLockRequired && this.ConnectionLock.IsReadLockHeld)
                        {
                            this.ConnectionLock.ExitReadLock();
                        }
                    }
                }
                else
                {
                    // Records the open failure through the same status rules that apply to a
                    // failed call.
                    this.EndRequest(rtn, "Failed to execute OpenConnection in ExecuteProxyMethod");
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
                        return;
                    }

                    UACSServerLogger.GetInstance().WriteDebug((uint)UACSRtnCode.NORMAL, string.Format("{0}ID[{1}].{2} calling.", GetType().Name, ID, proxyFunc.Method.Name));
                    if (this.Proxy != null)
                    {
                        reply = proxyFunc(this.Proxy);
                        stream = reply.AlarmData;
                        rtn = reply.RtnCode;
                    }
                    else
                    {
                        rtn = UACSRtnCode.UACS_UNAVAILABLE;
                    }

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
                // Refused without contacting the server: stream stays null and rtn repeats the
                // stored error until RequestRestartSession succeeds.
                rtn = this.LastCommunicationStatus;
                return;
            }
        }

        #endregion
    }
}
