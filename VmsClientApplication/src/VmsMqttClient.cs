/*
 * Connects this client to a VMS server over MQTT and bridges one local TCP client to it.
 * StartAsync connects with retries, subscribes to the per-client reply topics, then announces the
 * client online; the server's online acknowledgement starts the TCP listener. From then on, a TCP
 * connect publishes an open request, TCP bytes are published as data, data from the server is
 * written to the TCP session, a server error is shown and answered with a fresh open request, and
 * a TCP disconnect publishes a close. StopAsync, which needs StartAsync to have run, tears this
 * down.
 */
using System;
using System.Buffers;
using System.Security.Authentication;
using System.Threading.Tasks;
using Coherent.Vms;
using Coherent.Vms.Payloads;
using Coherent.Utilities;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using Serilog;
using VmsClient.Application.Enums;
using VmsClient.Application.SerialTcpServer;

namespace VmsClient.Application
{
    public class VmsMqttClient
    {
        private static readonly ILogger logger = Log.ForContext<VmsMqttClient>();
        private readonly VmsSettings _vmsSettings;
        private ClientAppSettings _clientAppSettings;
        private IApplicationStatus applicationStatus; 
        private string mqttClientId;
        private readonly MqttClientFactory mqttFactory;
        private IMqttClient _mqttClient;
        private const int BufferSize = 1024;

        /// <summary>
        /// Created along with the client but only started once the server acknowledges the online
        /// message.
        /// </summary>
        private Server serialTcpServer = new ();

        /// <summary>
        /// Only stores the broker settings and a factory; no connection is made until StartAsync.
        /// </summary>
        public VmsMqttClient(VmsSettings vmsSettings)
        {
            _vmsSettings = vmsSettings;
            mqttFactory = new MqttClientFactory();
        }

        public async Task StartAsync(ClientAppSettings clientAppSettings, IApplicationStatus applicationStatus)
        {
            // Both fields are read later by the message handler and the TCP callbacks, so they are
            // set before any connection exists.
            this.applicationStatus = applicationStatus;
            _clientAppSettings = clientAppSettings;

            logger.Debug("Starting MQTT Client");

            // The same id is used as the MQTT client id and is embedded in every topic built
            // below.
            mqttClientId = clientAppSettings.VmsClientId;

            _mqttClient = mqttFactory.CreateMqttClient();

            // Stays at Warning until the online acknowledgement sets Ready or an error replaces
            // it.
            applicationStatus.SetVmsConnectionStatus($"Connecting to server", StatusValue.Warning);

            await ConfigureMqttClient(_mqttClient);
            // Subscribing before publishing online means the reply topic is already subscribed
            // when the acknowledgement arrives.
            await SubscribeToTopics(_mqttClient);

            // A failed online publish is shown, as the client would otherwise wait for an
            // onlineack that never comes.
            try
            {
                await PublishOnlineMessageToServer(_mqttClient, mqttClientId);
            }
            catch (Exception exp)
            {
                logger.Error(exp, "Error publishing online message");
                applicationStatus.SetVmsConnectionStatus($"Could not connect to VMS server: {exp.Message}", StatusValue.Error );
            }

        }

