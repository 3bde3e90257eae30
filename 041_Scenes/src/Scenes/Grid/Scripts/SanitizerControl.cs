/*
 * Rewrites the attributes of spans and logs in place so that demo deployments show no real host
 * names, URLs, operation names or other raw values. Each Sanitize overload returns at once unless
 * the preferences have DemoMode on. Otherwise it rewrites the resource host name and partition
 * key, then visits every attribute key: known keys get a prefixed hash-code label or a SHA-256
 * Base64 digest, and any other key gets the placeholder. The same input always yields the same
 * label within a run, so matching values still group together after masking.
 */
using System;
using System.Linq;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scripts
{
    /// <summary>
    /// Sanitizes telemetry around demo deployments
    /// </summary>
    public class SanitizerControl : StrictMonoBehaviour
    {
        /// <summary>
        /// Result of SanitizeWithHashCode for null, empty or whitespace input, so a missing
        /// database name becomes "if-db0".
        /// </summary>
        public const string Zero = "0";
        /// <summary>
        /// Result of SanitizeWithBase64Encoding for blank input, and the value written for every
        /// attribute key the switch does not list.
        /// </summary>
        public const string UnexpectedRawValuePlaceHolder = "###";

        /// <summary>
        /// Read on each Sanitize call, so switching DemoMode takes effect without enabling this
        /// component again.
        /// </summary>
        private PreferencesManagerControl _preferencesManager;

        protected override void OnEnable()
        {
            base.OnEnable();

            _preferencesManager = this.GetSingleInstanceComponent<PreferencesManagerControl>(true, true);
        }

        /// <summary>
        /// Turns the string hash into a non-negative decimal label: a hash of -1234 gives "1234".
        /// Math.Abs throws OverflowException when the hash is int.MinValue; inside Sanitize that
        /// exception is caught and logged.
        /// </summary>
        private string SanitizeWithHashCode(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? Zero
                : Math.Abs(value.GetHashCode()).ToString();
        }

        /// <summary>
        /// Returns the Base64 form of a SHA-256 digest of the text, which cannot be decoded back;
        /// empty input becomes the placeholder.
        /// </summary>
        private string SanitizeWithBase64Encoding(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return UnexpectedRawValuePlaceHolder;

            // The using block disposes the hash instance once the digest has been computed.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return System.Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value)));
            }
        }

        /// <summary>
        /// All five helpers share one pattern, a fixed prefix plus the hash label: a hash of 1234
        /// gives "if-e1234".
        /// </summary>
        public string SanitizeEnvironment(string environment) => $"if-e{SanitizeWithHashCode(environment)}";

        public string SanitizeGrid(string environment) => $"if-g{SanitizeWithHashCode(environment)}";

        public string SanitizeHub(string environment) => $"if-h{SanitizeWithHashCode(environment)}.demo.myquavavo.example";

        /// <summary>
        /// Uses the same "if-g" prefix as SanitizeGrid and SanitizeInstanceId, so one input gives
        /// the same string from all three.
        /// </summary>
        public string SanitizeMachineName(string environment) => $"if-g{SanitizeWithHashCode(environment)}";

        public string SanitizeInstanceId(string environment) => $"if-g{SanitizeWithHashCode(environment)}";

        public void Sanitize(Span message)
        {
            // Requires the preferences to be loaded. This check sits outside the try, so an
            // exception raised here reaches the caller and is not logged.
            if (!_preferencesManager.Value.DemoMode)
                return;

            try
            {
                if (message.ResourceAttributes != null)
                {
                    if (message.ResourceAttributes.ContainsKey("host.name"))
                    {
                        // A null host name gives "if-g0".
                        message.ResourceAttributes["host.name"] = SanitizeMachineName(message.ResourceAttributes["host.name"]?.ToString());
                    }

                    if (message.ResourceAttributes.ContainsKey("if.partition_key"))
                    {
                        // Every demo record is given the same partition value, the string form of
                        // Guid.Empty.
                        message.ResourceAttributes["if.partition_key"] = Guid.Empty.ToString();
                    }
                }

                // Resource attributes have already been handled, so returning here leaves only the
                // span attributes untouched.
                if (message.Attributes == null || message.Attributes.Count == 0)
                {
                    return;
                }

                // Loops over a copy of the keys, so the dictionary is never being enumerated while
                // its values are written back.
                foreach (var key in message.Attributes.Keys.ToList())
                {
                    // A null value becomes a null string, which the helpers map to "0" or "###".
                    var value = message.Attributes[key]?.ToString();

                    switch (key)
                    {
                        case "if.display_name":
                            {
                                message.Attributes[key] = SanitizeWithBase64Encoding(value);
                                break;
                            }
                        case "if.operation_name":
                            {
                                // Blank input gives "if-op###".
                                message.Attributes[key] = $"if-op{SanitizeWithBase64Encoding(value)}";
                                break;
                            }
                        case "http.host":
                            {
                                message.Attributes[key] = $"if-app{SanitizeWithHashCode(value)}.demo.myquavavo.example";
                                break;
                            }
                        case "http.url":
                            {
                                // The host part uses the hash label and the path part uses the
                                // digest of the whole URL, so two URLs on the same host still get
                                // different host labels.
                                message.Attributes[key] = $"https://app{SanitizeWithHashCode(value)}.demo.myquavavo.example/{SanitizeWithBase64Encoding(value)}";
                                break;
                            }
                        case "http.route":
                            {
                                // The doubled braces escape the interpolation, so the stored value
                                // is the literal "/{demo-route}".
                                message.Attributes[key] = $"/{{demo-route}}";
                                break;
                            }
                        case "http.path":
                            {
                                message.Attributes[key] = $"/{SanitizeWithBase64Encoding(value)}";
                                break;
                            }
                        case "db.name":
                            {
                                message.Attributes[key] = $"if-db{SanitizeWithHashCode(value)}";
                                break;
                            }
                        case "net.peer.name":
                        case "peer.service":
                            {
                                message.Attributes[key] = $"if-dep{SanitizeWithHashCode(value)}.demo.myquavavo.example";
                                break;
                            }
                        // Any key not listed above keeps its key but loses its value, so new
                        // attributes are masked by default.
                        default:
                            {
                                message.Attributes[key] = UnexpectedRawValuePlaceHolder;
                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed. Attributes rewritten before the failure
                // keep their new values, and the remaining ones keep their raw values.
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Follows the same steps as the Span overload. It has no db.name case, so a db.name
        /// attribute on a log falls to the default and becomes the placeholder.
        /// </summary>
        public void Sanitize(Log message)
        {
            if (!_preferencesManager.Value.DemoMode)
                return;

            try
            {
                if (message.ResourceAttributes != null)
                {
                    if (message.ResourceAttributes.ContainsKey("host.name"))
                    {
                        message.ResourceAttributes["host.name"] = SanitizeMachineName(message.ResourceAttributes["host.name"]?.ToString());
                    }

                    if (message.ResourceAttributes.ContainsKey("if.partition_key"))
                    {
                        message.ResourceAttributes["if.partition_key"] = Guid.Empty.ToString();
                    }
                }

                if (message.Attributes == null || message.Attributes.Count == 0)
                {
                    return;
                }

                foreach (var key in message.Attributes.Keys.ToList())
                {
                    var value = message.Attributes[key]?.ToString();

                    switch (key)
                    {
                        case "if.display_name":
                            {
                                message.Attributes[key] = SanitizeWithBase64Encoding(value);
                                break;
                            }
                        case "if.operation_name":
                            {
                                message.Attributes[key] = $"if-op{SanitizeWithBase64Encoding(value)}";
                                break;
                            }
                        case "http.host":
                            {
                                message.Attributes[key] = $"if-app{SanitizeWithHashCode(value)}.demo.myquavavo.example";
                                break;
                            }
                        case "http.url":
                            {
                                message.Attributes[key] = $"https://app{SanitizeWithHashCode(value)}.demo.myquavavo.example/{SanitizeWithBase64Encoding(value)}";
                                break;
                            }
                        case "http.route":
                            {
                                message.Attributes[key] = $"/{{demo-route}}";
                                break;
                            }
                        case "http.path":
                            {
                                message.Attributes[key] = $"/{SanitizeWithBase64Encoding(value)}";
                                break;
                            }
                        case "net.peer.name":
                        case "peer.service":
                            {
                                message.Attributes[key] = $"if-dep{SanitizeWithHashCode(value)}.demo.myquavavo.example";
                                break;
                            }
                        default:
                            {
                                message.Attributes[key] = UnexpectedRawValuePlaceHolder;
                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
    } // SanitizerControl
} // Scenes.Grid.Scripts
