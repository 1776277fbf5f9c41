/*
 * Defines IPC messages that are serialized polymorphically, with a "type" property carrying each
 * variant's tag, such as "hello" or "state".
 */
using System.Text.Json.Serialization;

namespace SavePoint.Core;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(AgentHello), "hello")]
[JsonDerivedType(typeof(AgentSample), "sample")]
[JsonDerivedType(typeof(AgentExtensionRequest), "extension_request")]
[JsonDerivedType(typeof(ServiceState), "state")]
public abstract record IpcMessage;

public sealed record AgentHello(string UserName, int SessionId) : IpcMessage;
/// <summary>
/// ProcessId defaults to 0 and Url to null when omitted.
/// </summary>
public sealed record AgentSample(DateTimeOffset At, string ExeName, string WindowTitle, int ProcessId = 0, string? Url = null) : IpcMessage;
