namespace pelvelia.Infrastructure;

internal sealed record ReleaseFile(string RelativePath, long Size, string Sha1);

/// <summary>
/// list.txt of a release: one file a line, "relative/path|size in bytes|SHA-1 in hex"; blank lines are skipped.
/// </summary>
internal static class ReleaseManifest
{
    public static IReadOnlyList<ReleaseFile> Parse(string text)
    {
        var files = new List<ReleaseFile>();
        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0) continue;
            var parts = trimmed.Split('|');
            if (parts.Length != 3 || string.IsNullOrWhiteSpace(parts[0])
                || !long.TryParse(parts[1], out var size) || size < 0
                || parts[2].Length != 40 || !parts[2].All(Uri.IsHexDigit))
                throw new InvalidDataException("Línea inválida en list.txt: " + trimmed);
            files.Add(new ReleaseFile(parts[0], size, parts[2]));
        }
        return files;
    }
}
