/*
 * Carries one Driver reply (ok flag, named fields, body lines, optional hex) with lookups that
 * return null for absent keys and a conversion into DriverError.
 */
namespace CyroTo.Tray.Rpc;

public sealed class DslReply
{
    public string Tag { get; init; } = "";
    public required bool Ok { get; init; }
    public IReadOnlyDictionary<string, string> Fields { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<string> Body { get; init; } = Array.Empty<string>();
    public string? Hex { get; init; }
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";

    public string? Field(string key) => Fields.TryGetValue(key, out var v) ? v : null;

    /// <summary>A body line written <c>key&lt;space&gt;remainder</c>; returns the remainder.</summary>
    public string? BodyValue(string key)
    {
        var line = Body.FirstOrDefault(l => l.StartsWith(key + " ", StringComparison.Ordinal));
        // The first matching line wins; for key "id", the line "id 42 x" yields "42 x".
        return line == null ? null : line[(key.Length + 1)..];
    }

    public DriverError AsError() => new(Code, Message);
}
