namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    /// <summary>
    /// The <see langword="class"/> to perform base64 encoding and decoding.
    /// Ref: https://github.com/dotnet/aspnetcore/blob/e8af010ee4903db0ecd6259596a711cbff6f9980/src/Shared/WebEncoders/Base64TextEncoder.cs
    /// </summary>
    internal class Base64UrlTextEncoder : ITextEncoder
    {
        /// <summary>
        /// Encodes binary data to base64 text.
        /// </summary>
        /// <param name="data">Binary bytes of data.</param>
        /// <returns>Data encoded in base64 string.</returns>
        public string Encode(byte[] data)
        {
            // Null is rejected up front, so a missing payload fails with ArgumentNullException
            // rather than inside the conversion.
            ArgumentNullException.ThrowIfNull(data);

            // Standard base64 with padding dropped and the two URL-unsafe characters swapped, e.g.
            // 32 bytes give 44 chars, minus one '=' leaves 43.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Decodes base64 text to binary data.
        /// </summary>
        /// <param name="text">The string to be decoded.</param>
        /// <returns>binarydata decoded from base64 string.</returns>
        public byte[] Decode(string text)
        {
            ArgumentNullException.ThrowIfNull(text);
            // The character swap is undone before padding so Convert sees plain base64; stray
            // characters still throw FormatException.
            return Convert.FromBase64String(Pad(text.Replace('-', '+').Replace('_', '/')));
        }

        /// <summary>
        /// Pads encoded string with requisite number of '=' characters so that length is multiple of 4.
        /// </summary>
        /// <param name="text">The text string to be padded.</param>
        /// <returns></returns>
        private static string Pad(string text)
        {
            // Gives the '=' count to reach a multiple of 4: length 43 gives 1, 42 gives 2, 44
            // gives 0; length 41 gives 3, which Convert then rejects.
            int padding = (3 - ((text.Length + 3) % 4));
            if (padding == 0)
            {
                return text;
            }
            return text + new string('=', padding);
        }
    }
}
