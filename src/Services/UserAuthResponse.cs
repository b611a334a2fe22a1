namespace ObdeNix.AIBridge.Services;

/// <summary>
/// Bearer token issued by /user/auth, with when it was made and when it stops being accepted.
/// </summary>
public sealed record UserAuthResponse(string Token, string TokenType, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt);
