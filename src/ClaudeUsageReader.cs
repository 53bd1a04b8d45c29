/*
 * Reads Claude usage by taking the access token from .credentials.json in the folder that
 * UsageRequest.Folder picks from CLAUDE_CONFIG_DIR or .claude, then asking the usage URL, which
 * USAGE_GLANCE_CLAUDE_URL can replace. The five_hour and seven_day windows of the answer fill a
 * UsageReading. The plan comes from the sign-in file, not from the answer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UsageGlance
{
    /// <summary>
    /// Reads the Claude 5-hour and weekly usage with Claude Code's own sign-in.
    /// </summary>
    internal static class ClaudeUsageReader
    {
        /// <summary>
        /// Passed to every UsageRequest call that can fail, so the error tells the user how to sign
        /// in again; the tests expect it when the credentials file is missing.
        /// </summary>
        private const string SignIn = "sign in with Claude Code (claude, then /login)";

        public static UsageReading Read()
        {
            var path = Path.Combine(UsageRequest.Folder("CLAUDE_CONFIG_DIR", ".claude"), ".credentials.json");
            var oauth = UsageRequest.ReadSignIn(path, "claudeAiOauth", "accessToken", SignIn);
            var answer = UsageRequest.Get(UsageRequest.Url("USAGE_GLANCE_CLAUDE_URL", "https://api.anthropic.com/api/oauth/usage"),
                UsageRequest.Text(oauth, "accessToken"), "anthropic-beta", "oauth-2025-04-20", SignIn);
            var fiveHour = UsageRequest.Child(answer, "five_hour");
            var sevenDay = UsageRequest.Child(answer, "seven_day");
            return new UsageReading
            {
                ShortUsed = UsageRequest.Number(fiveHour, "utilization"),
                WeeklyUsed = UsageRequest.Number(sevenDay, "utilization"),
                ShortReset = ResetsAt(fiveHour),
                WeeklyReset = ResetsAt(sevenDay),
                Account = UsageRequest.Text(oauth, "subscriptionType")
            };
        }

        // resets_at is ISO 8601 with an offset; null means the window has not started yet.
        private static DateTime? ResetsAt(Dictionary<string, object> window)
        {
            var value = UsageRequest.Text(window, "resets_at");
            // An answer ending in +00:00, read on a machine at UTC+2, comes back two hours later
            // on the clock, because the offset is applied before converting to local time.
            return value == null ? (DateTime?)null : DateTimeOffset.Parse(value, CultureInfo.InvariantCulture).LocalDateTime;
        }
    }
}
