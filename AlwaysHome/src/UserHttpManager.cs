/*
 * Talks to the account server over hand-written HTTPS: each call serializes a small JSON body,
 * opens a raw TLS connection on port 443 to one server address, sends an HTTP/1.1 request and
 * parses the status line, headers and body itself. Login stores the session cookie, CSRF token and
 * subscription dates in AppConstant, and later calls send them back through buildRequestHeader.
 * Several server addresses are raced in parallel, and the first usable answer sets
 * AppConstant.current_use_server_ip. GetCurrentIp then uses that address for later logins and
 * logouts. A failed login starts a background probe that picks this address again.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlwaysHome
{
    class UserHttpManager
    {

        static UserHttpManager instance = null;

        /// <summary>
        /// The version comes from the application's product version, giving
        /// "WindowsIVN-&lt;version&gt;". The "/&lt;username&gt;" suffix is added only once the
        /// login form reports a logged-in state.
        /// </summary>
        static private string GetUserAgent()
        {
            if (Program.loginForm.getIsLogin())
            {
                return "WindowsIVN-" + Application.ProductVersion + "/" + AppConstant.username;
            }
            else
            {
                return "WindowsIVN-" + Application.ProductVersion;
            }
        }

        /// <summary>
        /// Double-checked locking guards creation. The outer null test skips the lock once the
        /// instance exists. The inner test stops two threads that both saw null from building two
        /// instances.
        /// </summary>
        static object lock_obj = new object();
        // this is the singleton mode.
        public static UserHttpManager getInstance()
        {
            if (instance == null)
            {
                lock (lock_obj)
                {
                    if (instance == null)
                    {
                        instance = new UserHttpManager();
                    }
                }

            }
            return instance;
        }

        private UserHttpManager()
        {
            // This is a process-wide ServicePointManager setting. It takes effect for every
            // ServicePoint-based HTTP client in the process once the singleton is first created.
            System.Net.ServicePointManager.DefaultConnectionLimit = 50;
        }

        /// <summary>
        /// Prefers the server address chosen by getCustomerInfo or selectAvaliableIP. While that is
        /// still the empty string, requests go to AppConstant.host.
        /// </summary>
        private static string GetCurrentIp()
        {
            string host = AppConstant.current_use_server_ip;
            if (host == "")
                host = AppConstant.host;

            return host;
        }

        public int Login(string username, string password)
        {
            StringBuilder jsonstr = new StringBuilder();
            StringWriter sw = new StringWriter(jsonstr);

            // No WriteEndObject is called. Disposing the writer at the end of the using block
            // closes it, and Json.NET then writes the closing brace, so jsonstr is complete only
            // after this block.
            using (JsonWriter writer = new JsonTextWriter(sw))  
            {  
                writer.Formatting = Formatting.Indented;  
                writer.WriteStartObject();
                writer.WritePropertyName("device_type");
                writer.WriteValue(AppConstant.device_type);
                writer.WritePropertyName("username");
                writer.WriteValue(username);
                writer.WritePropertyName("password");
                writer.WriteValue(password);
            }


            // Seeding "Set-Cookie" keeps the lookup below from throwing when the response sets no
            // cookie. The sender treats the seed as an existing entry and appends each received
            // Set-Cookie after a ';'.
            var respHeaderDic = new Dictionary<string, string>();
            respHeaderDic.Add("Set-Cookie", "");
            string respPayload = "";
            HttpStatusCode userHttpStatusCode = HttpStatusCode.NotFound;
            var reqHeaderDic = new Dictionary<string, string>();

            // An empty header dictionary is passed because no session exists yet. The sender adds
            // Host, User-Agent, Content-Type and Connection itself.
            bool ret = sendHttpsRequestUsingTcpClient(GetCurrentIp(), @"/login/", jsonstr.ToString(), "POST", reqHeaderDic, true, ref respHeaderDic, ref respPayload, ref userHttpStatusCode);
            sw.Close();
            if (ret)
            {
                string sessid = "";
                // The merged cookie string is split on ';' so each name=value pair or attribute is
                // checked on its own. For a segment " sessionid=abc", Substring(index) keeps
                // "sessionid=abc" with its name. The CSRF token instead skips the ten characters
                // of "csrftoken=" and keeps only the value.
                foreach (string cookie in respHeaderDic["Set-Cookie"].Split(';'))
                {
                    int index = cookie.IndexOf("sessionid=");
                    if (index >= 0 && cookie.Length > 10)
                    {
                        sessid = cookie.Substring(index);
                    }
                    index = cookie.IndexOf("csrftoken=");
                    if (index >= 0 && cookie.Length > 10)
                    {
                        AppConstant.CSRFTOKEN = cookie.Substring(index + 10);
                    }
                }
                // Builds one Cookie header value, e.g. "sessionid=abc; csrftoken=xyz", which
                // buildRequestHeader sends on later calls. If no sessionid segment came back, the
                // string starts with "; csrftoken=".
                AppConstant.COOKIE = sessid + "; csrftoken=" + AppConstant.CSRFTOKEN;
                JObject json = null;
                // A body that is not JSON leaves json null, so the dates are not updated.
                try
                {
                    json = JObject.Parse(respPayload);
                }
                catch (JsonReaderException)
                {
                }

                if (json != null)
                {
                    JToken value = json["start_time"];
                    if (value != null)
                    {
                        // AssumeUniversal reads a time without an offset as UTC, and
                        // AdjustToUniversal returns it as a UTC DateTime. A malformed date throws
                        // out of Login, because only JSON parse errors are caught.
                        AppConstant.startTime = DateTime.Parse(value.ToString(), System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
                    }
                    value = json["expire_time"];
                    if (value != null)
                    {
                        AppConstant.expireTime = DateTime.Parse(value.ToString(), System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
                    }
                }
                // Returns 0 when the body has a username field and 3 when it has code 3; the
                // username is stored in both cases. Every other outcome, including a failed
                // request, falls through to -1.
                if (respPayload.Contains("\"username\":"))
                {
                    AppConstant.username = username;
                    return 0;
                }
                else if (respPayload.Contains("\"code\":3"))
                {
                    AppConstant.username = username;
                    return 3;
                }
            }
            // selectAvaliableIP is async void, so -1 is returned before a new server address has
            // been chosen.
            selectAvaliableIP();
            return -1;
        }
        /// <summary>
        /// Success depends only on a "code":0 in the body. A failed request leaves respPayload
        /// empty, which yields false.
        /// </summary>
        public bool Logout()
        {
            StringBuilder jsonstr = new StringBuilder();
            StringWriter sw = new StringWriter(jsonstr);

            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteStartObject();
                writer.WritePropertyName("device_type");
                writer.WriteValue(AppConstant.device_type);
                writer.WritePropertyName("username");
                writer.WriteValue(AppConstant.username);
                writer.WritePropertyName("DeviceIdentifier");
                writer.WriteValue(AppConstant.deviceIdentifier);
            }
            var respHeaderDic = new Dictionary<string, string>();
            // The session cookie and CSRF token stored by Login authenticate this call.
            var reqHeaderDic = buildRequestHeader();
            string respPayload = "";

            HttpStatusCode userHttpStatusCode = HttpStatusCode.NotFound;

            sendHttpsRequestUsingTcpClient(GetCurrentIp(), @"/logout/", jsonstr.ToString(), "POST", reqHeaderDic ,true,ref respHeaderDic, ref respPayload, ref userHttpStatusCode);
            sw.Close();
            if (respPayload.Contains("\"code\":0"))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Pairs a response with the address that produced it, so callers racing several servers
        /// know which one answered.
        /// </summary>
        public class ReturnWithIp
        {
            public string ret;
            public string ip;
            public ReturnWithIp(string retstr, string ipaddr)
            {
                ret = retstr;
                ip = ipaddr;
            }
        }
        /// <summary>
        /// Runs the blocking getUpdateInfo on the thread pool so several addresses can be probed at
        /// once.
        /// </summary>
        async public Task<ReturnWithIp> getUpdateInfoAsync(string ip)
        {
            return await Task.Run(() =>
            {
                return new ReturnWithIp(getUpdateInfo(ip), ip);
            });
        }
        /// <summary>
        /// Returns the raw body of the version-info endpoint at the given address. It returns an
        /// empty string on any failure or non-200 status.
        /// </summary>
        public string getUpdateInfo(string ip)
        {
            var respHeaderDic = new Dictionary<string, string>();
            var reqHeaderDic = new Dictionary<string, string>();
            string respPayload = "";
            HttpStatusCode userHttpStatusCode = HttpStatusCode.NotFound;

            bool ret = sendHttpsRequestUsingTcpClient(ip, @"/windows-version-info/", "", "GET", reqHeaderDic, true, ref respHeaderDic, ref respPayload, ref userHttpStatusCode);
            if (ret)
            {
                return respPayload;
            }
            return "";
        }

        /// <summary>
        /// The JSON body is built on the calling thread before Task.Run, and the pool task only
        /// sends it. The result's ret is the body on 200, the literal "Forbidden" on 403, and null
        /// otherwise.
        /// </summary>
        async public Task<ReturnWithIp> getCustomerInfoWithIp(string ip)
        {
            StringBuilder jsonstr = new StringBuilder();
            StringWriter sw = new StringWriter(jsonstr);

            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteStartObject();
                writer.WritePropertyName("device_type");
                writer.WriteValue(AppConstant.device_type);
                writer.WritePropertyName("username");
                writer.WriteValue(AppConstant.username);
                writer.WritePropertyName("DeviceIdentifier");
                writer.WriteValue(AppConstant.deviceIdentifier);
                writer.WritePropertyName("support_session_timeout");
                writer.WriteValue("1");
            }
            sw.Close();

            return await Task.Run(() =>
            {
                var reqHeaderDic = buildRequestHeader();
                var respHeaderDic = new Dictionary<string, string>();
                string respPayload = "";
                // Starts at OK so that a connection or TLS failure, which never reaches the status
                // line, is reported as null rather than "Forbidden". The sender overwrites this
                // value for any status it parses.
                HttpStatusCode userHttpStatusCode = HttpStatusCode.OK;

                bool ret = sendHttpsRequestUsingTcpClient(ip, @"/customer-info/", jsonstr.ToString(), "POST", reqHeaderDic, true, ref respHeaderDic, ref respPayload, ref userHttpStatusCode);
                if (!ret)
                {
                    if (userHttpStatusCode == HttpStatusCode.Forbidden)
                    {
                        respPayload = "Forbidden";
                    }
                    else
                    {
                        respPayload = null;
                    }
                }

                return new ReturnWithIp(respPayload, ip);
            });
        }

        /// <summary>
        /// Races /customer-info/ on every server address and takes the answers in completion order.
        /// Null or empty results are dropped, and so is the first "Forbidden", but a second
        /// "Forbidden" is accepted as the answer. Example with three servers finishing as failure,
        /// Forbidden, Forbidden: the third result is returned and its address becomes current.
        /// Tasks still running after a return are neither awaited nor cancelled. If every task is
        /// dropped, the result is "".
        /// </summary>
        async public Task<string> getCustomerInfo()
        {
            List<Task> tasks = new List<Task>();
            foreach (string ip in AppConstant.server_ips)
            {
                var newTask = getCustomerInfoWithIp(ip);
                tasks.Add(newTask);
            }
            int forbiddenCount = 0;
            while(tasks.Count() > 0)
            {
                var completedTask = await Task.WhenAny(tasks);
                // The list holds plain Task values, so the finished task is cast back to read its
                // ReturnWithIp. Awaiting a task that has already completed returns at once.
                var completedTaskResult = await (Task<ReturnWithIp>)completedTask;
                if (completedTaskResult.ret == null || completedTaskResult.ret == ""){
                    tasks.Remove(completedTask);
                }else{
                    if (completedTaskResult.ret == "Forbidden" && forbiddenCount == 0){
                        forbiddenCount++;
                        tasks.Remove(completedTask);
                    }else 
                    {
                        AppConstant.current_use_server_ip = completedTaskResult.ip;
                        return completedTaskResult.ret;
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Returns -1 when the egress node is the user's own name. Returns 0 when a fixed egress
        /// node belongs to someone else and IsHomeproxyOnline is not 1. Otherwise it returns 1,
        /// including when ui or its EgressNodeId is null.
        /// </summary>
        public int getIsHomeProxyOnline(UserConfigurationInfo ui, string username, string password)
        {
            if (ui!=null && ui.EgressNodeId != null)
            {
                if (ui.EgressNodeId.Equals(username))
                {
                    return -1;
                }
                if (ui.IsFixedEgressNode == 1 && !ui.EgressNodeId.Equals(username) && ui.IsHomeproxyOnline != 1)
                {
                    return 0;
                }
            }
            return 1;
        }

        /// <summary>
        /// The sender removes this Host entry and adds it again with the same value. The cookie
        /// values are whatever Login last stored.
        /// </summary>
        Dictionary<string, string> buildRequestHeader()
        {

            var reqHeaderDic = new Dictionary<string, string> {
                    { "Cookie", AppConstant.COOKIE },
                    { "X-CSRFTOKEN", AppConstant.CSRFTOKEN },
                    {"Referer", "https://" + AppConstant.host},
                    {"Host", AppConstant.host}
            };
            return reqHeaderDic;
        }
        /// <summary>
        /// Gets the non-public InnerCollection through reflection and writes the value straight
        /// into that NameValueCollection, bypassing WebHeaderCollection's own setters. On a runtime
        /// without that property the call does nothing.
        /// </summary>
        public void SetHeaderValue(WebHeaderCollection header, string name, string value)
        {
            var property = typeof(WebHeaderCollection).GetProperty("InnerCollection", BindingFlags.Instance | BindingFlags.NonPublic);
            if (property != null)
            {
                var collection = property.GetValue(header, null) as NameValueCollection;
                collection[name] = value;
            }
        }

        public class CusteredHeaderCollection : WebHeaderCollection
        {
            public bool HostHeaderValueReplaced { get; private set; }
            public string ClusterUrl { get; private set; }

            public CusteredHeaderCollection(string commonClusterUrl)
            {
                if (string.IsNullOrEmpty("commonClusterUrl"))
                    throw new ArgumentNullException("commonClusterUrl");
                ClusterUrl = commonClusterUrl;
            }

            /// <summary>
            /// Each serialization first overwrites Host with ClusterUrl, so the Host sent is always
            /// ClusterUrl whatever was set before. It then records the replacement in
            /// HostHeaderValueReplaced.
            /// </summary>
            public override string ToString()
            {
                this["Host"] = ClusterUrl;
                var result = base.ToString();
                HostHeaderValueReplaced = true;
                return result;
            }
        }

        /// <summary>
        /// Writes the request text by hand and returns true only for an "HTTP/1.1" response with
        /// status 200; any exception is printed and turned into false. On a non-200 status,
        /// statusCode is still set, which getCustomerInfoWithIp relies on to detect 403.
        /// </summary>
        public bool sendHttpsRequestUsingTcpClient(string host, string uri, string jsonstr, string requestMethod,
            Dictionary<string, string> reqHeader,
            bool readResp, ref Dictionary<string, string> respHeader,
            ref string respPayload,
            ref HttpStatusCode statusCode)
        {

            Encoding encoding = System.Text.Encoding.GetEncoding("utf-8");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(requestMethod + " " + uri + " HTTP/1.1");
            // Host is always AppConstant.host, even when host is a specific server address. The
            // TCP connection goes to that address while the request names the main host. The Add
            // calls throw if the caller's dictionary already has User-Agent, Content-Type or
            // Connection, and this happens before the try block, so each call needs a fresh
            // dictionary.
            reqHeader.Remove("Host");
            reqHeader.Add("Host", AppConstant.host);
            reqHeader.Add("User-Agent", GetUserAgent());
            reqHeader.Add("Content-Type", "application/json");
            // Asks the server to end the connection after one response; ReadMessage reads until
            // that close.
            reqHeader.Add("Connection", "close");
            foreach (KeyValuePair<string, string> item in reqHeader)
            {
                sb.AppendLine(item.Key + ":" + item.Value);
            }

            if (requestMethod == "POST")
            {
                // Content-Length counts UTF-8 bytes, not characters. For example, the body
                // {"a":"é"} is 9 characters but 10 bytes.
                sb.AppendLine("Content-Length:" + encoding.GetByteCount(jsonstr));
                sb.AppendLine();
                sb.Append(jsonstr);
            }
            else
            {
                // A GET has no body, so one empty line ends the headers.
                sb.AppendLine();
            }

            byte[] data = encoding.GetBytes(sb.ToString());


            TcpClient tcpClient = null;
            SslStream sslStream = null;
            try
            {
                tcpClient = new TcpClient();
                tcpClient.Connect(host, 443);
                // The callback accepts the server certificate only when validation reported no
                // policy errors at all.
                sslStream = new SslStream(tcpClient.GetStream(), false, delegate
                (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                });

                // "AlwaysHome" is the target host name the server certificate is checked against.
                sslStream.AuthenticateAsClient("AlwaysHome");
                sslStream.Write(data, 0, data.Length);

                // The response is split at every blank line. whole[0] holds the status line and
                // headers, and whole[1] holds the text after the first blank line up to the next
                // one, if any.
                string[] whole = ReadMessage(sslStream).Split(new string[] { "\r\n\r\n" }, StringSplitOptions.None);

                string[] headerLines = whole[0].Split(new string[] { "\r\n" }, StringSplitOptions.None);
                // "HTTP/1.1 200 OK" splits into "HTTP/1.1", "200" and "OK". A status line with any
                // other protocol text returns false. A non-numeric code throws and is caught as a
                // failure.
                string[] status = headerLines[0].Split(' ');
                if (status[0] != "HTTP/1.1")
                {
                    return false;
                }
                statusCode = (HttpStatusCode)int.Parse(status[1]);
                if (statusCode != HttpStatusCode.OK)
                {
                    return false;
                }
                bool firstLine = false;
                foreach (string line in headerLines)
                {

                    if (!firstLine)
                    {
                        firstLine = true;
                        continue;
                    }

                    // Only the first colon separates name from value, so "X-Time: 10:00:00" gives
                    // the key "X-Time" and the value " 10:00:00".
                    int id = line.IndexOf(':');
                    if (id != -1)
                    {
                        string key = line.Substring(0, id);
                        string value = line.Substring(id + 1);
                        if (key != "" && value != "")
                        {
                            // The lookup uses the untrimmed name, while stored names are trimmed.
                            // A repeated Set-Cookie is appended after ';', so a stored "a=1;
                            // Path=/" plus " b=2" becomes "a=1; Path=/; b=2". For any other
                            // repeated header, the later value replaces the earlier one.
                            if (respHeader.ContainsKey(key))
                            {
                                if (key == "Set-Cookie")
                                {
                                    value = respHeader[key] + ";" + value;
                                }
                                respHeader.Remove(key);
                            }
                            respHeader.Add(key.Trim(), value.Trim());
                        }
                    }
                }
                // When readResp is false or the response has no blank line, respPayload keeps the
                // caller's value.
                if (readResp && whole.Length > 1)
                {
                    respPayload = whole[1];

                }
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
            finally
            {
                // The stream and the client are closed on every path, including the early false
                // returns.
                if (sslStream != null)
                    sslStream.Close();
                if (tcpClient != null)
                    tcpClient.Close();
            }
        }

        /// <summary>
        /// Reads until Read returns 0, which happens when the server closes the TLS stream. The
        /// whole response is therefore returned only after the server has closed it.
        /// </summary>
        static string ReadMessage(SslStream sslStream)
        {
            // Read the message sent by the server until the connection is closed.
            Decoder utf8Decoder = Encoding.UTF8.GetDecoder();
            byte[] buffer = new byte[2048];
            StringBuilder messageData = new StringBuilder();
            int bytes = -1;
            do
            {
                bytes = sslStream.Read(buffer, 0, buffer.Length);
                if (bytes <= 0) break;

                // Use Decoder class to convert from bytes to UTF8
                // in case a character spans two buffers.

                int charLen = utf8Decoder.GetCharCount(buffer, 0, bytes);
                char[] chars = new char[charLen];
                utf8Decoder.GetChars(buffer, 0, bytes, chars, 0);
                messageData.Append(chars);
                if (bytes == 0)
                {
                    break;
                }
            } while (true);
            return messageData.ToString();
        }

        /// <summary>
        /// Probes /windows-version-info/ on every server address in parallel. The first address
        /// whose body contains "code": becomes the current server. If none answers that way,
        /// current_use_server_ip falls back to AppConstant.host. Because it is async void, callers
        /// cannot await it.
        /// </summary>
        async void selectAvaliableIP()
        {
            List<Task<ReturnWithIp>> tasks = new List<Task<ReturnWithIp>>();
            foreach (string ip in AppConstant.server_ips)
            {
                var newTask = getUpdateInfoAsync(ip);
                tasks.Add(newTask);
            }
            while (tasks.Count() > 0)
            {
                var completedTask = await Task.WhenAny(tasks);
                // Result does not block here, because WhenAny returns only tasks that have
                // finished.
                var completedTaskResult = completedTask.Result;
                var retjson = completedTaskResult.ret;
                // getUpdateInfo returns "" on failure, so empty bodies are skipped before the
                // content test.
                if (retjson.Length > 0 && retjson.Contains("\"code\":"))
                {
                    AppConstant.current_use_server_ip = completedTaskResult.ip;
                    return;
                }
                else
                {
                    tasks.Remove(completedTask);
                }
            }
            AppConstant.current_use_server_ip = AppConstant.host;
        }
    }


}
