using System;

namespace IF.APM.Identity;

/// <summary>
/// Who a span serves as: a service, optionally in a namespace, optionally one instance of it. Equal
/// by value. The canonical string is <c>[namespace/]service[@instance]</c>, with <c>%</c>, <c>/</c>
/// and <c>@</c> inside a part written as <c>%25</c>, <c>%2F</c> and <c>%40</c>, so it parses back.
/// </summary>
public sealed class ServiceIdentity : IEquatable<ServiceIdentity>
{
    public ServiceIdentity(string service, string? instance = null, string? @namespace = null)
    {
        Service = Text.Require(service, nameof(service));
        Instance = Text.IsBlank(instance) ? null : instance;
        Namespace = Text.IsBlank(@namespace) ? null : @namespace;
    }

    public string Service { get; }
    public string? Instance { get; }
    public string? Namespace { get; }
    public IdentityLevel Level => Instance == null ? IdentityLevel.Service : IdentityLevel.Instance;

    /// <summary>The same identity at service grain (no instance).</summary>
    public ServiceIdentity ForService() => Instance == null ? this : new ServiceIdentity(Service, null, Namespace);

    public string ToCanonicalString()
        => (Namespace == null ? "" : Escape(Namespace) + "/") + Escape(Service) + (Instance == null ? "" : "@" + Escape(Instance));

    public static bool TryParse(string? text, out ServiceIdentity? identity)
    {
        identity = null;
        if (Text.IsBlank(text)) return false;
        var rest = text!;
        string? ns = null, instance = null;
        var slash = rest.IndexOf('/');
        if (slash >= 0) { ns = rest.Substring(0, slash); rest = rest.Substring(slash + 1); }
        var at = rest.IndexOf('@');
        if (at >= 0) { instance = rest.Substring(at + 1); rest = rest.Substring(0, at); }
        // Every part present must be non-blank and free of further separators.
        if (Text.IsBlank(rest) || ns != null && Text.IsBlank(ns) || instance != null && (Text.IsBlank(instance) || instance.Contains('@') || instance.Contains('/')))
            return false;
        identity = new ServiceIdentity(Unescape(rest), instance == null ? null : Unescape(instance), ns == null ? null : Unescape(ns));
        return true;
    }

    public bool Equals(ServiceIdentity? other) => other is not null
        && string.Equals(Service, other.Service, StringComparison.Ordinal)
        && string.Equals(Instance, other.Instance, StringComparison.Ordinal)
        && string.Equals(Namespace, other.Namespace, StringComparison.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as ServiceIdentity);

    public override int GetHashCode() => HashCode.Combine(Service, Instance, Namespace);

    public static bool operator ==(ServiceIdentity? left, ServiceIdentity? right) => left is null ? right is null : left.Equals(right);

    public static bool operator !=(ServiceIdentity? left, ServiceIdentity? right) => !(left == right);

    public override string ToString() => ToCanonicalString();

    private static string Escape(string part) => part.Replace("%", "%25").Replace("/", "%2F").Replace("@", "%40");

    private static string Unescape(string part) => part.Replace("%2F", "/").Replace("%40", "@").Replace("%25", "%");
}
