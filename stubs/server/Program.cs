// Stand-in for the account web service behind AppConstant.server_ips / AppConstant.host.
// It serves HTTPS on port 443 of the loopback addresses it is given, with the certificate it is given
// (stubs/setup.sh makes one for "AlwaysHome" that Mono trusts), else with an untrusted self-signed one
// made at start, and answers /login/, /logout/, /customer-info/ and /windows-version-info/ from a
// JSON file of accounts. Sessions live in memory: restarting the server ends them.
//   AccountServer [--accounts FILE] [--ips 127.0.0.1,127.0.0.2] [--certificate FILE.pfx]
// --ips defaults to ALWAYSHOME_SERVER_IPS, then 127.0.0.1; --accounts to accounts.json beside it.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>
/// Main loads the accounts and the certificate, then runs one accept loop per address and waits on
/// them all; each connection gets its own task, carries exactly one request and is then closed, and
/// Handle works under a lock on the session table, so logins, logouts and session lookups from
/// different connections never interleave.
/// </summary>
class Session
{
    public JsonObject Account;
    public string CsrfToken;
}

static class Program
{
    static JsonObject data;
    static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
    static X509Certificate2 certificate;

    static void Main(string[] args)
    {
        string accountsPath = Path.Combine(AppContext.BaseDirectory, "accounts.json");
        string ips = Environment.GetEnvironmentVariable("ALWAYSHOME_SERVER_IPS") ?? "127.0.0.1";
        string certificatePath = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--accounts") accountsPath = args[i + 1];
            else if (args[i] == "--ips") ips = args[i + 1];
            else if (args[i] == "--certificate") certificatePath = args[i + 1];
        }
        data = JsonNode.Parse(File.ReadAllText(accountsPath)).AsObject();
        certificate = certificatePath != null ? X509CertificateLoader.LoadPkcs12FromFile(certificatePath, null) : MakeCertificate();

