// Stand-in for Google's sign-in (token) and Sheets services, which can't be reached here: a small
// HTTP server on 127.0.0.1. A spreadsheet is a folder <root>/<id>/ holding one tab-separated file
// per sheet, the sheet's title being the file's name without ".tsv".
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;

namespace SheetsService
{
    public class SheetsServer : IDisposable
    {
        private static readonly Regex RangePattern = new Regex(@"^'?(.*?)'?!([A-Z]+)(\d+):([A-Z]+)(\d+)$");
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, bool> _issuedTokens = new ConcurrentDictionary<string, bool>();
        private readonly string _root;

        public int Port { get; }
        public string TokenUrl => $"http://127.0.0.1:{Port}/token";
        public string SheetsUrl => $"http://127.0.0.1:{Port}/v4/spreadsheets/";

        /// <summary>
        /// Port 0 takes a free port.
        /// </summary>
        public SheetsServer(string root, int port = 0)
        {
            _root = root;
            Port = port != 0 ? port : FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }

            var (status, body) = Answer(context.Request);
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, object) Answer(HttpListenerRequest request)
        {
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            if (request.HttpMethod == "POST" && path == "/token")
            {
                var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                // Any non-empty refresh token is accepted, and no client id or secret is checked.
                // Google's token endpoint answers invalid_grant to a refresh token it did not
                // issue.
                if (form["grant_type"] != "refresh_token" || string.IsNullOrEmpty(form["refresh_token"]))
                    return (400, new { error = "invalid_grant" });
                var token = Guid.NewGuid().ToString("N");
                // Issued tokens stay valid for the server's whole life, whatever expires_in says.
                // Google's access tokens stop working once they expire.
                _issuedTokens[token] = true;
                return (200, new { access_token = token, expires_in = 3600, token_type = "Bearer" });
            }

            const string prefix = "/v4/spreadsheets/";
            if (request.HttpMethod != "GET" || !path.StartsWith(prefix))
                return (404, new { error = "not found" });
            var authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !_issuedTokens.ContainsKey(authorization.Substring(7)))
                return (401, new { error = "unauthenticated" });

            var parts = path.Substring(prefix.Length).Split(new[] { "/values/" }, 2, StringSplitOptions.None);
            var folder = Path.Combine(_root, parts[0]);
            if (parts[0].Contains("..") || !Directory.Exists(folder))
                return (404, new { error = "spreadsheet not found" });
            if (parts.Length == 1)
            {
                var sheets = Directory.GetFiles(folder, "*.tsv").OrderBy(f => f)
                    .Select(f => new { properties = new { title = Path.GetFileNameWithoutExtension(f) } });
                return (200, new { sheets });
            }

            // Only the 'Title'!A1:B2 form is read here. A bare sheet title, or a range with no
            // sheet, gives 404, although the Sheets API accepts both.
            var range = RangePattern.Match(parts[1]);
            var file = Path.Combine(folder, range.Groups[1].Value + ".tsv");
            if (!range.Success || range.Groups[1].Value.Contains("..") || !File.Exists(file))
                return (404, new { error = "sheet not found" });
            return (200, new { range = parts[1], majorDimension = "ROWS", values = Values(file, range) });
        }

        /// <summary>
        /// The cells within the range, with trailing empty cells and rows left out.
        /// </summary>
        private static string[][] Values(string file, Match range)
        {
            int firstColumn = Column(range.Groups[2].Value), lastColumn = Column(range.Groups[4].Value);
            int firstRow = int.Parse(range.Groups[3].Value), lastRow = int.Parse(range.Groups[5].Value);
            var rows = File.ReadAllText(file).Replace("\r", "").Split('\n')
                .Skip(firstRow - 1).Take(lastRow - firstRow + 1)
                .Select(line => line.Split('\t').Skip(firstColumn).Take(lastColumn - firstColumn + 1).ToList())
                .ToList();
            foreach (var row in rows)
            {
                while (row.Count > 0 && row[row.Count - 1] == "") row.RemoveAt(row.Count - 1);
            }

            while (rows.Count > 0 && rows[rows.Count - 1].Count == 0) rows.RemoveAt(rows.Count - 1);
            return rows.Select(r => r.ToArray()).ToArray();
        }

        private static int Column(string letters) => letters.Aggregate(0, (n, c) => n * 26 + c - 'A' + 1) - 1;

        public void Dispose() => _listener.Close();
    }
}
