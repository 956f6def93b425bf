// Stand-in for the compiler host, which loads language layers, compiles their C against its rb_* runtime
// and is not in this repository: it does the host's part for the COBOL layer and no more.
using CobolCore;
using LanguageCore;

ILanguageCore language = new CobolLanguageCore();
switch (args)
{
    case ["--manual"]:
        Console.Write(language.GetManualMarkdown());
        return 0;
    // A lone dash-prefixed argument other than --manual falls through to the usage message instead
    // of being read as a file.
    case [var file] when !file.StartsWith('-'):
        // GetExtension keeps the leading period, matching SourceExtensions; case is ignored, so
        // FILE.COB passes.
        if (!language.SourceExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine($"{file}: not a {language.Name} source file ({string.Join(", ", language.SourceExtensions)}).");
            return 1;
        }
        try
        {
            Console.Write(language.GenerateC(File.ReadAllText(file)));
            return 0;
        }
        catch (LanguageSyntaxException exception)
        {
            var diagnostic = exception.Diagnostic;
            Console.Error.WriteLine($"{file}:{diagnostic.Line}:{diagnostic.Column}: {diagnostic.Severity}: {diagnostic.Message}");
            return 1;
        }
    default:
        Console.Error.WriteLine("usage: CobolHost FILE.cob|FILE.cbl | --manual");
        return 1;
}
