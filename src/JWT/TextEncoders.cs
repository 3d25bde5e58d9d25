namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    /// <summary>
    /// This is a helper static class which holds base64url encoder.
    /// </summary>
    internal static class TextEncoders
    {
        /// <summary>
        /// Created lazily without a lock; a race can only build two equal, stateless encoders, so
        /// the extra one is harmless.
        /// </summary>
        private static ITextEncoder? base64UrlEncoder;

        /// <summary>
        /// The ITextEncoder interface implementation for Base64Url Encoding.
        /// </summary>
        public static ITextEncoder Base64UrlEncoder
        {
            get
            {
                base64UrlEncoder ??= new Base64UrlTextEncoder();

                return base64UrlEncoder;
            }
        }
    }
}
