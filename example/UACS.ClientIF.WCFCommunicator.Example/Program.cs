/*
 * Runs one pass through the kernel, streaming and historical clients against one server address
 * and port taken from the command line, printing each call's return code. The user ID from the
 * kernel client's user registration is passed to every later call. A handler on the kernel
 * connection sets an event that the run waits on after sending an alarm. Alarm IDs from the
 * standing-alarm query feed the acknowledge call, and the backup written through the kernel client
 * is read back by name through the streaming client. The historical session is registered, queried
 * and unregistered before the user profile is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator;
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator.Example
{
    /// <summary>
    /// 3 つのクライアントを画面と同じ手順で 1 回ずつ使い、各呼び出しの処理結果を表示します。
    /// <para>使い方: dotnet run -- &lt;サーバーのIPアドレス&gt; &lt;ポート番号&gt;</para>
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // args must hold the address and then the port; a missing argument throws
            // IndexOutOfRangeException and text that cannot be parsed throws FormatException
            // before any client is created.
            var address = IPAddress.Parse(args[0]);
            var port = int.Parse(args[1]);

            // All three clients share one address and port; the using blocks dispose them in
            // reverse order, so the event goes first and the kernel client last.
            using (var kernel = new KernelAgentWCFClient(address, port))
            using (var historical = new HistoricalAgentWCFClient(address, port))
            using (var streaming = new StreamingAgentWCFClient(address, port))
            using (var notified = new ManualResetEventSlim())
            {
                kernel.Connection.RecvAgentServerNotification += notification =>
                {
                    Console.WriteLine("Notification received: {0}", notification.GetType().Name);
                    notified.Set();
                };

                Print("User.RegistUserProfile", kernel.User.RegistUserProfile(new UserProfileInfo(), out var userID, out _));
                var alarmSessionID = Guid.NewGuid();
                Print("Alarm.RegistAlarmAttributes", kernel.Alarm.RegistAlarmAttributes(alarmSessionID, userID, new AttributesRecipe()));
                Print("NotifyMessage.NotifyHISAlarmInfo", kernel.NotifyMessage.NotifyHISAlarmInfo(new HISAlarmInfo()));
                // Wait returns after ten seconds even if no notification arrives, and the run
                // continues either way.
                notified.Wait(TimeSpan.FromSeconds(10));

                Print("Alarm.GetStandingAlarmInfoBy", kernel.Alarm.GetStandingAlarmInfoBy(alarmSessionID, userID, new SearchCondition(), out _, out var alarmMessages, out var count));
                // The standing alarms come back as DataContract bytes, which are decoded here into
                // the alarm ID list that the acknowledge call takes.
                MessageFormat.DeserializeDataContract(alarmMessages, out List<Guid> alarmIDs);
                Console.WriteLine("  standing alarms: {0}", count);
                Print("Operation.AckDelMessages", kernel.Operation.AckDelMessages(OperationEventArgs.Operation.Ack, userID, alarmIDs, out var ackResults));
                Console.WriteLine("  results: {0}", string.Join(", ", ackResults));

                Print("Synchronization.BackupAlarmData", kernel.Synchronization.BackupAlarmData(AlarmType.AlarmStatus, "example-backup"));
                Print("Streaming.GetBackupAlarmData", streaming.Streaming.GetBackupAlarmData("example-backup", out var stream));
                var backup = new MemoryStream();
                // The null-conditional copy leaves backup empty when no stream comes back, so the
                // printed length is then 0.
                stream?.CopyTo(backup);
                Console.WriteLine("  backup bytes: {0}", backup.Length);

                var historicalSessionID = Guid.NewGuid();
                Print("Historical.RegisterRetrieveConditions", historical.Historical.RegisterRetrieveConditions(historicalSessionID, userID, new List<object> { new SearchCondition() }, new AttributesRecipe(), out _));
                Print("Historical.GetHistoricalInfoBy", historical.Historical.GetHistoricalInfoBy(historicalSessionID, userID, new RetrieveRequest(), out _, out _, out _, out var isRetrieveEnd, out var progress));
                Console.WriteLine("  retrieve end: {0}, progress: {1}", isRetrieveEnd, progress);
                Print("Historical.UnRegisterRetrieveConditions", historical.Historical.UnRegisterRetrieveConditions(historicalSessionID, userID));
                Print("User.ReleaseUserProfile", kernel.User.ReleaseUserProfile(userID));
            }
        }

        private static void Print(string call, UACSRtnCode rtn)
        {
            Console.WriteLine("{0}: {1}", call, rtn);
        }
    }
}
