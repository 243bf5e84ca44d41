/*
 * Checks the protocol helpers on their own. It builds a server-data topic and parses the client id
 * and message name back out of it. It checks that short topics, or topics whose id is not a GUID,
 * parse to empty strings. It round-trips the Data, Error and ClientInfo payloads, expects decode
 * failures to come out as MqttProtocolException, and checks when settings count as valid.
 */
using System;
using Coherent.Vms;
using Coherent.Vms.Payloads;
using VmsClient.Application;
using Xunit;

namespace VmsClient.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void BuiltTopicGivesBackClientIdAndMessage()
        {
            var clientId = Guid.NewGuid().ToString();
            var topic = Topics.BuildDataFromServer(clientId);

            Assert.Equal(clientId, MqttFunctions.ExtractClientId(topic));
            Assert.Equal(Topics.DataMessage, MqttFunctions.ExtractMessage(topic));
        }

        [Fact]
        public void MalformedTopicGivesEmptyStrings()
        {
            Assert.Equal("", MqttFunctions.ExtractClientId("VMS/v1/client"));
            Assert.Equal("", MqttFunctions.ExtractMessage("VMS/v1/client"));
            // This topic has enough segments, but the segment in the id position is not a GUID, so
            // it is still rejected.
            Assert.Equal("", MqttFunctions.ExtractClientId("VMS/v1/client/not-a-guid/data"));
        }

        [Fact]
        public void PayloadsEncodeAndDecodeBack()
        {
            var data = MqttFunctions.DecodePayload<Data>(MqttFunctions.EncodePayload(new Data() { Bytes = [1, 2, 255] }));
            var error = MqttFunctions.DecodePayload<Error>(MqttFunctions.EncodePayload(new Error() { ErrorCode = Error.ErrorCodes.ServerError }));
            var clientInfo = MqttFunctions.DecodePayload<ClientInfo>(MqttFunctions.EncodePayload(new ClientInfo() { ClientVersion = "0.0.1" }));

            Assert.Equal(new byte[] { 1, 2, 255 }, data.Bytes);
            Assert.Equal(Error.ErrorCodes.ServerError, error.ErrorCode);
            Assert.Equal("0.0.1", clientInfo.ClientVersion);
        }

        [Fact]
        public void BytesThatAreNotAPayloadThrowProtocolException()
        {
            // 0xa1 0x41 is the MessagePack string "A", not the array a Data payload is.
            Assert.Throws<MqttProtocolException>(() => MqttFunctions.DecodePayload<Data>([0xa1, 0x41]));
        }

        [Fact]
        public void SettingsAreValidOnlyWithGuidAndPositivePort()
        {
            Assert.True(new ClientAppSettings() { VmsClientId = Guid.NewGuid().ToString(), TcpListeningPort = 4444 }.AreValid());
            // Default settings are not valid, and MainWindow shows its settings dialog on that
            // condition.
            Assert.False(new ClientAppSettings().AreValid());
        }
    }
}
