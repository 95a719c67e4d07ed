/*
 * Holds process-wide static settings and session state that other code reads and assigns directly:
 * target host and server addresses, cookie and CSRF token, login credentials, session times and
 * flags, with no guard against concurrent access.
 */
using System;

namespace AlwaysHome
{
    class AppConstant
    {
        /// <summary>
        /// ALWAYSHOME_HOST and ALWAYSHOME_SERVER_IPS (a comma list), read once, replace host and
        /// server_ips, e.g. to point the client at a server on this machine.
        /// </summary>
        public static string host = Environment.GetEnvironmentVariable("ALWAYSHOME_HOST") ?? "www.talvalin.example";

        public static String current_use_server_ip = "";

        /// <summary>
        /// Split keeps surrounding spaces, so "a, b" gives " b" as the second address, and a
        /// variable that is set but empty gives one empty entry instead of falling back to the
        /// defaults.
        /// </summary>
        public static String[] server_ips = Environment.GetEnvironmentVariable("ALWAYSHOME_SERVER_IPS")?.Split(',') ?? new String[] { "203.0.113.1",
                                              "203.0.113.2",
                                              "203.0.113.3",
                                              "203.0.113.4",
                                              "203.0.113.5"};


        public static string COOKIE = "";
        public static string CSRFTOKEN = "";

        public static string deviceIdentifier;
        public static string username = "";
        public static string password = "";

        public static DateTime startTime;
        public static DateTime expireTime;

        public static bool save_password = false;

        public static string EMAIL_PARTTEN = ".+@.+\\.[a-z]+";

        public static string device_type = "Windows";

        public static bool isHomeProxy = false;
    }
}
