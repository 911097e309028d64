// UACS エージェントサーバーのスタンドイン (代替実装) が保持する状態と、3 つのコントラクトの実装です。
// 製品のアラーム処理は持たず、登録済みのユーザ・アラームセッション・アラーム・シェルフ・
// 抑止グループ切替・バックアップをメモリ上に保持して、各要求の入力から応答を計算します。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;

namespace Welbetor.IA.iPCS.UACS.AgentServerStub
{
    /// <summary>
    /// スタンドインのエージェントサーバーの状態とサービス実装です。
    /// </summary>
    public class AgentServerState : IGeneralAgentServerContract, IHistoricalAgentServerContract, IStreamingAgentServerContract
    {
        #region 変数

        private readonly object sync = new object();
        private readonly Action<NotificationData> notify;
        private readonly HashSet<Guid> users = new HashSet<Guid>();
        private readonly HashSet<Guid> alarmSessions = new HashSet<Guid>();
        private readonly Dictionary<string, bool> suppressionGroups = new Dictionary<string, bool>();
        private readonly Dictionary<string, byte[]> backups = new Dictionary<string, byte[]>();

        /// <summary>アラームID とシェルブ先シェルフ名 (非シェルブ時は空文字)。</summary>
        private Dictionary<Guid, string> alarms = new Dictionary<Guid, string>();
        private ulong engDBUpdateDate = (ulong)DateTime.Now.Ticks;
        #endregion

        public AgentServerState(Action<NotificationData> notify)
        {
            this.notify = notify;
        }

        #region ユーザ

        public UACSRtnCode RequestStartSession(Guid userID)
        {
            lock (this.sync) { return this.Check(userID); }
        }

        public UACSRtnCode RegistUserProfile(UserProfileInfo profile, out Guid userID, out bool reuseProfileFlag)
        {
            userID = Guid.NewGuid();
            reuseProfileFlag = false;
            lock (this.sync) { this.users.Add(userID); }
            return UACSRtnCode.Normal;
        }

        public UACSRtnCode UpdateUserProfile(Guid userID, UserProfileInfo profile)
        {
            lock (this.sync) { return this.Check(userID); }
        }

        public UACSRtnCode ReleaseUserProfile(Guid userID)
        {
            lock (this.sync) { return this.users.Remove(userID) ? UACSRtnCode.Normal : UACSRtnCode.InvalidData; }
        }
        #endregion
        #region アラーム

        public UACSRtnCode RegistAlarmAttributes(Guid alarmSessionID, Guid userID, AttributesRecipe recipe)
        {
            lock (this.sync)
            {
                var rtn = this.Check(userID);
                if (rtn == UACSRtnCode.Normal)
                {
                    this.alarmSessions.Add(alarmSessionID);
                }

                return rtn;
            }
        }

        public UACSRtnCode RegistAlarmAttributes(Guid alarmSessionID, Guid userID, AttributesRecipe recipe, ref byte[] results)
        {
            var rtn = this.RegistAlarmAttributes(alarmSessionID, userID, recipe);
            MessageFormat.SerializeDataContract(new List<UACSRtnCode> { rtn }, out results);
            return rtn;
        }

        public UACSRtnCode RegistEngAttributes(Guid alarmSessionID, Guid userID, AttributesRecipe recipe)
        {
            return this.RegistAlarmAttributes(alarmSessionID, userID, recipe);
        }

        public UACSRtnCode RegistEngAttributes(Guid alarmSessionID, Guid userID, AttributesRecipe recipe, ref byte[] results)
        {
            return this.RegistAlarmAttributes(alarmSessionID, userID, recipe, ref results);
        }

        public UACSRtnCode GetStandingAlarmInfoBy(Guid alarmSessionID, Guid userID, SearchCondition searchCondition, ref byte[] kpi, ref byte[] alarmMessages, ref uint newStartIndex)
        {
            lock (this.sync)
            {
                var standing = this.Standing();
                newStartIndex = (uint)standing.Count;
                MessageFormat.SerializeDataContract(standing, out alarmMessages);
                return this.Check(userID, alarmSessionID);
            }
        }

        public UACSRtnCode GetSMBAlarmInfo(Guid userID, ref byte[] kpi, ref byte[] alarmMessages, ref byte[] buzzerMessages)
        {
            lock (this.sync)
            {
                MessageFormat.SerializeDataContract(this.Standing(), out alarmMessages);
                return this.Check(userID);
            }
        }

        public UACSRtnCode GetDetailAlarmInfoBy(Guid userID, Guid alarmID, AttributesRecipe recipe, ref byte[] alarmInfo)
        {
            MessageFormat.SerializeDataContract(new DynamicMessage(), out alarmInfo);
            lock (this.sync) { return this.Check(userID); }
        }

        public UACSRtnCode GetAlarmSnapshot(Guid userID, SearchCondition searchCondition, AttributesRecipe recipe, ref byte[] alarmInfo)
        {
            lock (this.sync)
            {
                MessageFormat.SerializeDataContract(this.Standing(), out alarmInfo);
                return this.Check(userID);
            }
        }

