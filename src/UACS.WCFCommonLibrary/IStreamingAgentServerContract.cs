using System.IO;
using System.ServiceModel;
using Welbetor.IA.iPCS.UACS.CommonData;

namespace Welbetor.IA.iPCS.UACS.WCFCommonLibrary
{
    /// <summary>
    /// StreamingAgent サーバーのサービスコントラクトです。
    /// </summary>
    [ServiceContract]
    public interface IStreamingAgentServerContract
    {
        /// <summary>アラームステータスバックアップファイルのストリーム取得</summary>
        [OperationContract]
        AlarmDataReply GetBackupAlarmData(AlarmDataRequest request);
    }

    /// <summary>
    /// アラームデータ応答のインターフェースです。
    /// </summary>
    public interface IAlarmDataReply
    {
        /// <summary>アラームデータ</summary>
        Stream AlarmData { get; }

        /// <summary>処理結果</summary>
        UACSRtnCode RtnCode { get; }
    }

    /// <summary>
    /// アラームデータ要求です。
    /// </summary>
    [MessageContract]
    public class AlarmDataRequest
    {
        /// <summary>アラームステータスバックアップファイル名</summary>
        [MessageBodyMember]
        public string FileName { get; set; }
    }

    /// <summary>
    /// アラームデータ応答です。
    /// </summary>
    [MessageContract]
    public class AlarmDataReply : IAlarmDataReply
    {
        /// <summary>アラームデータ</summary>
        [MessageBodyMember]
        public Stream AlarmData { get; set; }

        /// <summary>処理結果</summary>
        [MessageHeader]
        public UACSRtnCode RtnCode { get; set; }
    }
}
