/*
 * Entry point for streaming operations: the constructor creates one StreamingAgentConnection for
 * the given address and port and exposes a StreamingMessage bound to it through Streaming.
 */
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;
using System.Net;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
	/// <summary>
	/// ストリーミングエージェントの操作クラス
	/// </summary>
	public class StreamingAgentWCFClient : AbstractAgentWCFClient<StreamingAgentConnection>
	{
		/// <summary>
		/// ストリーミング送受信用クラスのプロパティ
		/// </summary>
		public StreamingMessage Streaming { get; private set; }

		/// <summary>
		/// コンストラクター
		/// </summary>
		/// <param name="serverIPAddress">サーバーのIPアドレス</param>
		/// <param name="accessPort">アクセス対象のポート番号</param>
		public StreamingAgentWCFClient(IPAddress serverIPAddress, int accessPort)
		{
			// Assigned before Streaming is built, because StreamingMessage receives the current
			// Connection value.
			Connection = new StreamingAgentConnection(serverIPAddress, accessPort);
			Streaming = new StreamingMessage(Connection);
		}
	}
}
