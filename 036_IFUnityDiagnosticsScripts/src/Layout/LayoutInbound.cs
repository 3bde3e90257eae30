/*
 * Screens and decodes layout messages that arrive on a queue. Classify sorts a routing key into
 * reply, record or state traffic. CheckBody walks a JSON body against size, node-count, id-length
 * and coordinate limits before any decoding. TryDecode then turns an object body into a typed
 * message with a serializer that reads no type metadata. A decode failure leaves its exception
 * type name in a per-thread field, and LayoutReceiveCounters keeps tallies, with digest failures
 * and doubts summed as security events.
 */
namespace IF.Unity.Diagnostics.Scripts.Layout
{
    public static class LayoutInbound
    {
        /// <summary>
        /// Thread-static, so each thread sees only its own last failure. TryDecode sets it on an
        /// exception but never clears it on success, so it is only meaningful straight after a
        /// false return.
        /// </summary>
        [System.ThreadStaticAttribute]
        public static string LastDecodeFailureType;
        private const string RecordPrefix = "layout.record.";
        private const string StatePrefix = "layout.state.";

        /// <summary>
        /// Settings may be null. Whatever they say about type names is overridden here, and
        /// metadata properties such as $type are ignored, so a body cannot choose the .NET type
        /// being created.
        /// </summary>
        public static Newtonsoft.Json.JsonSerializer SafeSerializer(Newtonsoft.Json.JsonSerializerSettings settings)
        {
            var serializer = Newtonsoft.Json.JsonSerializer.Create(settings ?? new Newtonsoft.Json.JsonSerializerSettings());
            serializer.TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None;
            serializer.MetadataPropertyHandling = Newtonsoft.Json.MetadataPropertyHandling.Ignore;
            return serializer;
        }

        public static string RecordKey(System.Guid grid) => IF.APM.Layout.Messages.LayoutNames.RecordKey(grid);

        public static string StateKey(System.Guid grid) => IF.APM.Layout.Messages.LayoutNames.StateKey(grid);

        public static string[] GridKeys(System.Guid grid) => new[] { RecordKey(grid), StateKey(grid) };

        /// <summary>
        /// The reply key is tested before the prefixes, so a reply key that starts with a record or
        /// state prefix still counts as Reply. A null reply key skips that test. All matching is
        /// ordinal and case-sensitive.
        /// </summary>
        public static LayoutInboundKind Classify(string routingKey, string replyRoutingKey)
        {
            if (string.IsNullOrEmpty(routingKey))
            {
                return LayoutInboundKind.Unknown;
            }
            if (replyRoutingKey != null && string.Equals(routingKey, replyRoutingKey, System.StringComparison.Ordinal))
            {
                return LayoutInboundKind.Reply;
            }
            if (routingKey.StartsWith(RecordPrefix, System.StringComparison.Ordinal))
            {
                return LayoutInboundKind.Record;
            }
            if (routingKey.StartsWith(StatePrefix, System.StringComparison.Ordinal))
            {
                return LayoutInboundKind.State;
            }
            return LayoutInboundKind.Unknown;
        }

        /// <summary>
        /// Walks the tree with an explicit stack instead of recursion, so deep nesting cannot
        /// overflow the call stack, and returns the first violation it meets. Size is an estimate:
        /// property names and string values count their length, and every other scalar counts 8.
        /// For {"Id":"abc","Up":5} the total is 2+8+2+3 = 15. A null body passes.
        /// </summary>
        public static LayoutBodyCheck CheckBody(Newtonsoft.Json.Linq.JToken body, int maxChars = 4194304, int maxNodes = 2000, int maxIdLength = 256)
        {
            if (body == null)
            {
                return LayoutBodyCheck.Ok;
            }
            long chars = 0L;
            var pending = new System.Collections.Generic.Stack<Newtonsoft.Json.Linq.JToken>();
            pending.Push(body);
            while (pending.Count > 0)
            {
                var token = pending.Pop();
                if (token is Newtonsoft.Json.Linq.JProperty property)
                {
                    chars += property.Name.Length;
                    // Only string values under the listed id names are length-checked; a long
                    // string in any other property passes this test.
                    if (property.Value is Newtonsoft.Json.Linq.JValue idValue
                        && idValue.Type == Newtonsoft.Json.Linq.JTokenType.String
                        && IsIdProperty(property.Name)
                        && ((string)idValue.Value)?.Length > maxIdLength)
                    {
                        return LayoutBodyCheck.IdTooLong;
                    }
                    // Any scalar under East, North or Up must come out as a finite number within
                    // 1.024e8. A JSON null, a boolean or a non-numeric string there fails the
                    // whole body.
                    if (property.Value is Newtonsoft.Json.Linq.JValue coordinate
                        && IsCoordinate(property.Name)
                        && !WithinCoordinateBound(coordinate))
                    {
                        return LayoutBodyCheck.PositionOutOfBounds;
                    }
                    if (property.Value is Newtonsoft.Json.Linq.JArray array
                        && array.Count > maxNodes
                        && (string.Equals(property.Name, "Nodes", System.StringComparison.OrdinalIgnoreCase)
                            || string.Equals(property.Name, "Positions", System.StringComparison.OrdinalIgnoreCase)))
                    {
                        return LayoutBodyCheck.TooManyNodes;
                    }
                    // A property's checks run before its value is pushed, so the value's own
                    // scalars are counted on a later pop.
                    pending.Push(property.Value);
                }
                else if (token is Newtonsoft.Json.Linq.JContainer container)
                {
                    foreach (var child in container.Children())
                    {
                        pending.Push(child);
                    }
                }
                else if (token is Newtonsoft.Json.Linq.JValue value)
                {
                    chars += value.Type == Newtonsoft.Json.Linq.JTokenType.String
                        ? ((string)value.Value)?.Length ?? 0
                        : 8;
                }
                // Checked after every token, so an oversized body stops early instead of being
                // walked in full.
                if (chars > maxChars)
                {
                    return LayoutBodyCheck.TooLarge;
                }
            }
            return LayoutBodyCheck.Ok;
        }

