/*
 * Declares an immutable record that carries a single error message.
 */
namespace ObdeNix.AIBridge.Services;

public sealed record AuthErrorResponse(string Message);
