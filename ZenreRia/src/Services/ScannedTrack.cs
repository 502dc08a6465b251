/*
 * Immutable result of reading one audio file's tags and duration.
 */
namespace ZenreRia.Services;

public sealed record ScannedTrack(string FilePath, string Title, string Artist, string Album, int DurationMs);
