/*
 * Asks the kernel agent for a station's diagnostic status and details, returning a result code
 * plus out values. Each method runs the remote call through Connection.ExecuteProxyMethod and
 * catches the service's out value in a local inside the lambda. That local is copied to the caller
 * only when the code is eSuccess; otherwise the caller keeps a preset default.
 */
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    ///  Health Checkerのクライアント定義
    /// </summary>
    public class HealthCheckerMessage : AgentClientBase<KernelAgentConnection>
    {

        /// <summary>
        ///  コンストラクタ
        /// </summary>
        /// <param name="con">Health Checker Contractの接続クラス</param>
        internal HealthCheckerMessage( KernelAgentConnection con )
            : base( con )
        {
        }


        /// <summary>
        ///  診断データ取得を行います。
        /// </summary>
        /// <param name="stationName">ステーション名</param>
        /// <param name="isAbnormal">診断データ正常／異常判定</param>
        /// <returns>診断データの取得結果</returns>
        public UACSRtnCode GetDiagnosticData( string stationName, out bool isAbnormal )
        {
            // Defaults to abnormal, so a call whose code is not eSuccess never reports the station
            // as healthy.
            isAbnormal = true;
            UACSRtnCode result = UACSRtnCode.eSuccess;
            string message = string.Empty;
            bool resultIsAbnormal = true;

            // A local is used because C# does not let a lambda capture an out parameter such as
            // isAbnormal.
            Connection.ExecuteProxyMethod( proxy =>
                {
                    return proxy.GetDiagnosticData( stationName, out resultIsAbnormal );
                }, ref result, ref message );

            if ( result == UACSRtnCode.eSuccess )
            {
                isAbnormal = resultIsAbnormal;
            }

            return result;
        }

        /// <summary>
        ///  診断詳細情報データ取得を行います。
        /// </summary>
        /// <param name="stationName">ステーション名</param>
        /// <param name="diagnosticDataList">診断詳細情報データリスト</param>
        /// <returns>診断結果の取得結果</returns>
        public UACSRtnCode GetDiagnosticDetailData( string stationName, out DiagnosticInfoDataList diagnosticDataList )
        {
            // Starts as an empty list rather than null, so a caller whose call failed still gets a
            // usable empty collection.
            diagnosticDataList = new DiagnosticInfoDataList();
            UACSRtnCode result = UACSRtnCode.eSuccess;
            string message = string.Empty;
            DiagnosticInfoDataList resultDiagnosticDataList = null;

            Connection.ExecuteProxyMethod( proxy =>
                {
                    return proxy.GetDiagnosticDetailData( stationName, out resultDiagnosticDataList );
                }, ref result, ref message );

            if ( result == UACSRtnCode.eSuccess )
            {
                // On success this is whatever the service put in its out value, replacing the
                // empty default.
                diagnosticDataList = resultDiagnosticDataList;
            }

            return result;
        }
    }
}
