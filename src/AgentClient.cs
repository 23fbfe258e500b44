using System.Text.Json.Serialization;

namespace BridgeTray;

/// <summary>
/// Serialized by member name, so the lowercase names are the wire values and must not be renamed.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
enum AgentState { connecting, connected, enrolled, disconnected }

/// <summary>Model lifecycle phase as reported by the agent.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
enum ModelPhase { absent, checking, downloading, ready, failed }
