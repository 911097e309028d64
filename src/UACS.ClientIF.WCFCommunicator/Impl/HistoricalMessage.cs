/*
 * Sends alarm history search requests to the historical agent over the shared connection. Every
 * method keys its work by an alarm session ID and a user ID, and returns eArgumentError without
 * contacting the server if either is Guid.Empty. Search conditions and the output recipe are
 * serialized to byte arrays with MessageFormat before sending. Per-condition results come back as
 * bytes and are deserialized only on eSuccess. The retrieve methods hand KPI and message data back
 * as raw byte arrays and leave decoding to the caller.
 */
using System;
using System.Collections.Generic;
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    ///  アラーム履歴メッセージの管理クラス
    /// </summary>
    public class HistoricalMessage : AgentClientBase<HistoricalAgentConnection>
    {
        /// <summary>
        ///  コンストラクタ
        /// </summary>
        /// <param name="con">Historical Agent Contractの接続クラス</param>
        internal HistoricalMessage( HistoricalAgentConnection con ) : base( con )
        {
        }

        /// <summary>
        /// 検索条件登録処理を行います。
        /// </summary>
        /// <param name="alarmSessionID">アラームセッションID</param>
        /// <param name="userID">ユーザーID</param>
        /// <param name="conditions">検索条件群</param>
        /// <param name="recipe">出力レシピ</param>
        /// <param name="results">検索条件ごとの登録結果</param>
        /// <returns>処理結果</returns>
        public UACSRtnCode RegisterRetrieveConditions( Guid alarmSessionID, Guid userID, List<object> conditions, IAttributesRecipe recipe, out List<UACSRtnCode> results )
        {
            UACSRtnCode result = UACSRtnCode.eSuccess;
            string message = string.Empty;
            // Out values start null so the early argument-error return leaves the caller with null
            // results.
            results = null;
            byte[] memCondition = null;
            byte[] memRecipe = null;
            byte[] memResults = null;

            // All four inputs are checked before serializing, so a null list or recipe never
            // reaches MessageFormat.
            if ( alarmSessionID == Guid.Empty || userID == Guid.Empty || conditions == null || recipe == null )
            {
                return UACSRtnCode.eArgumentError;
            }

            // The conditions are typed as List<object> for serialization, so the element types
            // must be ones the data contract serializer can handle.
            MessageFormat.SerializeDataContract<List<object>>( conditions, out memCondition );
            MessageFormat.SerializeDataContract<IAttributesRecipe>( recipe, out memRecipe );

            // The lambda captures the byte-array locals because out parameters such as results
            // cannot be used inside a lambda.
            Connection.ExecuteProxyMethod( proxy =>
            {
                return proxy.RegisterRetrieveConditions( alarmSessionID, userID, memCondition, memRecipe, out memResults );
            }, ref result, ref message );

            if ( result == UACSRtnCode.eSuccess )
            {
                // Results are deserialized only on success; on any other code results stays null
                // even if memResults was filled.
                MessageFormat.DeserializeDataContract<List<UACSRtnCode>>( memResults, out results );
            }

            return result;
        }

        /// <summary>
        /// 検索条件破棄を行います。
        /// </summary>
        /// <param name="alarmSessionID">アラームセッションID</param>
        /// <param name="userID">ユーザーID</param>
        /// <returns>処理結果</returns>
        public UACSRtnCode UnRegisterRetrieveConditions( Guid alarmSessionID, Guid userID )
        {
            UACSRtnCode result = UACSRtnCode.eSuccess;
            string message = string.Empty;

            // Both IDs must be set; Guid.Empty for either returns eArgumentError without a server
            // call.
            if ( alarmSessionID == Guid.Empty || userID == Guid.Empty )
            {
                return UACSRtnCode.eArgumentError;
            }

            Connection.ExecuteProxyMethod( proxy =>
            {
                return proxy.UnRegisterRetrieveConditions( alarmSessionID, userID );
            }, ref result, ref message );

            return result;
        }

        /// <summary>
        /// 検索条件をもとにアラーム情報を取得する（キャッシュのみ検索）
        /// </summary>
        /// <param name="alarmSessionID">アラームセッションID</param>
        /// <param name="userID">ユーザーID</param>
        /// <param name="retrieveRequest">検索条件</param>
        /// <param name="kpi">KPI</param>
        /// <param name="historicalMessages">検索結果</param>
        /// <param name="nextRetryCondition">再検索条件</param>
        /// <returns>処理結果</returns>
        public UACSRtnCode GetHistoricalCacheInfoBy( Guid alarmSessionID, Guid userID, RetrieveRequest retrieveRequest, out byte[] kpi, out byte[] historicalMessages, out RetryCondition nextRetryCondition )
        {
            UACSRtnCode result = UACSRtnCode.eSuccess;
            string message = string.Empty;
            kpi = null;
            historicalMessages = null;
            nextRetryCondition = null;
            byte[] memKpi = null;
            byte[] memHistoricalMessages = null;
            RetryCondition retNextRetryCondition = null;

            // A null retrieveRequest is rejected along with empty IDs, before any remote call.
            if ( alarmSessionID == Guid.Empty || userID == Guid.Empty || retrieveRequest == null )
            {
                return UACSRtnCode.eArgumentError;
            }

            Connection.ExecuteProxyMethod( proxy =>
            {
                return proxy.GetHistoricalCacheInfoBy( alarmSessionID, userID, retrieveRequest, out memKpi, out memHistoricalMessages, out retNextRetryCondition );
            }, ref result, ref message );

            // Unlike RegisterRetrieveConditions, these values are copied whatever the result code,
            // so on failure the caller gets whatever the call left in the locals, null if nothing
            // was assigned.
            nextRetryCondition = retNextRetryCondition;
            kpi = memKpi;
            historicalMessages = memHistoricalMessages;

            return result;
        }

        /// <summary>
        /// 検索条件をもとにアラーム情報を取得する
        /// </summary>
        /// <param name="alarmSessionID">アラームセッションID</param>
        /// <param name="userID">ユーザーID</param>
        /// <param name="retrieveRequest">検索条件</param>
        /// <param name="kpi">KPI(IKeyPerformanceIndicator)</param>
        /// <param name="historicalMessages">検索結果(IList<IHistoricalMessage>)</param>
        /// <param name="nextRetryCondition">再検索条件(IRetryCondition)</param>
        /// <param name="isRetrieveEnd">検索終了フラグ</param>
        /// <param name="progress">処理中の進捗率</param>
        /// <returns>処理結果</returns>
        public UACSRtnCode GetHistoricalInfoBy( Guid alarmSessionID, Guid userID, RetrieveRequest retrieveRequest, out byte[] kpi, out byte[] historicalMessages, out RetryCondition nextRetryCondition, out bool isRetrieveEnd, out uint progress )
        {
            UACSRtnCode result = UACSRtnCode.eSuccess;
            string message = string.Empty;
            kpi = null;
            historicalMessages = null;
            nextRetryCondition = null;
            isRetrieveEnd = false;
            progress = 0;
            byte[] memKpi = null;
            byte[] memHistoricalMessages = null;
            RetryCondition retNextRetryCondition = null;
            bool retIsRetrieveEnd = false;
            uint retProgress = 0;

            // The same argument rule as the cache-only search: empty IDs or a null request give
            // eArgumentError and leave every out value at its default.
            if ( alarmSessionID == Guid.Empty || userID == Guid.Empty || retrieveRequest == null )
            {
                return UACSRtnCode.eArgumentError;
            }

            // The service also returns a retrieve-end flag and a progress value, which travel back
            // through locals like the byte arrays.
            Connection.ExecuteProxyMethod( proxy =>
            {
                return proxy.GetHistoricalInfoBy( alarmSessionID, userID, retrieveRequest, out memKpi, out memHistoricalMessages,
                          out retNextRetryCondition, out retIsRetrieveEnd, out retProgress );
            }, ref result, ref message );

            // All six outputs are copied regardless of result. For an argument error the method
            // has already returned, so isRetrieveEnd stays false and progress stays 0.
            nextRetryCondition = retNextRetryCondition;
            isRetrieveEnd = retIsRetrieveEnd;
            progress = retProgress;
            kpi = memKpi;
            historicalMessages = memHistoricalMessages;

            return result;
        }

        /// <summary>
        /// セッションで管理されたキャッシュの解放を行う
        /// </summary>
        /// <param name="alarmSessionID">アラームセッションID</param>
        /// <param name="userID">ユーザーID</param>
        /// <returns>処理結果</returns>
        public UACSRtnCode ClearAlarmSession( Guid alarmSessionID, Guid userID )
        {
            UACSRtnCode result = UACSRtnCode.eSuccess;
            string message = string.Empty;

            // Empty IDs return eArgumentError before the session cache release request is sent.
            if ( alarmSessionID == Guid.Empty || userID == Guid.Empty )
            {
                return UACSRtnCode.eArgumentError;
            }

            Connection.ExecuteProxyMethod( proxy =>
            {
                return proxy.ClearAlarmSession( alarmSessionID, userID );
            }, ref result, ref message );

            return result;
        }

        /// <summary>
        /// GetHistoricalInfo処理のキャンセルを行います。
        /// </summary>
        /// <param name="alarmSessionID">アラームセッションID</param>
        /// <param name="userID">ユーザーID</param>
        /// <returns>キャンセル結果</returns>
        public UACSRtnCode CancelHistoricalDataProcessing( Guid alarmSessionID, Guid userID )
        {
            UACSRtnCode result = UACSRtnCode.eSuccess;
            string message = string.Empty;

            // Empty IDs return eArgumentError without sending the cancel request.
            if ( alarmSessionID == Guid.Empty || userID == Guid.Empty )
            {
                return UACSRtnCode.eArgumentError;
            }

            Connection.ExecuteProxyMethod( proxy =>
            {
                // The client method name differs from the service operation it calls,
                // CancelGetHistoricalInfo.
                return proxy.CancelGetHistoricalInfo( alarmSessionID, userID );
            }, ref result, ref message );

            return result;
        }
    }
}
