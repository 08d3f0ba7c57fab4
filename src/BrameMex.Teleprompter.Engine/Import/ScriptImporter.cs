using System.Text;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>What every importer shares about files as a whole: the title a file gets when it names none, and how plain text is decoded.</summary>
public static class ScriptImporter
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>The file's name without its extension.</summary>
    public static string TitleOf(string path) => Path.GetFileNameWithoutExtension(path);

    /// <summary>Text in the encoding its byte-order mark names; without one, UTF-8 when the bytes are valid UTF-8, else Windows-1252.</summary>
    public static string DecodeText(byte[] bytes)
    {
        // The UTF-32 little-endian mark begins with the UTF-16 one (FF FE), so it must be tested
        // first.
        Encoding? bom = bytes switch
        {
            [0xEF, 0xBB, 0xBF, ..] => Encoding.UTF8,
            [0xFF, 0xFE, 0, 0, ..] => Encoding.UTF32,
            [0, 0, 0xFE, 0xFF, ..] => new UTF32Encoding(true, true),
            [0xFF, 0xFE, ..] => Encoding.Unicode,
            [0xFE, 0xFF, ..] => Encoding.BigEndianUnicode,
            _ => null,
        };
        if (bom is not null)
        {
            // GetString would keep the mark as a U+FEFF character, so the preamble's bytes are
            // skipped.
            var preamble = bom.GetPreamble().Length;
            return bom.GetString(bytes, preamble, bytes.Length - preamble);
        }
        try
        {
            // The strict decoder throws on any invalid sequence instead of substituting, and that
            // throw is what selects the 1252 fallback.
            return StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return ImportHelpers.CodePage(1252)!.GetString(bytes);
        }
    }
}
