using System.IO.Compression;
using System.Xml.Linq;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>An e-book. Each chapter in reading order is read with the
/// chapter reader. Books whose text is locked with copy protection (DRM)
/// are refused.</summary>
public static class EpubImporter
{
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";

    // Algorithms that only scramble a font far enough that nothing can be
    // picked out of it; anything else is DRM and is not read.
    private static readonly string[] FontObfuscation =
        ["http://www.idpf.org/2008/embedding", "http://ns.adobe.com/pdf/enc#RC"];

    public static ImportResult Import(string path, ImportOptions options)
    {
        var name = Path.GetFileName(path);
        using var pkg = ImportHelpers.OpenPackage(path, "an e-book");

        // The container names the root file of the book.
        var rootFile = ImportHelpers.LoadXml(pkg, "META-INF/container.xml", name).Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "rootfile")
            ?.Attribute("full-path")?.Value;
        if (rootFile is null)
            throw new InvalidDataException(
                name + " cannot be read: it does not say where the book's contents are. "
                + "The file is damaged or is not an e-book.");
        var package = ImportHelpers.LoadXml(pkg, rootFile, name);

        // Locked text: every cipher is DRM except the nulls that only
        // scramble a font enough to keep it from being lifted out.
        var encryption = ImportHelpers.LoadXml(pkg, "META-INF/encryption.xml", null);
        // A missing or rootless encryption file means nothing is locked. A method with no
        // Algorithm counts as DRM, because "" is not in the allowed list.
        if (encryption?.Root is not null &&
            encryption.Descendants().Where(e => e.Name.LocalName == "EncryptionMethod")
                .Any(m => Array.IndexOf(FontObfuscation, (string?)m.Attribute("Algorithm") ?? "") < 0))
            throw new NotSupportedException(
                name + " is locked with copy protection, so its text cannot be read. "
                + "Use a copy of the book without protection.");

        var title = ImportHelpers.NullIfBlank(
            package.Descendants(Dc + "title").FirstOrDefault()?.Value);

        // Ids are compared ordinally. A repeated id keeps the last item, and hrefs are resolved
        // against the root file's location.
        var manifest = new Dictionary<string, (string Href, string Type)>(StringComparer.Ordinal);
        foreach (var item in package.Descendants().Where(e => e.Name.LocalName == "item"))
        {
            var id = (string?)item.Attribute("id");
            var href = (string?)item.Attribute("href");
            if (id is not null && href is not null)
                manifest[id] = (ImportHelpers.ResolvePart(rootFile, href),
                    (string?)item.Attribute("media-type") ?? "");
        }

        var writer = new MarkupWriter();
        var notices = new List<string>();
        // One builder serves every chapter, so pictures are counted across the whole book and
        // warned about once in Finish.
        var reader = new HtmlImporter.Builder(writer);
        var chapters = 0;
        foreach (var itemRef in package.Descendants().Where(e => e.Name.LocalName == "itemref"))
        {
            if ((string?)itemRef.Attribute("linear") == "no") continue;   // endnotes, page lists
            var id = (string?)itemRef.Attribute("idref");
            if (id is null || !manifest.TryGetValue(id, out var spine)) continue;
            // "html" matches both application/xhtml+xml and text/html, so stylesheets, images and
            // fonts in the spine are passed over.
            if (!spine.Type.Contains("html", StringComparison.OrdinalIgnoreCase)) continue;
            var entry = ImportHelpers.Entry(pkg, spine.Href);
            // A spine item whose file is not in the package is skipped without a notice.
            if (entry is null) continue;
            using var s = entry.Open();
            using var mem = new MemoryStream();
            s.CopyTo(mem);
            reader.Append(HtmlImporter.Decode(mem.ToArray()));
            chapters++;
        }
        reader.Finish(notices);
        // Finish runs first, so a picture warning comes before this one.
        if (chapters == 0)
            notices.Add("The e-book has no chapters to read.");

        return new ImportResult(writer.ToString(), title ?? ScriptImporter.TitleOf(path),
            "E-book", notices);
    }
}
