// Stand-in for the two usage services that LimitsWidget reads and that can't be reached here:
// Anthropic's OAuth usage API (/api/oauth/usage) and ChatGPT's backend API (/backend-api/wham/...).
// Usage: mono UsageServer.exe PORT DATA_DIR. It listens on 127.0.0.1 only.
// DATA_DIR holds each service's bearer token (claude.token, codex.token) and the JSON it answers
// (claude.usage.json, codex.usage.json, codex.resets.json). Times in those files are minutes from
// now; they are answered in the service's own form as of the request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class UsageServer {
  static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

  static void Main(string[] args) {
    var http = new HttpListener();
    http.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
    http.Start();
    Console.WriteLine("listening on " + args[0]);
    while (true) {
      HttpListenerContext c = http.GetContext();
      string path = c.Request.Url.AbsolutePath, service = null, file = null, body = "";
      int missing = 503, status = 200;
      if (path == "/api/oauth/usage") { service = "claude"; file = "claude.usage.json"; }
      else if (path == "/backend-api/wham/usage") { service = "codex"; file = "codex.usage.json"; }
      else if (path == "/backend-api/wham/rate-limit-reset-credits") { service = "codex"; file = "codex.resets.json"; missing = 403; }
      if (service == null) status = 404;
      else if (c.Request.Headers["Authorization"] != "Bearer " + File.ReadAllText(Path.Combine(args[1], service + ".token")).Trim()) status = 401;
      else if (!File.Exists(Path.Combine(args[1], file))) status = missing;
      else {
        var json = new JavaScriptSerializer();
        body = json.Serialize(Times(json.DeserializeObject(File.ReadAllText(Path.Combine(args[1], file))), null));
      }
      Console.WriteLine(c.Request.HttpMethod + " " + path + " " + status);
      byte[] bytes = Encoding.UTF8.GetBytes(body);
      c.Response.StatusCode = status;
      c.Response.ContentType = "application/json";
      c.Response.OutputStream.Write(bytes, 0, bytes.Length);
      c.Response.Close();
    }
  }

  // Minutes from now become ISO 8601 (resets_at, ends_at, expires_at) or Unix seconds (reset_at).
  static object Times(object value, string key) {
    var map = value as Dictionary<string, object>;
    var list = value as object[];
    if (map != null) foreach (string k in new List<string>(map.Keys)) map[k] = Times(map[k], k);
    else if (list != null) for (int i = 0; i < list.Length; i++) list[i] = Times(list[i], null);
    else if (value != null && !(value is string) && !(value is bool)) {
      DateTime at = DateTime.UtcNow.AddMinutes(Convert.ToDouble(value));
      if (key == "reset_at") return (long)(at - Epoch).TotalSeconds;
      if (key == "resets_at" || key == "ends_at" || key == "expires_at") return at.ToString("yyyy-MM-ddTHH:mm:ssZ");
    }
    return value;
  }
}
