using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

namespace UsageGlance
{
    /// <summary>
    /// A usage service answered 429. The controller pauses that panel for at least RetryAfter.
    /// </summary>
    internal sealed class RateLimitedException : Exception
    {
        public RateLimitedException(string message, TimeSpan retryAfter) : base(message) { RetryAfter = retryAfter; }
        public TimeSpan RetryAfter { get; private set; }
    }

    /// <summary>
    /// The sign-in file, the request and the failure messages that both readers share. Each
    /// message ends up on the card, so it says what to do next.
    /// </summary>
    internal static class UsageRequest
    {
        // Returns the section of a CLI's sign-in file that holds the access token. A missing file
        // and a missing token mean the same thing to the user: sign in first.
        public static Dictionary<string, object> ReadSignIn(string path, string section, string tokenKey, string signIn)
        {
            var notSignedIn = "No sign-in found: " + signIn + " first.";
            if (!File.Exists(path)) throw new InvalidOperationException(notSignedIn);
            var found = Child(new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>, section);
            if (string.IsNullOrEmpty(Text(found, tokenKey))) throw new InvalidOperationException(notSignedIn);
            return found;
        }

        // GET with the bearer token and one provider-specific header; returns the JSON answer.
        public static Dictionary<string, object> Get(string url, string accessToken, string headerName, string headerValue, string signIn)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;
            request.Headers[headerName] = headerValue;
            try
            {
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                }
            }
            catch (WebException error)
            {
                using (var response = error.Response as HttpWebResponse)
                {
                    // No response at all means the network failed before the service could answer.
                    if (response == null) throw new InvalidOperationException("The usage check failed: " + error.Message);
                    var status = (int)response.StatusCode;
                    if (status == 401 || status == 403) throw new InvalidOperationException("The sign-in has expired: " + signIn + " again.");
                    if (status == 429)
                    {
                        // Retry-After is in seconds here; without it the controller's own backoff applies.
                        int seconds;
                        var retryAfter = int.TryParse(response.Headers["Retry-After"], NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds) ? TimeSpan.FromSeconds(seconds) : TimeSpan.Zero;
                        throw new RateLimitedException("The usage service asked for a pause between checks.", retryAfter);
                    }
                    throw new InvalidOperationException("The usage check failed: HTTP " + status + " " + response.StatusDescription + ".");
                }
            }
        }

        // The environment variable lets tests and hand runs point a reader at the stand-in.
        public static string Url(string variable, string defaultUrl)
        {
            var url = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(url) ? defaultUrl : url;
        }

        // A sign-in folder named by the environment variable, else the CLI's folder in the profile.
        public static string Folder(string variable, string profileFolder)
        {
            var folder = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(folder) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), profileFolder) : folder;
        }

        // The lookups below return null or 0 for missing keys, so an absent window reads as unused.
        public static Dictionary<string, object> Child(Dictionary<string, object> parent, string key) { return Value(parent, key) as Dictionary<string, object>; }

        public static string Text(Dictionary<string, object> parent, string key) { return Value(parent, key) as string; }

        public static double Number(Dictionary<string, object> parent, string key)
        {
            var value = Value(parent, key);
            return value == null ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        public static object Value(Dictionary<string, object> parent, string key)
        {
            object value;
            return parent != null && parent.TryGetValue(key, out value) ? value : null;
        }
    }
}
