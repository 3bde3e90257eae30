using System;
using IF.Unity.Engine.Scripts;
using Microsoft.Extensions.Logging;
using System.IdentityModel.Tokens.Jwt;
using System.Security;
using UnityEngine;

namespace IF.Unity.Authentication.Scripts;

/// <summary>
/// Holds the current access token as a parsed JWT; the signature is not validated here.
/// </summary>
public class TokenStorageControl : StrictMonoBehaviour
{
    private JwtSecurityToken? _jwtToken = null;
    private ILogger? _logger;

    public string? AccessToken
    {
        get
        {
            return _jwtToken?.RawData;
        }
        set
        {
            // Null or empty clears the token, which makes IsValid false and ExpiresWithin true.
            if (string.IsNullOrEmpty(value))
            {
                this._jwtToken = null;
                return;
            }

            JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();

            // Check if the token format is JWT
            if (handler.CanReadToken(value))
            {
                _jwtToken = handler.ReadJwtToken(value);
            }
            else
            {
                // A non-JWT value throws and leaves the previous token in place.
                throw new SecurityException("Invalid JWT token format.");
            }
        }
    }

    public bool IsValid
    {
        get
        {
            // ValidTo is UTC, so it is compared with UtcNow.
            var validTo = _jwtToken?.ValidTo;
            DateTime now = DateTime.UtcNow;
            return validTo.HasValue && validTo.Value > now;
        }
    }

    public DateTime? ValidTo
    {
        get { return _jwtToken?.ValidTo; }
    }

    protected override void Awake()
    {
        base.Awake();
        _logger = this.GetLogger<TokenStorageControl>();
    }

    /// <summary>
    /// Check if JWT token expiration is near. This method uses the ValidTo property.
    /// </summary>
    /// <param name="timespan">TimeSpan value</param>
    /// <returns>True if token expires soon</returns>
    public bool ExpiresWithin(TimeSpan timespan)
    {
        // No token is treated as already expiring, so callers renew.
        if (_jwtToken == null)
        {
            return true;
        }
        // An expired token gives a negative span, so it reports true for any non-negative
        // timespan.
        return _jwtToken.ValidTo - DateTime.UtcNow < timespan;
    }

    /// <summary>
    /// Forces token renewal on next update
    /// </summary>
    public void Invalidate()
    {
        AccessToken = string.Empty;
    }
}