        private static bool IsIdProperty(string name) =>
            string.Equals(name, "Id", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "NodeId", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Subject", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "From", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "To", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Caller", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Callee", System.StringComparison.OrdinalIgnoreCase);

        private static bool IsCoordinate(string name) =>
            string.Equals(name, "East", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "North", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Up", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Integers and floats convert directly, and strings parse with the invariant culture, so
        /// "1e3" is 1000 and "1,5" fails. Every other token type is out of bounds. NaN and infinity
        /// are rejected even though the string parse accepts "NaN" and "Infinity".
        /// </summary>
        private static bool WithinCoordinateBound(Newtonsoft.Json.Linq.JValue value)
        {
            double number;
            switch (value.Type)
            {
                case Newtonsoft.Json.Linq.JTokenType.Integer:
                case Newtonsoft.Json.Linq.JTokenType.Float:
                    try
                    {
                        number = System.Convert.ToDouble(value.Value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch (System.Exception)
                    {
                        return false;
                    }
                    break;
                case Newtonsoft.Json.Linq.JTokenType.String:
                    if (!double.TryParse((string)value.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number))
                    {
                        return false;
                    }
                    break;
                default:
                    return false;
            }
            return !double.IsNaN(number) && !double.IsInfinity(number) && System.Math.Abs(number) <= 1.024e8;
        }

        /// <summary>
        /// Only a JSON object is accepted. Cancellation is rethrown so it is not swallowed as a bad
        /// message, and any other exception records its type name and returns false. A body that
        /// deserializes to null also returns false but leaves LastDecodeFailureType untouched.
        /// </summary>
        public static bool TryDecode<T>(Newtonsoft.Json.Linq.JToken body, Newtonsoft.Json.JsonSerializerSettings settings, out T message) where T : class
        {
            message = default(T);
            if (body == null || body.Type != Newtonsoft.Json.Linq.JTokenType.Object)
            {
                return false;
            }
            try
            {
                message = body.ToObject<T>(SafeSerializer(settings));
                return message != null;
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                LastDecodeFailureType = ex.GetType().Name;
                message = default(T);
                return false;
            }
        }
    }
    /// <summary>
    /// Setters are internal, so only this assembly advances the tallies; SecurityEvents is
    /// computed, not stored.
    /// </summary>
    public sealed class LayoutReceiveCounters
    {
        public long IgnoredByFlag { get; internal set; }
        public long Malformed { get; internal set; }
        public long WrongGrid { get; internal set; }
        public long BeyondDisplayBound { get; internal set; }
        public long DigestFailures { get; internal set; }
        public long Doubts { get; internal set; }
        public long Stale { get; internal set; }
        public long Duplicates { get; internal set; }
        public long NotForThisHolder { get; internal set; }
        public long OverLaunchBound { get; internal set; }
        public long UnsolicitedReplies { get; internal set; }
        public long Accepted { get; internal set; }
        public long StatesTooFarAhead { get; internal set; }
        public long StatesRefused { get; internal set; }
        public long StatesOverLimit { get; internal set; }
        public long SecurityEvents => DigestFailures + Doubts;
    }
}
