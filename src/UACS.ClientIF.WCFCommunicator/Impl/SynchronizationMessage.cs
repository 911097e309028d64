/*
 * Carries the kernel agent's synchronization calls for the engineering file list and for alarm
 * data backup and restore. Each method wraps one proxy call in Connection.ExecuteProxyMethod and
 * returns its code. Only the file list call has an out value, copied to the caller on eSuccess
 * alone. The backup and restore calls pass their arguments through without checking them.
 */
using System.Collections.Generic;
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    /// 同期メッセージの管理クラス
    /// </summary>
    public class SynchronizationMessage : AgentClientBase<KernelAgentConnection>
    {

        /// <summary>
        ///  コンストラクタ
        /// </summary>
        internal SynchronizationMessage( KernelAgentConnection connection )
            : base( connection )
        {
        }

        /// <summary>
        /// [同期メッセージ用]エンジニアリングファイルリストの取得を行います。
        /// </summary>
        /// <param name="engFileList">[OUT]エンジニアリングファイルリスト</param>
        /// <returns>取得結果</returns>
        public UACSRtnCode GetUacsEngFileInfoList( out IList<EngFileInfo> engFileList )
        {
            // Null by default, so the caller gets null rather than a partial list when the call
            // does not succeed.
            engFileList = null;
            UACSRtnCode result = UACSRtnCode.eSuccess;
            string message = string.Empty;

            // The service's out value goes into a local, because the engFileList out parameter
            // cannot be captured by the lambda.
            IList<EngFileInfo> engFileListResult = null;
            Connection.ExecuteProxyMethod( proxy =>
            {
                return proxy.GetUacsEngFileInfoList( out engFileListResult );
            }, ref result, ref message );


            if ( result == UACSRtnCode.eSuccess )
            {
                // On success the caller receives the list reference the service returned.
                engFileList = engFileListResult;
            }

            return result;
        }


        /// <summary>
        ///  [同期メッセージ用]特殊ファイルのインポートを行います。
        /// </summary>
        /// <param name="alarmKind">[IN]特殊ファイルのリストア対象種別</param>
        /// <param name="backupFileName">[IN]バックアップファイル名</param>
        /// <returns>リストア・バックアップ結果</returns>
        public UACSRtnCode BackupAlarmData( AlarmType alarmKind, string backupFileName )
        {
            UACSRtnCode result = UACSRtnCode.eSuccess;
            string message = string.Empty;

            // alarmKind and backupFileName are passed as given; null or empty names are left for
            // the server to handle.
            Connection.ExecuteProxyMethod( proxy =>
            {
                return proxy.BackupAlarmData( alarmKind, backupFileName );
            }, ref result, ref message );

            return result;
        }


        /// <summary>
        ///  [同期メッセージ用]特殊ファイルのリストアを行います。
        /// </summary>
        /// <param name="alarmKind">[IN]特殊ファイルのリストア対象種別</param>
        /// <param name="restoreFileName">[IN]リストアファイル名</param>
        /// <param name="restoreMode">[IN]リストア動作モード</param>
        /// <returns>リストア・バックアップ結果</returns>
        public UACSRtnCode RestoreAlarmData( AlarmType alarmKind, string restoreFileName, RestoreMode restoreMode )
        {
            UACSRtnCode result = UACSRtnCode.eSuccess;
            string message = string.Empty;

            // restoreMode is forwarded unchanged, so any restore behaviour it selects is decided
            // on the server side.
            Connection.ExecuteProxyMethod( proxy =>
            {
                return proxy.RestoreAlarmData( alarmKind, restoreFileName, restoreMode );
            }, ref result, ref message );

            return result;
        }
    }
}
