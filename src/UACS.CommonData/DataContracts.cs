using System;
using System.Runtime.Serialization;

namespace Welbetor.IA.iPCS.UACS.CommonData
{
    /// <summary>
    /// ユーザプロファイル情報です。
    /// </summary>
    [DataContract]
    public class UserProfileInfo { }

    /// <summary>
    /// データ属性 (出力レシピ) のインターフェースです。
    /// </summary>
    public interface IAttributesRecipe { }

    /// <summary>
    /// データ属性 (出力レシピ) です。
    /// </summary>
    [DataContract]
    public class AttributesRecipe : IAttributesRecipe { }

    /// <summary>
    /// 絞込み条件です。
    /// </summary>
    [DataContract]
    public class SearchCondition { }

    /// <summary>
    /// 履歴検索条件です。
    /// </summary>
    [DataContract]
    public class RetrieveRequest { }

    /// <summary>
    /// 再検索条件です。
    /// </summary>
    [DataContract]
    public class RetryCondition { }

    /// <summary>
    /// 詳細アラーム情報です。
    /// </summary>
    [DataContract]
    public class DynamicMessage { }

    /// <summary>
    /// フィルタ情報です。
    /// </summary>
    [DataContract]
    public class Filter { }

    /// <summary>
    /// 抑止グループ情報です。
    /// </summary>
    [DataContract]
    public class SuppressionGroupInfo { }

    /// <summary>
    /// エンジニアリングファイル情報です。
    /// </summary>
    [DataContract]
    public class EngFileInfo { }

    /// <summary>
    /// 診断詳細情報データリストです。
    /// </summary>
    [DataContract]
    public class DiagnosticInfoDataList { }

    /// <summary>
    /// AgentServer からの通知データです。
    /// </summary>
    [DataContract]
    public class NotificationData { }

    /// <summary>
    /// HIS アラーム情報のインターフェースです。
    /// </summary>
    public interface IHISAlarmInfo { }

    /// <summary>
    /// HIS アラーム情報です。
    /// </summary>
    [DataContract]
    public class HISAlarmInfo : IHISAlarmInfo { }

    /// <summary>
    /// 特殊ファイルのバックアップ・リストア対象種別です。
    /// </summary>
    public enum AlarmType
    {
        /// <summary>アラームステータス</summary>
        AlarmStatus,
    }

    /// <summary>
    /// リストア動作モードです。
    /// </summary>
    public enum RestoreMode
    {
        /// <summary>上書き</summary>
        Overwrite,
    }

    /// <summary>
    /// 操作指示のイベントデータです。
    /// </summary>
    public class OperationEventArgs : EventArgs
    {
        /// <summary>
        /// 操作指示の種別です。
        /// </summary>
        public enum Operation
        {
            /// <summary>Ack</summary>
            Ack,
            /// <summary>削除</summary>
            Delete,
        }
    }
}
