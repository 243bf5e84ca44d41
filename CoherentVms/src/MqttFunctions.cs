using System;
using System.Diagnostics.CodeAnalysis;
using MessagePack;

namespace Coherent.Vms
{
    public static class MqttFunctions
    {
        /// <summary>
        /// Expects a topic with clientId as the fourth level
        /// e.g. VMS/v1/client/7d48293c-02a5-4329-b293-694fabb4b3bd/data
        /// </summary>
        public static string ExtractClientId(string topic)
        {
            try
            {
                // Round-tripping through Guid normalises the id to lowercase "D" form, so ids
                // differing only in case or brace style compare equal; a topic with too few levels
                // or a non-GUID fourth level returns "".
                return Guid.Parse(topic.Split('/')[3]).ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Expects a topic with message type (onlineack, data, close, etc) in the fifth level
        /// e.g. VMS/v1/client/7d48293c-02a5-4329-b293-694fabb4b3bd/data
        /// </summary>
        public static string ExtractMessage(string topic)
        {
            try
            {
                // No validation here: any fifth level is returned as is, and a topic with fewer
                // than five levels returns "".
                return topic.Split('/')[4];
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static T DecodePayload<T>(byte[] payload)
        {
            try
            {
                return MessagePackSerializer.Deserialize<T>(payload);
            }
            catch (MessagePackSerializationException ex)
            {
                // Only serializer failures are wrapped; any other exception, such as a null
                // payload, passes through unchanged.
                throw new MqttProtocolException("Could not decode message. ", ex);
            }
        }

        public static byte[] EncodePayload<T>(T payload)
        {
            return MessagePackSerializer.Serialize<T>(payload);
        }
    }
}
