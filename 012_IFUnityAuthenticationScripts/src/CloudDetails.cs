using System;
using IF.Auth.Abstractions;

namespace IF.Unity.Authentication.Scripts
{
    /// <summary>
    /// A cloud the user signs in to: its API and web app addresses, and how to build its token
    /// provider for a challenge handler and a redirect address.
    /// </summary>
    public class CloudDetails
    {
        public string Name { get; set; }
        public string AuthenticationScheme { get; set; }
        public string ApiUrl { get; set; }
        public string AppUrl { get; set; }
        public Func<IAuthChallengeHandler, string, IAccessTokenProvider> CreateTokenProvider { get; set; }
    }
}
