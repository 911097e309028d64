/*
 * Connects to the historical agent server. The base class asks CreateEndPoint for the service
 * endpoint and gets the server address and port. Unlike the kernel connection, no notification
 * callback object is passed to the endpoint factory.
 */
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;
using System.Net;


namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    ///  HistoricalAgentサーバとの接続を行います。
    /// </summary>
    public class HistoricalAgentConnection : AbstractAgentBufferedConnection<IHistoricalAgentServerContract>
    {
        /// <summary>
        ///  コンストラクタ
        /// </summary>
        /// <param name="serverIPAddress">サーバのIPアドレス</param>
        /// <param name="accessPort">アクセスするポート番号</param>
        internal HistoricalAgentConnection( IPAddress serverIPAddress, int accessPort )
            : base( serverIPAddress, accessPort )
        {
        }

        /// <summary>
        ///  デストラクタ
        /// </summary>
        ~HistoricalAgentConnection()
        {
        }


        /// <summary>
        ///  HistoricalAgentサーバクラスのエンドポイント生成を行います。
        /// </summary>
        /// <param name="serverIPAddress">サーバのIPアドレス</param>
        /// <param name="accessPort">アクセスするポート番号</param>
        /// <returns>エンドポイント</returns>
        protected override IHistoricalAgentServerContract CreateEndPoint( IPAddress serverIPAddress, int accessPort )
        {
            // Selects the historical agent settings; the kernel connection builds the same kind of
            // object with KernelAgentConfig instead.
            ConfigParam configParam = new ConfigParam( ConfigParam.ConfigTypeNo.HistoricalAgentConfig );

            IHistoricalAgentServerContract result = EndPoint.MakeEndPoint( serverIPAddress, accessPort, configParam );
            // Runs only after MakeEndPoint returns, so if building the endpoint throws, this call
            // is skipped.
            configParam.CreateXmlFile();

            return result;
        }
    }
}
