// What a teleprompter program does with the engine: import a document, compile its markup, time it, and follow a reading.
//   import FILE                 the markup, title, format and warnings the importer gives
//   parse FILE                  blocks, sections with words and reading time, slides, spoken words
//   follow SCRIPT --text "..."  follow typed lines (each one final); --wav FILE a recording; --mic [N] a microphone
//                               [--commands "scratch that=Scratch;hold on=VoiceHold;go on=VoiceResume"] [--grammar] [--check]
//   mics                        the microphones
using BrameMex.Teleprompter.Engine.Import;
using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.Engine.Timing;
using BrameMex.Teleprompter.Engine.Voice;

// The argument after the first occurrence of name, or "" when the name is missing or comes last;
// "follow s.txt --mic" gives "" for --mic, so the default device is used.
string Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? "";

ImportResult Import(string path)
{
    var options = new ImportOptions();
    // The extension is compared in lower case, so ".DOCX" is imported as Word; any other
    // extension, or none, is read as native script text with its title from the file name.
    return Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".docx" => DocxImporter.Import(path, options),
        ".doc" => LegacyWordImporter.Import(path, options),
        ".odt" => OdtImporter.Import(path, options),
        ".odp" => OdpImporter.Import(path, options),
        ".epub" => EpubImporter.Import(path, options),
        ".fountain" => FountainImporter.Import(path, options),
        ".rtf" => RtfImporter.Import(path, options),
        ".csv" or ".tsv" => CsvImporter.Import(path, options),
        ".pdf" => PdfImporter.Import(path, options),
        _ => new ImportResult(File.ReadAllText(path), ScriptImporter.TitleOf(path), "Script", []) { IsNative = true },
    };
}

// Only the four exception types below print "Error:" and exit with 1; any other exception
// propagates.
try
{
    switch (args.FirstOrDefault())
    {
        case "import":
        {
            var result = Import(args[1]);
            Console.WriteLine($"Title: {result.Title}\nFormat: {result.Format}");
            foreach (var warning in result.Warnings) Console.WriteLine($"Warning: {warning}");
            Console.WriteLine("---- markup ----\n" + result.Markup);
            break;
        }
        case "parse":
        {
            var doc = MarkupParser.Parse(Import(args[1]).Markup);
            foreach (var block in doc.Blocks) Console.WriteLine($"[{block.Index}] slide {block.Slide}{(block.Speaker is null ? "" : $" {block.Speaker}")}: {block.Kind}{(block.Level > 0 ? block.Level : "")}: {string.Join(" | ", block.Runs)}");
            foreach (var (section, words, seconds) in ReadingTime.Sections(doc, ReadingTime.DefaultWpm, 2))
                Console.WriteLine($"Section \"{section.Title}\": {words} words, {ReadingTime.Clock(seconds)}");
            Console.WriteLine($"Slides: {doc.SlideCount}\nSpoken words: {doc.SpokenWords}");
            Console.WriteLine($"Reading time: {ReadingTime.Clock(ReadingTime.Seconds(doc.SpokenWords, ReadingTime.DefaultWpm, ReadingTime.PauseSeconds(doc, 2)))}");
            break;
        }
        case "mics":
            var mics = Microphones.List();
            for (var i = 0; i < mics.Count; i++) Console.WriteLine($"{i}: {mics[i]}");
            break;
        case "follow":
            await Follow();
            break;
        default:
            Console.WriteLine("usage: import FILE | parse FILE | follow SCRIPT (--text \"...\" | --wav FILE | --mic [N]) | mics");
            break;
    }
}
catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or InvalidOperationException)
{
    Console.WriteLine("Error: " + ex.Message);
    return 1;
}
return 0;

async Task Follow()
{
    var doc = MarkupParser.Parse(Import(args[1]).Markup);
    // Pairs split on ';', then phrase and action on '='; a pair without '=' gets an empty action,
    // so "hold on" becomes ("hold on", "").
    var commands = Option("--commands") is { Length: > 0 } list
        ? new VoiceCommands(list.Split(';').Select(p => p.Split('=')).Select(p => new KeyValuePair<string, string>(p[0], p.ElementAtOrDefault(1) ?? "")))
        : null;
    var options = new VoiceOptions { RestrictToScript = args.Contains("--grammar"), CheckTake = args.Contains("--check"), Commands = commands };
    using var follower = new VoiceFollower();
    follower.SetScript(doc.Words, -1);
    follower.Moved += word => Console.WriteLine($"Moved {word} {doc.Words[word].Text}");
    follower.Command += (command, word) => Console.WriteLine($"Command {command.Action} \"{command.Words}\" at {word}");
    follower.Failed += reason => Console.WriteLine("Failed: " + reason);
    if (args.Contains("--text"))
    {
        follower.StartText(options);
        // Each typed line counts as one final result, in order.
        foreach (var line in Option("--text").Split('\n')) follower.Inject(line, final: true);
    }
    else if (args.Contains("--wav"))
    {
        await follower.FeedFile(Option("--wav"), realTime: false, options);
    }
    else
    {
        // With no number after --mic, or no --mic at all, -1 is passed.
        follower.Start(int.TryParse(Option("--mic"), out var device) ? device : -1, options);
        Console.WriteLine($"Listening on {follower.Source}; Enter stops.");
        Console.ReadLine();
    }
    // Stop runs for every source before LastHeard and Position are read.
    follower.Stop();
    Console.WriteLine($"Heard: {follower.LastHeard}\nPosition: {follower.Position}");
    // The take is printed only with --check; the heard form shows only where it differs from the
    // script word's normal form.
    if (options.CheckTake)
        foreach (var (word, i) in follower.Take.Words.Select((w, i) => (w, i)))
            Console.WriteLine($"{i} {word.Ref.Text}: {word.Verdict}{(word.Heard is { } heard && heard != word.Ref.Norm ? $" (heard {heard})" : "")}");
}
