using System;
using System.Text;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    /// <summary>
    /// Text Encoder interface
    /// </summary>
    public interface ITextEncoder
    {
        /// <summary>
        /// To decode a string
        /// </summary>
        /// <param name="text">String that needs to be decode</param>
        /// <returns>Decoded string</returns>
        byte[] Decode(string text);

        /// <summary>
        /// To encode a string
        /// </summary>
        /// <param name="data">String that needs to be encode</param>
        /// <returns>Encoded string</returns>
        string Encode(byte[] data);
    }
}
