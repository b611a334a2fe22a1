/*
 * Internal sealed exception with only a parameterless constructor, carrying no message.
 */
using System;

namespace ObdeNix.AIBridge.Services.Runtime;

internal sealed class DatasourceSyncNoLongerCurrentException : Exception
{
    public DatasourceSyncNoLongerCurrentException()
    {
    }
}
