/*
 * Broker host and port used for the MQTT connection.
 */
namespace VmsClient.Application
{
    public class VmsSettings
    {
        public string BrokerHost { get; set; } = "broker.example";
        public int BrokerPort { get; set; } = 8883;
    }
}
