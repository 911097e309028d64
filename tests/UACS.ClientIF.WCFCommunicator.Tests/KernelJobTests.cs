using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using System.Threading;
using Welbetor.IA.iPCS.UACS.AgentServerStub;
using Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator;
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;
using Xunit;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator.Tests
{
    [Collection(nameof(AgentServerFixture))]
    public class KernelJobTests
    {
        private readonly AgentServerFixture fixture;

        public KernelJobTests(AgentServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void UserProfileIsRegisteredUpdatedAndReleased()
        {
            using (var client = new KernelAgentWCFClient(IPAddress.Loopback, this.fixture.Port))
            {
                // A new profile gets a non-empty ID and reuse false; after release the ID is
                // unknown, so updating it answers InvalidData.
                Assert.Equal(UACSRtnCode.Normal, client.User.RegistUserProfile(new UserProfileInfo(), out var userID, out var reuse));
                Assert.NotEqual(Guid.Empty, userID);
                Assert.False(reuse);
                Assert.Equal(UACSRtnCode.Normal, client.User.UpdateUserProfile(userID, new UserProfileInfo()));
                Assert.Equal(UACSRtnCode.Normal, client.User.ReleaseUserProfile(userID));
                Assert.Equal(UACSRtnCode.InvalidData, client.User.UpdateUserProfile(userID, new UserProfileInfo()));
            }
        }

        [Fact]
        public void AlarmAndEngAttributesAreRegisteredWithAndWithoutResults()
        {
            using (var client = this.fixture.Kernel(out var userID, out _))
            {
                // The overloads with a results list give one code per recipe, here a single
                // Normal; the overload without a list returns only the overall code.
                Assert.Equal(UACSRtnCode.Normal, client.Alarm.RegistAlarmAttributes(Guid.NewGuid(), userID, new AttributesRecipe(), out List<UACSRtnCode> alarmResults));
                Assert.Equal(UACSRtnCode.Normal, client.Alarm.RegistEngAttributes(Guid.NewGuid(), userID, new AttributesRecipe()));
                Assert.Equal(UACSRtnCode.Normal, client.Alarm.RegistEngAttributes(Guid.NewGuid(), userID, new AttributesRecipe(), out List<UACSRtnCode> engResults));
                Assert.Equal(new[] { UACSRtnCode.Normal }, alarmResults);
                Assert.Equal(new[] { UACSRtnCode.Normal }, engResults);
                // An unregistered user fails the whole call, and the results list comes back null
                // rather than empty.
                Assert.Equal(UACSRtnCode.InvalidData, client.Alarm.RegistAlarmAttributes(Guid.NewGuid(), Guid.NewGuid(), new AttributesRecipe(), out alarmResults));
                Assert.Null(alarmResults);
            }
        }

        [Fact]
        public void AlarmInformationIsRead()
        {
            using (var client = this.fixture.Kernel(out var userID, out var sessionID))
            {
                // Exactly two new IDs confirm that each HIS notification adds one standing alarm.
                var added = AgentServerFixture.NotifyAlarms(client, userID, sessionID, 2);

                Assert.Equal(UACSRtnCode.Normal, client.Alarm.GetStandingAlarmInfoBy(sessionID, userID, new SearchCondition(), out _, out var messages, out var newStartIndex));
                MessageFormat.DeserializeDataContract(messages, out List<Guid> standing);
                // The whole list is returned in one read, so the next start index equals the
                // number of alarms read: three alarms give index 3.
                Assert.Equal((uint)standing.Count, newStartIndex);
                Assert.Equal(UACSRtnCode.Normal, client.Alarm.GetSMBAlarmInfo(userID, out _, out var smbMessages, out _));
                MessageFormat.DeserializeDataContract(smbMessages, out List<Guid> smb);
                Assert.Equal(UACSRtnCode.Normal, client.Alarm.GetDetailAlarmInfoBy(userID, added[0], new AttributesRecipe(), out var detail));
                Assert.Equal(UACSRtnCode.Normal, client.Alarm.GetAlarmSnapshot(userID, new SearchCondition(), new AttributesRecipe(), out var snapshotBytes));
                MessageFormat.DeserializeDataContract(snapshotBytes, out List<Guid> snapshot);
                // Two tag names in give two entries back.
                Assert.Equal(UACSRtnCode.Normal, client.Alarm.GetTagAlarmInfo(userID, new List<string> { "FIC100", "TIC200" }, out var tagBytes));
                MessageFormat.DeserializeDataContract(tagBytes, out List<string> tags);

                Assert.Equal(2, added.Count);
                Assert.Subset(new HashSet<Guid>(smb), new HashSet<Guid>(added));
                Assert.Subset(new HashSet<Guid>(snapshot), new HashSet<Guid>(added));
                Assert.NotNull(detail);
                Assert.Equal(2, tags.Count);
            }
        }

        [Fact]
        public void EngineeringDefinitionsAreRead()
        {
            using (var client = this.fixture.Kernel(out var userID, out var sessionID))
            {
                // Switching two groups first means GetAllSuppressionGroupInfo must list at least
                // these two; other tests may have added more groups, hence the lower bound.
                Assert.Equal(UACSRtnCode.Normal, client.Operation.SwitchSupressionGroupSetting(userID, new Dictionary<string, bool> { { "SG-EngA", true }, { "SG-EngB", false } }, out _));

                // One engineering entry per requested tag: three tags give three entries.
                Assert.Equal(UACSRtnCode.Normal, client.Alarm.GetEngInfoBy(sessionID, userID, new List<string> { "FIC100", "TIC200", "LIC300" }, out var engBytes));
                MessageFormat.DeserializeDataContract(engBytes, out List<string> engInfo);
                Assert.Equal(UACSRtnCode.Normal, client.Alarm.GetFilterInfo(userID, out var filters));
                Assert.Equal(UACSRtnCode.Normal, client.Alarm.GetAllSuppressionGroupInfo(userID, out var groups));
                Assert.Equal(UACSRtnCode.Normal, client.Alarm.GetEngDBUpdateDate(out var lastUpdateDate));
                Assert.Equal(UACSRtnCode.Normal, client.Alarm.GetUserdefinedAttributeNames(userID, out var attributeNames));

                Assert.Equal(3, engInfo.Count);
                Assert.NotNull(filters);
                Assert.True(groups.Count >= 2);
                Assert.NotEqual(ulong.MaxValue, lastUpdateDate);
                Assert.NotNull(attributeNames);
            }
        }

        [Fact]
        public void ClearedAlarmSessionNoLongerAnswers()
        {
            using (var client = this.fixture.Kernel(out var userID, out var sessionID))
            {
                // Clearing removes the session the fixture registered, so reads on it answer
                // InvalidData with null messages, and a second clear also fails.
                Assert.Equal(UACSRtnCode.Normal, client.Alarm.ClearAlarmSession(sessionID, userID));

                Assert.Equal(UACSRtnCode.InvalidData, client.Alarm.GetStandingAlarmInfoBy(sessionID, userID, new SearchCondition(), out _, out var messages, out _));
                Assert.Null(messages);
                Assert.Equal(UACSRtnCode.InvalidData, client.Alarm.ClearAlarmSession(sessionID, userID));
            }
        }

        [Fact]
        public void OperationsAckShelveUnshelveResetSwitchAndDelete()
        {
            using (var client = this.fixture.Kernel(out var userID, out var sessionID))
            {
                var ids = AgentServerFixture.NotifyAlarms(client, userID, sessionID, 2);
                // There are two IDs, so each operation must answer two Normal codes in order.
                var normal = new[] { UACSRtnCode.Normal, UACSRtnCode.Normal };

                Assert.Equal(UACSRtnCode.Normal, client.Operation.AckDelMessages(OperationEventArgs.Operation.Ack, userID, ids, out var acked));
                Assert.Equal(normal, acked);
                // Shelving hides the alarms from the standing list until they are unshelved or
                // their shelf is reset.
                Assert.Equal(UACSRtnCode.Normal, client.Operation.ShelveMessages(userID, ids, "Shelf1", out var shelved));
                Assert.Equal(normal, shelved);
                Assert.DoesNotContain(ids[0], AgentServerFixture.Standing(client, userID, sessionID));
                // Only ids[0] is unshelved, so it returns to the standing list, while ids[1] stays
                // hidden until ResetShelf empties Shelf1.
                Assert.Equal(UACSRtnCode.Normal, client.Operation.UnshelveMessages(userID, new List<Guid> { ids[0] }, new List<string> { "Shelf1" }, out var unshelved));
                Assert.Equal(new[] { UACSRtnCode.Normal }, unshelved);
                Assert.Contains(ids[0], AgentServerFixture.Standing(client, userID, sessionID));
                Assert.DoesNotContain(ids[1], AgentServerFixture.Standing(client, userID, sessionID));
                Assert.Equal(UACSRtnCode.Normal, client.Operation.ResetShelf(userID, "Shelf1"));
                Assert.Contains(ids[1], AgentServerFixture.Standing(client, userID, sessionID));
                Assert.Equal(UACSRtnCode.Normal, client.Operation.SwitchSupressionGroupSetting(userID, new Dictionary<string, bool> { { "SG1", true }, { "SG2", false } }, out var switched));
                Assert.Equal(normal, switched);
                // Deleting removes the alarms: ids[0], standing again after the unshelve, is gone
                // afterwards.
                Assert.Equal(UACSRtnCode.Normal, client.Operation.AckDelMessages(OperationEventArgs.Operation.Delete, userID, ids, out var deleted));
                Assert.Equal(normal, deleted);
                Assert.DoesNotContain(ids[0], AgentServerFixture.Standing(client, userID, sessionID));
            }
        }

        [Fact]
        public void OperationsAnswerOneCodeForEachKnownAndUnknownAlarm()
        {
            using (var client = this.fixture.Kernel(out var userID, out var sessionID))
            {
                var ids = AgentServerFixture.NotifyAlarms(client, userID, sessionID, 1);
                // No alarm has this random ID, so every per-alarm result list holds Normal for the
                // real alarm, then InvalidData for this one.
                ids.Add(Guid.NewGuid());
                var expected = new[] { UACSRtnCode.Normal, UACSRtnCode.InvalidData };

                Assert.Equal(UACSRtnCode.Normal, client.Operation.ShelveMessages(userID, ids, "Shelf2", out var shelved));
                // Null shelf names are accepted, and the test expects the same per-alarm codes as
                // with a named shelf.
                Assert.Equal(UACSRtnCode.Normal, client.Operation.UnshelveMessages(userID, ids, null, out var unshelved));
                Assert.Equal(UACSRtnCode.Normal, client.Operation.AckDelMessages(OperationEventArgs.Operation.Delete, userID, ids, out var deleted));
                // Order matters here: the real alarm was deleted just before, so the ack finds
                // neither ID and answers InvalidData twice, while the overall code stays Normal.
                Assert.Equal(UACSRtnCode.Normal, client.Operation.AckDelMessages(OperationEventArgs.Operation.Ack, userID, ids, out var acked));

                Assert.Equal(expected, shelved);
                Assert.Equal(expected, unshelved);
                Assert.Equal(expected, deleted);
                Assert.Equal(new[] { UACSRtnCode.InvalidData, UACSRtnCode.InvalidData }, acked);
                // An unregistered user fails the whole operation, giving null instead of a
                // per-alarm list.
                Assert.Equal(UACSRtnCode.InvalidData, client.Operation.AckDelMessages(OperationEventArgs.Operation.Ack, Guid.NewGuid(), ids, out acked));
                Assert.Null(acked);
            }
        }

        [Fact]
        public void NotifiedHISAlarmIsAddedAndEachNotificationIsReceivedOnce()
        {
            using (var client = this.fixture.Kernel(out var userID, out var sessionID))
            using (var received = new SemaphoreSlim(0))
            {
                // Each push from the server releases the semaphore once; the handler is added
                // before the notifications so that none is missed.
                client.Connection.RecvAgentServerNotification += notification => received.Release();

                var added = AgentServerFixture.NotifyAlarms(client, userID, sessionID, 2);

                Assert.Equal(2, added.Count);
                // Two waits consume the two expected releases, allowing 10 seconds each; the short
                // third wait must time out, so any third push fails the test.
                Assert.True(received.Wait(TimeSpan.FromSeconds(10)));
                Assert.True(received.Wait(TimeSpan.FromSeconds(10)));
                Assert.False(received.Wait(TimeSpan.FromMilliseconds(300)));
            }
        }

        [Fact]
        public void HealthCheckAnswersDiagnosticDataAndDetail()
        {
            using (var client = new KernelAgentWCFClient(IPAddress.Loopback, this.fixture.Port))
            {
                // Both calls use the same station name; the test expects it to be reported normal
                // with a non-null detail.
                Assert.Equal(UACSRtnCode.Normal, client.HealthCheck.GetDiagnosticData("STN0101", out var isAbnormal));
                Assert.Equal(UACSRtnCode.Normal, client.HealthCheck.GetDiagnosticDetailData("STN0101", out var detail));

                Assert.False(isAbnormal);
                Assert.NotNull(detail);
            }
        }

        [Fact]
        public void AlarmDataIsBackedUpListedAndRestored()
        {
            using (var client = this.fixture.Kernel(out var userID, out var sessionID))
            {
                var ids = AgentServerFixture.NotifyAlarms(client, userID, sessionID, 2);
                // The file list is read before and after the backup, so the count check holds
                // whatever backups earlier tests left.
                Assert.Equal(UACSRtnCode.Normal, client.Synchronization.GetUacsEngFileInfoList(out var before));
                var name = "backup-" + Guid.NewGuid();

                Assert.Equal(UACSRtnCode.Normal, client.Synchronization.BackupAlarmData(AlarmType.AlarmStatus, name));
                Assert.Equal(UACSRtnCode.Normal, client.Synchronization.GetUacsEngFileInfoList(out var after));
                Assert.Equal(UACSRtnCode.Normal, client.Operation.AckDelMessages(OperationEventArgs.Operation.Delete, userID, ids, out _));
                // The update date is read just before and just after the restore, and the restore
                // must move it forward.
                Assert.Equal(UACSRtnCode.Normal, client.Alarm.GetEngDBUpdateDate(out var beforeRestore));
                Assert.Equal(UACSRtnCode.Normal, client.Synchronization.RestoreAlarmData(AlarmType.AlarmStatus, name, RestoreMode.Overwrite));
                Assert.Equal(UACSRtnCode.Normal, client.Alarm.GetEngDBUpdateDate(out var afterRestore));

                Assert.Equal(before.Count + 1, after.Count);
                Assert.Subset(new HashSet<Guid>(AgentServerFixture.Standing(client, userID, sessionID)), new HashSet<Guid>(ids));
                Assert.True(afterRestore > beforeRestore);
                // A name with no backup answers InvalidData.
                Assert.Equal(UACSRtnCode.InvalidData, client.Synchronization.RestoreAlarmData(AlarmType.AlarmStatus, "no-such-backup", RestoreMode.Overwrite));
            }
        }

        [Fact]
        public void AbortedConnectionAnswersUnavailableUntilReset()
        {
            using (var client = this.fixture.Kernel(out var userID, out _))
            {
                // After the abort, calls on every facade answer UACS_UNAVAILABLE until
                // ResetAbortedConnection returns true; the user registered before the abort still
                // works afterwards.
                client.AbortConnection();

                Assert.Equal(UACSRtnCode.UACS_UNAVAILABLE, client.User.UpdateUserProfile(userID, new UserProfileInfo()));
                Assert.Equal(UACSRtnCode.UACS_UNAVAILABLE, client.HealthCheck.GetDiagnosticData("STN0101", out _));
                Assert.True(client.ResetAbortedConnection());
                Assert.Equal(UACSRtnCode.Normal, client.User.UpdateUserProfile(userID, new UserProfileInfo()));
            }
        }

        [Fact]
        public void LostServerAnswersSessionDisconnectAndRestartReopensTheSession()
        {
            // A private server is used because this test stops it; stopping the shared fixture
            // server would break the tests that follow.
            using (var server = new AgentServer(IPAddress.Loopback, 0))
            {
                server.Start();
                using (var client = new KernelAgentWCFClient(IPAddress.Loopback, server.Port))
                {
                    var restarted = 0;
                    client.Connection.ServerSessionRestarted += (sender, e) => restarted++;
                    Assert.Equal(UACSRtnCode.Normal, client.User.RegistUserProfile(new UserProfileInfo(), out var userID, out _));
                    Assert.Equal(CommunicationState.Opened, client.Connection.ChannelState);

                    // While the server is down, each call answers SESSION_DISCONNECT, repeated
                    // calls included, and a restart request fails the same way without raising
                    // ServerSessionRestarted.
                    server.Stop();
                    Assert.Equal(UACSRtnCode.SESSION_DISCONNECT, client.User.UpdateUserProfile(userID, new UserProfileInfo()));
                    Assert.Equal(UACSRtnCode.SESSION_DISCONNECT, client.User.UpdateUserProfile(userID, new UserProfileInfo()));
                    Assert.Equal(UACSRtnCode.SESSION_DISCONNECT, client.Connection.RequestRestartSession(true));
                    Assert.Equal(0, restarted);

                    // Start runs again on the same object; after it, one restart request succeeds,
                    // raises the event once and reopens the channel, and the user ID from before
                    // the stop is still accepted.
                    server.Start();
                    Assert.Equal(UACSRtnCode.Normal, client.Connection.RequestRestartSession(true));
                    Assert.Equal(1, restarted);
                    Assert.Equal(CommunicationState.Opened, client.Connection.ChannelState);
                    Assert.Equal(UACSRtnCode.Normal, client.User.UpdateUserProfile(userID, new UserProfileInfo()));
                }
            }
        }

        [Fact]
        public void CancelledRestartAnswersSessionRestartFailed()
        {
            using (var server = new AgentServer(IPAddress.Loopback, 0))
            {
                server.Start();
                using (var client = new KernelAgentWCFClient(IPAddress.Loopback, server.Port))
                {
                    // Setting Cancel in the restart event makes the restart answer
                    // SESSION_RESTART_FAILED and leaves the channel Closed, even though the server
                    // is running again.
                    client.Connection.ServerSessionRestarted += (sender, e) => e.Cancel = true;
                    Assert.Equal(UACSRtnCode.Normal, client.HealthCheck.GetDiagnosticData("STN0101", out _));
                    server.Stop();
                    Assert.Equal(UACSRtnCode.SESSION_DISCONNECT, client.HealthCheck.GetDiagnosticData("STN0101", out _));
                    server.Start();

                    Assert.Equal(UACSRtnCode.SESSION_RESTART_FAILED, client.Connection.RequestRestartSession(true));
                    Assert.Equal(CommunicationState.Closed, client.Connection.ChannelState);
                }
            }
        }
    }
}
