namespace LanguageCore;

/// <summary>
/// The contract by which the compiler host loads a language as a plug-in and turns its source into C.
/// </summary>
public interface ILanguageCore
{
    /// <summary>Gets the language's stable identifier.</summary>
    string Id { get; }

    /// <summary>Gets the language's display name.</summary>
    string Name { get; }

    /// <summary>Gets the source file extensions, with their leading period, by which the host picks this language for a file.</summary>
    IReadOnlyList<string> SourceExtensions { get; }

    /// <summary>Gets the words the editor offers for completion.</summary>
    IReadOnlyList<string> CompletionWords { get; }

    /// <summary>Gets the editor's syntax highlighting rules.</summary>
    IReadOnlyList<SyntaxHighlightingRule> HighlightingRules { get; }

    /// <summary>Translates a source program to C.</summary>
    /// <param name="source">The program's source text.</param>
    /// <returns>The C translation unit.</returns>
    /// <exception cref="LanguageSyntaxException">The source has an error; the exception carries its line and column.</exception>
    string GenerateC(string source);

    /// <summary>Gets the language's manual as Markdown.</summary>
    string GetManualMarkdown();
}

/// <summary>
/// A syntax highlighting rule: a regular expression and the category of the text it matches.
/// </summary>
/// <param name="Pattern">The regular expression.</param>
/// <param name="Category">The category of the matched text.</param>
public sealed record SyntaxHighlightingRule(string Pattern, SyntaxTokenCategory Category);

/// <summary>
/// The categories of highlighted text.
/// </summary>
public enum SyntaxTokenCategory
{
    /// <summary>A language keyword.</summary>
    Keyword,
    /// <summary>An import or a built-in verb.</summary>
    ImportOrBuiltIn,
    /// <summary>A type.</summary>
    Type,
    /// <summary>A numeric literal.</summary>
    NumericLiteral,
    /// <summary>A string literal.</summary>
    StringLiteral,
    /// <summary>A comment.</summary>
    Comment
}

/// <summary>
/// A message about a source position.
/// </summary>
/// <param name="Message">The message.</param>
/// <param name="Line">The 1-based line.</param>
/// <param name="Column">The 1-based column.</param>
/// <param name="Severity">The severity, such as "Error".</param>
public sealed record LanguageDiagnostic(string Message, int Line, int Column, string Severity);

/// <summary>
/// Thrown when source cannot be translated; carries the diagnostic that says where and why.
/// </summary>
/// <param name="diagnostic">The diagnostic.</param>
public sealed class LanguageSyntaxException(LanguageDiagnostic diagnostic) : Exception(diagnostic.Message)
{
    /// <summary>Gets the diagnostic.</summary>
    public LanguageDiagnostic Diagnostic { get; } = diagnostic;
}
