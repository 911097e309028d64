/*
 * Client wrapper for downloading the streaming agent's backup data. GetBackupAlarmData checks the
 * file name, wraps it in an AlarmDataRequest and runs the proxy call through the shared
 * StreamingAgentConnection, returning a Stream along with a UACSRtnCode.
 */
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;
using System.Net.Sockets;
using System.IO;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    /// ストリーミング用通信クラス
    /// </summary>
    public class StreamingMessage:AgentClientBase<StreamingAgentConnection>
    {
        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="con">AbstractAgentConnectionのインスタンス</param>
        internal StreamingMessage(StreamingAgentConnection con) : base(con)
        {

        }

        #region Public method

        /// <summary>
        /// アラームステータスデータをストリームで取得するメソッド
        ///
        /// 呼び出し前に、backupFileNameで適切なアラームステータスバックアップファイル名
        /// を設定する必要がある。
        /// </summary>
        /// <param name="backupFileName">アラームステータスバックアップファイル名</param>
        /// <param name="stream">バックアップファイルデータ</param>
        /// <returns>処理結果</returns>
        public UACSRtnCode GetBackupAlarmData(string backupFileName, out Stream stream)
        {
            UACSRtnCode  rtn = UACSRtnCode.Normal;
            Stream memStream = null;
            // A null or empty name returns ParameterFault with stream set to null, since the out
            // parameter must be assigned on every path.
            if (string.IsNullOrEmpty(backupFileName))
            {
                stream = memStream;
                return UACSRtnCode.ParameterFault;  // パラメータチェックエラー
            }
            AlarmDataRequest request = new AlarmDataRequest()
            {
                FileName = backupFileName
            };

            {
                // memStream goes by ref where the kernel calls pass methodOutput; the lambda only
                // returns the proxy's result for the request.
                Connection.ExecuteProxyMethod((proxy) =>
                {
                    return proxy.GetBackupAlarmData(request);
                }, ref rtn, ref  memStream);
            }

            // Handed out whatever rtn holds, so callers should check rtn before reading the
            // stream, which may be null.
            stream = memStream;

            return rtn;
        }

        #endregion
    }
}
