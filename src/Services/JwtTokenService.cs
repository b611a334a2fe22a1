/*
 * Issues HS256-signed JWTs for users and records each one in the token store. A bearer header is
 * accepted only if its exact token string is among the store's active tokens and the token's user
 * still exists and is enabled. Acceptance rests on that stored list, not on decoding or re-signing
 * the JWT.
 */
using Newtonsoft.Json;
using ObdeNix.AIBridge.Configurations;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObdeNix.AIBridge.Services;

public sealed class JwtTokenService
{
    private static JwtTokenService? _instance;

    private JwtTokenService()
    {
    }

    public static JwtTokenService Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new JwtTokenService();
            }
            return _instance;
        }
    }

    /// <summary>
    /// The expiry is the creation time plus the configured lifetime in hours. For example, 24 hours
    /// from 10:00 gives 10:00 the next day. One Guid serves as both the store id and the jti claim,
    /// and the token is stored before it is returned.
    /// </summary>
    public JwtTokenInfo CreateToken(UserInfo user)
    {
        JwtTokenSetting tokenSetting = JwtTokenSetting.Instance;
        DateTimeOffset createdAt = DateTimeOffset.Now;
        DateTimeOffset expiresAt = createdAt.AddHours(tokenSetting.Setting.TokenLifetimeHours);
        string id = Guid.NewGuid().ToString();
        string jwt = CreateJwt(user, id, createdAt, expiresAt, tokenSetting.Setting.SigningKey);
        JwtTokenInfo token = new JwtTokenInfo
        {
            Id = id,
            Username = user.Username,
            Jwt = jwt,
            CreatedAt = createdAt,
            ExpiresAt = expiresAt
        };

        tokenSetting.AddToken(token);
        return token;
    }

    /// <summary>
    /// On every failure, user stays null and errorMessage explains why. The prefix check ignores
    /// case but needs the trailing space. The token compares ordinally and so does the username.
    /// </summary>
    public bool TryValidateBearerToken(string? authorizationHeader, out UserInfo? user, out string errorMessage)
    {
        user = null;
        errorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(authorizationHeader) || !authorizationHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = "Bearer token is required.";
            return false;
        }

        // Cuts off the seven-character "Bearer " prefix and trims surrounding whitespace from the
        // token.
        string jwt = authorizationHeader["Bearer ".Length..].Trim();
        JwtTokenInfo? activeToken = JwtTokenSetting.Instance.GetActiveTokens()
            .FirstOrDefault(token => string.Equals(token.Jwt, jwt, StringComparison.Ordinal));
        if (activeToken == null)
        {
            errorMessage = "Bearer token is invalid, expired or revoked.";
            return false;
        }

        // A token whose user has since been disabled or removed is rejected even though it is
        // still active in the store.
        user = UserSetting.Instance.Setting.Users
            .FirstOrDefault(item => item.IsEnabled && string.Equals(item.Username, activeToken.Username, StringComparison.Ordinal));
        if (user == null)
        {
            errorMessage = "Bearer token user is disabled or does not exist.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Base64url-encodes the header JSON and the payload JSON, with iat and exp in Unix seconds.
    /// The signature covers the text "header.payload", and the three parts are joined with dots.
    /// </summary>
    private static string CreateJwt(UserInfo user, string tokenId, DateTimeOffset createdAt, DateTimeOffset expiresAt, string signingKey)
    {
        var header = new { alg = "HS256", typ = "JWT" };
        var payload = new
        {
            sub = user.Username,
            name = user.Name,
            jti = tokenId,
            iat = createdAt.ToUnixTimeSeconds(),
            exp = expiresAt.ToUnixTimeSeconds()
        };

        string encodedHeader = Base64UrlEncode(JsonConvert.SerializeObject(header));
        string encodedPayload = Base64UrlEncode(JsonConvert.SerializeObject(payload));
        string unsignedToken = encodedHeader + "." + encodedPayload;
        string signature = Sign(unsignedToken, signingKey);
        return unsignedToken + "." + signature;
    }

    /// <summary>
    /// Computes HMAC-SHA256 over the UTF-8 bytes of the value, keyed with the UTF-8 bytes of the
    /// signing key.
    /// </summary>
    private static string Sign(string value, string signingKey)
    {
        byte[] keyBytes = Encoding.UTF8.GetBytes(signingKey);
        byte[] valueBytes = Encoding.UTF8.GetBytes(value);
        using HMACSHA256 hmac = new HMACSHA256(keyBytes);
        byte[] hash = hmac.ComputeHash(valueBytes);
        return Base64UrlEncode(hash);
    }

    private static string Base64UrlEncode(string value)
    {
        return Base64UrlEncode(Encoding.UTF8.GetBytes(value));
    }

    /// <summary>
    /// Turns standard Base64 into the URL-safe form used by JWTs. For example, "ab+/cd==" becomes
    /// "ab-_cd".
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
