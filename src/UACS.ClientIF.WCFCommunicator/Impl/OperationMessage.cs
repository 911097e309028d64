/*
 * Client-side wrappers that send alarm operation requests to the agent over a
 * KernelAgentConnection: acknowledge or delete, shelve, unshelve, suppression-group switching and
 * shelf reset. Every method first rejects an empty user ID or null required input with
 * InvalidData, without contacting the server. It then runs the request through
 * Connection.ExecuteProxyMethod with a ref result code. The four methods that return a list
 * deserialize the proxy's byte stream into per-item result codes, and do so only when that code is
 * Succeed. ResetShelf gets no stream back and returns only the code.
 */
using System;
using System.Collections.Generic;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;
using Welbetor.IA.iPCS.UACS.CommonData;


namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    /// 操作系メッセージ通信クラス
    /// </summary>
    public class OperationMessage : AgentClientBase<KernelAgentConnection>
    {
        /// <summary>
        /// 内部で使用するコンストラクタ
        /// </summary>
        /// <param name="con">Agentとの通信コネクション</param>
        internal OperationMessage(KernelAgentConnection con) : base(con) { }

        /// <summary>
        /// 操作指示メッセージのAck、削除要求
        /// </summary>
        /// <param name="opeType">ACKまたは削除指定</param>
        /// <param name="userID">操作指示を行うユーザーのID</param>
        /// <param name="alarmIdList">Ack・削除を行うアラームのID</param>
        /// <param name="results">Ack、削除を行うアラームIDのResult</param>
        /// <returns>通信結果を示すコード</returns>
        public UACSRtnCode AckDelMessages(OperationEventArgs.Operation opeType, Guid userID, List<Guid> alarmIdList, out List<UACSRtnCode> results)
        {
            // Starts as Succeed and is passed by ref into ExecuteProxyMethod. Whatever value it
            // holds afterwards decides whether to deserialize and is also the return value.
            UACSRtnCode rslt = UACSRtnCode.Succeed;
            string respclose = String.Empty;
            // Set before the input check so that the out parameter is null on an InvalidData
            // return as well as when communication fails.
            results = null;
            byte[] stream = null;

            // Only a null list is rejected, so an empty alarmIdList is still sent to the server.
            // Guid.Empty counts as no user.
            if (userID == System.Guid.Empty || alarmIdList == null)
                { return UACSRtnCode.InvalidData; }

            // stream is a local so the lambda can capture it. An out parameter such as results
            // cannot be used inside a lambda.
            Connection.ExecuteProxyMethod(
                proxy => proxy.RequestAckDelAlarm(opeType, userID, alarmIdList, out stream),
                ref rslt, ref respclose);
            //正常に通信・引き渡しが出来たとき
            if (rslt == UACSRtnCode.Succeed)
                { MessageFormat.DeserializeDataContract(stream, out results); }

            return rslt;
        }

        /// <summary>
        /// アラームシェルブ要求
        /// </summary>
        /// <param name="userID">ユーザーID</param>
        /// <param name="targetShelfName">シェルブ先シェルフ名</param>
        /// <param name="alarmIdList">シェルブを行うアラームのID（複数指定可能）</param>
        /// <param name="errorCodeList">異常となったシェルブ要求のリスト</param>
        /// <returns>RTNコード</returns>
        public UACSRtnCode ShelveMessages(Guid userID, List<Guid> alarmIdList, string targetShelfName, out List<UACSRtnCode> errorCodeList)
        {
            UACSRtnCode rslt = UACSRtnCode.Succeed;
            string respclose = String.Empty;
            byte[] stream = null;
            errorCodeList = null;

            //引数チェック
            if (userID == System.Guid.Empty || alarmIdList == null || 
                string.IsNullOrEmpty(targetShelfName) || string.IsNullOrWhiteSpace(targetShelfName))
            { return UACSRtnCode.InvalidData; }

            // Reached only with a non-empty user ID, a non-null list and a shelf name holding at
            // least one non-whitespace character. A name made only of spaces has already returned
            // InvalidData.
            Connection.ExecuteProxyMethod(
                proxy => proxy.RequestShelvingAlarm(userID, targetShelfName, alarmIdList, out stream),
                ref rslt, ref respclose);
            //正常に通信・引き渡しが出来たとき
            if (rslt == UACSRtnCode.Succeed)
            {
                // On success errorCodeList comes from the returned stream. On failure it keeps the
                // null set above.
                MessageFormat.DeserializeDataContract(stream, out errorCodeList);
            }

            return rslt;
        }

        /// <summary>
        /// サプレッション・グループ設定切り替え 要求
        /// </summary>
        /// <param name="userID">(i  ) ユーザID                               </param>
        /// <param name="groupSwitchTargetList">(i  ) 切換を行うサプレッション・グループと、有効化の場合はTrue、無効化の場合はFalse</param>
        /// <param name="errorCodeList">異常となったサプレッション・グループ切換要求のリスト</param>
        /// <returns>RTNコード</returns>
        public UACSRtnCode SwitchSupressionGroupSetting(Guid userID, IDictionary<string, bool> groupSwitchTargetList, out List<UACSRtnCode> errorCodeList)
        {
            UACSRtnCode rslt = UACSRtnCode.Succeed;
            string respclose = String.Empty;
            byte[] stream = null;
            errorCodeList = null;

            // The dictionary maps a group name to true to enable it or false to disable it. Only a
            // null dictionary is rejected, so an empty one is still sent.
            if (userID == System.Guid.Empty || groupSwitchTargetList == null)
            { return UACSRtnCode.InvalidData; }

            Connection.ExecuteProxyMethod(
                proxy => proxy.SwitchSupressionGroupSetting(userID, groupSwitchTargetList, out stream),
                ref rslt, ref respclose);
            //正常に通信・引き渡しが出来たとき
            if (rslt == UACSRtnCode.Succeed)
                { MessageFormat.DeserializeDataContract(stream, out errorCodeList); }

            return rslt;
        }
    
        /// <summary>
        /// アンシェルブ
        /// </summary>
        /// <param name="userID">ユーザーID</param>
        /// <param name="alarmIDList">アンシェルブ対象のアラームIDのリスト</param>
        /// <param name="targetShelfNameList">アンシェルブ対象アラームがシェルブされているシェルフ名、アンシェルブ対象アラームIDのリストの順に格納（指定しない場合は、nulを格納）</param>
        /// <param name="errorCodeList">アンシェルブ対象アラームIDのリストの順に格納</param>
        /// <returns>RTNコード</returns>
        public UACSRtnCode UnshelveMessages(Guid userID, List<Guid> alarmIDList, List<string> targetShelfNameList, out List<UACSRtnCode> errorCodeList)
        {
            UACSRtnCode rslt = UACSRtnCode.Succeed;
            string respclose = String.Empty;
            byte[] stream = null;
            errorCodeList = null;

            // targetShelfNameList is not validated and may be null. Per the parameter description,
            // its entries line up by index with alarmIDList.
            if (userID == System.Guid.Empty || alarmIDList == null)
            { return UACSRtnCode.InvalidData; }

            Connection.ExecuteProxyMethod(
                proxy => proxy.UnshelveMessages(userID, alarmIDList, targetShelfNameList, out stream),
                ref rslt, ref respclose);
            //正常に通信・引き渡しが出来たとき
            if (rslt == UACSRtnCode.Succeed)
                { MessageFormat.DeserializeDataContract(stream, out errorCodeList); }

            return rslt;
        }

        /// <summary>
        /// アラームシェルフの初期化 要求
        /// </summary>
        /// <param name="userID">ユーザID</param>
        /// <param name="targetShelfName">初期化対象シェルフ名</param>
        /// <returns>RTNコード</returns>
        public UACSRtnCode ResetShelf(Guid userID, string targetShelfName)
        {
            UACSRtnCode rslt = UACSRtnCode.Succeed;
            string respclose = String.Empty;

            //引数チェック
            if (userID == System.Guid.Empty || string.IsNullOrWhiteSpace(targetShelfName) || string.IsNullOrEmpty(targetShelfName))
            { return UACSRtnCode.InvalidData; }

            // No stream is requested, so the returned code is the whole result of the reset.
            Connection.ExecuteProxyMethod(
                proxy => proxy.ResetShelf(userID, targetShelfName),
                ref rslt, ref respclose);

            return rslt;
        }
    }
}
