namespace ValtaLio.Messages;

/// <summary>
/// A named group of members, created and owned by one of them.
/// </summary>
public sealed record Room(
	string Id,
	string Name,
	List<string> Members,
	string Owner
)
{
	/// <summary>Whether `id` is a room ID (`room-{16 hex chars}`).</summary>
	public static bool ValidId(string id) =>
		id.Length == 21 && id.StartsWith("room-") &&
		id.Substring(5).All(char.IsAsciiHexDigit);
}

/// <summary>
/// A device's acknowledgement of a mail: whether it was delivered, and when it was read.
/// `ReadAt` is null while the mail has not been read.
/// </summary>
public sealed record Receipt(
	string Device,
	bool Delivered,
	long? ReadAt
);
