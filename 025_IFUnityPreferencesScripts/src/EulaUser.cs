using System;

namespace IF.Unity.Preferences.Scripts
{
    using Environment = System.Environment;

    /// <summary>
    /// Who is acting, as far as the agreement's record is concerned:
    /// a signed-in identity where one is given, otherwise the
    /// operating-system account that pressed Accept.
    /// </summary>
    public sealed class EulaUser
    {
        public const string SignedIn = "signed-in";
        public const string Local = "local";

        private EulaUser(string name, string source, string machine)
        {
            Name = name;
            Source = source;
            Machine = machine;
        }

        /// <summary>
        /// Who, in the form worth storing: <c>DOMAIN\user</c> where a
        /// domain other than the machine name is present, because two
        /// different people can share a username across domains.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Where the identity came from: <see cref="SignedIn"/> when a
        /// signed-in identity supplied it, or <see cref="Local"/> when
        /// only the operating system could name the account.
        /// </summary>
        public string Source { get; }

        public string Machine { get; }

        /// <summary>
        /// Pure resolution, so that no Unity runtime is needed to verify
        /// it. A signed-in identity wins. Empty and null are "not
        /// available", not a name to store.
        /// </summary>
        public static EulaUser Resolve(string signedInIdentity, string osUserName, string osUserDomain, string machineName)
        {
            // Machine is always non-empty: "unknown" stands in when none is given.
            string machine = string.IsNullOrWhiteSpace(machineName) ? "unknown" : machineName.Trim();

            // A signed-in identity wins even when OS details are present; it is stored trimmed and
            // without a domain.
            if (!string.IsNullOrWhiteSpace(signedInIdentity))
            {
                return new EulaUser(signedInIdentity.Trim(), SignedIn, machine);
            }

            // Example: user " alice ", domain "CORP", machine "PC1" gives "CORP\alice"; domain
            // "PC1" gives "alice", since a domain equal to the machine name adds nothing.
            string user = string.IsNullOrWhiteSpace(osUserName) ? "unknown" : osUserName.Trim();
            string domain = osUserDomain?.Trim();
            // The domain match with the machine ignores case; an empty or whitespace domain is
            // dropped.
            string name = string.IsNullOrEmpty(domain)
                || string.Equals(domain, machine, StringComparison.OrdinalIgnoreCase)
                    ? user
                    : domain + "\\" + user;

            return new EulaUser(name, Local, machine);
        }

        /// <summary>
        /// Each environment read is guarded separately, so one failing read becomes "not available"
        /// without losing the others.
        /// </summary>
        public static EulaUser FromEnvironment(string signedInIdentity = null)
        {
            return Resolve(
                signedInIdentity,
                Read(() => Environment.UserName),
                Read(() => Environment.UserDomainName),
                Read(() => Environment.MachineName));
        }

        /// <summary>
        /// An environment that forbids these reads may throw rather than
        /// return nothing, which would otherwise take the whole
        /// resolution down with it.
        /// </summary>
        private static string Read(Func<string> read)
        {
            try
            {
                return read();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public override string ToString()
        {
            return Name + " (" + Source + ") on " + Machine;
        }
    }
}
