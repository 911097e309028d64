using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator;
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;
using Xunit;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator.Tests
{
    /// <summary>
    /// Joining the shared collection means this is the same server KernelJobTests use, and alarms
    /// from earlier tests remain on it.
    /// </summary>
    [Collection(nameof(AgentServerFixture))]
    public class HistoricalStreamingJobTests
    {
        private readonly AgentServerFixture fixture;

        public HistoricalStreamingJobTests(AgentServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void HistoricalRetrievalRunsFromRegistrationToUnregistration()
        {
            // The kernel session only feeds alarms; the historical session below uses a separate
            // ID under the same registered user.
            using (var kernel = this.fixture.Kernel(out var userID, out var kernelSessionID))
            using (var client = new HistoricalAgentWCFClient(IPAddress.Loopback, this.fixture.Port))
            {
                var standing = AgentServerFixture.NotifyAlarms(kernel, userID, kernelSessionID, 1);
                var sessionID = Guid.NewGuid();
                // Two conditions, so RegisterRetrieveConditions must answer one code per
                // condition, checked at the end as two Normal values.
                var conditions = new List<object> { new SearchCondition(), new SearchCondition() };

                Assert.Equal(UACSRtnCode.Normal, client.Historical.RegisterRetrieveConditions(sessionID, userID, conditions, new AttributesRecipe(), out var results));
                Assert.Equal(UACSRtnCode.Normal, client.Historical.GetHistoricalCacheInfoBy(sessionID, userID, new RetrieveRequest(), out _, out var cached, out var cacheRetry));
                Assert.Equal(UACSRtnCode.Normal, client.Historical.GetHistoricalInfoBy(sessionID, userID, new RetrieveRequest(), out _, out var retrieved, out var retry, out var isRetrieveEnd, out var progress));
                Assert.Equal(UACSRtnCode.Normal, client.Historical.CancelHistoricalDataProcessing(sessionID, userID));
                Assert.Equal(UACSRtnCode.Normal, client.Historical.UnRegisterRetrieveConditions(sessionID, userID));
                // Unregistering removed the session, so reading it again answers InvalidData.
                Assert.Equal(UACSRtnCode.InvalidData, client.Historical.GetHistoricalInfoBy(sessionID, userID, new RetrieveRequest(), out _, out _, out _, out _, out _));
                // Registering the same ID again succeeds; ClearAlarmSession then removes it as
                // well, which the following cancel shows by answering InvalidData.
                Assert.Equal(UACSRtnCode.Normal, client.Historical.RegisterRetrieveConditions(sessionID, userID, conditions, new AttributesRecipe(), out _));
                Assert.Equal(UACSRtnCode.Normal, client.Historical.ClearAlarmSession(sessionID, userID));
                Assert.Equal(UACSRtnCode.InvalidData, client.Historical.CancelHistoricalDataProcessing(sessionID, userID));

                Assert.Equal(new[] { UACSRtnCode.Normal, UACSRtnCode.Normal }, results);
                MessageFormat.DeserializeDataContract(cached, out List<Guid> cachedIDs);
                MessageFormat.DeserializeDataContract(retrieved, out List<Guid> retrievedIDs);
                // The cache must include the alarm raised above, and the full retrieval must
                // return exactly the cached IDs in the same order.
                Assert.Contains(standing[0], cachedIDs);
                Assert.Equal(cachedIDs, retrievedIDs);
                Assert.NotNull(cacheRetry);
                Assert.NotNull(retry);
                // A finished retrieval reports its end flag and a progress of 100.
                Assert.True(isRetrieveEnd);
                Assert.Equal(100u, progress);
            }
        }

        [Fact]
        public void HistoricalRetrievalWithoutRegistrationAnswersInvalidData()
        {
            using (var kernel = this.fixture.Kernel(out var userID, out _))
            using (var client = new HistoricalAgentWCFClient(IPAddress.Loopback, this.fixture.Port))
            {
                var sessionID = Guid.NewGuid();

                Assert.Equal(UACSRtnCode.InvalidData, client.Historical.GetHistoricalCacheInfoBy(sessionID, userID, new RetrieveRequest(), out _, out var cached, out _));
                // A fresh random user ID is not registered, so the registration fails as a whole
                // and gives no per-condition list.
                Assert.Equal(UACSRtnCode.InvalidData, client.Historical.RegisterRetrieveConditions(sessionID, Guid.NewGuid(), new List<object> { new SearchCondition() }, new AttributesRecipe(), out var results));
                Assert.Null(results);
            }
        }

        [Fact]
        public void BackupWrittenThroughTheKernelIsStreamed()
        {
            using (var kernel = this.fixture.Kernel(out var userID, out var sessionID))
            using (var client = new StreamingAgentWCFClient(IPAddress.Loopback, this.fixture.Port))
            {
                var ids = AgentServerFixture.NotifyAlarms(kernel, userID, sessionID, 2);
                // A unique name keeps this backup apart from any backups written earlier to the
                // shared server.
                var name = "stream-" + Guid.NewGuid();
                Assert.Equal(UACSRtnCode.Normal, kernel.Synchronization.BackupAlarmData(AlarmType.AlarmStatus, name));

                Assert.Equal(UACSRtnCode.Normal, client.Streaming.GetBackupAlarmData(name, out var stream));

                var backup = new MemoryStream();
                // The whole stream is copied into memory before its bytes are read as a dictionary
                // keyed by alarm ID.
                stream.CopyTo(backup);
                MessageFormat.DeserializeDataContract(backup.ToArray(), out Dictionary<Guid, string> alarms);
                Assert.Subset(new HashSet<Guid>(alarms.Keys), new HashSet<Guid>(ids));
            }
        }

        [Fact]
        public void UnknownBackupNameAnswersInvalidDataWithNoData()
        {
            using (var client = new StreamingAgentWCFClient(IPAddress.Loopback, this.fixture.Port))
            {
                Assert.Equal(UACSRtnCode.InvalidData, client.Streaming.GetBackupAlarmData("no-such-backup", out var stream));

                // Even on failure the client hands back a stream, and here it is empty: the first
                // read returns -1 for end of stream.
                Assert.Equal(-1, stream.ReadByte());
            }
        }
    }
}
