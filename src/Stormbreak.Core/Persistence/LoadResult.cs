namespace Stormbreak.Core.Persistence;

/// Outcome of loading a document: the document in use, how it was obtained, and a
/// message for the player when something had to be repaired or protected.
public sealed record LoadResult<T>(T Document, LoadStatus Status, string Message = null);
