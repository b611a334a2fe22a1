namespace ObdeNix.AIBridge.Services;

/// <summary>
/// JSON body of a sign-in request to /user/auth.
/// </summary>
public sealed record UserAuthRequest(string? Username, string? Password);