        public UACSRtnCode GetEngInfoBy(Guid alarmSessionID, Guid userID, List<string> alarmSrcNameList, ref byte[] engInfo)
        {
            MessageFormat.SerializeDataContract(alarmSrcNameList.ToList(), out engInfo);
            lock (this.sync) { return this.Check(userID, alarmSessionID); }
        }

        public UACSRtnCode GetFilterInfo(Guid userID, ref byte[] filters)
        {
            MessageFormat.SerializeDataContract(new List<Filter>(), out filters);
            lock (this.sync) { return this.Check(userID); }
        }

        public UACSRtnCode GetTagAlarmInfo(Guid userID, List<string> tagNameList, ref byte[] tagAlarmInfos)
        {
            MessageFormat.SerializeDataContract(tagNameList.ToList(), out tagAlarmInfos);
            lock (this.sync) { return this.Check(userID); }
        }

        public UACSRtnCode GetAllSuppressionGroupInfo(Guid userID, ref byte[] supGroupInfo)
        {
            lock (this.sync)
            {
                MessageFormat.SerializeDataContract(this.suppressionGroups.Keys.Select(k => new SuppressionGroupInfo()).ToList(), out supGroupInfo);
                return this.Check(userID);
            }
        }

        public UACSRtnCode GetEngDBUpdateDate(ref ulong lastUpdateDate)
        {
            lock (this.sync) { lastUpdateDate = this.engDBUpdateDate; }
            return UACSRtnCode.Normal;
        }

        public UACSRtnCode ClearAlarmSession(Guid alarmSessionID, Guid userID)
        {
            lock (this.sync)
            {
                var rtn = this.Check(userID, alarmSessionID);
                if (rtn == UACSRtnCode.Normal)
                {
                    this.alarmSessions.Remove(alarmSessionID);
                }

                return rtn;
            }
        }

        public UACSRtnCode GetUserdefinedAttributeNames(Guid userID, ref byte[] attributeNames)
        {
            MessageFormat.SerializeDataContract(new List<string>(), out attributeNames);
            lock (this.sync) { return this.Check(userID); }
        }
        #endregion
        #region 操作

        public UACSRtnCode RequestAckDelAlarm(OperationEventArgs.Operation opeType, Guid userID, List<Guid> alarmIdList, out byte[] results)
        {
            return this.ForEachAlarm(userID, alarmIdList, id =>
            {
                if (opeType == OperationEventArgs.Operation.Delete)
                {
                    this.alarms.Remove(id);
                }
            }, out results);
        }

        public UACSRtnCode RequestShelvingAlarm(Guid userID, string targetShelfName, List<Guid> alarmIdList, out byte[] results)
        {
            return this.ForEachAlarm(userID, alarmIdList, id => this.alarms[id] = targetShelfName, out results);
        }

        public UACSRtnCode UnshelveMessages(Guid userID, List<Guid> alarmIDList, List<string> targetShelfNameList, out byte[] results)
        {
            return this.ForEachAlarm(userID, alarmIDList, id => this.alarms[id] = string.Empty, out results);
        }

        public UACSRtnCode ResetShelf(Guid userID, string targetShelfName)
        {
            lock (this.sync)
            {
                foreach (var id in this.alarms.Where(a => a.Value == targetShelfName).Select(a => a.Key).ToList())
                {
                    this.alarms[id] = string.Empty;
                }

                return this.Check(userID);
            }
        }

        public UACSRtnCode SwitchSupressionGroupSetting(Guid userID, IDictionary<string, bool> groupSwitchTargetList, out byte[] results)
        {
            lock (this.sync)
            {
                results = null;
                var rtn = this.Check(userID);
                if (rtn == UACSRtnCode.Normal)
                {
                    foreach (var target in groupSwitchTargetList)
                    {
                        this.suppressionGroups[target.Key] = target.Value;
                    }

                    MessageFormat.SerializeDataContract(groupSwitchTargetList.Select(t => UACSRtnCode.Normal).ToList(), out results);
                }

                return rtn;
            }
        }
        #endregion
        #region 通知・ヘルスチェック・同期

        public UACSRtnCode NotifyHISAlarmInfo(byte[] alarmInfo)
        {
            MessageFormat.DeserializeDataContract(alarmInfo, out HISAlarmInfo info);
            lock (this.sync) { this.alarms.Add(Guid.NewGuid(), string.Empty); }
            this.notify(new NotificationData());
            return UACSRtnCode.Normal;
        }

        public UACSRtnCode GetDiagnosticData(string stationName, out bool isAbnormal)
        {
            isAbnormal = string.IsNullOrEmpty(stationName);
            return UACSRtnCode.Normal;
        }

        public UACSRtnCode GetDiagnosticDetailData(string stationName, out DiagnosticInfoDataList diagnosticDataList)
        {
            diagnosticDataList = new DiagnosticInfoDataList();
            return UACSRtnCode.Normal;
        }

