/*
 * Wraps the kernel agent's alarm operations as client calls that each check their arguments, run
 * one proxy call through the KernelAgentConnection given to the constructor and return a
 * UACSRtnCode. Each method follows the same path: set out parameters to defaults, return
 * ParameterFault on an empty Guid or null argument without contacting the server, otherwise hand a
 * lambda to Connection.ExecuteProxyMethod together with rtn and methodOutput by ref. Results come
 * back through locals the lambda captures. Some methods deserialize them with
 * MessageFormat.DeserializeDataContract only when rtn is Normal, while others pass the raw bytes
 * on as they are.
 */
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;
using System;
using System.Collections.Generic;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    /// 履歴系取得用クラス
    /// </summary>
    public class AlarmMessage : AgentClientBase<KernelAgentConnection>
    {
        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="con">AgentConnectionのインスタンス</param>
        internal AlarmMessage(KernelAgentConnection con) : base(con)
        {
        }

        #region Public method

        /// <summary>
        /// アラーム属性取得要求をカーネルへ行う。
        /// </summary>
        /// <param name="alarmSessionID">アラームセッションID</param>
        /// <param name="userID">ユーザID</param>
        /// <param name="recipe">データ属性</param>
        /// <returns>戻り値リスト</returns>
        public UACSRtnCode RegistAlarmAttributes(Guid alarmSessionID, Guid userID, AttributesRecipe recipe)
        {
            // Starts as Normal and is passed by ref to ExecuteProxyMethod, so the method returns
            // whatever value that call leaves here.
            UACSRtnCode rtn = UACSRtnCode.Normal;
            string methodOutput = string.Empty;

            // An empty session ID, an empty user ID or a null recipe ends the call with
            // ParameterFault before any remote request is made.
            if ((alarmSessionID == Guid.Empty) || (userID == Guid.Empty) || (recipe == null))
            {
                return UACSRtnCode.ParameterFault;  // パラメータチェックエラー
            }
            {
                // ExecuteProxyMethod invokes this lambda against the proxy; methodOutput is handed
                // over by ref but never read afterward in this method.
                Connection.ExecuteProxyMethod((proxy) =>
                    {
                        return proxy.RegistAlarmAttributes(alarmSessionID, userID, recipe);
                    }, ref  rtn, ref  methodOutput);
            }

            return rtn;
        }
        /// <summary>
        /// アラーム属性取得要求をカーネルへ行う。
        /// </summary>
        /// <param name="alarmSessionID">アラームセッションID</param>
        /// <param name="userID">ユーザID</param>
        /// <param name="recipe">データ属性</param>
        /// <param name="results"></param>
        /// <returns>戻り値</returns>
        public UACSRtnCode RegistAlarmAttributes(Guid alarmSessionID, Guid userID, AttributesRecipe recipe, out List<UACSRtnCode> results)
        {
            UACSRtnCode rtn = UACSRtnCode.Normal;
            string methodOutput = string.Empty;
            // An out parameter must be assigned on every path, including the early ParameterFault
            // return below, so results is nulled first and stays null unless the call returns
            // Normal.
            results = null;

            // A lambda cannot capture an out or ref parameter, so the proxy writes into this
            // captured local instead; because it lives in the closure, the proxy's ref write is
            // visible here after ExecuteProxyMethod returns.
            byte[] memResults = null;
            if ((alarmSessionID == Guid.Empty) || (userID == Guid.Empty) ||( recipe == null))
            {
                return UACSRtnCode.ParameterFault;  // パラメータチェックエラー
            }
            {
                Connection.ExecuteProxyMethod((proxy) =>
                {
                    return proxy.RegistAlarmAttributes(alarmSessionID, userID, recipe, ref memResults);
                }, ref rtn, ref methodOutput);
            }
            // Deserialization runs only on Normal, so a failed call never feeds a possibly
            // unassigned null buffer to DeserializeDataContract, and results stays null.
            if (rtn == UACSRtnCode.Normal)
            {
                // Converts the kernel's byte array into the List<UACSRtnCode> returned through
                // results.
                MessageFormat.DeserializeDataContract(memResults, out results);
            }
            return rtn;
        }

        /// <summary>
        /// エンジニアリング属性取得要求
        /// </summary>
        /// <param name="alarmSessionID">アラームセッションID</param>
        /// <param name="userID">ユーザID</param>
        /// <param name="recipe">アラーム属性</param>
        /// <returns>戻り値リスト</returns>
        public UACSRtnCode RegistEngAttributes(Guid alarmSessionID, Guid userID, AttributesRecipe recipe)
        {
            UACSRtnCode rtn = UACSRtnCode.Normal;
            string methodOutput = string.Empty;

            // Same validation as RegistAlarmAttributes: an empty session or user ID, or a null
            // recipe, gives ParameterFault.
            if ((alarmSessionID == Guid.Empty) || (userID == Guid.Empty) || (recipe == null))
            {
                return UACSRtnCode.ParameterFault;  // パラメータチェックエラー
            }
            {
                Connection.ExecuteProxyMethod((proxy) =>
                {
                    return proxy.RegistEngAttributes(alarmSessionID, userID, recipe);
                }, ref rtn, ref methodOutput);
            }

            return rtn;
        }
        /// <summary>
        /// エンジニアリング属性取得要求
        /// </summary>
        /// <param name="alarmSessionID">アラームセッションID</param>
        /// <param name="userID">ユーザID</param>
        /// <param name="recipe">アラーム属性</param>
        /// <param name="results">戻り値リスト</param>
        /// <returns>戻り値リスト</returns>
        public UACSRtnCode RegistEngAttributes(Guid alarmSessionID, Guid userID,AttributesRecipe recipe,out List<UACSRtnCode> results)
        {
            UACSRtnCode rtn = UACSRtnCode.Normal;
            string methodOutput = string.Empty;
            // Nulled before the parameter check so the out parameter is assigned even on the early
            // return.
            results = null;
            byte[] memResults = null;

            if ((alarmSessionID == Guid.Empty) || (userID == Guid.Empty) || (recipe == null))
            {
                return UACSRtnCode.ParameterFault;  // パラメータチェックエラー
            }
            {
                Connection.ExecuteProxyMethod((proxy) =>
                {
                    // Same shape as the list-returning RegistAlarmAttributes overload, but calls
                    // the proxy's RegistEngAttributes and receives its results in memResults.
                    return proxy.RegistEngAttributes(alarmSessionID, userID, recipe, ref memResults);
                }, ref rtn, ref methodOutput);
            }
            // On any result other than Normal, results remains null.
            if (rtn == UACSRtnCode.Normal)
            {
                MessageFormat.DeserializeDataContract(memResults, out results);
            }

            return rtn;
        }

        /// <summary>
        /// 指定した時刻の非状態アラーム(定時スキャン)要約情報取得要求をカーネルへ行う
        /// </summary>
        /// <param name="alarmSessionID">アラームセッションID</param>
        /// <param name="userID">ユーザID</param>
        /// <param name="searchCondition">絞込み条件</param>
        /// <param name="kpi">当直KPI(参照要約情報取得時は空配列)</param>
        /// <param name="alarmMessages">非状態メッセージ配列</param>
        /// <param name="newStartIndex">取得した「非状態メッセージ配列」の最後のデータのIndex</param>
        /// <returns>戻り値リスト</returns>
        public UACSRtnCode GetStandingAlarmInfoBy(Guid alarmSessionID, Guid userID, SearchCondition searchCondition, out byte[] kpi, out byte[] alarmMessages, out uint newStartIndex)
        {
            UACSRtnCode rtn = UACSRtnCode.Normal;
            string methodOutput = string.Empty;

            // These are the values the caller sees on bad input or a failed call: null arrays and
            // a start index of 0.
            kpi = null;
            alarmMessages = null;
            newStartIndex = 0;

            // Locals stand in for the out parameters, which the lambda cannot capture, and are
            // copied out only after a Normal result.
            byte[] memKpi = null;
            byte[] memAlarmMessages = null;
            uint retNewStartIndex = 0;

            // Here searchCondition is the required object; a null one, or either empty Guid, gives
            // ParameterFault.
            if (alarmSessionID == Guid.Empty || userID == Guid.Empty || searchCondition == null)
            {
                return UACSRtnCode.ParameterFault;  // パラメータチェックエラー
            }

            {
                Connection.ExecuteProxyMethod((proxy) =>
                {
                    return proxy.GetStandingAlarmInfoBy(alarmSessionID, userID, searchCondition, ref memKpi, ref memAlarmMessages, ref retNewStartIndex);
                }, ref rtn, ref methodOutput);
            }
            // On failure kpi, alarmMessages and newStartIndex keep their defaults, even if the
            // proxy wrote into the locals.
            if (rtn == UACSRtnCode.Normal)
            {
                // UIへの引き渡しはシリアライズされていない形式。
                newStartIndex = retNewStartIndex;
                kpi = memKpi;
                alarmMessages = memAlarmMessages;
            }
            return rtn;
        }

        /// <summary>
        ///  SMB用Alarm情報取得要求
        /// </summary>
        /// <param name="userID">ユーザID</param>
        /// <param name="kpi">当直KPI</param>
        /// <param name="alarmMessages">非状態メッセージ配列</param>
        /// <param name="buzzerMessages">復帰を伴う通報メッセージ配列</param>
        /// <returns>戻り値リスト</returns>
        public UACSRtnCode GetSMBAlarmInfo(Guid userID, out byte[] kpi, out byte[] alarmMessages, out byte[] buzzerMessages)
        {
            UACSRtnCode rtn = UACSRtnCode.Normal;
            string methodOutput = string.Empty;

            kpi = null;
            alarmMessages = null;
            buzzerMessages = null;

            byte[] memKpi = null;
            byte[] memAlarmMessages = null;
            byte[] memBuzzerMessages = null;

            // Only userID is checked, because this call takes no session ID.
            if (userID == Guid.Empty)
            {
                return UACSRtnCode.ParameterFault;  // パラメータチェックエラー
            }

            {
                Connection.ExecuteProxyMethod((proxy) =>
                {
                    return proxy.GetSMBAlarmInfo(userID, ref memKpi, ref memAlarmMessages, ref memBuzzerMessages);
                }, ref rtn, ref methodOutput);
            
            }
            // The three arrays are handed over together, and only on Normal; otherwise all three
            // stay null.
            if (rtn == UACSRtnCode.Normal)
            {
                // UIへの引き渡しはシリアライズされていない形式。
                kpi = memKpi;
                alarmMessages = memAlarmMessages;
                buzzerMessages = memBuzzerMessages;
            }
            return rtn;
        }

        /// <summary>
        /// 詳細アラーム情報取得要求
        /// </summary>
        /// <param name="userID">ユーザID</param>
        /// <param name="alarmID">アラームID</param>
        /// <param name="recipe">データ属性</param>
        /// <param name="alarmInfo">詳細アラーム情報</param>
        /// <returns>戻り値リスト</returns>
        public UACSRtnCode GetDetailAlarmInfoBy(Guid userID, Guid alarmID, AttributesRecipe recipe, out DynamicMessage alarmInfo)
        {
            UACSRtnCode rtn = UACSRtnCode.Normal;
            string methodOutput = string.Empty;

            alarmInfo = null;

            byte[] memAlarmInfo = null;

            // alarmID is also required here; an empty value gives ParameterFault, as does a null
            // recipe.
            if ((userID == Guid.Empty) || (alarmID == Guid.Empty) || (recipe == null))
            {
                return UACSRtnCode.ParameterFault;  // パラメータチェックエラー
            }
            {
                Connection.ExecuteProxyMethod((proxy) =>
                {
                    return proxy.GetDetailAlarmInfoBy(userID, alarmID, recipe, ref memAlarmInfo);
                }, ref rtn, ref methodOutput);
            }
            if (rtn == UACSRtnCode.Normal)
            {
                // Deserializes the buffer into a DynamicMessage; on failure alarmInfo stays null.
                MessageFormat.DeserializeDataContract(memAlarmInfo, out alarmInfo);
            }
            return rtn;
        }

        /// <summary>
        /// アラームスナップショット取得要求
        /// </summary>
        /// <param name="userID">ユーザID</param>
        /// <param name="searchCondition">絞込み条件</param>
        /// <param name="recipe">データ属性</param>
        /// <param name="alarmInfo">アラームスナップショット</param>
        /// <returns>戻り値リスト</returns>
        public UACSRtnCode GetAlarmSnapshot(Guid userID, SearchCondition searchCondition, AttributesRecipe recipe, out byte[] alarmInfo)
        {
            UACSRtnCode rtn = UACSRtnCode.Normal;
            string methodOutput = string.Empty;

            alarmInfo = null;

            byte[] memAlarmInfo = null;

            // userID, searchCondition and recipe are all required; the session ID is not part of
            // this call.
            if ((Guid.Empty == userID) || (searchCondition == null) || (recipe == null) )
            {
                return UACSRtnCode.ParameterFault;  // パラメータチェックエラー
            }
            {
                Connection.ExecuteProxyMethod((proxy) =>
                {
                    return proxy.GetAlarmSnapshot(userID, searchCondition, recipe, ref memAlarmInfo);
                }, ref rtn, ref methodOutput);
            }

            // Copied without checking rtn, so after a failed call the caller gets whatever the
            // proxy left in memAlarmInfo, which is null if it was never assigned.
            alarmInfo = memAlarmInfo;
            return rtn;
        }

        /// <summary>
        /// エンジニアリング情報要求
        /// </summary>
        /// <param name="alarmSessionID">アラームセッションID</param>
        /// <param name="userID">ユーザID</param>
        /// <param name="alarmSrcNameList">アラーム発生元名リスト</param>
        /// <param name="engInfo">エンジニアリング情報</param>
        /// <returns>戻り値リスト</returns>
        public UACSRtnCode GetEngInfoBy(Guid alarmSessionID, Guid userID, List<string> alarmSrcNameList,out byte[] engInfo)
        {
            UACSRtnCode rtn = UACSRtnCode.Normal;
            string methodOutput = string.Empty;

            engInfo = null;

            byte[] retEngInfo = null;

            // Only a null alarmSrcNameList is rejected; an empty list passes the check and is sent
            // to the kernel.
            if ((alarmSessionID == Guid.Empty) || (userID == Guid.Empty) || (alarmSrcNameList == null))
            {
                return UACSRtnCode.ParameterFault;  // パラメータチェックエラー
            }
            {
                Connection.ExecuteProxyMethod((proxy) =>
                {
                    return proxy.GetEngInfoBy(alarmSessionID, userID, alarmSrcNameList, ref retEngInfo);
                }, ref rtn, ref methodOutput);
            }

            // Like GetAlarmSnapshot, the raw bytes are returned whatever rtn holds.
            engInfo = retEngInfo;

            return rtn;
        }

        /// <summary>
        /// フィルタ情報取得要求
        /// </summary>
        /// <param name="userID">ユーザID</param>
        /// <param name="filters">フィルタ情報</param>
        /// <returns>戻り値リスト</returns>
        public UACSRtnCode GetFilterInfo(Guid userID, out List<Filter> filters)
        {
            UACSRtnCode rtn = UACSRtnCode.Normal;
            string methodOutput = string.Empty;
            filters = null;
            byte[] memFilters = null;
            // A user ID is the only input, and an empty one gives ParameterFault.
            if (userID == Guid.Empty)
            {
                return UACSRtnCode.ParameterFault;  // パラメータチェックエラー
            }
            {
                Connection.ExecuteProxyMethod((proxy) =>
                {
                    return proxy.GetFilterInfo(userID, ref memFilters);
                }, ref rtn, ref methodOutput);
            }
            if (rtn == UACSRtnCode.Normal)
            {
                // Deserializes into a List<Filter>; filters stays null unless the call returns
                // Normal.
                MessageFormat.DeserializeDataContract(memFilters, out filters);
            }
            return rtn;
        }

        /// <summary>
        /// タグアラーム情報取得要求
        /// </summary>
        /// <param name="userID">ユーザID</param>
        /// <param name="tagNameList">タグ名リスト</param>
        /// <param name="tagAlarmInfos">タグアラーム情報</param>
        /// <returns></returns>
        public UACSRtnCode GetTagAlarmInfo(Guid userID, List<string> tagNameList,out byte[] tagAlarmInfos)
        {
            UACSRtnCode rtn = UACSRtnCode.Normal;
            string methodOutput = string.Empty;
            tagAlarmInfos = null;
            byte[] memTagAlarmInfos = null;

            // A null tagNameList is rejected, but an empty list is forwarded.
            if ((userID == Guid.Empty) || ( tagNameList == null))
            {
                return UACSRtnCode.ParameterFault;  // パラメータチェックエラー
            }
            {
                Connection.ExecuteProxyMethod((proxy) =>
                {
                    return proxy.GetTagAlarmInfo(userID, tagNameList, ref memTagAlarmInfos);
                }, ref rtn, ref methodOutput);
            }
            // Copied whatever rtn holds, so the caller should check rtn before using
            // tagAlarmInfos.
            tagAlarmInfos = memTagAlarmInfos;
            return rtn;
        }

        /// <summary>
        /// 抑止グループ情報取得
        /// </summary>
        /// <param name="userID">ユーザID</param>
        /// <param name="supGroupInfo">抑止グループ情報</param>
        /// <returns></returns>
        public UACSRtnCode GetAllSuppressionGroupInfo(Guid userID, out List<SuppressionGroupInfo> supGroupInfo)
        {
            UACSRtnCode rtn = UACSRtnCode.Normal;
            string methodOutput = string.Empty;

            supGroupInfo = null;
            byte[] memSupGroupInfo = null;

            if (userID == Guid.Empty)
            {
                return UACSRtnCode.ParameterFault;  // パラメータチェックエラー
            }
            {
                Connection.ExecuteProxyMethod((proxy) =>
                {
                    return proxy.GetAllSuppressionGroupInfo(userID, ref memSupGroupInfo);
                }, ref rtn, ref methodOutput);
            }
            if (rtn == UACSRtnCode.Normal)
            {
                // Deserializes into a List<SuppressionGroupInfo> only on Normal; otherwise
                // supGroupInfo stays null.
                MessageFormat.DeserializeDataContract(memSupGroupInfo, out supGroupInfo);
            }
            return rtn;
        }

        /// <summary>
        /// Engine DB最終更新日時取得要求
        /// </summary>
        /// <param name="lastUpdateDate">Engine DB最終更新日時</param>
        /// <returns></returns>
        public UACSRtnCode GetEngDBUpdateDate(out UInt64 lastUpdateDate)
        {
            UACSRtnCode rtn = UACSRtnCode.Normal;
            // UInt64.MaxValue is the value the caller sees whenever the call does not return
            // Normal.
            lastUpdateDate = UInt64.MaxValue;
            string methodOutput = string.Empty;

            // The method takes no input, so it has no parameter check and always contacts the
            // server.
            UInt64 retLastUpdateDate = UInt64.MaxValue;
            {
                Connection.ExecuteProxyMethod((proxy) =>
                {
                    return proxy.GetEngDBUpdateDate(ref retLastUpdateDate);
                }, ref rtn, ref methodOutput);
            }

            // The proxy's value replaces the MaxValue default only on Normal.
            if (rtn == UACSRtnCode.Normal)
            {
                lastUpdateDate = retLastUpdateDate;
            }

            return rtn;
        }

        /// <summary>
        /// クリアセッション
        /// <para>アラームメッセージ取得用のセッションをクリアするようKernelへ依頼。</para>
        /// </summary>
        /// <param name="alarmSessionID">アラームセッションID</param>
        /// <param name="userID">ユーザID</param>
        /// <returns></returns>
        public UACSRtnCode ClearAlarmSession(Guid alarmSessionID, Guid userID)
        {
            UACSRtnCode rtn = UACSRtnCode.Normal;
            string methodOutput = string.Empty;

            // Only the session ID is checked; an empty userID is still sent to the kernel.
            if (alarmSessionID == Guid.Empty)
            {
                return UACSRtnCode.ParameterFault;  // パラメータチェックエラー
            }
            {
                Connection.ExecuteProxyMethod((proxy) =>
                {
                    return proxy.ClearAlarmSession(alarmSessionID, userID);
                }, ref rtn, ref methodOutput);
            }

            return rtn;
        }

        /// <summary>
        /// ユーザ定義属性名ﾘｽﾄ取得要求
        /// </summary>
        /// <param name="userID">ユーザID</param>
        /// <param name="attributeNames">ユーザ定義属性名ﾘｽﾄ</param>
        /// <returns></returns>
        public UACSRtnCode GetUserdefinedAttributeNames(Guid userID, out List<string> attributeNames)
        {
            UACSRtnCode rtn = UACSRtnCode.Normal;
            string methodOutput = string.Empty;
            attributeNames = null;
            // No parameter check is made, so an empty userID is forwarded to the server as is.
            byte[] stream = null;
            {
                Connection.ExecuteProxyMethod((proxy) =>
                {
                    return proxy.GetUserdefinedAttributeNames(userID, ref stream);
                }, ref rtn, ref methodOutput);
            }
            if (rtn == UACSRtnCode.Normal)
            {
                // Deserializes the buffer into a List<string>; attributeNames stays null on
                // failure.
                MessageFormat.DeserializeDataContract(stream, out attributeNames);
            }

            return rtn;
        }

        #endregion
    }
}
