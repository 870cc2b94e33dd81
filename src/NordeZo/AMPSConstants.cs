namespace NordeZo
{
	/// <summary>
	/// Constants.
	/// This is a utility class that contains a general list of strings we'll need to reference throughout the Amps sdk
	/// 
	/// </summary>
    public sealed class AMPSConstants
	{
        /// <summary>
        /// Instance field, unlike the others, so TAG needs an AMPSConstants object.
        /// </summary>
        private string tag = "ELVOFENAssetManager";
        private static bool debug_logging = false;
        /// <summary>
        /// Default base URL, which ends in a slash; it is shared process-wide, and setServerName
        /// replaces it for every caller.
        /// </summary>
        private static string server_name = "https://content.example/amps/api/";

        public string TAG()
        {
            return tag;
        }

		/// <summary>
		/// Retrieve server name, which forms the base part of the URL that the AMPS Client will communicate with Server
		/// <returns>The NAME.</returns>
		/// </summary>
        public static string SERVER_NAME()
        {
            return server_name;
        }

        /// <summary>
        /// Returns true if debug logging is enabled.
        /// </summary>
        public static bool DEBUG_LOGGING()
        {
            return debug_logging;
        }

		/// <summary>
		/// Sets the debug logging. This means whether we allow debug logging to be written to the log file. It is pretty
		/// ridiculous in terms of the amount of information written. Leave this off for release.
		/// <param name='debug_l'>
		/// If set to <c>true</c> debug_l.
		/// </param>
		/// </summary>
        public static void setDebugLogging(bool debug_l)
        {
            // Static flag, so this switches logging for all callers at once.
            debug_logging = debug_l;
        }

		/// <summary>
		/// Sets the name of the server. This refers to the domain name we're communicating with for Amps.
		/// <param name='serverN'>
		/// Server name.
		/// </param>
		/// </summary>
        public static void setServerName(string serverN)
        {
            // Stored exactly as given, with no check and no trailing slash added, so null or empty
            // is kept as is.
            server_name = serverN;
        }


    }
}
