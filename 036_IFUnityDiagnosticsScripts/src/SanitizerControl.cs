using System;
using System.Linq;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Engine.Scripts;
using IF.Unity.Preferences.Scripts;
using UnityEngine;

namespace IF.Unity.Diagnostics.Scripts
{
	public class SanitizerControl : StrictMonoBehaviour
	{
		public const string Zero = "0";
		public const string UnexpectedRawValuePlaceHolder = "###";

		private PreferencesManagerControl _preferencesManager;

		protected override void OnEnable()
		{
			base.OnEnable();
			// Sanitize reads this field, so it depends on the component having been enabled at
			// least once.
			_preferencesManager = this.GetSingleInstanceComponent<PreferencesManagerControl>(true, true);
		}

		/// <summary>
		/// Blank input gives "0"; otherwise the absolute value of the string's hash code, so within
		/// one process equal inputs give equal digits and equal sanitized names, e.g. "if-e"
		/// followed by those digits.
		/// </summary>
		private string SanitizeWithHashCode(string value)
		{
			return string.IsNullOrWhiteSpace(value)
				? Zero
				: Math.Abs(value.GetHashCode()).ToString();
		}

		/// <summary>
		/// Blank input becomes the placeholder; other input gives the Base64 form of its SHA-256
		/// digest, which cannot be decoded back.
		/// </summary>
		private string SanitizeWithBase64Encoding(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return UnexpectedRawValuePlaceHolder;

			// A SHA-256 digest is 32 bytes, which Base64 writes as 44 characters ending in one
			// '=', so these values have a fixed length whatever the input length.
			using (var sha = System.Security.Cryptography.SHA256.Create())
			{
				return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value)));
			}
		}

		public string SanitizeEnvironment(string environment)
		{
			return "if-e" + SanitizeWithHashCode(environment);
		}

		public string SanitizeGrid(string environment)
		{
			return "if-g" + SanitizeWithHashCode(environment);
		}

		public string SanitizeHub(string environment)
		{
			return "if-h" + SanitizeWithHashCode(environment) + ".demo.myquavavo.example";
		}

		public string SanitizeMachineName(string environment)
		{
			return "if-g" + SanitizeWithHashCode(environment);
		}

		public string SanitizeInstanceId(string environment)
		{
			return "if-g" + SanitizeWithHashCode(environment);
		}

		public void Sanitize(Span message)
		{
			// The preference is read on every call, so switching demo mode affects the next
			// message without re-enabling the component.
			if (!_preferencesManager.Value.DemoMode)
			{
				return;
			}

			try
			{
				if (message.ResourceAttributes != null)
				{
					if (message.ResourceAttributes.ContainsKey("host.name"))
					{
						message.ResourceAttributes["host.name"] =
							SanitizeMachineName(message.ResourceAttributes["host.name"]?.ToString());
					}

					if (message.ResourceAttributes.ContainsKey("if.partition_key"))
					{
						// Stores a Guid value rather than a string, so readers that call ToString
						// on it get the Guid's text form.
						message.ResourceAttributes["if.partition_key"] = Guid.Empty;
					}
				}

				if (message.Attributes == null || message.Attributes.Count == 0)
				{
					return;
				}

				// The keys are copied first because assigning through the indexer while
				// enumerating Keys would invalidate the enumerator.
				var keys = message.Attributes.Keys.ToList();
				foreach (var key in keys)
				{
					// A null value stays null here; the helpers then turn it into "0" or the
					// placeholder.
					var value = message.Attributes[key]?.ToString();

					switch (key)
					{
						case "if.display_name":
							message.Attributes[key] = SanitizeWithBase64Encoding(value);
							break;
						case "if.operation_name":
							message.Attributes[key] = "if-op" + SanitizeWithBase64Encoding(value);
							break;
						case "http.host":
							// Only the host part is built from a hash code; the rest of the
							// address is a fixed suffix.
							message.Attributes[key] = "if-app" + SanitizeWithHashCode(value) +
							                          ".demo.myquavavo.example";
							break;
						case "http.url":
							// The URL is rewritten as a hashed host followed by the digest of the
							// whole original URL as its path.
							message.Attributes[key] = "https://app" + SanitizeWithHashCode(value) +
							                          ".demo.myquavavo.example/" +
							                          SanitizeWithBase64Encoding(value);
							break;
						case "http.route":
							message.Attributes[key] = "/{demo-route}";
							break;
						case "http.path":
							message.Attributes[key] = "/" + SanitizeWithBase64Encoding(value);
							break;
						case "db.name":
							message.Attributes[key] = "if-db" + SanitizeWithHashCode(value);
							break;
						case "net.peer.name":
						case "peer.service":
							message.Attributes[key] = "if-dep" + SanitizeWithHashCode(value) +
							                          ".demo.myquavavo.example";
							break;
						default:
							// Keys not named above lose their value entirely, so attribute kinds
							// with no case of their own show only the placeholder.
							message.Attributes[key] = UnexpectedRawValuePlaceHolder;
							break;
					}
				}
			}
			catch (Exception ex)
			{
				// Keys already rewritten keep their new values and the remaining keys keep their
				// originals, so a failure can leave a message partly sanitized.
				Debug.LogException(ex);
			}
		}

		/// <summary>
		/// Follows the same steps as the Span overload, except that it has no db.name case, so a
		/// db.name attribute on a log falls to the placeholder.
		/// </summary>
		public void Sanitize(Log message)
		{
			if (!_preferencesManager.Value.DemoMode)
			{
				return;
			}

			try
			{
				if (message.ResourceAttributes != null)
				{
					if (message.ResourceAttributes.ContainsKey("host.name"))
					{
						message.ResourceAttributes["host.name"] =
							SanitizeMachineName(message.ResourceAttributes["host.name"]?.ToString());
					}

					if (message.ResourceAttributes.ContainsKey("if.partition_key"))
					{
						message.ResourceAttributes["if.partition_key"] = Guid.Empty;
					}
				}

				if (message.Attributes == null || message.Attributes.Count == 0)
				{
					return;
				}

				var keys = message.Attributes.Keys.ToList();
				foreach (var key in keys)
				{
					var value = message.Attributes[key]?.ToString();

					switch (key)
					{
						case "if.display_name":
							message.Attributes[key] = SanitizeWithBase64Encoding(value);
							break;
						case "if.operation_name":
							message.Attributes[key] = "if-op" + SanitizeWithBase64Encoding(value);
							break;
						case "http.host":
							message.Attributes[key] = "if-app" + SanitizeWithHashCode(value) +
							                          ".demo.myquavavo.example";
							break;
						case "http.url":
							message.Attributes[key] = "https://app" + SanitizeWithHashCode(value) +
							                          ".demo.myquavavo.example/" +
							                          SanitizeWithBase64Encoding(value);
							break;
						case "http.route":
							message.Attributes[key] = "/{demo-route}";
							break;
						case "http.path":
							message.Attributes[key] = "/" + SanitizeWithBase64Encoding(value);
							break;
						case "net.peer.name":
						case "peer.service":
							message.Attributes[key] = "if-dep" + SanitizeWithHashCode(value) +
							                          ".demo.myquavavo.example";
							break;
						default:
							message.Attributes[key] = UnexpectedRawValuePlaceHolder;
							break;
					}
				}
			}
			catch (Exception ex)
			{
				Debug.LogException(ex);
			}
		}
	}
}
