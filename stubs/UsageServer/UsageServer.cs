// A stand-in for the ChatGPT and Claude usage services, which can't be reached from the test
// machines. It answers the two usage requests the readers make, from an accounts file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;

namespace UsageGlance.Stubs
{
    /// <summary>
    /// One account of the accounts file; a reset time is an ISO 8601 string, or null.
    /// </summary>
    public sealed class Account
    {
        public string Token { get; set; }
        public string Plan { get; set; }
        public double ShortUsed { get; set; }
        public string ShortResetsAt { get; set; }
        public double WeeklyUsed { get; set; }
        public string WeeklyResetsAt { get; set; }
    }

    public sealed class UsageServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _accountsPath;
        private readonly TimeSpan _minInterval;
        private readonly Dictionary<string, DateTime> _lastAnswered = new Dictionary<string, DateTime>();

        public UsageServer(int port, string accountsPath, TimeSpan minInterval)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _accountsPath = accountsPath;
            _minInterval = minInterval;
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("usage: UsageServer.exe <port> <accounts.json> [min-seconds]"); Environment.Exit(2); }
            var minSeconds = args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 30;
            new UsageServer(int.Parse(args[0], CultureInfo.InvariantCulture), args[1], TimeSpan.FromSeconds(minSeconds)).Start();
            Console.WriteLine("Usage stand-in listening on http://127.0.0.1:" + args[0] + "/ until stopped.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() { _listener.Close(); }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // Stop closes the listener, which ends the wait with an exception.
                try { context = _listener.GetContext(); } catch { return; }
                try { Answer(context); } catch (Exception error) { Console.Error.WriteLine(error); }
                finally { context.Response.Close(); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            var path = context.Request.Url.AbsolutePath;
            if (path != "/backend-api/wham/usage" && path != "/api/oauth/usage") { response.StatusCode = 404; return; }
            // The file is read at each request, so a hand run can change usage without a restart.
            var accounts = new JavaScriptSerializer().Deserialize<List<Account>>(File.ReadAllText(_accountsPath));
            var account = accounts.Find(a => "Bearer " + a.Token == context.Request.Headers["Authorization"]);
            if (account == null) { response.StatusCode = 401; return; }
            var now = DateTime.UtcNow;
            lock (_lastAnswered)
            {
                DateTime last;
                if (_lastAnswered.TryGetValue(account.Token, out last) && now - last < _minInterval)
                {
                    response.StatusCode = 429;
                    response.Headers["Retry-After"] = Math.Ceiling((_minInterval - (now - last)).TotalSeconds).ToString(CultureInfo.InvariantCulture);
                    return;
                }
                _lastAnswered[account.Token] = now;
            }
            var body = path == "/api/oauth/usage"
                ? new Dictionary<string, object> { { "five_hour", ClaudeWindow(account.ShortUsed, account.ShortResetsAt, now) }, { "seven_day", ClaudeWindow(account.WeeklyUsed, account.WeeklyResetsAt, now) } }
                : new Dictionary<string, object>
                {
                    { "plan_type", account.Plan },
                    { "rate_limit", new Dictionary<string, object> { { "primary_window", CodexWindow(account.ShortUsed, account.ShortResetsAt, now) }, { "secondary_window", CodexWindow(account.WeeklyUsed, account.WeeklyResetsAt, now) } } }
                };
            var bytes = System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        // A window whose reset time has passed restarts with the next message: 0 used, no reset time.
        private static DateTime? ResetTime(string resetsAt, DateTime now)
        {
            if (string.IsNullOrEmpty(resetsAt)) return null;
            var reset = DateTimeOffset.Parse(resetsAt, CultureInfo.InvariantCulture).UtcDateTime;
            return reset > now ? reset : (DateTime?)null;
        }

        private static Dictionary<string, object> CodexWindow(double used, string resetsAt, DateTime now)
        {
            var reset = ResetTime(resetsAt, now);
            var window = new Dictionary<string, object> { { "used_percent", reset.HasValue ? used : 0 } };
            if (!reset.HasValue) return window;
            window["reset_at"] = (long)(reset.Value - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            return window;
        }

        private static Dictionary<string, object> ClaudeWindow(double used, string resetsAt, DateTime now)
        {
            var reset = ResetTime(resetsAt, now);
            return new Dictionary<string, object>
            {
                { "utilization", reset.HasValue ? used : 0 },
                { "resets_at", reset.HasValue ? reset.Value.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'", CultureInfo.InvariantCulture) : null }
            };
        }
    }
}
