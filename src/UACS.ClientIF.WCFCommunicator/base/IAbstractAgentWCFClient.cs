using System;


namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    /// WCFクライアントライブラリ：共通インターフェース
    /// </summary>
    public interface IAbstractAgentWCFClient : IDisposable
    {
        /// <summary>
        /// サーバーとの間で確立しているWCF通信チャネルを明示的に切断する。
        /// <para>　通信チャネルが有効な状態で呼び出された場合は、強制的にチャネルを切断する。</para>
        /// <para>　この切断されたチャネルに対して、通信を行うと<see cref="System.ServiceModel.CommunicationObjectFaultedException"/>が送出される。</para>
        /// </summary>
        void AbortConnection();

        /// <summary>
        /// 切断されたサーバーとの間のWCF通信チャネルを再オープンを試みる。
        /// <para>　試みた結果、再オープンに成功した場合には、</para>
        /// <para>　各業務メッセージを再送出する前に<see cref="ServerSessionRestartedEvent"/>を送出し、true を返す。</para>
        /// <para>　失敗した場合はfalseを返す。</para>
        /// <para>　また、切断されていない通信チャネルに対して、本メソッドを呼び出した場合もfalseを返す。</para>
        /// </summary>
        /// <returns>切断されていたチャネルを再起動できたか否か。</returns>
        bool ResetAbortedConnection();
    }

    /// <summary>
    /// WCFクライアントライブラリ：共通インターフェース
    /// </summary>
    public interface IAbstractAgentConnection : IDisposable
    {
        /// <summary>
        /// No behaviour is documented for this member; do not assume it follows the AbortConnection
        /// rules above.
        /// </summary>
        void AbortSession();
        /// <summary>
        /// Unlike ResetAbortedConnection, the meaning of the returned bool is not stated here, so
        /// callers cannot infer it from the name.
        /// </summary>
        bool ResetAbortedSession();
    }

    /// <summary>
    /// サーバーセッションが再起動されたのちに送出されるイベント。
    /// </summary>
    /// <param name="sender">イベントを送出した対象</param>
    /// <param name="e">イベントで渡されるパラメータ</param>
    public delegate void ServerSessionRestartedEventHandler(object sender, ServerSessionRestartedEvent e);
}
