/*
 * Connects to the kernel agent server and passes its pushed notifications on to this object's
 * RecvAgentServerNotification event. When the base class asks for an endpoint, CreateEndPoint
 * attaches CallBack to an AgentServerNotification object and gives that object to
 * EndPoint.MakeEndPoint. EndSession later detaches it through the cleanup action it gives the
 * base. eventHandlerCount tracks the net number of subscriptions and is only written to the debug
 * log. StartSession forwards the user ID to the server's RequestStartSession through the proxy.
 */
using System;
using System.Net;
using System.Reflection;
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.ServerTool.Logger;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    ///  KernelAgentサーバとの接続を行います。
    /// </summary>
    public class KernelAgentConnection : AbstractAgentBufferedConnection<IGeneralAgentServerContract>
    {
        /// <summary>
        /// 通知を受け取ったときに起動するイベントを定義するデリゲート
        /// </summary>
        /// <param name="notification">通知データ</param>
        public delegate void RecvServerNotification( NotificationData notification );

        /// <summary>
        /// 通知を受け取ったときに起動するイベントハンドラ定義
        /// </summary>
        public event RecvServerNotification RecvAgentServerNotification;
        
        /// <summary>
        /// 通知のイベント購読クラス
        /// </summary>
        private AgentServerNotification notifyClass = null;

        /// <summary>
        /// 通知のイベント購読回数
        /// </summary>
        private int eventHandlerCount = 0;

        /// <summary>
        ///  コンストラクタ
        /// </summary>
        /// <param name="serverIPAddress">サーバのIPアドレス</param>
        /// <param name="accessPort">アクセスするポート番号</param>
        internal KernelAgentConnection( IPAddress serverIPAddress, int accessPort )
            : base( serverIPAddress, accessPort )
        {
        }


        /// <summary>
        ///  デストラクタ
        /// </summary>
        ~KernelAgentConnection()
        {
        }

        /// <summary>
        ///  KernelAgentサーバクラスのエンドポイント生成を行います。
        /// </summary>
        /// <param name="serverIPAddress">サーバのIPアドレス</param>
        /// <param name="accessPort">アクセスするポート番号</param>
        /// <returns>エンドポイント</returns>
        protected override IGeneralAgentServerContract CreateEndPoint( IPAddress serverIPAddress, int accessPort )
        {
            ConfigParam configParam = new ConfigParam( ConfigParam.ConfigTypeNo.KernelAgentConfig );
            
            // The notification object is kept between calls and created only when absent, for
            // example after EndSession or a failed connect set it to null.
            if ( notifyClass == null )
            {
                notifyClass = new AgentServerNotification();
            }

            IGeneralAgentServerContract endPoint = null;
            // This subscribes on every call. Calling again before EndSession adds a second handler
            // to the same object, the count becomes 2, and each notification then reaches CallBack
            // twice.
            notifyClass.RecvAgentServerNotification += this.CallBack;
            this.eventHandlerCount++;

            try
            {
                endPoint = EndPoint.MakeEndPoint( serverIPAddress, accessPort, configParam, notifyClass );
                configParam.CreateXmlFile();
                return endPoint;
            }
            finally
            {
                // endPoint is still null here when MakeEndPoint threw or returned null, so the
                // subscription is undone, the count drops back, and the object is dropped. Any
                // exception still propagates after this block.
                if ( endPoint == null && notifyClass != null )
                {
                    notifyClass.RecvAgentServerNotification -= this.CallBack;
                    this.eventHandlerCount--;
                    notifyClass = null;
                }

                // Runs on both the success and failure paths, so the log shows the count after
                // either outcome.
                UACSServerLogger.GetInstance().WriteInfo( MessageCode.eDebugLog, 
                    string.Format( "{0}[ID:{1}].{2}: Event Subscribe Count = {3}.", GetType().Name, this.ID, MethodBase.GetCurrentMethod().Name, this.eventHandlerCount ) );
            }
        }

        /// <summary>
        /// 全ユーザセッションの排除制御が行われた上で、ASクライアントセッション開始に係わる設定を行います。
        /// </summary>
        /// <param name="userID">ユーザID</param>
        /// <returns>セッション開始の処理結果を返却する。</returns>
        protected override UACSRtnCode StartSession( Guid userID )
        {
            return this.Proxy.RequestStartSession( userID );
        }

        /// <summary>
        /// セッションを終了する
        /// </summary>
        /// <param name="forceAbort">切断要求</param>
        /// <param name="action">切断側で解放するリソース</param>
        /// <returns>結果</returns>
        protected override UACSRtnCode EndSession( bool forceAbort, Action action )
        {
            // The cleanup lambda is the action handed to the base EndSession; the action parameter
            // received here is not passed on.
            return base.EndSession( forceAbort, () =>
                {
                    // The null check makes repeated cleanup harmless: a second run finds
                    // notifyClass null and leaves the count unchanged, e.g. it stays 0 after one
                    // connect and two EndSession calls.
                    if ( notifyClass != null )
                    {
                        notifyClass.RecvAgentServerNotification -= this.CallBack;
                        this.eventHandlerCount--;
                        UACSServerLogger.GetInstance().WriteInfo( MessageCode.eDebugLog, 
                            string.Format( "{0}[ID:{1}].{2}: Event Subscribe Count = {3}.", GetType().Name, ID, "EndSession", eventHandlerCount ) );
                        notifyClass = null;
                    }
                } );
        }

        /// <summary>
        /// 通知を受けるコールバック予約
        /// </summary>
        /// <param name="notification">通知データ</param>
        private void CallBack( NotificationData notification )
        {
            UACSServerLogger.GetInstance().WriteInfo( MessageCode.eDebugLog, 
                string.Format( "{0}[ID:{1}].{2} from IP Address = {3}, Event Subscribe Count = {4}.", GetType().Name, ID, MethodBase.GetCurrentMethod().Name, this.ServerIPAddress, this.eventHandlerCount ) );
            // The null-conditional invoke means a notification with no event subscribers does
            // nothing beyond the log line above.
            this.RecvAgentServerNotification?.Invoke(notification);
        }
    }
}
