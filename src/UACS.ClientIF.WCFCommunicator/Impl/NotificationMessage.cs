/*
 * Sends an alarm info object to the kernel agent. The object is serialized into a byte array with
 * MessageFormat and passed through Connection.ExecuteProxyMethod, and the method returns the
 * resulting code.
 */
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    /// 通知メッセージの管理クラス
    /// </summary>
    public class NotificationMessage : AgentClientBase<KernelAgentConnection>
    {

        /// <summary>
        ///  コンストラクタ
        /// </summary>
        /// <param name="con">KernelAgent Contractの接続クラス</param>
        internal NotificationMessage( KernelAgentConnection con )
            : base( con )
        {
        }


        /// <summary>
        /// [通知用] ASE7からの情報通知を行います。
        /// </summary>
        /// <param name="alarmInfo">[IN]パラメータ設定済みのHISAlarmInfo</param>
        /// <returns>通知の結果</returns>
        public UACSRtnCode NotifyHISAlarmInfo( IHISAlarmInfo alarmInfo )
        {
            UACSRtnCode result = UACSRtnCode.eSuccess;
            string message = string.Empty;

            byte[] encrypted = null;
            // The interface value is cast to HISAlarmInfo, so an alarmInfo of any other
            // implementing type throws InvalidCastException before any remote call.
            MessageFormat.SerializeDataContract<HISAlarmInfo>( (HISAlarmInfo)alarmInfo, out encrypted );

            Connection.ExecuteProxyMethod( proxy =>
            {
                // Only the serialized bytes are sent; the lambda captures the local array.
                return proxy.NotifyHISAlarmInfo( encrypted );
            }, ref result, ref message );

            return result;
        }
    }
}
