/*
 * Scans SQL text for statements that change data, structure or rights and collects one warning per
 * kind, without executing anything. Tokenize reduces the text to upper-cased words, semicolons and
 * one placeholder token per literal or quoted identifier, tagging each with its parenthesis depth
 * and dropping comments, numbers and other symbols. SplitStatements cuts that stream at
 * semicolons. Analyze then checks each statement's first word against a list of risky commands. It
 * also warns on DELETE FROM or UPDATE … SET that has no WHERE at the same depth.
 */
using System.Text.RegularExpressions;
using PostgreSqlStudio.Models;

namespace PostgreSqlStudio.Services;

/// <summary>
/// Erkennt SQL-Befehle, die Daten, Struktur oder Rechte verändern und vor dem Ausführen bestätigt werden sollen.
/// Kommentare, Zeichenketten und Bezeichner in Anführungszeichen zählen nicht.
/// </summary>
public static class SqlSafetyAnalyzer
{
    /// <summary>
    /// Every string, quoted identifier or dollar-quoted body becomes this token; it never equals a
    /// keyword, so their contents match nothing.
    /// </summary>
    private const string Literal = "'";

    /// <summary>
    /// \G anchors the match at the index passed to Match. It accepts $$ or $tag$, but not a
    /// parameter like $1, because a tag cannot start with a digit.
    /// </summary>
    private static readonly Regex DollarQuoteTag = new(@"\G\$([A-Za-z_][A-Za-z0-9_]*)?\$", RegexOptions.Compiled);

    /// <summary>
    /// Ordinal keys work because Tokenize upper-cases every word.
    /// </summary>
    private static readonly Dictionary<string, string> CommandWarnings = new(StringComparer.Ordinal)
    {
        ["DROP"] = "DROP entfernt Datenbankobjekte endgültig.",
        ["TRUNCATE"] = "TRUNCATE leert Tabellen vollständig.",
        ["ALTER"] = "ALTER verändert die Datenbankstruktur.",
        ["GRANT"] = "GRANT verändert Berechtigungen.",
        ["REVOKE"] = "REVOKE verändert Berechtigungen."
    };

    public static SqlSafetyResult Analyze(string sql)
    {
        var result = new SqlSafetyResult();
        foreach (var statement in SplitStatements(Tokenize(sql)))
        {
            // Only a statement's first word is looked up; statement[0] always exists because
            // SplitStatements never yields an empty list.
            if (CommandWarnings.TryGetValue(statement[0].Word, out var warning))
            {
                AddWarning(result, warning);
            }

            for (var index = 0; index < statement.Count - 1; index++)
            {
                var word = statement[index].Word;
                var next = statement[index + 1].Word;
                // WHERE must appear at the DELETE's own depth before that parenthesis level
                // closes, so a WHERE inside a subquery does not count.
                if (word == "DELETE" && next == "FROM" && !HasWhere(statement, index))
                {
                    AddWarning(result, "DELETE ohne WHERE löscht alle Zeilen der Tabelle.");
                }
                else if (word == "UPDATE" && next != "SET" && IsUpdateStatement(statement, index) && !HasWhere(statement, index))
                {
                    // Reached when SET follows UPDATE within four tokens at the same depth with no
                    // WHERE after it; requiring next != "SET" keeps ON CONFLICT DO UPDATE SET and
                    // ON UPDATE SET NULL unflagged.
                    AddWarning(result, "UPDATE ohne WHERE ändert alle Zeilen der Tabelle.");
                }
            }
        }

        return result;
    }

    private static void AddWarning(SqlSafetyResult result, string warning)
    {
        // Each text is added once, however many statements trigger it.
        if (!result.Warnings.Contains(warning))
        {
            result.Warnings.Add(warning);
        }
    }

    // UPDATE [ONLY] tabelle [[AS] alias] SET – anders als FOR UPDATE, ON UPDATE … oder GRANT UPDATE ON.
    private static bool IsUpdateStatement(List<Token> statement, int index)
    {
        // Looks two to five tokens ahead, which covers table, ONLY table, table alias and ONLY
        // table AS alias. For example, "UPDATE t SET" finds SET at offset 2. Schema-qualified
        // names fit because the dot yields no token.
        for (var offset = 2; offset <= 5 && index + offset < statement.Count; offset++)
        {
            var token = statement[index + offset];
            if (token.Depth == statement[index].Depth && token.Word == "SET")
            {
                // If ON, OF, TO or FROM lies between UPDATE and SET, the UPDATE belongs to another
                // clause and the statement does not count as an UPDATE.
                return statement.Skip(index + 1).Take(offset - 1).All(part => part.Word is not ("ON" or "OF" or "TO" or "FROM"));
            }
        }

        return false;
    }

