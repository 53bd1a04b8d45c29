/*
 * Reads ChatGPT (Codex) usage by taking the access token and account id from auth.json in the
 * folder picked from CODEX_HOME or .codex. Both go with the request, the id as a
 * ChatGPT-Account-Id header. The answer nests two windows under rate_limit, primary for the short
 * one and secondary for the weekly one, and it carries the plan as plan_type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UsageGlance
{
    /// <summary>
    /// Reads the ChatGPT (Codex) 5-hour and weekly usage with the Codex CLI's own sign-in.
    /// </summary>
    internal static class CodexUsageReader
    {
        private const string SignIn = "sign in with the Codex CLI (codex login)";

        public static UsageReading Read()
        {
            var path = Path.Combine(UsageRequest.Folder("CODEX_HOME", ".codex"), "auth.json");
            var tokens = UsageRequest.ReadSignIn(path, "tokens", "access_token", SignIn);
            var answer = UsageRequest.Get(UsageRequest.Url("USAGE_GLANCE_CODEX_URL", "https://chatgpt.com/backend-api/wham/usage"),
                UsageRequest.Text(tokens, "access_token"), "ChatGPT-Account-Id", UsageRequest.Text(tokens, "account_id"), SignIn);
            var limits = UsageRequest.Child(answer, "rate_limit");
            var primary = UsageRequest.Child(limits, "primary_window");
            var secondary = UsageRequest.Child(limits, "secondary_window");
            return new UsageReading
            {
                ShortUsed = UsageRequest.Number(primary, "used_percent"),
                WeeklyUsed = UsageRequest.Number(secondary, "used_percent"),
                ShortReset = ResetAt(primary),
                WeeklyReset = ResetAt(secondary),
                Account = UsageRequest.Text(answer, "plan_type")
            };
        }

        // reset_at is Unix seconds; a window without one has not started yet.
        private static DateTime? ResetAt(Dictionary<string, object> window)
        {
            var value = UsageRequest.Value(window, "reset_at");
            // Convert.ToInt64 accepts whichever numeric type the parsed JSON value has. A value of
            // 90 means 90 seconds after the Unix epoch, given back in the machine's local time.
            return value == null ? (DateTime?)null : DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(value, CultureInfo.InvariantCulture)).LocalDateTime;
        }
    }
}
