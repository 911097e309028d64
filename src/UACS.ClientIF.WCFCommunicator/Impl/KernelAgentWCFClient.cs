/*
 * Builds one kernel agent connection and six message objects, each constructed with that same
 * connection instance. Calls made through any of the exposed properties therefore share one
 * connection and its session state.
 */
using System.Net;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    /// Kernel 向けWCF通信コンポーネント
    /// </summary>
    public class KernelAgentWCFClient : AbstractAgentWCFClient<KernelAgentConnection>
    {
        /// <summary>
        /// ユーザーメッセージ
        /// </summary>
        public UserMessage User { get; private set; }

        /// <summary>
        /// アラームメッセージ
        /// </summary>
        public AlarmMessage Alarm { get; private set; }

        /// <summary>
        /// 運用メッセージ
        /// </summary>
        public OperationMessage Operation { get; private set; }

        /// <summary>
        /// 通知メッセージ
        /// </summary>
        public NotificationMessage NotifyMessage { get; private set; }

        /// <summary>
        /// ヘルスチェックメッセージ
        /// </summary>
        public HealthCheckerMessage HealthCheck { get; private set; }

        /// <summary>
        /// 同期メッセージ
        /// </summary>
        public SynchronizationMessage Synchronization { get; private set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="serverIPAddress">サーバ IPアドレス</param>
        /// <param name="accessPort">アクセスポート</param>
        public KernelAgentWCFClient( IPAddress serverIPAddress, int accessPort )
        {
            // Assigned first because every message object below takes Connection in its
            // constructor.
            Connection = new KernelAgentConnection( serverIPAddress, accessPort );
            // The order of these six constructions has no dependency among them; each only needs
            // Connection to be set.
            Alarm = new AlarmMessage( Connection );
            Operation = new OperationMessage( Connection );
            User = new UserMessage( Connection );
            NotifyMessage = new NotificationMessage( Connection );
            HealthCheck = new HealthCheckerMessage( Connection );
            Synchronization = new SynchronizationMessage( Connection );
        }
    }
}
