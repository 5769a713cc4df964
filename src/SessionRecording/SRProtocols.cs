namespace SessionRecording
{
    public static class HeaderNames
    {
        /// <summary>
        /// Authorization Header, web browser -> gateway (e.g. lbcheck or uploadfile)
        /// </summary>
        public const string Authorization = "Authorization";

        /// <summary>
        /// Www-Authenticate Header , gateway -> web browser
        /// </summary>
        public const string WWWAuthenticate = "WWW-Authenticate";

        /// <summary>
        /// Cookie representing user session cookie
        /// </summary>
        public const string NSC_AAAC = "NSC_AAAC";

        /// <summary>
        /// Cookie representing CustomerId in case of multi-tenanted ADC
        /// </summary>
        public const string ObrotroCustomerId = "Obrotro-CustomerId";
    }

    public static class HttpConstants
    {
        /// <summary>
        /// Gateway header sent by Gateway in case of multi tenant environment
        /// </summary>
        public const string GatewaySRHeader = "X-Obrotro-SR";
    }
}
