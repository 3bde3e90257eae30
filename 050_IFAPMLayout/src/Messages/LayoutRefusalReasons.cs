using System;

namespace IF.APM.Layout.Messages
{
    /// <summary>
    /// The layout service's closed refusal vocabulary (v10-DR-S30 (5)): snake-case
    /// codes, disjoint from apm1's.
    /// </summary>
    public static class LayoutRefusalReasons
    {
        /// <summary>The requester did not name a usable reply address.</summary>
        public const string RequestKey = "request_key";

        /// <summary>The request violated its versioned wire contract.</summary>
        public const string RequestMalformed = "request_malformed";

        /// <summary>A published states envelope could not be parsed.</summary>
        public const string StateJson = "state_json";

        /// <summary>Generic faulting state-verification prefix.</summary>
        public const string StateVerify = "state_verify";

        /// <summary>Generic faulting states-reply prefix.</summary>
        public const string ReplyStatesFault = "reply_states_fault";

        /// <summary>
        /// The refused parameter's name is appended when present, for example a ParamName of "Grid"
        /// gives "state_verify.Grid"; without one the bare prefix is returned.
        /// </summary>
        public static string ForVerify(ArgumentException? refusal)
            => refusal?.ParamName is { Length: > 0 } parameter ? $"{StateVerify}.{parameter}" : StateVerify;
    }
}
