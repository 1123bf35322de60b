namespace Syvenia.Core;

/// <summary>One candidate drive. <see cref="Label"/> is the volume label.</summary>
public sealed record DriveChoice(string Drive, string Label, long Free, long Size);
