// A plain stand-in for the VMS server, which is not to be had here: it connects over TLS to the
// broker (localhost:8883 unless host and port are given) and answers every client: online gets
// onlineack, open gets openack, data is echoed back on that client's server data topic, close and
// offline are logged.
using System;
using System.Buffers;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Coherent.Vms;
using Coherent.Vms.Payloads;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;

namespace VmsServer
{
    /// <summary>
    /// Main registers the answer handler, connects, subscribes to every client-role topic with two
    /// wildcard levels, then waits forever. AnswerAsync picks its reply from the message part of
    /// each incoming topic and the client id inside it. PublishAsync sends every reply at
    /// exactly-once QoS.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var factory = new MqttClientFactory();
            using var mqttClient = factory.CreateMqttClient();
            mqttClient.ApplicationMessageReceivedAsync += e => AnswerAsync(mqttClient, e.ApplicationMessage);
            await mqttClient.ConnectAsync(new MqttClientOptionsBuilder()
                .WithTcpServer(args.Length > 0 ? args[0] : "localhost", args.Length > 1 ? int.Parse(args[1]) : 8883)
                .WithProtocolVersion(MqttProtocolVersion.V500)
                .WithTlsOptions(o => o.WithSslProtocols(SslProtocols.Tls12))
                .Build());
            await mqttClient.SubscribeAsync($"{Topics.Service}/{Topics.ServiceVersion}/{Topics.ClientRole}/+/+", MqttQualityOfServiceLevel.ExactlyOnce);
            Console.WriteLine("VMS server stand-in connected, answering clients");
            await Task.Delay(Timeout.Infinite);
        }

        private static async Task AnswerAsync(IMqttClient mqttClient, MqttApplicationMessage message)
        {
            var clientId = MqttFunctions.ExtractClientId(message.Topic);
            var received = MqttFunctions.ExtractMessage(message.Topic);
            Console.WriteLine($"{clientId}: {received}");
            switch (received)
            {
                case Topics.OnlineMessage:
                    Console.WriteLine($"{clientId}: client version {MqttFunctions.DecodePayload<ClientInfo>(message.Payload.ToArray()).ClientVersion}");
                    await PublishAsync(mqttClient, Topics.BuildOnlineAck(clientId), null);
                    break;
                case Topics.OpenMessage:
                    await PublishAsync(mqttClient, Topics.BuildOpenAck(clientId), null);
                    break;
                case Topics.DataMessage:
                    await PublishAsync(mqttClient, Topics.BuildDataFromServer(clientId), message.Payload.ToArray());
                    break;
            }
        }

        private static Task PublishAsync(IMqttClient mqttClient, string topic, byte[] payload)
        {
            return mqttClient.PublishAsync(new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                .Build());
        }
    }
}
