using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Welbetor.IA.iPCS.UACS.AgentServerStub;
using Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator;
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;
using Xunit;

// 設定ファイル・ログファイル・スタンドインを共有するため、テストは順に実行する
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator.Tests
{
    /// <summary>
    /// ループバックの空きポートでスタンドインのエージェントサーバーを起動します。
    /// </summary>
    public sealed class AgentServerFixture : IDisposable
    {
        public AgentServerFixture()
        {
            // Port 0 lets the system pick a free port, so tests connect through Port, which asks
            // the server, rather than using this 0.
            this.Server = new AgentServer(IPAddress.Loopback, 0);
            this.Server.Start();
        }

        public AgentServer Server { get; }

        public int Port => this.Server.Port;

        /// <summary>誰も待ち受けていないループバックのポート番号を返します。</summary>
        public static int UnusedPort()
        {
            // Binding port 0 makes the system assign a free port; its number is read from the
            // bound endpoint, then the listener is stopped so nothing answers on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>ユーザを登録し、アラームセッションを登録した Kernel クライアントを返します。</summary>
        public KernelAgentWCFClient Kernel(out Guid userID, out Guid alarmSessionID)
        {
            // The client is returned open, and the caller disposes it, as the tests do with using.
            var client = new KernelAgentWCFClient(IPAddress.Loopback, this.Port);
            Assert.Equal(UACSRtnCode.Normal, client.User.RegistUserProfile(new UserProfileInfo(), out userID, out _));
            alarmSessionID = Guid.NewGuid();
            Assert.Equal(UACSRtnCode.Normal, client.Alarm.RegistAlarmAttributes(alarmSessionID, userID, new AttributesRecipe()));
            return client;
        }

        /// <summary>HIS アラームを通知して追加されたアラームの ID を、立っているアラーム一覧の差分から返します。</summary>
        public static List<Guid> NotifyAlarms(KernelAgentWCFClient client, Guid userID, Guid alarmSessionID, int count)
        {
            // Example: if before holds {A, B} and the list is {A, B, C, D} after two
            // notifications, RemoveAll drops A and B and {C, D} is returned; alarms left by
            // earlier tests appear in both snapshots and drop out.
            var before = Standing(client, userID, alarmSessionID);
            for (var i = 0; i < count; i++)
            {
                Assert.Equal(UACSRtnCode.Normal, client.NotifyMessage.NotifyHISAlarmInfo(new HISAlarmInfo()));
            }

            var added = Standing(client, userID, alarmSessionID);
            added.RemoveAll(before.Contains);
            return added;
        }

        /// <summary>立っているアラームの ID を返します。</summary>
        public static List<Guid> Standing(KernelAgentWCFClient client, Guid userID, Guid alarmSessionID)
        {
            // The message bytes are read back as a serialized List<Guid> of alarm IDs; the other
            // outputs are ignored.
            Assert.Equal(UACSRtnCode.Normal, client.Alarm.GetStandingAlarmInfoBy(alarmSessionID, userID, new SearchCondition(), out _, out var messages, out _));
            MessageFormat.DeserializeDataContract(messages, out List<Guid> ids);
            return ids;
        }

        public void Dispose()
        {
            this.Server.Dispose();
        }
    }

    /// <summary>
    /// xUnit creates one AgentServerFixture for all classes tagged with this collection name,
    /// passes it to their constructors and disposes it after the last of their tests.
    /// </summary>
    [CollectionDefinition(nameof(AgentServerFixture))]
    public class AgentServerCollection : ICollectionFixture<AgentServerFixture>
    {
    }
}