    private static bool HasWhere(List<Token> statement, int index)
    {
        var depth = statement[index].Depth;
        foreach (var token in statement.Skip(index + 1))
        {
            // Leaving the level ends the search. In WITH d AS (DELETE FROM t RETURNING *) SELECT *
            // FROM d WHERE x, SELECT is at depth 0, below the DELETE's 1, so the warning stays.
            if (token.Depth < depth)
            {
                return false;
            }

            if (token.Depth == depth && token.Word == "WHERE")
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<List<Token>> SplitStatements(IEnumerable<Token> tokens)
    {
        var statement = new List<Token>();
        foreach (var token in tokens)
        {
            if (token.Word == ";")
            {
                // Empty statements from ";;" or a leading semicolon are skipped.
                if (statement.Count > 0)
                {
                    yield return statement;
                }

                // A new list is needed because the yielded one still belongs to the consumer.
                statement = [];
                continue;
            }

            statement.Add(token);
        }

        if (statement.Count > 0)
        {
            yield return statement;
        }
    }

    private static IEnumerable<Token> Tokenize(string sql)
    {
        var depth = 0;
        var index = 0;
        while (index < sql.Length)
        {
            var character = sql[index];
            var next = index + 1 < sql.Length ? sql[index + 1] : '\0';
            if (character == '-' && next == '-')
            {
                // A line comment runs up to the newline, which is then read as whitespace; without
                // a newline it ends the text.
                index = sql.IndexOf('\n', index) is var end and >= 0 ? end : sql.Length;
            }
            else if (character == '/' && next == '*')
            {
                index = SkipBlockComment(sql, index);
            }
            else if (character is '\'' or '"')
            {
                // Single-quoted strings and double-quoted identifiers both become a Literal, so a
                // table named "delete" is not taken for a keyword.
                index = SkipQuoted(sql, index + 1, character, false);
                yield return new Token(Literal, depth);
            }
            else if (character == '$' && DollarQuoteTag.Match(sql, index) is { Success: true } tag)
            {
                // Searches for the same tag closing the body, as in $fn$ … $fn$; an unclosed body
                // swallows the rest of the text.
                var end = sql.IndexOf(tag.Value, index + tag.Length, StringComparison.Ordinal);
                index = end < 0 ? sql.Length : end + tag.Length;
                yield return new Token(Literal, depth);
            }
            else if (char.IsLetter(character) || character == '_')
            {
                var start = index;
                // After the first character, identifiers may contain digits and $, as PostgreSQL
                // allows.
                while (index < sql.Length && (char.IsLetterOrDigit(sql[index]) || sql[index] is '_' or '$'))
                {
                    index++;
                }

                var word = sql[start..index].ToUpperInvariant();
                // E'…' is an escape string where a backslash escapes the next character, so
                // E'it\'s' stays one literal.
                if (word == "E" && index < sql.Length && sql[index] == '\'')
                {
                    index = SkipQuoted(sql, index + 1, '\'', true);
                    word = Literal;
                }

                yield return new Token(word, depth);
            }
            else
            {
                // Numbers, dots, operators and whitespace only move the index. Unbalanced closing
                // parentheses can push the depth below zero, and all checks compare depths only
                // relatively.
                depth += character == '(' ? 1 : character == ')' ? -1 : 0;
                if (character == ';')
                {
                    yield return new Token(";", depth);
                }

                index++;
            }
        }
    }

    private static int SkipBlockComment(string sql, int index)
    {
        var level = 0;
        while (index < sql.Length)
        {
            if (sql[index] == '/' && index + 1 < sql.Length && sql[index + 1] == '*')
            {
                level++;
                index += 2;
            }
            else if (sql[index] == '*' && index + 1 < sql.Length && sql[index + 1] == '/')
            {
                index += 2;
                if (--level == 0)
                {
                    return index;
                }
            }
            else
            {
                index++;
            }
        }

        return index;
    }

    private static int SkipQuoted(string sql, int index, char quote, bool backslashEscapes)
    {
        while (index < sql.Length)
        {
            if (backslashEscapes && sql[index] == '\\')
            {
                // Skips the backslash and the character after it; this may step past the end, and
                // the loop then stops.
                index += 2;
            }
            else if (sql[index] == quote)
            {
                // A doubled quote is an escaped quote, so 'it''s' is one literal.
                if (index + 1 < sql.Length && sql[index + 1] == quote)
                {
                    index += 2;
                    continue;
                }

                return index + 1;
            }
            else
            {
                index++;
            }
        }

        // An unclosed literal runs to the end of the text.
        return sql.Length;
    }

    /// <summary>
    /// Word is an upper-cased keyword or identifier, ";" or Literal; Depth is the parenthesis level
    /// at which the token starts.
    /// </summary>
    private readonly record struct Token(string Word, int Depth);
}
