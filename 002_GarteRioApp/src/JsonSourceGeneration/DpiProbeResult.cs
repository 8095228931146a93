/*
 * Immutable record holding a probe's label, code and likely-blocked flag.
 */
namespace JsonSourceGeneration;

internal sealed record DpiProbeResult(string Label, string Code, bool LikelyBlocked);
