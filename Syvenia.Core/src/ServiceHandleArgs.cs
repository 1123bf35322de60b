namespace Syvenia.Core;

/// <summary>Arguments for <see cref="IndexerHost.AddSharedFolderAsync"/>.</summary>
public sealed record AddShareArgs(string Path, ShareVisibility Visibility);

/// <summary>Arguments for <see cref="IndexerHost.SetShareVisibilityAsync"/>.</summary>
public sealed record SetShareVisibilityArgs(string ShareId, ShareVisibility Visibility);
