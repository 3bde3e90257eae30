// Stand-in for the user's web browser (the system browser Application.OpenURL opens, and the page an embedded web
// view shows): an OAuth authorize address is answered as a user who signs in would - the sign-in form is sent with the
// user's name and password, and the redirect followed to the app's loopback listener. Other addresses are only shown.
// The user: settings STANDIN_BROWSER_USER / STANDIN_BROWSER_PASSWORD, default alice / alice; no user = nobody signs in.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.StandIn
{
    public static class Browser
    {
        public static string UserName { get; set; } = Environment.GetEnvironmentVariable("STANDIN_BROWSER_USER") ?? "alice";
        public static string Password { get; set; } = Environment.GetEnvironmentVariable("STANDIN_BROWSER_PASSWORD") ?? "alice";

        /// <summary>Opens the address; a sign-in runs in the background (the caller may be the listener waiting on it).</summary>
        public static void Open(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || !uri.Query.Contains("response_type=code") || string.IsNullOrEmpty(UserName))
                return;
            string user = UserName, password = Password;
            _ = Task.Run(async () =>
            {
                try { Console.WriteLine("[Browser] " + await SignInAsync(uri, user, password)); }
                catch (Exception ex) { Console.WriteLine("[Browser] sign-in failed: " + ex.Message); }
            });
        }

        private static async Task<string> SignInAsync(Uri authorize, string user, string password)
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
            using var answer = await http.PostAsync(authorize, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["username"] = user, ["password"] = password, ["action"] = "signin"
            }));
            if (answer.Headers.Location is not { } next)
                return $"the sign-in page did not let {user} in ({(int)answer.StatusCode})";
            using var landed = await http.GetAsync(next.IsAbsoluteUri ? next : new Uri(authorize, next));
            return $"signed in as {user}; {next.GetLeftPart(UriPartial.Path)} answered {(int)landed.StatusCode}";
        }
    }
}
