/*
 * Client-side wrappers that send user-profile requests to the agent over a KernelAgentConnection:
 * register, release and update. Each method rejects missing input with InvalidData before
 * contacting the server. It then hands the call to Connection.ExecuteProxyMethod and returns the
 * result code left in rslt. Only registration returns data, and it copies that data to its out
 * parameters only when the code is Succeed.
 */
using System;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;
using Welbetor.IA.iPCS.UACS.CommonData;


namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    /// ユーザ系メッセージ通信クラス
    /// </summary>
    public class UserMessage : AgentClientBase<KernelAgentConnection>
    {
        /// <summary>
        /// 内部で使用するコンストラクタ
        /// </summary>
        /// <param name="con">Agentとの通信コネクション</param>
        internal UserMessage(KernelAgentConnection con) : base(con) { }

        /// <summary>
        /// ユーザプロファイル登録 要求
        /// </summary>
        /// <remarks>
        /// <para>ワークステージ、グループ、PCキーボードマクロ実行モード、画面を立ち上げるキーボードコンソールは必須情報</para>
        /// <para>いずれかが指定されていない場合は、登録不可としてリターンコード「UACSRtnCode.InvalidData(0x0001)」を返却する。</para>
        /// <para>同じワークステージに複数の同じグループプロファイルに登録された場合は、</para>
        /// <para>新しく登録された方を有効とする。</para>
        /// </remarks>
        /// <param name="profile">ユーザプロファイル情報 </param>
        /// <param name="userID">ユーザID               </param>
        /// <param name="reuseProfileFlag">
        /// プロファイル再使用フラグ
        /// <para>[有効の場合]同一モニターユーザー名のレコードが既に登録済みの場合、</para>
        /// <para>                既存レコードのユーザーIDを返却し、正常（0）で終了する。</para>
        /// <para>                また、リターンコードは「0x0004:RegistModeError」を返却する。</para>
        /// <para>[無効の場合]同一モニターユーザー名のレコードが既に登録済みの場合、</para>
        /// <para>                ユーザー情報を更新して上書き登録し、正常（0）で終了する。</para>
        /// </param>
        /// <returns>エラーコード                 </returns>
        public UACSRtnCode RegistUserProfile(UserProfileInfo profile, out Guid userID, out bool reuseProfileFlag)
        {
            // Out parameters get their defaults first, so a null profile or a failed call gives
            // the caller Guid.Empty and false.
            userID = System.Guid.Empty;
            reuseProfileFlag = false;
            UACSRtnCode rslt = UACSRtnCode.Succeed;
            string respclose = String.Empty;
            // Separate locals receive the proxy's out values because a lambda cannot capture this
            // method's out parameters userID and reuseProfileFlag.
            Guid retUserID = System.Guid.Empty;
            bool retReuseProfileFlag = false;

            //入力チェック
            if (profile == null)
            { return UACSRtnCode.InvalidData; }

            Connection.ExecuteProxyMethod(
                proxy => proxy.RegistUserProfile(profile, out retUserID, out retReuseProfileFlag),
                ref rslt, ref respclose);

            // Copy only on Succeed. Otherwise the caller sees the defaults set above, even if the
            // proxy wrote values into the locals.
            if (rslt == UACSRtnCode.Succeed)
            {
                userID = retUserID;
                reuseProfileFlag = retReuseProfileFlag;
            }

            return rslt;
        }

        /// <summary>
        /// ユーザプロファイル解除要求
        /// </summary>
        /// <param name="userID">解除するログオンユーザID                  </param>
        /// <returns>エラーコード               </returns>
        public UACSRtnCode ReleaseUserProfile(Guid userID)
        {
            UACSRtnCode rslt = UACSRtnCode.Succeed;
            string respclose = String.Empty;

            //入力チェック
            if (userID == System.Guid.Empty)
            { return UACSRtnCode.InvalidData; }

            // Reached only with a non-empty user ID. Guid.Empty has already returned InvalidData
            // without any request being sent.
            Connection.ExecuteProxyMethod(
                proxy => proxy.ReleaseUserProfile(userID),
                ref rslt, ref respclose);

            return rslt;
        }
        /// <summary>
        /// ユーザプロファイル更新要求
        /// </summary>
        /// <param name="userID">ログオンユーザID            </param>
        /// <param name="profile">ユーザプロファイル情報    </param>
        /// <returns>処理結果               </returns>
        public UACSRtnCode UpdateUserProfile(Guid userID, UserProfileInfo profile)
        {
            UACSRtnCode rslt = UACSRtnCode.Succeed;
            string respclose = String.Empty;

            // Both a user ID and a profile are required, but the profile's contents are not
            // checked here.
            if (userID == System.Guid.Empty || profile == null)
            { return UACSRtnCode.InvalidData; }

            // The profile object is handed to the proxy as is, and only the returned code reports
            // whether the update was accepted.
            Connection.ExecuteProxyMethod(
                proxy => proxy.UpdateUserProfile(userID, profile),
                ref rslt, ref respclose);

            return rslt;
        }
    }
}
