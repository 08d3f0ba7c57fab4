using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>What the importers share: opening packages and their parts, and the small wordings and values every format needs.</summary>
internal static class ImportHelpers
{
    private static readonly XNamespace Rels = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";

    /// <summary>
    /// Registering the code-page provider lets Encoding.GetEncoding return Windows code pages on
    /// .NET; without it, CodePage gives null for most of them. The static constructor runs before
    /// any member of this class is used.
    /// </summary>
    static ImportHelpers() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>A file opened for reading while another program (Word) still has it open.</summary>
    public static FileStream OpenShared(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    /// <summary>
    /// File.ReadAllBytes opens with FileShare.Read, which fails while another program holds the
    /// file open for writing. This goes through OpenShared instead.
    /// </summary>
    public static byte[] ReadAllBytesShared(string path)
    {
        using var stream = OpenShared(path);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>A zip package; a file that is not one is refused, saying what it should have been.</summary>
    public static ZipArchive OpenPackage(string path, string what)
    {
        // On success the stream is not disposed here: the ZipArchive takes it over and closes it
        // when the archive is disposed. On failure nothing owns it, so it is disposed before
        // rethrowing.
        var stream = OpenShared(path);
        try
        {
            return new ZipArchive(stream, ZipArchiveMode.Read);
        }
        catch (InvalidDataException ex)
        {
            stream.Dispose();
            throw new InvalidDataException($"{Path.GetFileName(path)} cannot be read: it is not {what}, or it is damaged.", ex);
        }
    }

    /// <summary>A part of a package by its path, matched without regard to case when the exact one is not there.</summary>
    public static ZipArchiveEntry? Entry(ZipArchive zip, string part)
    {
        // Zip entry names carry no leading slash, but part names taken from references may start
        // with one.
        part = part.TrimStart('/');
        // An exact match is tried first. The case-insensitive fallback takes the first entry in
        // archive order when several differ only in case.
        return zip.GetEntry(part)
            ?? zip.Entries.FirstOrDefault(e => e.FullName.Equals(part, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A part as XML. With a file name, a part that is missing or damaged is refused naming the file; without one, a
    /// missing or damaged part is null.</summary>
    [return: NotNullIfNotNull(nameof(fileName))]
    public static XDocument? LoadXml(ZipArchive zip, string part, string? fileName)
    {
        var entry = Entry(zip, part);
        if (entry is null)
        {
            return fileName is null ? null
                : throw new InvalidDataException($"{fileName} cannot be read: its part {part} is missing. The file is damaged.");
        }
        try
        {
            using var stream = entry.Open();
            return XDocument.Load(stream, LoadOptions.PreserveWhitespace);
        }
        catch (Exception ex) when (ex is XmlException or InvalidDataException)
        {
            return fileName is null ? null
                : throw new InvalidDataException($"{fileName} cannot be read: its part {part} is damaged.", ex);
        }
    }

    /// <summary>A reference from one part to another, as the path of the part it names.</summary>
    public static string ResolvePart(string fromPart, string href)
    {
        // An href is a URI: its fragment is dropped and its escapes are decoded, so "a%20b.xml#x"
        // gives "a b.xml".
        href = Uri.UnescapeDataString(href.Split('#')[0]);
        if (href.StartsWith('/')) return href.TrimStart('/');
        var folder = fromPart.Contains('/') ? fromPart[..fromPart.LastIndexOf('/')] : "";
        var parts = new List<string>(folder.Split('/', StringSplitOptions.RemoveEmptyEntries));
        foreach (var piece in href.Split('/'))
        {
            // A ".." above the package root is dropped rather than refused. From
            // "word/document.xml", "../media/a.png" gives "media/a.png", and so does
            // "../../media/a.png".
            if (piece == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (piece is not ("." or "")) parts.Add(piece);
        }
        return string.Join('/', parts);
    }

    /// <summary>The relationships of a part (of the package itself for ""): each one's type and the part it points to.</summary>
    public static List<(string Type, string Target)> ReadRels(ZipArchive zip, string part)
    {
        var slash = part.LastIndexOf('/');
        // "word/document.xml" gives "word/_rels/document.xml.rels"; "" gives "_rels/.rels".
        var relsPart = slash < 0 ? $"_rels/{part}.rels" : $"{part[..slash]}/_rels/{part[(slash + 1)..]}.rels";
        var doc = LoadXml(zip, relsPart, null);
        // External targets are skipped because they name no part. A missing or damaged .rels part
        // gives an empty list.
        return doc?.Root?.Elements(Rels + "Relationship")
            .Where(r => (string?)r.Attribute("TargetMode") != "External" && r.Attribute("Target") is not null)
            .Select(r => ((string?)r.Attribute("Type") ?? "", ResolvePart(part, (string)r.Attribute("Target")!)))
            .ToList() ?? [];
    }

    /// <summary>The part the first relationship of a type points to; the type is matched by its ending, e.g. "/styles".</summary>
    public static string? RelTarget(List<(string Type, string Target)> rels, string typeEnding) =>
        rels.Where(r => r.Type.EndsWith(typeEnding, StringComparison.OrdinalIgnoreCase)).Select(r => r.Target).FirstOrDefault();

    /// <summary>The title an Office package gives itself in its core properties.</summary>
    public static string? CoreTitle(ZipArchive zip)
    {
        // The conventional path is used when the package relationships name no core properties.
        var part = RelTarget(ReadRels(zip, ""), "/core-properties") ?? "docProps/core.xml";
        return NullIfBlank(LoadXml(zip, part, null)?.Descendants(Dc + "title").FirstOrDefault()?.Value);
    }

    /// <summary>The text with its white space collapsed, or null when nothing is left.</summary>
    public static string? NullIfBlank(string? text) => text is null || Collapse(text) is not { Length: > 0 } t ? null : t;

    /// <summary>Runs of white space as one space, none at the ends.</summary>
    public static string Collapse(string text) =>
        string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>"NAME: ", the label the markup reads as the speaker of a line.</summary>
    public static string SpeakerLabel(string name) => Collapse(name).ToUpperInvariant() + ": ";

    /// <summary>"3", "3 and 5", "2, 3 and 5".</summary>
    public static string JoinNumbers(IEnumerable<int> numbers)
    {
        var list = numbers.Select(n => n.ToString(CultureInfo.InvariantCulture)).ToList();
        // [5] gives "5", [3, 5] gives "3 and 5", [2, 3, 5] gives "2, 3 and 5", and an empty list
        // gives "".
        return list.Count < 2 ? string.Concat(list) : string.Join(", ", list.Take(list.Count - 1)) + " and " + list[^1];
    }

    /// <summary>Adds "1 picture was left out." or "2 pictures were left out." when anything was counted.</summary>
    public static void WarnCount(List<string> warnings, int count, string one, string many, string what)
    {
        // A count of zero or less adds nothing.
        if (count == 1) warnings.Add($"1 {one} was {what}.");
        else if (count > 1) warnings.Add($"{count} {many} were {what}.");
    }

    /// <summary>The encoding of a Windows code page, or null when there is none by that number.</summary>
    public static Encoding? CodePage(int page)
    {
        try
        {
            return Encoding.GetEncoding(page);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>"#RRGGBB".</summary>
    public static string RgbColor(int red, int green, int blue) =>
        $"#{Math.Clamp(red, 0, 255):X2}{Math.Clamp(green, 0, 255):X2}{Math.Clamp(blue, 0, 255):X2}";

    /// <summary>A six-digit hex colour as "#RRGGBB"; null for "auto" or anything else.</summary>
    public static string? HexColor(string? hex)
    {
        hex = hex?.TrimStart('#');
        // "auto" fails the length check. TryParse rejects any non-hex digit. "#ff8000" and
        // "ff8000" both give "#FF8000".
        return hex is { Length: 6 } && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)
            ? "#" + hex.ToUpperInvariant() : null;
    }
}