        public UACSRtnCode GetUacsEngFileInfoList(out IList<EngFileInfo> engFileList)
        {
            lock (this.sync) { engFileList = this.backups.Keys.Select(k => new EngFileInfo()).ToList(); }
            return UACSRtnCode.Normal;
        }

        public UACSRtnCode BackupAlarmData(AlarmType alarmKind, string backupFileName)
        {
            lock (this.sync)
            {
                MessageFormat.SerializeDataContract(this.alarms, out byte[] backup);
                this.backups[backupFileName] = backup;
            }

            return UACSRtnCode.Normal;
        }

        public UACSRtnCode RestoreAlarmData(AlarmType alarmKind, string restoreFileName, RestoreMode restoreMode)
        {
            lock (this.sync)
            {
                if (!this.backups.TryGetValue(restoreFileName, out var backup))
                {
                    return UACSRtnCode.InvalidData;
                }

                MessageFormat.DeserializeDataContract(backup, out this.alarms);
                this.engDBUpdateDate = (ulong)DateTime.Now.Ticks;
                return UACSRtnCode.Normal;
            }
        }
        #endregion
        #region 履歴

        public UACSRtnCode RegisterRetrieveConditions(Guid alarmSessionID, Guid userID, byte[] conditions, byte[] recipe, out byte[] results)
        {
            results = null;
            MessageFormat.DeserializeDataContract(conditions, out List<object> conditionList);
            MessageFormat.DeserializeDataContract(recipe, out IAttributesRecipe attributesRecipe);
            var rtn = this.RegistAlarmAttributes(alarmSessionID, userID, attributesRecipe as AttributesRecipe);
            if (rtn == UACSRtnCode.Normal)
            {
                MessageFormat.SerializeDataContract(conditionList.Select(c => UACSRtnCode.Normal).ToList(), out results);
            }

            return rtn;
        }

        public UACSRtnCode UnRegisterRetrieveConditions(Guid alarmSessionID, Guid userID)
        {
            return this.ClearAlarmSession(alarmSessionID, userID);
        }

        public UACSRtnCode GetHistoricalCacheInfoBy(Guid alarmSessionID, Guid userID, RetrieveRequest retrieveRequest, out byte[] kpi, out byte[] historicalMessages, out RetryCondition nextRetryCondition)
        {
            kpi = null;
            nextRetryCondition = new RetryCondition();
            lock (this.sync)
            {
                MessageFormat.SerializeDataContract(this.Standing(), out historicalMessages);
                return this.Check(userID, alarmSessionID);
            }
        }

        public UACSRtnCode GetHistoricalInfoBy(Guid alarmSessionID, Guid userID, RetrieveRequest retrieveRequest, out byte[] kpi, out byte[] historicalMessages, out RetryCondition nextRetryCondition, out bool isRetrieveEnd, out uint progress)
        {
            isRetrieveEnd = true;
            progress = 100;
            return this.GetHistoricalCacheInfoBy(alarmSessionID, userID, retrieveRequest, out kpi, out historicalMessages, out nextRetryCondition);
        }

        public UACSRtnCode CancelGetHistoricalInfo(Guid alarmSessionID, Guid userID)
        {
            lock (this.sync) { return this.Check(userID, alarmSessionID); }
        }
        #endregion
        #region ストリーミング

        public AlarmDataReply GetBackupAlarmData(AlarmDataRequest request)
        {
            lock (this.sync)
            {
                return this.backups.TryGetValue(request.FileName, out var backup)
                    ? new AlarmDataReply { AlarmData = new MemoryStream(backup), RtnCode = UACSRtnCode.Normal }
                    : new AlarmDataReply { RtnCode = UACSRtnCode.InvalidData };
            }
        }
        #endregion
        #region 内部メソッド

        /// <summary>発行済みのユーザか、指定があれば登録済みのアラームセッションかを判定します。</summary>
        private UACSRtnCode Check(Guid userID, Guid? alarmSessionID = null)
        {
            return this.users.Contains(userID) && (alarmSessionID == null || this.alarmSessions.Contains(alarmSessionID.Value)) ? UACSRtnCode.Normal : UACSRtnCode.InvalidData;
        }

        /// <summary>削除もシェルブもされていないアラームの ID。</summary>
        private List<Guid> Standing()
        {
            return this.alarms.Where(a => a.Value == string.Empty).Select(a => a.Key).ToList();
        }

        /// <summary>アラームID ごとに、存在すれば処理して Normal、なければ InvalidData を結果リストにします。</summary>
        private UACSRtnCode ForEachAlarm(Guid userID, List<Guid> alarmIdList, Action<Guid> action, out byte[] results)
        {
            lock (this.sync)
            {
                results = null;
                var rtn = this.Check(userID);
                if (rtn == UACSRtnCode.Normal)
                {
                    var codes = alarmIdList.Select(id => this.alarms.ContainsKey(id) ? UACSRtnCode.Normal : UACSRtnCode.InvalidData).ToList();
                    alarmIdList.Where(this.alarms.ContainsKey).ToList().ForEach(action);
                    MessageFormat.SerializeDataContract(codes, out results);
                }

                return rtn;
            }
        }
        #endregion
    }
}
