using System;

namespace Coherent.Utilities
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// Renders the bytes for logs as hex pairs, e.g. "48-69".
        /// </summary>
        public static string ToDisplayString(this byte[] bytes)
        {
            return BitConverter.ToString(bytes);
        }
    }
}
