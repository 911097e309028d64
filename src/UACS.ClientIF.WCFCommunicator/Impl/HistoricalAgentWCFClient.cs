/*
 * Gives callers one object for alarm history access: it owns a historical agent connection and
 * exposes a HistoricalMessage that sends its calls over that connection.
 */
using System.Net;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    /// Historical 向けWCF通信コンポーネント
    /// </summary>
    public class HistoricalAgentWCFClient : AbstractAgentWCFClient<HistoricalAgentConnection>
    {
        /// <summary>
        /// アラーム履歴メッセージ
        /// </summary>
        public HistoricalMessage Historical { get; private set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="serverIPAddress">サーバ IPアドレス</param>
        /// <param name="accessPort">アクセスポート</param>
        public HistoricalAgentWCFClient( IPAddress serverIPAddress, int accessPort )
        {
            // The connection must exist before the message object is built, because the message
            // object is handed this same instance in its constructor.
            this.Connection = new HistoricalAgentConnection( serverIPAddress, accessPort );
            Historical = new HistoricalMessage( this.Connection );
        }
    }
}