        /// <summary>
        /// Builds the connection options and stays in a retry loop until connected; the only way
        /// out without a connection is the client being disposed.
        /// </summary>
        private async Task ConfigureMqttClient(IMqttClient mqttClient)
        {
            // Uses MQTT 5 with clean start over TLS 1.2; the will message makes the broker publish
            // to the offline topic, with no payload, if the connection drops without a normal
            // disconnect.
            var mqttClientOptions = new MqttClientOptionsBuilder()
                .WithClientId(mqttClientId)
                .WithTcpServer(_vmsSettings.BrokerHost, _vmsSettings.BrokerPort)
                .WithProtocolVersion(MqttProtocolVersion.V500)
                .WithCleanStart()
                .WithWillTopic(Topics.BuildOffline(mqttClientId))
                .WithWillQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
	            .WithTlsOptions(o => o
                    .WithSslProtocols(SslProtocols.Tls12))
                .Build();

            // Attached before connecting so that no incoming message arrives without a handler.
            mqttClient.ApplicationMessageReceivedAsync += async (e) => {
                await HandleMessageAsync(mqttClient, e);
            };
            

            // Each failed attempt, whether by result code or by exception, shows the error and
            // waits 10000 ms (10 seconds) before retrying; there is no limit on attempts.
            while (!mqttClient.IsConnected)
            {
                try 
                {
                    var response = await mqttClient.ConnectAsync(mqttClientOptions);

                    // The broker answered but refused the connection; the client disconnects
                    // before the next attempt.
                    if (response.ResultCode != MqttClientConnectResultCode.Success)
                    {
                        logger.Error("Error result code returned from broker {ResultCode}", response.ResultCode);
                        applicationStatus.SetVmsConnectionStatus($"Could not connect to VMS server: {response.ResultCode}", StatusValue.Error );
                        await mqttClient.DisconnectAsync();
                        await Task.Delay(10000);
                    }
                }
                catch (ObjectDisposedException) {
                    // The client was disposed, for example by StopAsync, so retrying cannot
                    // succeed; the loop ends unconnected.
                    break;
                }
                catch (MQTTnet.Adapter.MqttConnectingFailedException excp)
                {
                    logger.Error("Error result code returned from broker {ResultCode}", excp.Message);
                    applicationStatus.SetVmsConnectionStatus($"Could not connect to VMS server: {excp.Message}", StatusValue.Error );
                    await Task.Delay(10000);
                }
                catch (Exception exp)
                {
                    logger.Error(exp, "Error connecting to broker");
                    applicationStatus.SetVmsConnectionStatus($"Could not connect to VMS server: {exp.Message}", StatusValue.Error );
                    await Task.Delay(10000);
                 }
            }
        }

