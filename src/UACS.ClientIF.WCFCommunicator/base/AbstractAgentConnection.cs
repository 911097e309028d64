/*
 * Keeps one WCF client channel together with a record of whether communication over it is healthy;
 * the buffered and streaming connection classes that make the calls derive from it. Proxy holds
 * the channel under synProxyObj. ConnectionLock lets calls run together on its read side and makes
 * opening, restarting and graceful closing exclusive on its write side. LastCommunicationStatus
 * changes only between NORMAL and the communication errors, so after a timeout or disconnect,
 * calls on the existing channel are refused until RequestRestartSession closes it, reopens it via
 * CreateEndPoint and records NORMAL again. EndPoint.IsAborted, set by AbortSession and cleared by
 * ResetAbortedSession, blocks opening and calling altogether.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.ServiceModel;
using System.Threading;
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.ServerTool.Logger;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    /// セッション再開処理をサポートしたWCFのクライアントの基底クラスです。
    /// </summary>
    /// <typeparam name="TProxy">クライアントの型。</typeparam>
    public class AbstractAgentConnection<TProxy> : IAbstractAgentConnection, IDisposable
    {
        #region 変数

        /// <summary>
        /// The lock is recursive so that RequestRestartSession, while holding the write lock, can
        /// call RequestEndSession(false), which enters the write lock again on the same thread.
        /// </summary>
        protected readonly ReaderWriterLockSlim ConnectionLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private readonly object communicationStatusLock = new object();
        /// <summary>
        /// Read without taking communicationStatusLock; all writes go through the
        /// LastCommunicationStatus setter.
        /// </summary>
        private volatile UACSRtnCode lastCommunicationStatus;
        /// <summary>
        /// Guards every read and replacement of Proxy, including the state lookup in ChannelState.
        /// </summary>
        private object synProxyObj = new object();
        /// <summary>
        /// True while a channel is being opened or restarted, so ChannelState can report Opening
        /// without waiting for synProxyObj.
        /// </summary>
        private volatile bool isChannelOpening;
        private bool disposed = false;
        protected WCFEndPoint<TProxy> EndPoint = new WCFEndPoint<TProxy>();
        #endregion
        #region コンストラクタ/デストラクタ

        internal AbstractAgentConnection(IPAddress serverIPAddress, int accessPort)
        {
            // ID割り当て
            this.ID = Guid.NewGuid();
            this.ServerIPAddress = serverIPAddress;
            this.ServerAccessPort = accessPort;
        }

        ~AbstractAgentConnection()
        {
            Dispose(false);
        }
        #endregion
        #region プロパティ

        protected Guid ID { get; }
        /// <summary>
        /// Once ResetAbortedSession has set this, an exception in any later call also force-closes
        /// the channel and records SESSIONLOST.
        /// </summary>
        protected bool IsAbortMode { get; set; }

        /// <summary>
        /// 通信経路の処理結果コードを取得または設定します。
        /// </summary>
        protected UACSRtnCode LastCommunicationStatus
        {
            get
            {
                return this.lastCommunicationStatus;
            }
            set
            {
                // Example: from NORMAL, setting TIMEOUT is stored but setting UACS_FAILURE is
                // ignored. From TIMEOUT, setting SESSIONLOST is ignored and only NORMAL is stored.
                // The first communication error therefore sticks until a success clears it.
                lock (this.communicationStatusLock)
                {
                    // 「正常→通信異常」、「通信異常→正常」の2パターンだけ状態遷移させる
                    if ((IsCommError(value) && this.lastCommunicationStatus == UACSRtnCode.NORMAL)
                        || (this.lastCommunicationStatus != UACSRtnCode.NORMAL && value == UACSRtnCode.NORMAL))
                    {
                        this.lastCommunicationStatus = value;
                    }
                }
            }
        }

        /// <summary>
        /// セッション再開処理を行った時に発生するイベントです。
        /// </summary>
        public event ServerSessionRestartedEventHandler ServerSessionRestarted;

        /// <summary>
        /// 接続するサーバーのIPアドレスを取得します。
        /// </summary>
        public IPAddress ServerIPAddress { get; protected set; }

        /// <summary>
        /// 接続するサーバーのポート番号を取得します。
        /// </summary>
        public int ServerAccessPort { get; protected set; }

        /// <summary>
        /// 通信チャネルの状態を取得します。
        /// </summary>
        public CommunicationState ChannelState
        {
            get
            {
                // Checked before taking synProxyObj, so a caller sees Opening while OpenConnection
                // holds that lock to create the channel.
                if (this.isChannelOpening) { return CommunicationState.Opening; }

                lock (this.synProxyObj)
                {
                    // A non-null Proxy is treated as an IClientChannel; null means no channel has
                    // been opened or the last one was ended.
                    return this.Proxy == null ? CommunicationState.Closed : ((IClientChannel)this.Proxy).State;
                }
            }
        }

        /// <summary>
        /// 処理を行うためのクライアントの実態を取得します。
        /// </summary>
        internal TProxy Proxy { get; private set; }

        #endregion
        #region 公開メソッド

        /// <summary>
        /// セッション再開処理を行います。
        /// </summary>
        /// <returns>処理結果。</returns>
        public UACSRtnCode RequestRestartSession(bool enableEventHanlder)
        {
            var rtnCode = UACSRtnCode.NORMAL;
            var errMsg = string.Empty;

            // Skipped when this thread already holds the write lock, so the method can be called
            // from inside another write-locked section.
            var isLockRequired = !this.ConnectionLock.IsWriteLockHeld; // 既にLockしていればしにいかない
            if (isLockRequired)
            {
                this.ConnectionLock.EnterWriteLock();
            }
            this.isChannelOpening = true;
            try
            {
                // While the status is NORMAL nothing is done, and the finally block then records
                // NORMAL, which changes nothing. If ending the old session returns a code other
                // than the three accepted ones, no reopen is attempted and that code is returned.
                if (this.LastCommunicationStatus != UACSRtnCode.NORMAL)
                {
                    // 接続する前に敢えて、一回チャネルを終了させる
                    rtnCode = this.RequestEndSession(false);    // 明示的にチャネルをアボートして識別子IDを無効にさせておく

                    //チャネル終了要求が正常終了orセッションロストの時
                    if (rtnCode == UACSRtnCode.NORMAL || rtnCode == UACSRtnCode.SESSIONLOST || rtnCode == UACSRtnCode.APINotInitial)
                    {
                        // セッションを異常
                        if (this.EndPoint.IsAborted == true)
                        {
                            // The restart is refused when the endpoint has been aborted. The
                            // finally block still records UACS_UNAVAILABLE, which leaves the error
                            // status in place.
                            rtnCode = UACSRtnCode.UACS_UNAVAILABLE;
                            errMsg = UACSRtnCode.UACS_UNAVAILABLE.ToString();
                            return rtnCode;
                        }

                        // The callback runs after the channel exists and while the write lock is
                        // held. A handler that sets Cancel turns the result into
                        // SESSION_RESTART_FAILED, which makes OpenConnection force-close the new
                        // channel and keeps the stored error.
                        rtnCode = this.OpenConnection(() =>
                        {
                            // 成功時だけイベント呼び出し
                            var ret = UACSRtnCode.NORMAL;

                            if (this.ServerSessionRestarted != null & enableEventHanlder)
                            {
                                var e = new ServerSessionRestartedEvent();
                                // Handlers receive a null sender and run only when
                                // enableEventHanlder is true.
                                this.ServerSessionRestarted(null, e);
                                if (e.Cancel) { ret = UACSRtnCode.SESSION_RESTART_FAILED; }
                            }

                            return ret;
                        });
                        errMsg = rtnCode.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                UACSServerLogger.GetInstance().WriteError((uint)UACSRtnCode.UACS_FAILURE,
                    string.Format("{0}[ID:{1}].{2} StackTrace: {3}", GetType().Name, this.ID, "RequestRestartSession", ex.ToString()));

                // The code mapped from the exception replaces rtnCode and is recorded by the
                // finally block.
                GetExceptionErrorCode(ex, ref rtnCode, ref errMsg);
            }
            finally
            {
                this.isChannelOpening = false;
                // Recording the final code here is what clears the stored error after a successful
                // restart, so that ExecuteProxyMethod can call the server again.
                this.EndRequest(rtnCode, errMsg);

                if (isLockRequired && this.ConnectionLock.IsWriteLockHeld)
                {
                    this.ConnectionLock.ExitWriteLock();
                }
            }

            return rtnCode;
        }

        /// <summary>
        /// 通信経路を強制的に正常に再開させます。
        /// </summary>
        /// <returns>指定した通信経路から通信を再開させるかどうかを返します。</returns>
        public bool ResetAbortedSession()
        {
            this.IsAbortMode = true;
            if (this.EndPoint.IsAborted)
            {
                this.ConnectionLock.EnterWriteLock();
                this.EndPoint.IsAborted = false;
                this.ConnectionLock.ExitWriteLock();
            }

            // Returns true once IsAborted is cleared, meaning OpenConnection and calls are no
            // longer refused for that reason.
            return !this.EndPoint.IsAborted;
        }

        /// <summary>
        /// 通信経路を強制的に異常終了させます。
        /// </summary>
        public void AbortSession()
        {
            this.EndPoint.IsAborted = true; // AbortSessionとRequestが競合する場合 Requestの終了時に例外が発生するだけ 途中で異常になる訳じゃないから問題ない
            // SESSIONLOST is a communication error, so a healthy status changes to it and later
            // calls on an existing channel are refused.
            this.EndRequest(UACSRtnCode.SESSIONLOST, "The connection is aborted.");
            // A forced end takes no lock, so it goes ahead even while calls hold the read lock.
            this.RequestEndSession(true);
        }
        #endregion
        #region IDisposable メンバー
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
                    // Aborting first flags the endpoint and drops the channel before the endpoint
                    // and the lock are disposed; the finalizer path skips all of this.
                    this.AbortSession();
                    // 管理されているリソースを開放する
                    this.DisposeEndPoint();
                    this.ConnectionLock.Dispose();
                }

                disposed = true;
            }
        }

        #endregion
        #region 保護メソッド

        /// <summary>
        /// クライアントのチャネルを閉じます。
        /// </summary>
        /// <param name="forceRequest">処理結果がタイムアウトとなった場合に、強制的にクライアントのチャネルを閉じて、サーバー側の無効な識別子を解除するかどうかを指定します。</param>
        /// <param name="action">要求を終了させる前に行う処理。</param>
        protected virtual UACSRtnCode EndSession(bool forceRequest, Action action)
        {
            UACSRtnCode rtnCode = UACSRtnCode.NORMAL;

            lock (this.synProxyObj)
            {
                if (action != null)
                {
                    action.Invoke();
                }

                // When Proxy is null or is not a channel it is left as it is, and only the
                // endpoint session is ended.
                if (this.Proxy is IClientChannel)
                {
                    // A forced end aborts the channel without waiting for the server. A normal end
                    // tries Close and falls back to Abort if Close throws. Either way Proxy is
                    // cleared, so IsDisconnect reports true and the next call reopens the channel.
                    if (forceRequest)
                    {
                        ((IClientChannel)this.Proxy).Abort();
                        ((IClientChannel)this.Proxy).Dispose();
                        this.Proxy = default(TProxy);
                    }
                    else
                    {
                        try
                        {
                            ((IClientChannel)this.Proxy).Close();
                        }
                        catch
                        {
                            ((IClientChannel)this.Proxy).Abort();
                            ((IClientChannel)this.Proxy).Dispose();
                        }
                        finally
                        {
                            this.Proxy = default(TProxy);
                        }
                    }
                }

                // The returned code comes from the endpoint, not from closing the channel.
                rtnCode = this.EndPoint.EndSession(forceRequest);
            }
            return rtnCode;
        }

        /// <summary>
        /// 指定したIPアドレス、ポート番号のクライアントを作成します。
        /// </summary>
        /// <param name="serverIPAddress">接続先サーバーのIPアドレス。</param>
        /// <param name="accessPort">接続先サーバーのポート番号。</param>
        /// <returns>作成したプロキシ。</returns>
        protected virtual TProxy CreateEndPoint(IPAddress serverIPAddress, int accessPort)
        {
            // Derived classes supply the channel here; when null is returned, OpenConnection
            // treats creation as failed.
            return default(TProxy);
        }

        /// <summary>
        /// 5001 Server活性監視要求を行います。
        /// </summary>
        /// <returns>サーバーからの戻り値をUACSRtnCodeに変換した値。</returns>
        protected virtual UACSRtnCode StartSession(Guid userID)
        {
            // The base implementation reports NORMAL without sending anything.
            return UACSRtnCode.NORMAL;
        }

        /// <summary>
        /// プロキシのリソースを破棄します。
        /// </summary>
        protected void DisposeEndPoint()
        {
            this.EndPoint.Dispose();
        }
        #endregion
        #region 内部メソッド

        /// <summary>
        /// Example: a TimeoutException yields TIMEOUT and a CommunicationException, including its
        /// WCF subclasses, yields SESSION_DISCONNECT, both of which IsCommError counts as errors.
        /// Any other exception, such as an ArgumentException, yields UACS_FAILURE, which leaves a
        /// NORMAL status unchanged. message always receives ex.Message.
        /// </summary>
        protected static void GetExceptionErrorCode(Exception ex, ref UACSRtnCode errCode, ref string message)
        {
            message = ex.Message;

            if (ex is TimeoutException)
            {
                errCode = UACSRtnCode.TIMEOUT;
                return;
            }

            if (ex is CommunicationException)
            {
                errCode = UACSRtnCode.SESSION_DISCONNECT;
                return;
            }

            errCode = UACSRtnCode.UACS_FAILURE;
        }
        #endregion
        #region 共通メソッド

        /// <summary>
        /// 通信経路を閉じます。
        /// </summary>
        /// <param name="forceAbort">処理結果がタイムアウトとなった場合に、強制的に通信経路を閉じて、サーバー側の無効な識別子IDを解除するかどうかを指定します。</param>
        protected UACSRtnCode RequestEndSession(bool forceAbort)
        {
            // Only the graceful path takes the write lock. A forced end runs without the lock,
            // which lets HandleWCFOperationException call it while its thread holds the read lock,
            // where entering the write lock would throw.
            var isLockRequired = !forceAbort;

            if (isLockRequired)
            {
                this.ConnectionLock.EnterWriteLock();
            }

            try
            {
                return this.EndSession(forceAbort, null);
            }
            finally
            {
                if (!forceAbort && isLockRequired && this.ConnectionLock.IsWriteLockHeld)
                {
                    this.ConnectionLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Only SESSIONLOST, SESSION_DISCONNECT and TIMEOUT count as communication errors for the
        /// status transitions.
        /// </summary>
        private static bool IsCommError(UACSRtnCode rtnCode)
        {
            bool fault = false;

            switch (rtnCode)
            {
                case UACSRtnCode.SESSIONLOST:
                case UACSRtnCode.SESSION_DISCONNECT:
                case UACSRtnCode.TIMEOUT:
                    fault = true;
                    break;
            }

            return fault;
        }

        /// <summary>
        /// 通信処理終了時の処理を行います。
        /// </summary>
        /// <param name="communicationErrorCode">通信結果。</param>
        /// <param name="errMessage">エラーメッセージ文字列。</param>
        protected void EndRequest(UACSRtnCode communicationErrorCode, string errMessage)
        {
            // ベース部でセット
            this.LastCommunicationStatus = communicationErrorCode;
            // The status setter may ignore this value, but every non-NORMAL code is still logged.
            if (communicationErrorCode != UACSRtnCode.NORMAL)
            {
                UACSServerLogger.GetInstance().WriteInfo((uint)communicationErrorCode, string.Format("{0}[ID:{1}].{2}: {3}.", GetType().Name, this.ID, "EndRequest", errMessage));
            }
        }

        /// <summary>
        /// サーバーとの接続状態を判定します。
        /// </summary>
        /// <returns>接続切断中はTrueを返します。</returns>
        protected bool IsDisconnect()
        {
            // Only a missing Proxy counts as disconnected; a channel that exists but has faulted
            // does not.
            return this.Proxy == null;
        }

        /// <summary>
        /// サーバーに接続します。
        /// </summary>
        /// <param name="additionalFunc">追加で行う処理。</param>
        /// <returns>サーバーから受け取った処理結果をUACSRtnCodeに変換した値。</returns>
        protected UACSRtnCode OpenConnection(Func<UACSRtnCode> additionalFunc = null)
        {
            var rtnCode = UACSRtnCode.NORMAL;
            var errMessage = string.Empty;

            // Checked before locking so that an aborted connection is refused at once.
            if (this.EndPoint.IsAborted)
            {
                return UACSRtnCode.UACS_UNAVAILABLE;
            }

            var isLockRequired = !this.ConnectionLock.IsWriteLockHeld; // WriteLockを取得している場合はEnterしにいかない
            if (isLockRequired)
            {
                this.ConnectionLock.EnterWriteLock();
            }

            this.isChannelOpening = true;
            try
            {
                // 内部処理としてクライアントがない場合は、作成する。-> proxy が null であり、接続が明示的に切断されている場合
                lock (this.synProxyObj)
                {
                    // (IAbstractAgentConnection).Proxyが未生成時のみ処理を行います。
                    if (this.Proxy == null)
                    {
                        UACSServerLogger.GetInstance().WriteDebug((uint)UACSRtnCode.NORMAL, string.Format("{0}[ID:{1}].{2} channel creation started.", GetType().Name, this.ID, "OpenConnection"));

                        // A channel is created only when none exists; an existing one is reused
                        // and only the additionalFunc step below runs.
                        TProxy end = this.CreateEndPoint(this.ServerIPAddress, this.ServerAccessPort);
                        if (end != null)
                        {
                            this.Proxy = end;
                            UACSServerLogger.GetInstance().WriteDebug((uint)UACSRtnCode.NORMAL, string.Format("{0}[ID:{1}].{2} channel creation succeed.", GetType().Name, this.ID, "OpenConnection"));
                            // A fresh channel resets the stored status to NORMAL.
                            this.EndRequest(UACSRtnCode.NORMAL, string.Empty);
                        }
                        else
                        {
                            UACSServerLogger.GetInstance().WriteWarn((uint)UACSRtnCode.NORMAL, string.Format("{0}[ID:{1}].{2} channel creation failed.", GetType().Name, this.ID, "OpenConnection"));
                            // SESSION_DISCONNECT moves a healthy status to an error;
                            // UACS_UNAVAILABLE, returned when the endpoint is aborted, leaves the
                            // status unchanged.
                            this.EndRequest(this.DecideRtnCode(), "Channel creation failed");
                        }
                    }
                }

                if (this.Proxy != null)
                {
                    if (additionalFunc != null)
                    {
                        rtnCode = additionalFunc.Invoke();
                        if (rtnCode != UACSRtnCode.NORMAL)
                        {
                            // When the callback fails, the channel is dropped by force and the
                            // callback's code is returned.
                            this.EndSession(true, null);
                        }
                    }
                }
                else
                {
                    UACSServerLogger.GetInstance().WriteInfo((uint)UACSRtnCode.NORMAL, string.Format("{0}[ID:{1}].{2} the created channel has been aborted or creation failed", GetType().Name, this.ID, "OpenConnection"));
                    rtnCode = this.DecideRtnCode();
                }
            }
            catch (Exception ex)
            {
                UACSServerLogger.GetInstance().WriteError((uint)UACSRtnCode.UACS_FAILURE,
                    string.Format("{0}[ID:{1}].{2} StackTrace: {3}", GetType().Name, this.ID, "OpenConnection", ex.ToString()));

                // The exception path closes the channel by force but does not record the status;
                // ExecuteProxyMethod and RequestRestartSession record the returned code
                // themselves.
                GetExceptionErrorCode(ex, ref rtnCode, ref errMessage);
                this.EndSession(true, null);
            }
            finally
            {
                this.isChannelOpening = false;

                if (isLockRequired && this.ConnectionLock.IsWriteLockHeld)
                {
                    this.ConnectionLock.ExitWriteLock();
                }
            }

            return rtnCode;
        }

        private UACSRtnCode DecideRtnCode()
        {
            // Returns SESSION_DISCONNECT while the endpoint is usable and UACS_UNAVAILABLE once it
            // has been aborted.
            return !this.EndPoint.IsAborted ? UACSRtnCode.SESSION_DISCONNECT : UACSRtnCode.UACS_UNAVAILABLE;
        }

        protected void HandleWCFOperationException(string operationName, Exception ex, ref UACSRtnCode rtn, ref string errMessage)
        {
            UACSServerLogger.GetInstance().WriteError((uint)UACSRtnCode.UACS_FAILURE,
                    string.Format("{0}[ID:{1}].{2} StackTrace: {3}", GetType().Name, this.ID, operationName, ex.ToString()));

            GetExceptionErrorCode(ex, ref rtn, ref errMessage);
            this.EndRequest(rtn, errMessage);

            // Example: with IsAbortMode set, an ArgumentException maps to UACS_FAILURE, which
            // leaves the status NORMAL, so the SESSIONLOST recorded below moves it to an error.
            // After a TIMEOUT the status is already an error, and that recording changes nothing.
            // Either way the channel is dropped, and the next call finds no proxy and goes through
            // OpenConnection.
            if (IsAbortMode)
            {
                this.EndRequest(UACSRtnCode.SESSIONLOST, "The connection is aborted.");
                this.RequestEndSession(true);
            }
        }

        #endregion
    }
}
