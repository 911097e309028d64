namespace Welbetor.IA.iPCS.UACS.CommonData
{
    /// <summary>
    /// UACS の処理結果コードです。
    /// </summary>
    /// <remarks>正常終了を表す名前 (NORMAL, Normal, Success, Succeed, eSuccess) はすべて 0 です。</remarks>
    public enum UACSRtnCode : uint
    {
        /// <summary>正常終了</summary>
        NORMAL = 0x0000,
        /// <summary>正常終了</summary>
        Normal = NORMAL,
        /// <summary>正常終了</summary>
        Success = NORMAL,
        /// <summary>正常終了</summary>
        Succeed = NORMAL,
        /// <summary>正常終了</summary>
        eSuccess = NORMAL,
        /// <summary>不正なデータ</summary>
        InvalidData = 0x0001,
        /// <summary>登録モードエラー (既存プロファイルを再使用)</summary>
        RegistModeError = 0x0004,
        /// <summary>パラメータチェックエラー</summary>
        ParameterFault = 0x0010,
        /// <summary>引数エラー</summary>
        eArgumentError = 0x0011,
        /// <summary>API 未初期化</summary>
        APINotInitial = 0x0100,
        /// <summary>セッションロスト</summary>
        SESSIONLOST = 0x0101,
        /// <summary>セッション切断</summary>
        SESSION_DISCONNECT = 0x0102,
        /// <summary>タイムアウト</summary>
        TIMEOUT = 0x0103,
        /// <summary>通信経路が使用不可 (アボート中)</summary>
        UACS_UNAVAILABLE = 0x0104,
        /// <summary>UACS 内部エラー</summary>
        UACS_FAILURE = 0x0105,
        /// <summary>セッション再開失敗</summary>
        SESSION_RESTART_FAILED = 0x0106,
    }
}