        /// <summary>
        /// Subscribes with QoS 2 (exactly once) to the four topics the server replies on: online
        /// ack, open ack, server data and error, all scoped to this client id.
        /// </summary>
        private async Task SubscribeToTopics(IMqttClient mqttClient)
        {
            var subscribeOptions = mqttFactory.CreateSubscribeOptionsBuilder()
                .WithTopicFilter(f => { f.WithTopic(Topics.BuildOnlineAck(mqttClientId)).WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce); })
                .WithTopicFilter(f => { f.WithTopic(Topics.BuildOpenAck(mqttClientId)).WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce); })
                .WithTopicFilter(f => { f.WithTopic(Topics.BuildDataFromServer(mqttClientId)).WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce); })
                .WithTopicFilter(f => { f.WithTopic(Topics.BuildError(mqttClientId)).WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce); })
                .Build();

            await mqttClient.SubscribeAsync(subscribeOptions);
        }
        /// <summary>
        /// Splits the topic into a client id and a message kind, then dispatches on the kind; kinds
        /// not listed are ignored. Every exception inside is caught and logged here, so failures do
        /// not propagate into the MQTT client's event.
        /// </summary>
        private async Task HandleMessageAsync(IMqttClient mqttClient, MqttApplicationMessageReceivedEventArgs e) 
        {
            string clientId;
            
            try  
            {
                var topic = e.ApplicationMessage.Topic;
                // This clientId, not the field, is the one the TCP callbacks and the error handler
                // publish with.
                clientId = MqttFunctions.ExtractClientId( topic );
                var message = MqttFunctions.ExtractMessage(topic);
                
                logger.Information( "Received MQTT message {Topic}", e.ApplicationMessage.Topic);
         
                switch (message)
                {
                    // Online acknowledged: the TCP listener starts now, so local clients can only
                    // connect once the server has accepted this client.
                    case Topics.OnlineAckMessage:
                        logger.Information("Session Online acknowledged");
                        applicationStatus.SetVmsConnectionStatus("Ready", StatusValue.Good );
                        try {
                            // Each acknowledgement calls Start again, which builds a new listener;
                            // an exception from Start is shown as a TCP error below.
                            serialTcpServer.Start(_clientAppSettings.TcpListeningPort, 
                                onConnected: () => { 
                                    // Opening a TCP session asks the server to open a VMS session;
                                    // the open ack later sets the VMS status to Active.
                                    PublishOpenMessageToServer(mqttClient, clientId);
                                    applicationStatus.SetTcpConnectionStatus("Active", StatusValue.Good );
                                },
                                onDisconnected: () => {
                                    // Closing the TCP session tells the server to close and
                                    // returns both statuses to their idle values.
                                    PublishCloseMessageToServer(mqttClient, clientId);
                                    applicationStatus.SetTcpConnectionStatus($"Listening on port {_clientAppSettings.TcpListeningPort}", StatusValue.Normal );
                                    applicationStatus.SetVmsConnectionStatus("Ready", StatusValue.Good );
                                },
                                onReceived: (byte[] data) => {
                                    // Not awaited on the TCP thread; a failed publish is logged
                                    // and shown, not lost silently.
                                    PublishDataMessageToServer(mqttClient, clientId, data).ContinueWith(t => {
                                        // Runs only for a faulted publish task; t.Exception wraps
                                        // the publish failure, and its inner message is shown.
                                        logger.Error(t.Exception, "Error publishing data message");
                                        applicationStatus.SetVmsConnectionStatus($"Error sending data to VMS server: {t.Exception.InnerException.Message}", StatusValue.Error );
                                    }, TaskContinuationOptions.OnlyOnFaulted);
                                });
                            // Reached only if Start did not throw.
                            applicationStatus.SetTcpConnectionStatus($"Listening on port {_clientAppSettings.TcpListeningPort}", StatusValue.Normal ); 
                        }
                        catch (Exception excp) {
                            applicationStatus.SetTcpConnectionStatus($"Error listening on port {_clientAppSettings.TcpListeningPort}: {excp.Message}", StatusValue.Error ); 
                        }
                    break;
                    // Sent by the server after an open request, which comes either from a TCP
                    // connect or from the retry after an error.
                    case Topics.OpenAckMessage:
                        logger.Information("Session open acknowledged");
                        applicationStatus.SetVmsConnectionStatus("Active", StatusValue.Good );
                    break;
                    case Topics.DataMessage:
                        logger.Information("Data received");
                        // Payload bytes go to the current TCP session.
                        SendDataToTcpSession(e);
                    break;
                    case Topics.ErrorMessage:
                        logger.Information("Error received from by client "  + clientId);
                        // The clientId parsed from this topic is reused for the follow-up open
                        // request.
                        await HandleErrorMessageFromServer(mqttClient, e, clientId);
                    break;
                }
            }
            catch (Exception exp)
            {
                logger.Information( "Error in message handler: " + exp.Message);
            }
        }

        /// <summary>
        /// An empty payload is ignored entirely. Otherwise the decoded error code picks the TCP
        /// status text, with unknown codes shown as Undefined error, and an open request is
        /// published again; NotAuthorised, for example, shows Not authorised and then asks to open
        /// once more.
        /// </summary>
        private async Task HandleErrorMessageFromServer(IMqttClient mqttClient, MqttApplicationMessageReceivedEventArgs e, string clientId)
        {
            if (e.ApplicationMessage.Payload.Length > 0)
            {
                var errordata = MqttFunctions.DecodePayload<Error>(e.ApplicationMessage.Payload.ToArray()); 
                switch (errordata.ErrorCode)
                {
                    case Error.ErrorCodes.NotAuthorised:
                        applicationStatus.SetTcpConnectionStatus("Not authorised", StatusValue.Error );
                        break;
                    case Error.ErrorCodes.ServerError:
                        applicationStatus.SetTcpConnectionStatus("Server error", StatusValue.Error );
                        break;
                    case Error.ErrorCodes.ProtocolError:
                        applicationStatus.SetTcpConnectionStatus("Protocol error", StatusValue.Error );
                        break;
                    default:
                        applicationStatus.SetTcpConnectionStatus("Undefined error", StatusValue.Error );
                        break;
                }   
                await PublishOpenMessageToServer(mqttClient, clientId);
            }
        }

        /// <summary>
        /// Empty payloads are skipped. The decoded bytes go to the TCP session through Server.Send,
        /// which drops them if no session is connected; if the listener was never started, the call
        /// throws and HandleMessageAsync logs it.
        /// </summary>
        private void SendDataToTcpSession(MqttApplicationMessageReceivedEventArgs e)
        {
            if (e.ApplicationMessage.Payload.Length > 0)
            {
                var data = MqttFunctions.DecodePayload<Data>(e.ApplicationMessage.Payload.ToArray()); 
                logger.Information("Data: {data}", data.Bytes.ToDisplayString());
                serialTcpServer.Send(data.Bytes);
            }
            
        }

        /// <summary>
        /// The open and close requests carry no payload; the topic alone identifies the client and
        /// the request.
        /// </summary>
        private async static Task PublishOpenMessageToServer(IMqttClient mqttClient, string clientId)
        {
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(Topics.BuildOpen(clientId))
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                .Build();
            logger.Information("Sending MQTT message {Topic}", message.Topic);
            await mqttClient.PublishAsync(message);
        }

        private async static Task PublishCloseMessageToServer(IMqttClient mqttClient, string clientId)
        {
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(Topics.BuildClose(clientId))
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                .Build();
            logger.Information("Sending MQTT message {Topic}", message.Topic);
            await mqttClient.PublishAsync(message);
        }

        /// <summary>
        /// Announces the client online with a ClientInfo payload holding the client version; the
        /// server's online ack then drives HandleMessageAsync.
        /// </summary>
        private static async Task PublishOnlineMessageToServer(IMqttClient mqttClient, string clientId)
        {
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(Topics.BuildOnline(clientId))
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                .WithPayload(MqttFunctions.EncodePayload(new ClientInfo(){ ClientVersion = "0.0.1"}))
                .Build();
            logger.Information("Sending MQTT message {Topic}", message.Topic);
            await mqttClient.PublishAsync(message);
        }

        /// <summary>
        /// Wraps the TCP bytes in a Data payload on the client-to-server data topic, which is
        /// separate from the server-data topic this client subscribes to.
        /// </summary>
        private static async Task PublishDataMessageToServer(IMqttClient mqttClient, string clientId, byte[] data)
        {
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(Topics.BuildDataFromClient(clientId))
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                .WithPayload(MqttFunctions.EncodePayload(new Data(){Bytes = data}))
                .Build();
            logger.Information("Sending MQTT message {Topic}", message.Topic);
            logger.Information("Data: {Data}", data.ToDisplayString());
            await mqttClient.PublishAsync(message);
        }


        /// <summary>
        /// Requires StartAsync first, since _mqttClient is assigned there. The TCP listener stops
        /// first so no more TCP bytes are published. Then, if connected, the offline topic is
        /// published explicitly, because a normal disconnect does not trigger the will message. The
        /// client is disposed either way.
        /// </summary>
        public async Task StopAsync()
        {
            serialTcpServer.Stop();
            if (_mqttClient.IsConnected)
            {
                var message = new MqttApplicationMessageBuilder()
                    .WithTopic(Topics.BuildOffline(mqttClientId))
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                    .Build();
                logger.Information("Sending application message " + Topics.BuildOffline(mqttClientId));
                await _mqttClient.PublishAsync(message);

                await _mqttClient.DisconnectAsync();
            }
            _mqttClient.Dispose();
        }
        
    }
}
