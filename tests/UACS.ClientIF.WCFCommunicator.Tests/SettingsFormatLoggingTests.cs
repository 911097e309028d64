/*
 * Tests for the WCF client communicator that check the TCP binding each agent type gets, the
 * settings file that ConfigParam writes and reads back, MessageFormat data-contract round trips,
 * the return code and log lines produced when no server listens, and client argument checks that
 * answer before any call. The settings-file test deletes that file both before and after its run.
 * The logging test reads only the log lines added after it starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator;
using Welbetor.IA.iPCS.UACS.CommonData;
using Welbetor.IA.iPCS.UACS.ServerTool.Logger;
using Welbetor.IA.iPCS.UACS.WCFCommonLibrary;
using Xunit;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator.Tests
{
    public class SettingsFormatLoggingTests
    {
        [Theory]
        [InlineData(ConfigParam.ConfigTypeNo.KernelAgentConfig, TransferMode.Buffered)]
        [InlineData(ConfigParam.ConfigTypeNo.HistoricalAgentConfig, TransferMode.Buffered)]
        [InlineData(ConfigParam.ConfigTypeNo.StreamingType, TransferMode.Streamed)]
        public void EachAgentTypeGivesABindingThatCreateBindingAccepts(ConfigParam.ConfigTypeNo typeNo, TransferMode mode)
        {
            var config = new ConfigParam(typeNo);
            // CreateBinding is private and static, so it is reached through reflection on the
            // closed generic endpoint type and invoked with a null target.
            var createBinding = typeof(WCFEndPoint<IGeneralAgentServerContract>).GetMethod("CreateBinding", BindingFlags.NonPublic | BindingFlags.Static);

            // The cast fails the test if CreateBinding returns any binding other than
            // NetTcpBinding.
            var binding = (NetTcpBinding)createBinding.Invoke(null, new object[] { config });

            Assert.Equal(mode, binding.TransferMode);
            Assert.Equal(SecurityMode.Transport, binding.Security.Mode);
            // The open timeout in the settings is in seconds. For example, a setting of 10 must
            // give a binding value of 00:00:10.
            Assert.Equal(TimeSpan.FromSeconds(config.Paramater.OpenTimeout), binding.OpenTimeout);
            // Find returns null when the binding builds no transport element, which fails this
            // check.
            Assert.NotNull(binding.CreateBindingElements().Find<TransportBindingElement>());
        }

        [Fact]
        public void CreateXmlFileWritesTheSettingsFileAndAnEditedFileIsReadBack()
        {
            var config = new ConfigParam(ConfigParam.ConfigTypeNo.HistoricalAgentConfig);
            // The file is deleted first so that CreateXmlFile writes a fresh default file.
            File.Delete(config.FilePath);
            try
            {
                config.CreateXmlFile();
                Assert.True(File.Exists(config.FilePath));

                // This only changes the file if the default OperationTimeout of 60 was written as
                // that exact element text. Otherwise Replace changes nothing and the next check
                // fails.
                File.WriteAllText(config.FilePath, File.ReadAllText(config.FilePath).Replace("<OperationTimeout>60<", "<OperationTimeout>7<"));

                // A new ConfigParam is built so the value is read from the edited file.
                Assert.Equal(7, new ConfigParam(ConfigParam.ConfigTypeNo.HistoricalAgentConfig).Paramater.OperationTimeout);
                // The kernel settings must still read 60, so the edit must not reach the kernel
                // agent's settings.
                Assert.Equal(60, new ConfigParam(ConfigParam.ConfigTypeNo.KernelAgentConfig).Paramater.OperationTimeout);
            }
            finally
            {
                File.Delete(config.FilePath);
            }
        }

        [Fact]
        public void MessageFormatRoundTripsARecipeThroughItsInterfaceAndAListOfCodes()
        {
            MessageFormat.SerializeDataContract<IAttributesRecipe>(new AttributesRecipe(), out var recipeBytes);
            MessageFormat.SerializeDataContract(new List<UACSRtnCode> { UACSRtnCode.Normal, UACSRtnCode.InvalidData }, out var codeBytes);

            MessageFormat.DeserializeDataContract(recipeBytes, out IAttributesRecipe recipe);
            MessageFormat.DeserializeDataContract(codeBytes, out List<UACSRtnCode> codes);

            Assert.IsType<AttributesRecipe>(recipe);
            Assert.Equal(new[] { UACSRtnCode.Normal, UACSRtnCode.InvalidData }, codes);
        }

        [Fact]
        public void ACallWhereNothingListensAnswersSessionDisconnectAndIsLogged()
        {
            using (var client = new KernelAgentWCFClient(IPAddress.Loopback, AgentServerFixture.UnusedPort()))
            {
                var log = UACSServerLogger.GetInstance().FilePath;
                // The log file may not exist yet. Existing lines are counted so that only lines
                // this call adds are checked.
                var before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;

                // UnusedPort supplies a port with nothing listening, so the call cannot reach a
                // server and must answer SESSION_DISCONNECT.
                Assert.Equal(UACSRtnCode.SESSION_DISCONNECT, client.User.UpdateUserProfile(Guid.NewGuid(), new UserProfileInfo()));

                var lines = File.ReadAllLines(log).Skip(before).ToList();
                // One new line must be an ERROR entry naming both KernelAgentConnection and
                // OpenConnection.
                Assert.Contains(lines, l => l.Contains(" ERROR ") && l.Contains("KernelAgentConnection") && l.Contains("OpenConnection"));
                Assert.Contains(lines, l => l.Contains(" INFO 0x0102 ") && l.Contains("EndRequest"));
            }
        }

        [Fact]
        public void ArgumentChecksAnswerTheirCodeWithoutACall()
        {
            // All three clients share the unused port, so any call that went out would fail
            // instead of answering an argument code.
            var port = AgentServerFixture.UnusedPort();
            using (var kernel = new KernelAgentWCFClient(IPAddress.Loopback, port))
            using (var historical = new HistoricalAgentWCFClient(IPAddress.Loopback, port))
            using (var streaming = new StreamingAgentWCFClient(IPAddress.Loopback, port))
            {
                var id = Guid.NewGuid();
                Assert.Equal(UACSRtnCode.InvalidData, kernel.User.RegistUserProfile(null, out _, out _));
                Assert.Equal(UACSRtnCode.InvalidData, kernel.User.ReleaseUserProfile(Guid.Empty));
                Assert.Equal(UACSRtnCode.ParameterFault, kernel.Alarm.RegistAlarmAttributes(Guid.Empty, id, new AttributesRecipe()));
                Assert.Equal(UACSRtnCode.ParameterFault, kernel.Alarm.GetEngInfoBy(id, id, null, out _));
                Assert.Equal(UACSRtnCode.ParameterFault, kernel.Alarm.ClearAlarmSession(Guid.Empty, id));
                Assert.Equal(UACSRtnCode.InvalidData, kernel.Operation.AckDelMessages(OperationEventArgs.Operation.Ack, id, null, out _));
                // An empty id list and a whitespace-only comment are both rejected.
                Assert.Equal(UACSRtnCode.InvalidData, kernel.Operation.ShelveMessages(id, new List<Guid>(), " ", out _));
                Assert.Equal(UACSRtnCode.InvalidData, kernel.Operation.ResetShelf(id, ""));
                Assert.Equal(UACSRtnCode.eArgumentError, historical.Historical.RegisterRetrieveConditions(id, id, null, new AttributesRecipe(), out _));
                Assert.Equal(UACSRtnCode.eArgumentError, historical.Historical.ClearAlarmSession(id, Guid.Empty));
                // On a parameter fault the out stream must be null.
                Assert.Equal(UACSRtnCode.ParameterFault, streaming.Streaming.GetBackupAlarmData(string.Empty, out var stream));
                Assert.Null(stream);

                // Every channel is still Closed, which shows that none of the checks above opened
                // a connection.
                Assert.Equal(CommunicationState.Closed, kernel.Connection.ChannelState);
                Assert.Equal(CommunicationState.Closed, historical.Connection.ChannelState);
                Assert.Equal(CommunicationState.Closed, streaming.Connection.ChannelState);
            }
        }
    }
}
