/*
 * Enums for a runtime intent kind and chat response progress stages.
 */
namespace ObdeNix.AIBridge.Services.Runtime;

public enum RuntimeIntentType
{
    Count,
}

public enum AiChatProgressStage
{
    RequestPrepared,
    ResponseHeadersReceived,
    FirstTokenReceived,
}
