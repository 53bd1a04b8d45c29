/*
 * Runs both readers against a UsageServer on a free local port. The constructor writes an accounts
 * file into a fresh temporary folder, starts the server, and points the four environment variables
 * at that folder and server. Each test then writes the sign-in file its reader looks for and
 * checks the reading or the exception. xUnit builds a new instance for each test, so each test
 * gets its own folder, server and rate-limit history, and Dispose removes them.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UsageGlance.Stubs;
using Xunit;

namespace UsageGlance.Tests
{
    /// <summary>
    /// Both readers against the usage stand-in. One class, so its tests run one at a time: the
    /// readers take their folders and URLs from process-wide environment variables.
    /// </summary>
    public sealed class UsageReaderTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "usage-glance-" + Guid.NewGuid().ToString("N"));
        private readonly UsageServer _server;
        /// <summary>
        /// Whole-second resets survive the trip as Unix seconds, so the exact equality asserts
        /// hold; with leftover ticks the Codex reset would come back a fraction of a second early.
        /// </summary>
        private readonly DateTime _shortReset = Whole(DateTime.UtcNow.AddHours(2));
        private readonly DateTime _weeklyReset = Whole(DateTime.UtcNow.AddDays(3));

        public UsageReaderTests()
        {
            Directory.CreateDirectory(_folder);
            // InvariantCulture inside Account keeps 37.6 written as 37.6. The Claude account's
            // short reset is already a minute past, so the server reports that window as
            // restarted.
            File.WriteAllText(Path.Combine(_folder, "accounts.json"), "[" +
                Account("codex-token", "plus", 37.6, _shortReset, 12, _weeklyReset) + "," +
                Account("claude-token", "max", 64.2, DateTime.UtcNow.AddMinutes(-1), 41, _weeklyReset) + "]");
            // Stopping the probe frees the port the system just handed out, so the server can take
            // it.
            var port = FreePort();
            // The 30-second minimum between answers per token is what CodexFailuresSayWhatToDo
            // relies on.
            _server = new UsageServer(port, Path.Combine(_folder, "accounts.json"), TimeSpan.FromSeconds(30));
            _server.Start();
            Environment.SetEnvironmentVariable("CODEX_HOME", _folder);
            Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", _folder);
            // These paths are the only two the server answers; any other path gets 404.
            Environment.SetEnvironmentVariable("USAGE_GLANCE_CODEX_URL", "http://127.0.0.1:" + port + "/backend-api/wham/usage");
            Environment.SetEnvironmentVariable("USAGE_GLANCE_CLAUDE_URL", "http://127.0.0.1:" + port + "/api/oauth/usage");
        }

        public void Dispose()
        {
            // The server is stopped first, because it reads accounts.json in the folder on every
            // request.
            _server.Stop();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void CodexReadsTheAccountsUsageWithLocalResetTimes()
        {
            WriteCodexSignIn("codex-token");
            var reading = CodexUsageReader.Read();
            Assert.Equal(37.6, reading.ShortUsed);
            Assert.Equal(12, reading.WeeklyUsed);
            Assert.Equal("plus", reading.Account);
            // The server sends _shortReset as Unix seconds, and the reader turns them into local
            // time, so both sides compare in local time.
            Assert.Equal(_shortReset.ToLocalTime(), reading.ShortReset);
            Assert.Equal(DateTimeKind.Local, reading.ShortReset.Value.Kind);
            Assert.Equal(_weeklyReset.ToLocalTime(), reading.WeeklyReset);
        }

        [Fact]
        public void CodexFailuresSayWhatToDo()
        {
            // A second check within the stand-in's 30 seconds is rate limited, with the time left.
            WriteCodexSignIn("codex-token");
            CodexUsageReader.Read();
            // The first Read within the same test took the token's slot. The server answers 429
            // with Retry-After rounded up from the time left, so 30 minus the few seconds between
            // the calls falls inside the range.
            var limited = Assert.Throws<RateLimitedException>(() => CodexUsageReader.Read());
            Assert.InRange(limited.RetryAfter, TimeSpan.FromSeconds(25), TimeSpan.FromSeconds(30));

            // The server looks up the token before the rate check, so this answers 401 and not
            // 429, and the reader turns it into the expired sign-in message.
            WriteCodexSignIn("unknown-token");
            Assert.Contains("sign-in has expired", Assert.Throws<InvalidOperationException>(() => CodexUsageReader.Read()).Message);

            // With no auth.json, the reader fails before any request, and its message carries the
            // Codex SignIn text.
            File.Delete(Path.Combine(_folder, "auth.json"));
            Assert.Contains("codex login", Assert.Throws<InvalidOperationException>(() => CodexUsageReader.Read()).Message);
        }

        [Fact]
        public void ClaudeReadsTheAccountsUsageAndAPassedWindowRestarts()
        {
            // No .credentials.json has been written yet, so the reader fails before sending
            // anything.
            Assert.Contains("Claude Code", Assert.Throws<InvalidOperationException>(() => ClaudeUsageReader.Read()).Message);

            File.WriteAllText(Path.Combine(_folder, ".credentials.json"), "{\"claudeAiOauth\":{\"accessToken\":\"claude-token\",\"subscriptionType\":\"max\"}}");
            var reading = ClaudeUsageReader.Read();
            // The 5-hour window's reset time has passed, so it starts again with the next message.
            Assert.Equal(0, reading.ShortUsed);
            Assert.Null(reading.ShortReset);
            Assert.Equal(41, reading.WeeklyUsed);
            Assert.Equal(_weeklyReset.ToLocalTime(), reading.WeeklyReset);
            Assert.Equal("max", reading.Account);
        }

        private void WriteCodexSignIn(string token)
        {
            // The server never reads the ChatGPT-Account-Id header, so a fixed account id is
            // enough.
            File.WriteAllText(Path.Combine(_folder, "auth.json"), "{\"tokens\":{\"access_token\":\"" + token + "\",\"account_id\":\"account-1\"}}");
        }

        /// <summary>
        /// Builds one JSON object by hand. Doubled braces are literal braces in string.Format, and
        /// the o format writes each reset as an ISO 8601 round-trip string that the server parses
        /// back.
        /// </summary>
        private static string Account(string token, string plan, double shortUsed, DateTime shortReset, double weeklyUsed, DateTime weeklyReset)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{{\"Token\":\"{0}\",\"Plan\":\"{1}\",\"ShortUsed\":{2},\"ShortResetsAt\":\"{3:o}\",\"WeeklyUsed\":{4},\"WeeklyResetsAt\":\"{5:o}\"}}",
                token, plan, shortUsed, shortReset, weeklyUsed, weeklyReset);
        }

        // Codex reset times travel as whole Unix seconds.
        private static DateTime Whole(DateTime time) { return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc); }

        private static int FreePort()
        {
            // Port 0 asks the system for any free loopback port, and the bound endpoint then shows
            // which one was given.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
