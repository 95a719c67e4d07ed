using System;

namespace AlwaysHome
{
    class AppConstant
    {
        public static string host = "www.talvalin.example";

        /// <summary>
        /// Starts empty until a server address is chosen, presumably from server_ips.
        /// </summary>
        public static String current_use_server_ip = "";

        public static String[] server_ips = { "203.0.113.1",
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

        /// <summary>
        /// Loose email check: it needs text, an @, text, a dot, then lowercase letters.
        /// </summary>
        public static string EMAIL_PARTTEN = ".+@.+\\.[a-z]+";

        public static string device_type = "Windows";

        public static bool isHomeProxy = false;
    }
}
