/*
 * Supplies the host with COBOL's identifier, file extensions, completion words, highlighting
 * regexes and embedded manual, and translates a small COBOL subset into one C main function.
 * GenerateC gives the source to a fresh Translator, which reads the lines once, in order. Lines
 * before PROCEDURE DIVISION build variables and level-01 record groups. Later lines are tokenized
 * and turned into C statements, which are appended to a shared body buffer. After the loop,
 * Translate writes the struct and variable declarations, then the string initializers, then that
 * body. Most errors are thrown at the first problem as LanguageSyntaxException diagnostics that
 * carry a line and a column.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using LanguageCore;

namespace CobolCore;

/// <summary>
/// Plugin-owned COBOL language implementation.
/// </summary>
public sealed class CobolLanguageCore : ILanguageCore
{
    /// <summary>
    /// Offered as completion words. The list also holds CALL, USING and RETURNING, which no
    /// highlighting rule below matches.
    /// </summary>
    private static readonly string[] Words =
    [
        "IDENTIFICATION", "DIVISION", "PROGRAM-ID", "DATA", "WORKING-STORAGE", "SECTION", "PROCEDURE",
        "PIC", "PICTURE", "VALUE", "IS", "DISPLAY", "ACCEPT", "MOVE", "TO", "COMPUTE", "ADD",
        "SUBTRACT", "FROM", "MULTIPLY", "BY", "DIVIDE", "INTO", "IF", "ELSE", "END-IF", "STOP",
        "RUN", "GOBACK", "CONTINUE", "WITH", "NO", "ADVANCING", "CALL", "USING", "RETURNING"
    ];
    /// <summary>
    /// Highlighting patterns grouped by token category. The Type rule matches level numbers 01 and
    /// 77 and picture strings such as 9(5)V9(2) or X(10). Comments are anything from *&gt; to the
    /// end of the line.
    /// </summary>
    private static readonly SyntaxHighlightingRule[] Rules =
    [
        new("\\b(IDENTIFICATION|DIVISION|PROGRAM-ID|DATA|WORKING-STORAGE|SECTION|PROCEDURE|PIC|PICTURE|VALUE|IS|TO|FROM|BY|INTO|IF|ELSE|END-IF|STOP|RUN|GOBACK|CONTINUE|WITH|NO|ADVANCING)\\b", SyntaxTokenCategory.Keyword),
        new("\\b(DISPLAY|ACCEPT|MOVE|COMPUTE|ADD|SUBTRACT|MULTIPLY|DIVIDE)\\b", SyntaxTokenCategory.ImportOrBuiltIn),
        new("\\b(01|77|9(?:\\(\\d+\\))?(?:V9(?:\\(\\d+\\))?)?|X(?:\\(\\d+\\))?|A(?:\\(\\d+\\))?)\\b", SyntaxTokenCategory.Type),
        new("\\b\\d+(?:\\.\\d+)?\\b", SyntaxTokenCategory.NumericLiteral),
        new("'(?:''|[^'])*'|\"(?:\"\"|[^\"])*\"", SyntaxTokenCategory.StringLiteral),
        new("\\*>.*$", SyntaxTokenCategory.Comment)
    ];

    /// <inheritdoc />
    public string Id => "cobol";
    /// <inheritdoc />
    public string Name => "COBOL";
    /// <inheritdoc />
    public IReadOnlyList<string> SourceExtensions => [".cob", ".cbl"];
    /// <inheritdoc />
    public IReadOnlyList<string> CompletionWords => Words;
    /// <inheritdoc />
    public IReadOnlyList<SyntaxHighlightingRule> HighlightingRules => Rules;

    /// <inheritdoc />
    public string GenerateC(string source)
    {
        // A null source fails here with ArgumentNullException, before any translator state is
        // created.
        ArgumentNullException.ThrowIfNull(source);
        // A new Translator is built for each call, so no variables, indentation or IF depth carry
        // over from one translation to the next.
        return new Translator(source).Translate();
    }

    /// <inheritdoc />
    public string GetManualMarkdown()
    {
        // Reads the manual from the assembly's embedded resource. A missing resource raises
        // InvalidOperationException instead of returning an empty string.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CobolCore.Manual.md")
            ?? throw new InvalidOperationException("The COBOL language manual resource is missing.");
        // Decodes the resource as UTF-8 and returns the whole text in one piece.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Holds all per-translation state. It is meant to run Translate once: data lines fill the
    /// variable tables, statements append to _body, and Translate assembles the final C text from
    /// both.
    /// </summary>
    private sealed class Translator
    {
        /// <summary>
        /// Matches one elementary item: level 01, 05 or 77, a name, then an X/A picture or a signed
        /// or unsigned 9 picture with an optional V9 fraction, then an optional VALUE. The lazy
        /// value group and the optional trailing period mean "VALUE 'BOB'." captures 'BOB' without
        /// the period.
        /// </summary>
        private static readonly Regex DeclarationPattern = new(
            "^\\s*(?<level>01|05|77)\\s+(?<name>[A-Z][A-Z0-9-]*)\\s+(?:PIC|PICTURE)\\s+(?<picture>(?:X|A)(?:\\(\\d+\\))?|S?9(?:\\(\\d+\\))?(?:V9(?:\\(\\d+\\))?)?)\\s*(?:VALUE\\s+(?:IS\\s+)?(?<value>.+?))?\\s*\\.?\\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// A level-01 line with only a name and a period starts a record group. Translate tests
        /// this pattern before DeclarationPattern.
        /// </summary>
        private static readonly Regex GroupPattern = new(
            "^\\s*01\\s+(?<name>[A-Z][A-Z0-9-]*)\\s*\\.\\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private readonly string _source;
        /// <summary>
        /// Every declared item in declaration order, both standalone ones and group fields.
        /// Translate emits only those whose GroupName is null as standalone C variables.
        /// </summary>
        private readonly List<Variable> _variables = [];
        /// <summary>
        /// Case-insensitive, so a statement can refer to TOTAL, total or Total. It also lets
        /// AddVariable and AddRecordGroup reject duplicate names regardless of case.
        /// </summary>
        private readonly Dictionary<string, Variable> _variablesByName = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Record groups in declaration order. They drive struct emission and the CREATE TABLE
        /// statements emitted after SQLITE-OPEN.
        /// </summary>
        private readonly List<RecordGroup> _recordGroups = [];
        /// <summary>
        /// C statements for main, already indented. It holds numeric VALUE assignments from the
        /// data lines first, then the translated procedure statements.
        /// </summary>
        private readonly StringBuilder _body = new();
        /// <summary>
        /// String VALUE clauses. They are kept apart from _body because Translate emits them as
        /// snprintf calls right after the declarations.
        /// </summary>
        private readonly List<(Variable Destination, string Text)> _initializers = [];
        /// <summary>
        /// The group that level-05 items attach to. It is set by a level-01 group line and cleared
        /// by any level-01 or level-77 elementary item.
        /// </summary>
        private RecordGroup? _currentGroup;
        /// <summary>
        /// Options from the last *&gt; $DATABASE directive. They wait here until the next level-01
        /// group line takes them.
        /// </summary>
        private DatabaseOptions? _pendingDatabase;
        /// <summary>
        /// Nesting level used by AppendLine, at four spaces per level. It starts at 1 because every
        /// statement sits inside main.
        /// </summary>
        private int _indent = 1;
        /// <summary>
        /// Count of open IF blocks. ELSE and END-IF check it, and Translate requires it to be zero
        /// at the end.
        /// </summary>
        private int _ifDepth;
        /// <summary>
        /// True only when the most recent statement was STOP RUN or GOBACK. Translate reads it to
        /// decide whether to add a closing return 0.
        /// </summary>
        private bool _lastStatementTerminatesProgram;

        public Translator(string source) => _source = source;

        /// <summary>
        /// Walks the source line by line in two modes, data then procedure, then builds the C
        /// program. The order of the output is fixed: structs, standalone variables, string
        /// initializers, then the body, so that every name is declared before any statement uses
        /// it.
        /// </summary>
        public string Translate()
        {
            // Becomes true at PROCEDURE DIVISION and never returns to false. Lines before it are
            // treated as declarations or ignored.
            var inProcedure = false;
            // Treats CRLF, lone CR and LF all as line breaks, so diagnostic line numbers match
            // what the editor shows.
            var lines = _source.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
            for (var index = 0; index < lines.Length; index++)
            {
                // Diagnostic line numbers are 1-based.
                var line = index + 1;
                // The $DATABASE directive sits inside a *> comment, so it has to be checked before
                // RemoveComment would erase it.
                var database = Regex.Match(lines[index], "^\\s*\\*>\\s*\\$DATABASE\\s+(?<options>.+?)\\s*$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (database.Success)
                {
                    // Only the latest directive before a group is kept; a second directive before
                    // the next level-01 group replaces the first.
                    _pendingDatabase = ParseDatabaseOptions(database.Groups["options"].Value, line);
                    continue;
                }
                // Removes a trailing *> comment (quotes are respected) and whitespace. Blank or
                // comment-only lines are then skipped.
                var stripped = RemoveComment(lines[index]).Trim();
                if (stripped.Length == 0) continue;

                // In the data division, lines that match no pattern and do not start with two
                // digits are passed over silently, which lets headers such as IDENTIFICATION
                // DIVISION or PROGRAM-ID through.
                if (!inProcedure)
                {
                    if (Regex.IsMatch(stripped, "^PROCEDURE\\s+DIVISION\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                        inProcedure = true;
                    else if (GroupPattern.Match(stripped) is { Success: true } group)
                        AddRecordGroup(group.Groups["name"].Value, line);
                    else if (DeclarationPattern.Match(stripped) is { Success: true } declaration)
                        AddVariable(declaration, line);
                    else if (Regex.IsMatch(stripped, "^\\d{2}\\s+", RegexOptions.CultureInvariant))
                        Fail("Expected an elementary PIC item or a level-01 group containing level-05 fields.", line);
                    // The PROCEDURE DIVISION header line itself is consumed here and not
                    // translated as a statement.
                    continue;
                }
                // END PROGRAM lines and section headers produce no C code.
                if (Regex.IsMatch(stripped, "^END\\s+PROGRAM\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) continue;
                if (Regex.IsMatch(stripped, "^[A-Z0-9-]+\\s+SECTION\\s*\\.?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) continue;
                TranslateStatement(stripped, line);
            }
            // A source that never reaches PROCEDURE DIVISION is rejected and the error points at
            // the last line; Math.Max keeps the line number at least 1.
            if (!inProcedure) Fail("Expected PROCEDURE DIVISION.", Math.Max(1, lines.Length));
            // An IF left open at end of input is reported on the last line, because the missing
            // END-IF has no position of its own.
            if (_ifDepth != 0) Fail("An IF statement is missing END-IF.", lines.Length);

            // Everything goes inside one main function. Runtime calls such as
            // rb_console_write_text are emitted by name only.
            var output = new StringBuilder();
            output.AppendLine("/* Generated by the GalvazaCompiler COBOL translator. */");
            output.AppendLine("int main(void) {");
            var body = _body.ToString();
            // A group's struct is emitted only if the body mentions "cname." or a string
            // initializer targets one of its fields. Numeric VALUE assignments count because they
            // are written into the body as "cob_group.cob_field = ...".
            foreach (var group in _recordGroups.Where(group => body.Contains(group.CName + ".", StringComparison.Ordinal)
                || _initializers.Any(initializer => string.Equals(initializer.Destination.GroupName, group.Name, StringComparison.OrdinalIgnoreCase))))
            {
                output.Append("    struct ").Append(group.CName).AppendLine(" {");
                foreach (var field in group.Fields)
                {
                    // Keeps the part of the field's C name after the last dot. Example:
                    // cob_customer_rec.cob_cust_id becomes the member cob_cust_id.
                    var fieldName = field.CName[(field.CName.LastIndexOf('.') + 1)..];
                    output.Append("        ").AppendLine(field.IsString ? $"char {fieldName}[{field.StringCapacity}];" : $"double {fieldName};");
                }
                // The struct type and the variable share one name, and "= {0}" zero-fills every
                // field, text and numeric alike.
                output.Append("    } ").Append(group.CName).AppendLine(" = {0};");
            }
            // Text items become zeroed char arrays sized with room for the terminator. Every other
            // item becomes a double starting at 0.
            foreach (var variable in _variables.Where(variable => variable.GroupName is null))
            {
                output.Append("    ").AppendLine(variable.IsString
                    ? $"char {variable.CName}[{variable.StringCapacity}] = {{0}};"
                    : $"double {variable.CName} = 0;");
            }
            // snprintf with sizeof copies the VALUE text and cuts it to fit the buffer. This works
            // for group fields too, because their members are arrays.
            foreach (var (destination, text) in _initializers)
            {
                output.Append("    snprintf(").Append(destination.CName).Append(", sizeof ").Append(destination.CName).Append(", \"%s\", ")
                    .Append(EscapeCString(text)).AppendLine(");");
            }
            // Numeric VALUE assignments written by AddVariable come first in this text, so they
            // run before the first procedure statement.
            output.Append(_body);
            // If the program already ended with STOP RUN or GOBACK, no second return is added. A
            // STOP RUN followed by END-IF still gets one, because END-IF clears the flag.
            if (!_lastStatementTerminatesProgram) output.AppendLine("    return 0;");
            output.AppendLine("}");
            return output.ToString();
        }

        /// <summary>
        /// Starts a level-01 record group, attaches any pending $DATABASE options to it, and makes
        /// it the target for the level-05 items that follow.
        /// </summary>
        private void AddRecordGroup(string sourceName, int line)
        {
            // Source names become C identifiers: lowercased, hyphens turned into underscores, and
            // prefixed with cob_. Example: CUSTOMER-REC becomes cob_customer_rec.
            var cName = "cob_" + sourceName.ToLowerInvariant().Replace('-', '_');
            // Group names and elementary item names share one namespace, compared without regard
            // to case.
            if (_recordGroups.Any(group => group.Name.Equals(sourceName, StringComparison.OrdinalIgnoreCase)) || _variablesByName.ContainsKey(sourceName))
                Fail($"Duplicate data name '{sourceName}'.", line);
            if (_pendingDatabase?.PrimaryKey is { } primaryKey && !Regex.IsMatch(primaryKey, "^[A-Z][A-Z0-9-]*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                Fail("Database primary-key names must be COBOL data names.", line);
            // The group is made current before its fields appear, so AddVariable can attach the
            // level-05 lines that follow.
            _currentGroup = new RecordGroup(sourceName, cName, _pendingDatabase);
            _recordGroups.Add(_currentGroup);
            // Cleared so the same directive cannot apply to a second group.
            _pendingDatabase = null;
        }

        /// <summary>
        /// Registers one elementary item and works out its C name, buffer size and SQL column type.
        /// It also records any VALUE as an initializer: strings go to _initializers, and numbers
        /// are written straight into _body.
        /// </summary>
        private void AddVariable(Match declaration, int line)
        {
            var sourceName = declaration.Groups["name"].Value;
            var level = declaration.Groups["level"].Value;
            // Fail always throws, so every line after a check runs only when that check has
            // passed.
            if (level == "05" && _currentGroup is null) Fail("A level-05 item must belong to a level-01 group.", line);
            // A level-01 or level-77 elementary item ends the current group, so a later level-05
            // line needs a new group header.
            if (level != "05") _currentGroup = null;
            var fieldName = "cob_" + sourceName.ToLowerInvariant().Replace('-', '_');
            // Level-05 fields are named through the struct variable. Example: field CUST-ID in
            // group CUSTOMER-REC becomes cob_customer_rec.cob_cust_id.
            var cName = level == "05" ? _currentGroup!.CName + "." + fieldName : fieldName;
            var picture = declaration.Groups["picture"].Value;
            // The pattern matches without regard to case, so lowercase x and a pictures count as
            // text too.
            var isString = picture.StartsWith('X') || picture.StartsWith('x') || picture.StartsWith('A') || picture.StartsWith('a');
            // Text capacity is the repeat count plus one for the C terminator. Examples: X(20)
            // gives 21, and a bare X gives 2. Numeric items get 0.
            var capacity = isString
                ? (int.TryParse(Regex.Match(picture, "\\((?<count>\\d+)\\)").Groups["count"].Value, out var length) ? length : 1) + 1
                : 0;
            // Maps the picture to an SQLite column type: text pictures give TEXT, a V (implied
            // decimal) gives REAL, and any other numeric picture gives INTEGER. Example: 9(5)V9(2)
            // gives REAL.
            var sqlType = isString ? "TEXT" : picture.Contains('V') || picture.Contains('v') ? "REAL" : "INTEGER";
            // The duplicate check comes after the group's field list may already have been read,
            // but it throws before anything is added.
            if (_variablesByName.ContainsKey(sourceName)) Fail($"Duplicate data name '{sourceName}'.", line);
            var variable = new Variable(sourceName, cName, isString, level == "05" ? _currentGroup!.Name : null, capacity, sqlType);
            _variables.Add(variable);
            _variablesByName.Add(sourceName, variable);
            if (level == "05") _currentGroup!.Fields.Add(variable);
            // The value group is empty when there is no VALUE clause, and then the item keeps its
            // zero default.
            var valueText = declaration.Groups["value"].Value.Trim();
            if (valueText.Length == 0) return;
            if (isString)
            {
                // The literal must open and close with the same quote. Its doubled quotes are
                // turned into single ones.
                if (!TryParseString(valueText, out var parsed)) Fail("String PIC items require a quoted VALUE literal.", line);
                _initializers.Add((variable, parsed));
                return;
            }
            // Numbers are parsed with the invariant culture, so 1.5 works in every locale and 1,5
            // does not.
            if (!double.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) Fail("Numeric PIC items require a numeric VALUE literal.", line);
            // The "R" format keeps the parsed double exact; for example, VALUE 007 is written as
            // 7.
            _body.Append("    ").Append(cName).Append(" = ").Append(number.ToString("R", CultureInfo.InvariantCulture)).AppendLine(";");
        }

        /// <summary>
        /// Parses the text after $DATABASE into a table name, an optional primary key, and an
        /// optional foreign key with its referenced table and column. The foreign key parts must
        /// all appear together.
        /// </summary>
        private static DatabaseOptions ParseDatabaseOptions(string text, int line)
        {
            // Example: "TABLE=orders PRIMARYKEY=ORD-ID FOREIGNKEY=CUST-ID
            // REFERENCES=customers(CUST-ID)". The options must come in this fixed order, each
            // separated by whitespace.
            var match = Regex.Match(text, "^TABLE=(?<table>[A-Z_][A-Z0-9_]*)(?:\\s+PRIMARYKEY=(?<pk>[A-Z][A-Z0-9-]*))?(?:\\s+FOREIGNKEY=(?<fk>[A-Z][A-Z0-9-]*)\\s+REFERENCES=(?<tableRef>[A-Z_][A-Z0-9_]*)\\((?<columnRef>[A-Z][A-Z0-9-]*)\\))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success) Fail("Use *> $DATABASE TABLE=name [PRIMARYKEY=field] [FOREIGNKEY=field REFERENCES=table(column)].", line);
            // Unmatched optional groups have empty values; NullIfEmpty turns those into null so
            // later checks can use "is not null".
            return new(match.Groups["table"].Value, NullIfEmpty(match.Groups["pk"].Value), NullIfEmpty(match.Groups["fk"].Value), NullIfEmpty(match.Groups["tableRef"].Value), NullIfEmpty(match.Groups["columnRef"].Value));
        }

        /// <summary>
        /// Builds the CREATE TABLE statement for a database group. Columns follow field order and
        /// use the COBOL source names, quoted. Errors here are InvalidOperationException, raised
        /// while SQLITE-OPEN is being translated.
        /// </summary>
        private static string CreateTableSql(RecordGroup group)
        {
            var database = group.Database!;
            if (group.Fields.Count == 0) throw new InvalidOperationException($"Database record '{group.Name}' must declare at least one level-05 field.");
            // Example: fields CUST-ID PIC 9(5) and NAME PIC X(20) give the columns "CUST-ID"
            // INTEGER and "NAME" TEXT.
            var columns = group.Fields.Select(field => $"\"{field.Name}\" {field.SqlType}").ToList();
            if (database.PrimaryKey is not null)
            {
                var primaryKey = group.Fields.FirstOrDefault(field => field.Name.Equals(database.PrimaryKey, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"Database primary-key field '{database.PrimaryKey}' was not declared in COBOL record '{group.Name}'.");
                // The key is matched without regard to case, and " PRIMARY KEY" is added to that
                // field's own column entry, found by its position in Fields.
                columns[group.Fields.IndexOf(primaryKey)] += " PRIMARY KEY";
            }
            if (database.ForeignKeyField is not null)
            {
                if (!group.Fields.Any(field => field.Name.Equals(database.ForeignKeyField, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"Database foreign-key field '{database.ForeignKeyField}' was not declared in COBOL record '{group.Name}'.");
                // The foreign key is added as a table constraint after all the columns. The
                // referenced table and column are not checked against anything declared.
                columns.Add($"FOREIGN KEY(\"{database.ForeignKeyField}\") REFERENCES \"{database.ReferencedTable}\"(\"{database.ReferencedColumn}\")");
            }
            // IF NOT EXISTS lets the statement run on every SQLITE-OPEN without failing when the
            // table already exists.
            return $"CREATE TABLE IF NOT EXISTS \"{database.TableName}\" ({string.Join(", ", columns)});";
        }

        /// <summary>
        /// Sends one procedure statement to its translator by its first word, matched without
        /// regard to case. Block statements change _indent and _ifDepth directly.
        /// </summary>
        private void TranslateStatement(string statement, int line)
        {
            // A trailing period is removed only when it lies outside any quoted literal.
            statement = RemoveTrailingPeriod(statement.Trim());
            if (statement.Length == 0) return;
            var tokens = Tokenize(statement, line);
            if (tokens.Count == 0) return;
            // Every statement except STOP RUN and GOBACK leaves this false, so only a terminating
            // statement at the very end suppresses the final return.
            _lastStatementTerminatesProgram = false;
            switch (tokens[0].Text.ToUpperInvariant())
            {
                case "DISPLAY": TranslateDisplay(tokens, line); break;
                case "ACCEPT": TranslateAccept(tokens, line); break;
                case "MOVE": TranslateMove(tokens, line); break;
                case "COMPUTE": TranslateCompute(tokens, line); break;
                case "ADD": TranslateArithmetic(tokens, line, "TO", "+"); break;
                case "SUBTRACT": TranslateArithmetic(tokens, line, "FROM", "-"); break;
                case "MULTIPLY": TranslateArithmetic(tokens, line, "BY", "*"); break;
                case "DIVIDE": TranslateArithmetic(tokens, line, "INTO", "/"); break;
                case "IF": TranslateIf(tokens, line); break;
                case "ELSE":
                    RequireCount(tokens, 1, line, "ELSE takes no operands.");
                    if (_ifDepth == 0) Fail("ELSE has no matching IF.", line, tokens[0].Column);
                    // The indent drops for one line so "} else {" lines up with its if. _ifDepth
                    // stays the same because the block is still open.
                    _indent--;
                    AppendLine("} else {");
                    _indent++;
                    break;
                case "END-IF":
                    RequireCount(tokens, 1, line, "END-IF takes no operands.");
                    if (_ifDepth == 0) Fail("END-IF has no matching IF.", line, tokens[0].Column);
                    // END-IF closes the block opened by TranslateIf, undoing both the indent and
                    // the depth that it raised.
                    _indent--;
                    AppendLine("}");
                    _ifDepth--;
                    break;
                case "STOP":
                    // Exactly two tokens, STOP and RUN, are accepted. Both STOP RUN and GOBACK end
                    // main with return 0.
                    if (tokens.Count != 2 || !tokens[1].Text.Equals("RUN", StringComparison.OrdinalIgnoreCase)) Fail("Expected STOP RUN.", line, tokens[0].Column);
                    _lastStatementTerminatesProgram = true;
                    AppendLine("return 0;");
                    break;
                case "GOBACK":
                    RequireCount(tokens, 1, line, "GOBACK takes no operands.");
                    _lastStatementTerminatesProgram = true;
                    AppendLine("return 0;");
                    break;
                case "CONTINUE":
                    RequireCount(tokens, 1, line, "CONTINUE takes no operands.");
                    // CONTINUE becomes an empty C statement, which keeps an otherwise empty IF or
                    // ELSE branch valid.
                    AppendLine(";");
                    break;
                case "CALL": TranslateCall(tokens, line); break;
                default: Fail($"Unsupported COBOL statement '{tokens[0].Text}'.", line, tokens[0].Column); break;
            }
        }

        /// <summary>
        /// Translates CALL "name" [USING args] [RETURNING var] into a call to a runtime C function.
        /// Each argument is checked against a signature string with one character per parameter.
        /// SQLITE-OPEN also emits CREATE TABLE calls for every database group.
        /// </summary>
        private void TranslateCall(IReadOnlyList<Token> tokens, int line)
        {
            if (tokens.Count < 2 || tokens[1].Kind != TokenKind.String)
                Fail("CALL requires a quoted runtime function name.", line, tokens[0].Column);
            // The quoted function name is matched without regard to case, but the SQLITE-OPEN test
            // below compares this uppercased copy.
            var functionName = tokens[1].Text.ToUpperInvariant();
            // Maps names to a runtime function and a parameter signature. S means a string literal
            // or text data name. Every other letter is handled as a numeric argument. Example:
            // SQLITE-BIND-TEXT with "NNS" takes two numbers, then a string.
            var builtins = new Dictionary<string, (string Runtime, string Parameters)>(StringComparer.OrdinalIgnoreCase)
            {
                ["SQLITE-OPEN"] = ("rb_sqlite_open", "S"), ["SQLITE-EXEC"] = ("rb_sqlite_exec", "S"), ["SQLITE-QUERY"] = ("rb_sqlite_query", "S"), ["SQLITE-CLOSE"] = ("rb_sqlite_close", ""),
                ["SQLITE-PREPARE"] = ("rb_sqlite_prepare", "S"), ["SQLITE-BIND-INT"] = ("rb_sqlite_bind_int", "NNN"), ["SQLITE-BIND-DOUBLE"] = ("rb_sqlite_bind_double", "NND"),
                ["SQLITE-BIND-TEXT"] = ("rb_sqlite_bind_text", "NNS"), ["SQLITE-STEP"] = ("rb_sqlite_step", "N"), ["SQLITE-COLUMN-INT"] = ("rb_sqlite_column_int", "NN"),
                ["SQLITE-COLUMN-DOUBLE"] = ("rb_sqlite_column_double", "NN"), ["SQLITE-COLUMN-TEXT"] = ("rb_sqlite_column_text_copy", "NNSN"), ["SQLITE-FINALIZE"] = ("rb_sqlite_finalize", "N"),
                ["SQLITE-LAST-ERROR"] = ("rb_sqlite_last_error", ""), ["SQLITE-LAST-INSERT-ROWID"] = ("rb_sqlite_last_insert_rowid", ""),
                ["HANDLE-CREATE"] = ("rb_handle_create", "N"), ["HANDLE-COUNT"] = ("rb_handle_count", "N"), ["HANDLE-CLEAR"] = ("rb_handle_clear", "N"), ["HANDLE-DESTROY"] = ("rb_handle_destroy", "N"),
                ["HANDLE-SET-SS"] = ("rb_handle_set_ss", "NSS"), ["HANDLE-SET-SI"] = ("rb_handle_set_si", "NSN"), ["HANDLE-SET-IS"] = ("rb_handle_set_is", "NNS"), ["HANDLE-SET-II"] = ("rb_handle_set_ii", "NNN"),
                ["HANDLE-GET-SS"] = ("rb_handle_get_ss_copy", "NSSN"), ["HANDLE-GET-SI"] = ("rb_handle_get_si", "NS"), ["HANDLE-GET-IS"] = ("rb_handle_get_is_copy", "NNSN"), ["HANDLE-GET-II"] = ("rb_handle_get_ii", "NN"),
                ["HANDLE-DELETE-STRING"] = ("rb_handle_delete_string", "NS"), ["HANDLE-DELETE-INTEGER"] = ("rb_handle_delete_integer", "NN"), ["HANDLE-HAS-STRING"] = ("rb_handle_has_string", "NS"), ["HANDLE-HAS-INTEGER"] = ("rb_handle_has_integer", "NN")
            };
            // Each name gets a STAT- prefix and maps to rb_stat_ plus the name in lowercase with
            // underscores. Example: STAT-STD-DEV calls rb_stat_std_dev.
            string[] statBuiltins = [
                "DATA-CREATE", "DATA-ADD", "DATA-COUNT", "DATA-GET", "DATA-CLEAR", "DATA-DESTROY",
                "MEAN", "MEDIAN", "MODE", "TRIMMED-MEAN", "VARIANCE", "STD-DEV", "QUANTILE", "PERCENTILE",
                "IQR", "SKEWNESS", "KURTOSIS", "COVARIANCE", "PEARSON", "SPEARMAN", "LINEAR-REGRESSION",
                "REGRESSION-SLOPE", "REGRESSION-INTERCEPT", "REGRESSION-R-SQUARED", "POLY-FIT",
                "POLY-COEFFICIENT", "CURVE-FIT", "CURVE-PARAMETER", "INTERPOLATE", "T-TEST",
                "T-TEST-P-VALUE", "CHI-SQUARE-TEST", "CHI-SQUARE-P-VALUE", "PDF", "CDF", "PPF", "SAMPLE",
                "MOVING-AVERAGE", "AUTOCORRELATION", "QUADRATIC", "QUADRATIC-ROOT"
            ];
            // Argument counts for statBuiltins, matched by position. Both arrays have 41 entries.
            int[] statParameterCounts = [0, 2, 1, 2, 1, 1, 1, 1, 1, 2, 2, 2, 2, 2, 1, 1, 1, 3, 2, 2, 2, 0, 0, 0, 3, 1, 4, 1, 4, 2, 0, 2, 0, 3, 3, 3, 3, 2, 2, 3, 1];
            for (var i = 0; i < statBuiltins.Length; i++)
            {
                // Index 26 is CURVE-FIT. Its four parameters start with a string, so its signature
                // is written out as SNNN; every other entry is all N.
                builtins.Add("STAT-" + statBuiltins[i], ("rb_stat_" + statBuiltins[i].ToLowerInvariant().Replace('-', '_'), i == 26 ? "SNNN" : new string('N', statParameterCounts[i])));
            }
            if (!builtins.TryGetValue(functionName, out var builtin))
                Fail($"Unknown SQLite or StatisticCore runtime call '{tokens[1].Text}'.", line, tokens[1].Column);
            // Searches start after the function name, so a quoted name can never be taken for
            // either keyword.
            var returning = FindWord(tokens, "RETURNING", 2);
            var usingIndex = FindWord(tokens, "USING", 2);
            var parameterTokens = new List<Token>();
            // Operands run from just after USING up to RETURNING or the end, with commas dropped.
            // Without USING the list is empty, which suits only signatures with no parameters.
            if (usingIndex >= 0)
            {
                var parameterEnd = returning >= 0 ? returning : tokens.Count;
                for (var index = usingIndex + 1; index < parameterEnd; index++)
                    if (tokens[index].Text != ",") parameterTokens.Add(tokens[index]);
            }
            // The operand count must match the signature exactly; with no USING, only signatures
            // with no parameters pass.
            if (parameterTokens.Count != builtin.Parameters.Length)
                Fail($"{tokens[1].Text} expects {builtin.Parameters.Length} USING operand(s).", line, tokens[1].Column);
            var arguments = new List<string>(parameterTokens.Count);
            for (var index = 0; index < parameterTokens.Count; index++)
            {
                var token = parameterTokens[index];
                // For a string parameter, a literal is emitted as an escaped C string and a word
                // must name a text item.
                if (builtin.Parameters[index] == 'S')
                {
                    if (token.Kind == TokenKind.String) arguments.Add(EscapeCString(token.Text));
                    else if (token.Kind == TokenKind.Word) arguments.Add(RequireStringVariable(token, line).CName);
                    else Fail("This SQLite argument must be a quoted string or text data-name.", line, token.Column);
                }
                else
                {
                    // For a numeric parameter, literals are normalized, and STAT- and HANDLE-
                    // constant names are tried before data names. A data item with one of those
                    // constant names would be hidden by the constant.
                    if (token.Kind == TokenKind.Number) arguments.Add(NormalizeNumber(token.Text));
                    else if (token.Kind == TokenKind.Word && TryStatisticConstant(token.Text) is { } statisticConstant) arguments.Add(statisticConstant);
                    else if (token.Kind == TokenKind.Word && TryHandleConstant(token.Text) is { } handleConstant) arguments.Add(handleConstant);
                    else if (token.Kind == TokenKind.Word) arguments.Add(RequireNumericVariable(token, line).CName);
                    else Fail("This runtime argument must be numeric.", line, token.Column);
                }
            }
            // RETURNING must be the second-to-last token, followed by exactly one word.
            if (returning >= 0 && (returning != tokens.Count - 2 || tokens[^1].Kind != TokenKind.Word))
                Fail("RETURNING must be followed by one numeric data-name.", line, tokens[returning].Column);
            var result = returning >= 0 ? RequireNumericVariable(tokens[^1], line) : null;
            var expression = builtin.Runtime + "(" + string.Join(", ", arguments) + ")";
            if (result is not null) AppendLine(result.CName + " = " + expression + ";");
            else AppendLine(expression + ";");
            // After SQLITE-OPEN, one CREATE TABLE call is emitted for each database group. Without
            // RETURNING it runs only if rb_sqlite_last_error() reports SQLITE_OK. With RETURNING
            // it runs only if the result is nonzero, and a failed exec sets the result to 0.
            if (functionName == "SQLITE-OPEN")
                foreach (var group in _recordGroups.Where(group => group.Database is not null))
                    AppendLine(result is null
                        ? "if (rb_sqlite_last_error() == SQLITE_OK) rb_sqlite_exec(" + EscapeCString(CreateTableSql(group)) + ");"
                        : $"if ({result.CName} && rb_sqlite_exec({EscapeCString(CreateTableSql(group))}) != SQLITE_OK) {result.CName} = 0;");
        }

        /// <summary>
        /// Maps distribution names to C constants that the runtime is expected to define. Any other
        /// name returns null.
        /// </summary>
        private static string? TryStatisticConstant(string name) => name.ToUpperInvariant() switch
        {
            "STAT-NORMAL" => "STAT_NORMAL", "STAT-BINOMIAL" => "STAT_BINOMIAL", "STAT-POISSON" => "STAT_POISSON", _ => null
        };

        /// <summary>
        /// Handle kinds become the literals 1 to 4, written straight into the argument list.
        /// </summary>
        private static string? TryHandleConstant(string name) => name.ToUpperInvariant() switch
        {
            "HANDLE-STRING-STRING" => "1", "HANDLE-STRING-INTEGER" => "2", "HANDLE-INTEGER-STRING" => "3", "HANDLE-INTEGER-INTEGER" => "4", _ => null
        };

        /// <summary>
        /// Looks the name up, then rejects it unless it is a text item.
        /// </summary>
        private Variable RequireStringVariable(Token token, int line)
        {
            var variable = FindVariable(token, line);
            if (!variable.IsString) Fail($"Data name '{token.Text}' is not text.", line, token.Column);
            return variable;
        }

        /// <summary>
        /// Writes one console call per operand: text for literals and text items, number for
        /// numeric literals and numeric items. A newline follows unless the statement ends in WITH
        /// NO ADVANCING.
        /// </summary>
        private void TranslateDisplay(IReadOnlyList<Token> tokens, int line)
        {
            var count = tokens.Count;
            // The WITH NO ADVANCING phrase counts only as the last three tokens. Example: DISPLAY
            // "A" WITH NO ADVANCING prints A without a newline.
            var suppressNewline = count >= 3 &&
                tokens[^3].Text.Equals("WITH", StringComparison.OrdinalIgnoreCase) &&
                tokens[^2].Text.Equals("NO", StringComparison.OrdinalIgnoreCase) &&
                tokens[^1].Text.Equals("ADVANCING", StringComparison.OrdinalIgnoreCase);
            if (suppressNewline) count -= 3;
            // Commas between operands are allowed and skipped. Example: DISPLAY "Total: " TOTAL
            // emits a text write, a number write for cob_total, then a newline.
            for (var index = 1; index < count; index++)
            {
                var token = tokens[index];
                if (token.Text == ",") continue;
                if (token.Kind == TokenKind.String) AppendLine("rb_console_write_text(" + EscapeCString(token.Text) + ");");
                else if (token.Kind == TokenKind.Number) AppendLine("rb_console_write_number(" + NormalizeNumber(token.Text) + ");");
                else if (token.Kind == TokenKind.Word)
                {
                    var variable = FindVariable(token, line);
                    AppendLine(variable.IsString ? "rb_console_write_text(" + variable.CName + ");" : "rb_console_write_number(" + variable.CName + ");");
                }
                else Fail("DISPLAY supports quoted literals, data names, and numeric literals as operands.", line, token.Column);
            }
            if (!suppressNewline) AppendLine("rb_console_newline();");
        }

        /// <summary>
        /// ACCEPT reads into one data item. If the read fails, a text item is set to an empty
        /// string and a numeric item to 0.
        /// </summary>
        private void TranslateAccept(IReadOnlyList<Token> tokens, int line)
        {
            if (tokens.Count != 2 || tokens[1].Kind != TokenKind.Word) Fail("Expected ACCEPT followed by one data name.", line, tokens[0].Column);
            var variable = FindVariable(tokens[1], line);
            AppendLine(variable.IsString
                ? $"if (!rb_console_read_line({variable.CName}, sizeof {variable.CName})) {variable.CName}[0] = 0;"
                : $"if (!rb_console_read_number(&{variable.CName})) {variable.CName} = 0;");
        }

        /// <summary>
        /// Accepts only MOVE source TO target, four tokens in all. The source's kind must match the
        /// target: a string literal or text item into text, a number or numeric item into a number.
        /// </summary>
        private void TranslateMove(IReadOnlyList<Token> tokens, int line)
        {
            var toIndex = FindWord(tokens, "TO", 1);
            // TO must be the third token and also the second-to-last one. A leading minus is its
            // own symbol token, so MOVE -5 TO X fails this check.
            if (toIndex != 2 || toIndex != tokens.Count - 2 || tokens[^1].Kind != TokenKind.Word)
                Fail("Expected MOVE value TO data-name.", line, tokens[0].Column);
            var source = tokens[1];
            var target = FindVariable(tokens[^1], line);
            if (target.IsString)
            {
                // Copying into text uses snprintf with sizeof, so a longer source is cut to fit
                // the target's buffer.
                var value = source.Kind == TokenKind.String ? EscapeCString(source.Text)
                    : source.Kind == TokenKind.Word && FindVariable(source, line).IsString ? FindVariable(source, line).CName
                    : throw Error("MOVE to a string item requires a string literal or string data name.", line, source.Column);
                AppendLine($"snprintf({target.CName}, sizeof {target.CName}, \"%s\", {value});");
            }
            else
            {
                // A plain assignment works here because every numeric item is a C double.
                var value = source.Kind == TokenKind.Number ? NormalizeNumber(source.Text)
                    : source.Kind == TokenKind.Word && !FindVariable(source, line).IsString ? FindVariable(source, line).CName
                    : throw Error("MOVE to a numeric item requires a numeric literal or numeric data name.", line, source.Column);
                AppendLine(target.CName + " = " + value + ";");
            }
        }

        /// <summary>
        /// Accepts COMPUTE target = expression with a numeric target. The expression tokens pass
        /// through EmitExpression.
        /// </summary>
        private void TranslateCompute(IReadOnlyList<Token> tokens, int line)
        {
            if (tokens.Count < 4 || tokens[1].Kind != TokenKind.Word || tokens[2].Text != "=") Fail("Expected COMPUTE data-name = numeric-expression.", line, tokens[0].Column);
            var target = FindVariable(tokens[1], line);
            if (target.IsString) Fail("COMPUTE target must be numeric.", line, tokens[1].Column);
            // Example: COMPUTE TOTAL = PRICE * 2 produces "cob_total = cob_price * 2 ;".
            AppendLine(target.CName + " = " + EmitExpression(tokens.Skip(3).ToArray(), line) + ";");
        }

        /// <summary>
        /// Handles ADD/SUBTRACT/MULTIPLY/DIVIDE value sep target, four tokens. The target is
        /// updated in place with a compound C operator.
        /// </summary>
        private void TranslateArithmetic(IReadOnlyList<Token> tokens, int line, string separator, string operation)
        {
            var separatorIndex = FindWord(tokens, separator, 1);
            // Examples: ADD 5 TO X gives cob_x += 5, and DIVIDE 2 INTO X gives cob_x /= 2, so X
            // becomes X divided by 2.
            if (separatorIndex != 2 || separatorIndex != tokens.Count - 2 || (tokens[1].Kind != TokenKind.Word && tokens[1].Kind != TokenKind.Number) || tokens[^1].Kind != TokenKind.Word)
                Fail($"Expected {tokens[0].Text} value {separator} data-name.", line, tokens[0].Column);
            var target = FindVariable(tokens[^1], line);
            if (target.IsString) Fail($"{tokens[0].Text} target must be numeric.", line, tokens[^1].Column);
            var operand = tokens[1].Kind == TokenKind.Number ? NormalizeNumber(tokens[1].Text) : RequireNumericVariable(tokens[1], line).CName;
            AppendLine($"{target.CName} {operation}= {operand};");
        }

        /// <summary>
        /// Supports only IF left op right, four tokens. The left side must be a numeric item, and
        /// the right a number or numeric item. It opens a C block that ELSE and END-IF continue.
        /// </summary>
        private void TranslateIf(IReadOnlyList<Token> tokens, int line)
        {
            if (tokens.Count != 4 || tokens[1].Kind != TokenKind.Word || (tokens[3].Kind != TokenKind.Word && tokens[3].Kind != TokenKind.Number))
                Fail("IF supports a numeric data name, one comparison operator, and a numeric literal or data name.", line, tokens[0].Column);
            var left = RequireNumericVariable(tokens[1], line);
            var right = tokens[3].Kind == TokenKind.Number ? NormalizeNumber(tokens[3].Text) : RequireNumericVariable(tokens[3], line).CName;
            // The tokenizer reads <=, >= and <> as single symbols. The COBOL <> becomes the C !=.
            var op = tokens[2].Text switch
            {
                "=" => "==", "<" => "<", ">" => ">", "<=" => "<=", ">=" => ">=", "<>" => "!=",
                _ => throw Error("Unsupported IF comparison operator.", line, tokens[2].Column)
            };
            // The if line uses the current indent. Later lines are indented one more level until
            // END-IF.
            AppendLine($"if ({left.CName} {op} {right}) {{");
            _indent++;
            _ifDepth++;
        }

        /// <summary>
        /// Maps each token to C on its own (numbers normalized, words as numeric items, only + - *
        /// / and parentheses kept) and joins them with spaces. The order of tokens is copied
        /// through as written.
        /// </summary>
        private string EmitExpression(IReadOnlyList<Token> tokens, int line)
        {
            if (tokens.Count == 0) Fail("Expected a numeric expression.", line);
            var expression = new StringBuilder();
            foreach (var token in tokens)
            {
                if (token.Kind == TokenKind.Number) expression.Append(NormalizeNumber(token.Text));
                else if (token.Kind == TokenKind.Word) expression.Append(RequireNumericVariable(token, line).CName);
                else if (token.Text is "+" or "-" or "*" or "/" or "(" or ")") expression.Append(token.Text);
                else Fail("Unsupported token in numeric expression.", line, token.Column);
                // Every token gets a space after it, so the result ends with a space before the
                // caller's semicolon.
                expression.Append(' ');
            }
            return expression.ToString();
        }

        /// <summary>
        /// Looks the name up, then rejects it unless it is numeric.
        /// </summary>
        private Variable RequireNumericVariable(Token token, int line)
        {
            var variable = FindVariable(token, line);
            if (variable.IsString) Fail($"Data name '{token.Text}' is not numeric.", line, token.Column);
            return variable;
        }

        /// <summary>
        /// Throws a diagnostic at the token's column when the name was never declared.
        /// </summary>
        private Variable FindVariable(Token token, int line)
        {
            if (!_variablesByName.TryGetValue(token.Text, out var variable)) throw Error($"Data name '{token.Text}' is not declared.", line, token.Column);
            return variable;
        }

        /// <summary>
        /// Indents by four spaces per _indent level before appending the text and a newline to
        /// _body.
        /// </summary>
        private void AppendLine(string text) => _body.Append(' ', _indent * 4).AppendLine(text);

        /// <summary>
        /// Splits one statement into word, number, string and symbol tokens. Columns are 1-based
        /// and count from the start of the trimmed statement.
        /// </summary>
        private static List<Token> Tokenize(string text, int line)
        {
            var tokens = new List<Token>();
            for (var index = 0; index < text.Length;)
            {
                var current = text[index];
                if (char.IsWhiteSpace(current)) { index++; continue; }
                var start = index;
                // Either quote character opens a literal that only the same character closes. A
                // doubled quote inside it stands for one quote, so 'it''s' gives it's.
                if (current == '"' || current == '\'')
                {
                    var quote = current;
                    index++;
                    var value = new StringBuilder();
                    var closed = false;
                    while (index < text.Length)
                    {
                        if (text[index] == quote)
                        {
                            if (index + 1 < text.Length && text[index + 1] == quote) { value.Append(quote); index += 2; continue; }
                            index++;
                            closed = true;
                            break;
                        }
                        value.Append(text[index++]);
                    }
                    // A literal still open at the end of the statement is reported at the column
                    // of its opening quote.
                    if (!closed) throw Error("Unterminated COBOL string literal.", line, start + 1);
                    tokens.Add(new Token(TokenKind.String, value.ToString(), line, start + 1));
                    continue;
                }
                // Digits with an optional fraction. The fraction is taken only when a digit
                // follows the period, so "3." gives the number 3 and then a period symbol.
                if (char.IsAsciiDigit(current))
                {
                    index++;
                    while (index < text.Length && char.IsAsciiDigit(text[index])) index++;
                    if (index + 1 < text.Length && text[index] == '.' && char.IsAsciiDigit(text[index + 1]))
                    {
                        index++;
                        while (index < text.Length && char.IsAsciiDigit(text[index])) index++;
                    }
                    // The exponent is taken only if at least one digit follows it. Example: 1E3 is
                    // one token, but in 1E the scan goes back to E, which then begins a word.
                    if (index < text.Length && text[index] is 'E' or 'e')
                    {
                        var exponent = index++;
                        if (index < text.Length && text[index] is '+' or '-') index++;
                        var digits = index;
                        while (index < text.Length && char.IsAsciiDigit(text[index])) index++;
                        if (digits == index) index = exponent;
                    }
                    tokens.Add(new Token(TokenKind.Number, text[start..index], line, start + 1));
                    continue;
                }
                // Words start with an ASCII letter and may contain letters, digits and hyphens,
                // which covers data names such as CUST-ID.
                if (char.IsAsciiLetter(current))
                {
                    index++;
                    while (index < text.Length && (char.IsAsciiLetterOrDigit(text[index]) || text[index] == '-')) index++;
                    tokens.Add(new Token(TokenKind.Word, text[start..index], line, start + 1));
                    continue;
                }
                // A < or > takes a following =, and < also takes a following >, giving <=, >= and
                // <> as single symbols.
                if (current is '<' or '>')
                {
                    index++;
                    if (index < text.Length && (text[index] == '=' || (current == '<' && text[index] == '>'))) index++;
                    tokens.Add(new Token(TokenKind.Symbol, text[start..index], line, start + 1));
                    continue;
                }
                if (current is '=' or '+' or '-' or '*' or '/' or '(' or ')' or ',' or '.')
                {
                    index++;
                    tokens.Add(new Token(TokenKind.Symbol, current.ToString(), line, start + 1));
                    continue;
                }
                // Any other character stops translation, with its 1-based column.
                throw Error($"Unexpected character '{current}'.", line, start + 1);
            }
            return tokens;
        }

        /// <summary>
        /// Returns the text before the first *&gt; that lies outside a quoted literal. Example:
        /// DISPLAY '*&gt;' *&gt; note keeps DISPLAY '*&gt;'.
        /// </summary>
        private static string RemoveComment(string line)
        {
            char quote = '\0';
            for (var index = 0; index < line.Length; index++)
            {
                var current = line[index];
                if (quote != '\0')
                {
                    if (current == quote)
                    {
                        // Skips the second of two doubled quotes so an escaped quote does not
                        // close the literal.
                        if (index + 1 < line.Length && line[index + 1] == quote) index++;
                        else quote = '\0';
                    }
                }
                else if (current is '"' or '\'') quote = current;
                else if (current == '*' && index + 1 < line.Length && line[index + 1] == '>') return line[..index];
            }
            return line;
        }

        /// <summary>
        /// Removes one final period only if the quotes before it are balanced. With DISPLAY "A".
        /// the period goes; with an unterminated "A. the text stays as it is for the tokenizer to
        /// report.
        /// </summary>
        private static string RemoveTrailingPeriod(string statement)
        {
            if (!statement.EndsWith(".", StringComparison.Ordinal)) return statement;
            char quote = '\0';
            // The scan stops before the last character, which is the period being considered.
            for (var index = 0; index < statement.Length - 1; index++)
            {
                if (quote != '\0')
                {
                    if (statement[index] == quote)
                    {
                        if (index + 1 < statement.Length - 1 && statement[index + 1] == quote) index++;
                        else quote = '\0';
                    }
                }
                else if (statement[index] is '"' or '\'') quote = statement[index];
            }
            // TrimEnd also removes any spaces that were in front of the removed period.
            return quote == '\0' ? statement[..^1].TrimEnd() : statement;
        }

        /// <summary>
        /// Returns the index of the first word token from start onward that matches without regard
        /// to case, or -1. Symbols and string literals never match.
        /// </summary>
        private static int FindWord(IReadOnlyList<Token> tokens, string word, int start)
        {
            for (var index = start; index < tokens.Count; index++)
                if (tokens[index].Kind == TokenKind.Word && tokens[index].Text.Equals(word, StringComparison.OrdinalIgnoreCase)) return index;
            return -1;
        }

        /// <summary>
        /// Used by statements that take no operands, with the error placed at the keyword's column.
        /// </summary>
        private static void RequireCount(IReadOnlyList<Token> tokens, int count, int line, string message)
        {
            if (tokens.Count != count) Fail(message, line, tokens[0].Column);
        }

        /// <summary>
        /// Turns a numeric literal into C text using the shortest exact form of a double. Examples:
        /// 007 gives 7, 1.50 gives 1.5, and 1E3 gives 1000. A failed parse throws FormatException,
        /// not a diagnostic.
        /// </summary>
        private static string NormalizeNumber(string value)
        {
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) throw new FormatException($"Invalid COBOL numeric literal '{value}'.");
            return number.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns false unless the value opens and closes with the same quote character. Example:
        /// 'it''s' gives it's.
        /// </summary>
        private static bool TryParseString(string value, out string parsed)
        {
            parsed = string.Empty;
            if (value.Length < 2 || value[0] is not ('"' or '\'') || value[^1] != value[0]) return false;
            var quote = value[0];
            parsed = value[1..^1].Replace(new string(quote, 2), quote.ToString(), StringComparison.Ordinal);
            return true;
        }

        /// <summary>
        /// The backslash is escaped first so the backslashes added for the later escapes are not
        /// doubled.
        /// </summary>
        private static string EscapeCString(string value) => '"' + value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal)
            .Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\t", "\\t", StringComparison.Ordinal) + '"';

        /// <summary>
        /// Wraps the message in a diagnostic with severity "Error" at the given line and column.
        /// </summary>
        private static LanguageSyntaxException Error(string message, int line, int column) =>
            new(new LanguageDiagnostic(message, line, column, "Error"));

        /// <summary>
        /// Always throws. Callers depend on this, so code after a failed check never runs.
        /// </summary>
        private static void Fail(string message, int line, int column = 1) => throw Error(message, line, column);
        /// <summary>
        /// Regex groups that did not match have empty values; this maps them to null.
        /// </summary>
        internal static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;
        /// <summary>
        /// CName is the C lvalue, dotted for group fields. StringCapacity includes the terminator.
        /// SqlType is the SQLite column type used by CreateTableSql.
        /// </summary>
        private sealed record Variable(string Name, string CName, bool IsString, string? GroupName = null, int StringCapacity = 4096, string SqlType = "REAL");
        /// <summary>
        /// Options parsed from one $DATABASE directive. The foreign key and its referenced table
        /// and column are all set or all null.
        /// </summary>
        private sealed record DatabaseOptions(string TableName, string? PrimaryKey, string? ForeignKeyField, string? ReferencedTable, string? ReferencedColumn);
        /// <summary>
        /// A level-01 group that becomes a C struct. Fields are kept in declaration order, which
        /// sets both the struct layout and the column order.
        /// </summary>
        private sealed class RecordGroup(string name, string cName, DatabaseOptions? database)
        {
            public string Name { get; } = name;
            public string CName { get; } = cName;
            public DatabaseOptions? Database { get; } = database;
            public List<Variable> Fields { get; } = [];
        }
        /// <summary>
        /// Symbol covers operators, parentheses, commas and periods, so comparisons against a
        /// token's text can test for "," or "=".
        /// </summary>
        private enum TokenKind { Word, Number, String, Symbol }
        /// <summary>
        /// Column is 1-based. Line is the source line the statement came from.
        /// </summary>
        private readonly record struct Token(TokenKind Kind, string Text, int Line, int Column);
    }
}
