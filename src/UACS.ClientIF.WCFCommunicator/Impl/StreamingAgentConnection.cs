/*
 * Connection type for the streaming agent: the base class receives the server address and port,
 * and the CreateEndPoint override supplies an endpoint built with the streaming configuration. The
 * finished endpoint is typed as IStreamingAgentServerContract.
 */
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;
using System.Net;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    /// ストリーミング用コネクションクラス。
    /// </summary>
    public class StreamingAgentConnection : AbstractAgentStreamingConnection<IStreamingAgentServerContract>
  {
    /// <summary>
    /// コンストラクター。
    /// </summary>
    /// <param name="serverIPAddress">サーバーのIPアドレス</param>
    /// <param name="accessPort">アクセス先のポート番号</param>
    internal StreamingAgentConnection(IPAddress serverIPAddress, int accessPort)
      : base(serverIPAddress, accessPort)
    {
    }

    /// <summary>
    /// デストラクター。
    /// </summary>
    ~StreamingAgentConnection()
    {
    }

    /// <summary>
    /// EndPointクラスにストリーミング用Binding情報をインスタンス化。
    /// </summary>
    /// <param name="serverIPAddress">サーバーのIPアドレス</param>
    /// <param name="accessPort">アクセス先のポート番号</param>
    /// <returns>ストリーミング送受信コンテキスト</returns>
    protected override IStreamingAgentServerContract CreateEndPoint(IPAddress serverIPAddress, int accessPort)
    {
			// ConfigTypeNo.StreamingType selects the configuration that MakeEndPoint uses for this
			// connection's endpoint.
			var param = new ConfigParam(ConfigParam.ConfigTypeNo.StreamingType);
			var endPoint = EndPoint.MakeEndPoint(serverIPAddress, accessPort, param);

			// The XML file is written only after MakeEndPoint has used param, so building the
			// endpoint here does not read this file.
			param.CreateXmlFile();

			return endPoint;
    }
  }
}
