/*
 * Masks credentials in log text in three passes: JWT-shaped strings, Bearer headers, and then
 * named fields such as password=... or "code": "...", keeping each field name and separator.
 */
using System.Text.RegularExpressions;

namespace IF.Unity.Authentication.Scripts
{
    /// <summary>Takes tokens, codes and keys out of text before it is logged.</summary>
    public static class SecretRedactor
    {
        private static readonly Regex Jwt = new Regex(@"eyJ[A-Za-z0-9_-]*\.[A-Za-z0-9_-]*\.[A-Za-z0-9_-]*", RegexOptions.Compiled);
        private static readonly Regex Bearer = new Regex(@"(?i)\bBearer\s+[A-Za-z0-9._~+/=-]+", RegexOptions.Compiled);
        private static readonly Regex Named = new Regex(
            @"(?i)\b(access_token|refresh_token|id_token|code_verifier|code|api_key|ticket|client_secret|password)(""?\s*[:=]\s*""?)[^&""\s,;}]+",
            RegexOptions.Compiled);

        public static string Redact(string text)
        {
            // Null and empty text are returned unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            text = Jwt.Replace(text, "[redacted]");
            text = Bearer.Replace(text, "Bearer [redacted]");
            // $1 and $2 keep the name and separator, so access_token=abc&x=1 becomes
            // access_token=[redacted]&x=1.
            return Named.Replace(text, "$1$2[redacted]");
        }
    }
}
