using System;
using System.Collections.Generic;
using System.ServiceModel;
using Welbetor.IA.iPCS.UACS.CommonData;

namespace Welbetor.IA.iPCS.UACS.WCFCommonLibrary
{
    /// <summary>
    /// KernelAgent サーバーのサービスコントラクトです。
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IAgentServerNotification))]
    public interface IGeneralAgentServerContract
    {
        #region ユーザ

        /// <summary>5001 Server活性監視要求</summary>
        [OperationContract]
        UACSRtnCode RequestStartSession(Guid userID);

        /// <summary>ユーザプロファイル登録要求</summary>
        [OperationContract]
        UACSRtnCode RegistUserProfile(UserProfileInfo profile, out Guid userID, out bool reuseProfileFlag);

        /// <summary>ユーザプロファイル更新要求</summary>
        [OperationContract]
        UACSRtnCode UpdateUserProfile(Guid userID, UserProfileInfo profile);

        /// <summary>ユーザプロファイル解除要求</summary>
        [OperationContract]
        UACSRtnCode ReleaseUserProfile(Guid userID);

        #endregion
        #region アラーム

        /// <summary>アラーム属性登録要求</summary>
        [OperationContract]
        UACSRtnCode RegistAlarmAttributes(Guid alarmSessionID, Guid userID, AttributesRecipe recipe);

        /// <summary>アラーム属性登録要求 (項目ごとの結果付き)</summary>
        [OperationContract(Name = "RegistAlarmAttributesWithResults")]
        UACSRtnCode RegistAlarmAttributes(Guid alarmSessionID, Guid userID, AttributesRecipe recipe, ref byte[] results);

        /// <summary>エンジニアリング属性登録要求</summary>
        [OperationContract]
        UACSRtnCode RegistEngAttributes(Guid alarmSessionID, Guid userID, AttributesRecipe recipe);

        /// <summary>エンジニアリング属性登録要求 (項目ごとの結果付き)</summary>
        [OperationContract(Name = "RegistEngAttributesWithResults")]
        UACSRtnCode RegistEngAttributes(Guid alarmSessionID, Guid userID, AttributesRecipe recipe, ref byte[] results);

        /// <summary>非状態アラーム要約情報取得要求</summary>
        [OperationContract]
        UACSRtnCode GetStandingAlarmInfoBy(Guid alarmSessionID, Guid userID, SearchCondition searchCondition, ref byte[] kpi, ref byte[] alarmMessages, ref uint newStartIndex);

        /// <summary>SMB用アラーム情報取得要求</summary>
        [OperationContract]
        UACSRtnCode GetSMBAlarmInfo(Guid userID, ref byte[] kpi, ref byte[] alarmMessages, ref byte[] buzzerMessages);

        /// <summary>詳細アラーム情報取得要求</summary>
        [OperationContract]
        UACSRtnCode GetDetailAlarmInfoBy(Guid userID, Guid alarmID, AttributesRecipe recipe, ref byte[] alarmInfo);

        /// <summary>アラームスナップショット取得要求</summary>
        [OperationContract]
        UACSRtnCode GetAlarmSnapshot(Guid userID, SearchCondition searchCondition, AttributesRecipe recipe, ref byte[] alarmInfo);

        /// <summary>エンジニアリング情報要求</summary>
        [OperationContract]
        UACSRtnCode GetEngInfoBy(Guid alarmSessionID, Guid userID, List<string> alarmSrcNameList, ref byte[] engInfo);

        /// <summary>フィルタ情報取得要求</summary>
        [OperationContract]
        UACSRtnCode GetFilterInfo(Guid userID, ref byte[] filters);

        /// <summary>タグアラーム情報取得要求</summary>
        [OperationContract]
        UACSRtnCode GetTagAlarmInfo(Guid userID, List<string> tagNameList, ref byte[] tagAlarmInfos);

        /// <summary>抑止グループ情報取得要求</summary>
        [OperationContract]
        UACSRtnCode GetAllSuppressionGroupInfo(Guid userID, ref byte[] supGroupInfo);

        /// <summary>Engine DB最終更新日時取得要求</summary>
        [OperationContract]
        UACSRtnCode GetEngDBUpdateDate(ref ulong lastUpdateDate);

        /// <summary>アラームセッションのクリア要求</summary>
        [OperationContract]
        UACSRtnCode ClearAlarmSession(Guid alarmSessionID, Guid userID);

        /// <summary>ユーザ定義属性名リスト取得要求</summary>
        [OperationContract]
        UACSRtnCode GetUserdefinedAttributeNames(Guid userID, ref byte[] attributeNames);

        #endregion
        #region 操作

        /// <summary>Ack・削除要求</summary>
        [OperationContract]
        UACSRtnCode RequestAckDelAlarm(OperationEventArgs.Operation opeType, Guid userID, List<Guid> alarmIdList, out byte[] results);

        /// <summary>アラームシェルブ要求</summary>
        [OperationContract]
        UACSRtnCode RequestShelvingAlarm(Guid userID, string targetShelfName, List<Guid> alarmIdList, out byte[] results);

        /// <summary>アンシェルブ要求</summary>
        [OperationContract]
        UACSRtnCode UnshelveMessages(Guid userID, List<Guid> alarmIDList, List<string> targetShelfNameList, out byte[] results);

        /// <summary>アラームシェルフの初期化要求</summary>
        [OperationContract]
        UACSRtnCode ResetShelf(Guid userID, string targetShelfName);

        /// <summary>サプレッション・グループ設定切り替え要求</summary>
        [OperationContract]
        UACSRtnCode SwitchSupressionGroupSetting(Guid userID, IDictionary<string, bool> groupSwitchTargetList, out byte[] results);

        #endregion
        #region 通知・ヘルスチェック・同期

        /// <summary>HIS アラーム情報の通知</summary>
        [OperationContract]
        UACSRtnCode NotifyHISAlarmInfo(byte[] alarmInfo);

        /// <summary>診断データ取得</summary>
        [OperationContract]
        UACSRtnCode GetDiagnosticData(string stationName, out bool isAbnormal);

        /// <summary>診断詳細情報データ取得</summary>
        [OperationContract]
        UACSRtnCode GetDiagnosticDetailData(string stationName, out DiagnosticInfoDataList diagnosticDataList);

        /// <summary>エンジニアリングファイルリストの取得</summary>
        [OperationContract]
        UACSRtnCode GetUacsEngFileInfoList(out IList<EngFileInfo> engFileList);

        /// <summary>特殊ファイルのバックアップ</summary>
        [OperationContract]
        UACSRtnCode BackupAlarmData(AlarmType alarmKind, string backupFileName);

        /// <summary>特殊ファイルのリストア</summary>
        [OperationContract]
        UACSRtnCode RestoreAlarmData(AlarmType alarmKind, string restoreFileName, RestoreMode restoreMode);

        #endregion
    }

    /// <summary>
    /// AgentServer からの通知を受けるコールバックコントラクトです。
    /// </summary>
    public interface IAgentServerNotification
    {
        /// <summary>AgentServer からの通知</summary>
        [OperationContract(IsOneWay = true)]
        void NotifyFromAgentServer(NotificationData notification);
    }
}