        List<Task> listeners = new List<Task>();
        foreach (string ip in ips.Split(','))
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(ip), 443);
            listener.Start();
            Console.WriteLine("listening on " + ip + ":443");
            listeners.Add(Task.Run(() => Accept(listener)));
        }
        Task.WaitAll(listeners.ToArray());
    }

    static X509Certificate2 MakeCertificate()
    {
        using RSA rsa = RSA.Create(2048);
        CertificateRequest request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    static async Task Accept(TcpListener listener)
    {
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    }

    static void Serve(TcpClient client)
    {
        try
        {
            using (client)
            using (SslStream ssl = new SslStream(client.GetStream()))
            {
                ssl.AuthenticateAsServer(certificate);
                (string method, string path, Dictionary<string, string> headers, string body) = ReadRequest(ssl);
                (int status, List<string> extraHeaders, string payload) = Handle(method, path, headers, body);
                StringBuilder response = new StringBuilder();
                response.Append("HTTP/1.1 " + status + " " + (status == 200 ? "OK" : status == 403 ? "Forbidden" : "Not Found") + "\r\n");
                foreach (string header in extraHeaders) response.Append(header + "\r\n");
                response.Append("Content-Type: application/json\r\n");
                response.Append("Content-Length: " + Encoding.UTF8.GetByteCount(payload) + "\r\n");
                response.Append("Connection: close\r\n\r\n");
                response.Append(payload);
                ssl.Write(Encoding.UTF8.GetBytes(response.ToString()));
                ssl.Flush();
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("request failed: " + e.Message);
        }
    }

    static (string, string, Dictionary<string, string>, string) ReadRequest(Stream stream)
    {
        // Lines may end with CRLF or a bare LF (the client writes with AppendLine); a blank line
        // ends the header.
        StringBuilder head = new StringBuilder();
        while (!head.ToString().Replace("\r", "").EndsWith("\n\n"))
        {
            int b = stream.ReadByte();
            if (b < 0) throw new IOException("connection closed in the request header");
            head.Append((char)b);
        }
        string[] lines = head.ToString().Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        string[] requestLine = lines[0].Split(' ');
        Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
        }
        byte[] body = new byte[headers.TryGetValue("Content-Length", out string length) ? int.Parse(length) : 0];
        stream.ReadExactly(body);
        return (requestLine[0], requestLine[1], headers, Encoding.UTF8.GetString(body));
    }

    static (int, List<string>, string) Handle(string method, string path, Dictionary<string, string> headers, string body)
    {
        List<string> extraHeaders = new List<string>();
        lock (sessions)
        {
            if (method == "GET" && path == "/windows-version-info/")
            {
                return (200, extraHeaders, new JsonObject { ["code"] = 0, ["version"] = (string)data["version"], ["min_version"] = (string)data["min_version"], ["url"] = (string)data["url"] }.ToJsonString());
            }
            if (method != "POST")
            {
                return (404, extraHeaders, "{}");
            }
            JsonNode request = body.Length > 0 ? JsonNode.Parse(body) : new JsonObject();
            if (path == "/login/")
            {
                JsonObject account = data["accounts"].AsArray().Select(a => a.AsObject())
                    .FirstOrDefault(a => (string)a["email"] == (string)request["username"] && (string)a["password"] == (string)request["password"]);
                if (account == null)
                {
                    return (200, extraHeaders, "{\"code\":3}");
                }
                string sessionId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                Session session = new Session { Account = account, CsrfToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() };
                sessions[sessionId] = session;
                extraHeaders.Add("Set-Cookie: sessionid=" + sessionId + "; Path=/; HttpOnly");
                extraHeaders.Add("Set-Cookie: csrftoken=" + session.CsrfToken + "; Path=/");
                JsonObject answer = new JsonObject { ["code"] = 0, ["username"] = (string)account["email"] };
                AddPlanDates(account, answer);
                return (200, extraHeaders, answer.ToJsonString());
            }
            string id = FindSession(headers);
            if (id == null)
            {
                return (403, extraHeaders, "{\"detail\":\"Authentication credentials were not provided.\"}");
            }
            if (path == "/logout/")
            {
                sessions.Remove(id);
                return (200, extraHeaders, "{\"code\":0}");
            }
            if (path == "/customer-info/")
            {
                return (200, extraHeaders, CustomerInfo(sessions[id].Account, (string)request["DeviceIdentifier"]).ToJsonString());
            }
            return (404, extraHeaders, "{}");
        }
    }

    /// <summary>
    /// The session named by the sessionid cookie, when the X-CSRFTOKEN header and the csrftoken
    /// cookie both carry that session's token; otherwise null.
    /// </summary>
    static string FindSession(Dictionary<string, string> headers)
    {
        Dictionary<string, string> cookies = new Dictionary<string, string>();
        if (headers.TryGetValue("Cookie", out string cookieHeader))
        {
            foreach (string part in cookieHeader.Split(';'))
            {
                string[] pair = part.Trim().Split('=', 2);
                if (pair.Length == 2) cookies[pair[0]] = pair[1];
            }
        }
        if (!cookies.TryGetValue("sessionid", out string id) || !sessions.TryGetValue(id, out Session session)) return null;
        headers.TryGetValue("X-CSRFTOKEN", out string token);
        cookies.TryGetValue("csrftoken", out string cookieToken);
        return token == session.CsrfToken && cookieToken == session.CsrfToken ? id : null;
    }

    static void AddPlanDates(JsonObject account, JsonObject target)
    {
        if (account["start_time"] != null && account["expire_time"] != null)
        {
            target["start_time"] = (string)account["start_time"];
            target["expire_time"] = (string)account["expire_time"];
        }
    }

    static JsonObject CustomerInfo(JsonObject account, string deviceIdentifier)
    {
        string planStatus = "NoPlan";
        if (account["expire_time"] != null)
        {
            planStatus = DateTime.Parse((string)account["expire_time"]).ToUniversalTime() > DateTime.UtcNow ? "Normal" : "Expired";
        }
        List<JsonObject> devices = account["devices"].AsArray().Select(d => d.AsObject()).ToList();
        // The device reported is the asking one when it is among those in use, else the first.
        JsonObject device = devices.FirstOrDefault(d => (string)d["identifier"] == deviceIdentifier) ?? devices.FirstOrDefault();
        JsonObject configuration = new JsonObject
        {
            ["IsHomeproxyOnline"] = (int)account["IsHomeproxyOnline"],
            ["IsFixedEgressNode"] = (int)account["IsFixedEgressNode"],
            ["EgressNodeId"] = (string)account["EgressNodeId"],
            ["Username"] = (string)account["email"],
            ["DeviceIdentifier"] = device == null ? "" : (string)device["identifier"],
            ["DeviceName"] = device == null ? "" : (string)device["name"],
            ["DeviceModel"] = device == null ? "" : (string)device["model"],
            ["CurrentDeviceNum"] = devices.Count,
            ["MaxDeviceNum"] = (int)account["max_devices"],
        };
        JsonObject info = new JsonObject
        {
            ["plan_status"] = planStatus,
            ["service_in_use"] = devices.Count > 0 ? "true" : "false",
            ["referral_code"] = (string)account["referral_code"],
            ["configuration"] = new JsonObject { ["data"] = configuration },
        };
        AddPlanDates(account, info);
        return new JsonObject { ["code"] = 0, ["data"] = info };
    }
}
