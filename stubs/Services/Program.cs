// Stand-ins for two outside servers the site talks to, both on 127.0.0.1:
// - Salesforce's lead API (port 8081): /services/oauth2/token issues a bearer token; /lead/step1 creates
//   a lead from {"data":{...}} and answers its id; /lead/step2../lead/step4 update the lead named by
//   data.id. A request without a token issued here is refused.
// - an SMTP server (port 2525): each message it takes is written, as sent, to one file in the mail folder.
// Usage: Services <mail folder>
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string mailFolder = args.Length > 0 ? args[0] : "mail";
Directory.CreateDirectory(mailFolder);
var tokens = new ConcurrentDictionary<string, bool>();
var leads = new ConcurrentDictionary<string, JsonObject>();
int mailCount = 0;

var smtp = new TcpListener(IPAddress.Loopback, 2525);
smtp.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        TcpClient client = await smtp.AcceptTcpClientAsync();
        _ = Task.Run(() => TakeMail(client));
    }
});

var http = new HttpListener();
http.Prefixes.Add("http://127.0.0.1:8081/");
http.Start();
Console.WriteLine("Salesforce stand-in on http://127.0.0.1:8081/, SMTP stand-in on 127.0.0.1:2525, mail in " + Path.GetFullPath(mailFolder));
while (true)
{
    HttpListenerContext context = await http.GetContextAsync();
    _ = Task.Run(() => Answer(context));
}

void Answer(HttpListenerContext context)
{
    string path = context.Request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
    int status = 200;
    JsonObject reply;
    string authorization = context.Request.Headers["Authorization"] ?? "";
    if (path == "/services/oauth2/token")
    {
        string token = Guid.NewGuid().ToString("N");
        tokens[token] = true;
        // Issues a token for any request to this path and checks no credentials; Salesforce's
        // OAuth token endpoint refuses requests that lack valid client credentials.
        reply = new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer" };
    }
    else if (!authorization.StartsWith("Bearer ") || !tokens.ContainsKey(authorization.Substring(7)))
    {
        status = 401;
        reply = new JsonObject { ["message"] = "Session expired or invalid" };
    }
    else if (!path.StartsWith("/lead/step"))
    {
        status = 404;
        reply = new JsonObject { ["message"] = "The requested resource does not exist" };
    }
    else
    {
        JsonObject data;
        try
        {
            data = JsonNode.Parse(body)?["data"] as JsonObject;
        }
        catch (JsonException)
        {
            data = null;
        }
        string id = data?["id"]?.ToString() ?? "";
        if (data == null)
        {
            status = 400;
            reply = new JsonObject { ["message"] = "JSON body with a data object expected" };
        }
        else if (path == "/lead/step1")
        {
            id = "00Q" + Guid.NewGuid().ToString("N").Substring(0, 15);
            data["id"] = id;
            leads[id] = data;
            reply = new JsonObject { ["id"] = id, ["success"] = true };
        }
        else if (leads.TryGetValue(id, out JsonObject lead))
        {
            lock (lead)
            {
                foreach (var field in data.ToList())
                {
                    lead[field.Key] = field.Value?.DeepClone();
                }
            }
            reply = new JsonObject { ["id"] = id, ["success"] = true };
        }
        else
        {
            status = 404;
            reply = new JsonObject { ["message"] = "No lead with id '" + id + "'" };
        }
    }
    byte[] bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

void TakeMail(TcpClient client)
{
    using (client)
    using (NetworkStream stream = client.GetStream())
    using (var reader = new StreamReader(stream, Encoding.ASCII))
    using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
    {
        writer.WriteLine("220 127.0.0.1 SMTP stand-in");
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            string verb = line.Split(' ')[0].ToUpperInvariant();
            if (verb == "EHLO" || verb == "HELO")
            {
                writer.WriteLine("250 127.0.0.1");
            }
            else if (verb == "DATA")
            {
                writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                var message = new StringBuilder();
                while ((line = reader.ReadLine()) != null && line != ".")
                {
                    message.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                }
                string file = Path.Combine(mailFolder, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "-" + Interlocked.Increment(ref mailCount) + ".eml");
                File.WriteAllText(file, message.ToString());
                writer.WriteLine("250 OK: queued");
            }
            else if (verb == "QUIT")
            {
                writer.WriteLine("221 Bye");
                return;
            }
            else if (verb == "MAIL" || verb == "RCPT" || verb == "RSET" || verb == "NOOP")
            {
                // MAIL and RCPT are accepted whatever their arguments, and DATA is accepted even
                // without them; a real SMTP server rejects DATA sent before MAIL and RCPT with a
                // 503 reply.
                writer.WriteLine("250 OK");
            }
            else
            {
                writer.WriteLine("502 Command not implemented");
            }
        }
    }
}
