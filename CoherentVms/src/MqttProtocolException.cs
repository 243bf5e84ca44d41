using System;

namespace Coherent.Vms
{
    /// <summary>
    /// Thrown when a received payload cannot be decoded; the serializer's failure is the inner
    /// exception.
    /// </summary>
    public class MqttProtocolException : Exception
    {
        public MqttProtocolException(string message, Exception innerException) : base(message, innerException) { }
    }
}
