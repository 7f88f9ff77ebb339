/*
 * Immutable event record: required Kind, with every other field defaulting to empty, zero or null.
 */
namespace Jaltalix.Core;

public record BrokerEvent(
    string Kind,
    string Message = "",
    long Received = 0,
    long Sent = 0,
    long Handshake = 0,
    int Routes = 0,
    string? Address = null,
    string? Exit = null,
    string? Stage = null,
    int Count = 0,
    long Milliseconds = 0);
