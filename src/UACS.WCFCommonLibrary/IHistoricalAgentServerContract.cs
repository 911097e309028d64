using System;
using System.ServiceModel;
using Welbetor.IA.iPCS.UACS.CommonData;

namespace Welbetor.IA.iPCS.UACS.WCFCommonLibrary
{
    /// <summary>
    /// HistoricalAgent サーバーのサービスコントラクトです。
    /// </summary>
    [ServiceContract]
    public interface IHistoricalAgentServerContract
    {
        /// <summary>検索条件登録</summary>
        [OperationContract]
        UACSRtnCode RegisterRetrieveConditions(Guid alarmSessionID, Guid userID, byte[] conditions, byte[] recipe, out byte[] results);

        /// <summary>検索条件破棄</summary>
        [OperationContract]
        UACSRtnCode UnRegisterRetrieveConditions(Guid alarmSessionID, Guid userID);

        /// <summary>アラーム情報取得 (キャッシュのみ検索)</summary>
        [OperationContract]
        UACSRtnCode GetHistoricalCacheInfoBy(Guid alarmSessionID, Guid userID, RetrieveRequest retrieveRequest, out byte[] kpi, out byte[] historicalMessages, out RetryCondition nextRetryCondition);

        /// <summary>アラーム情報取得</summary>
        [OperationContract]
        UACSRtnCode GetHistoricalInfoBy(Guid alarmSessionID, Guid userID, RetrieveRequest retrieveRequest, out byte[] kpi, out byte[] historicalMessages, out RetryCondition nextRetryCondition, out bool isRetrieveEnd, out uint progress);

        /// <summary>セッションで管理されたキャッシュの解放</summary>
        [OperationContract]
        UACSRtnCode ClearAlarmSession(Guid alarmSessionID, Guid userID);

        /// <summary>GetHistoricalInfo 処理のキャンセル</summary>
        [OperationContract]
        UACSRtnCode CancelGetHistoricalInfo(Guid alarmSessionID, Guid userID);
    }
}
