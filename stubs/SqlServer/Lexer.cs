// Stand-in for SQL Server: splits T-SQL text into tokens, dropping comments.
using System.Collections.Generic;
using System.Text;

namespace SqlServer
{
    public enum TokenKind { Word, Name, String, Number, Variable, Symbol, End }

    public class Token
    {
        public TokenKind Kind;
        public string Text;
        public int Position;

        public bool Is(string word) => (Kind == TokenKind.Word) && Names.Same(Text, word);

        public bool IsSymbol(string symbol) => Kind == TokenKind.Symbol && Text == symbol;

        public override string ToString() => Text;
    }

    public static class Lexer
    {
        private static readonly string[] TwoCharSymbols = { "<=", ">=", "<>", "!=", "!<", "!>" };

        public static List<Token> Tokens(string sql)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (true)
            {
                while (i < sql.Length && char.IsWhiteSpace(sql[i]))
                    i++;
                if (i >= sql.Length)
                    break;
                int start = i;
                char c = sql[i];
                if (c == '-' && At(sql, i + 1, '-'))
                {
                    while (i < sql.Length && sql[i] != '\n')
                        i++;
                    continue;
                }
                if (c == '/' && At(sql, i + 1, '*'))
                {
                    int depth = 0;
                    // A comment left open runs quietly to the end of the text here, where SQL
                    // Server fails with error 113 for a missing end comment mark.
                    do
                    {
                        if (At(sql, i, '/') && At(sql, i + 1, '*')) { depth++; i += 2; }
                        else if (At(sql, i, '*') && At(sql, i + 1, '/')) { depth--; i += 2; }
                        else i++;
                    } while (depth > 0 && i < sql.Length);
                    continue;
                }
                if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    tokens.Add(new Token { Kind = TokenKind.Name, Text = Quoted(sql, ref i, close), Position = start });
                    continue;
                }
                if (c == '\'' || ((c == 'N' || c == 'n') && At(sql, i + 1, '\'')))
                {
                    if (c != '\'')
                        i++;
                    tokens.Add(new Token { Kind = TokenKind.String, Text = Quoted(sql, ref i, '\''), Position = start });
                    continue;
                }
                if (char.IsDigit(c) || (c == '.' && i + 1 < sql.Length && char.IsDigit(sql[i + 1])))
                {
                    // No exponent or 0x form is read: 1E3 becomes the number 1 and the word E3,
                    // and 0x1F becomes 0 and x1F, where SQL Server reads a float and a binary
                    // constant.
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.'))
                        i++;
                    tokens.Add(new Token { Kind = TokenKind.Number, Text = sql.Substring(start, i - start), Position = start });
                    continue;
                }
                if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$'))
                        i++;
                    tokens.Add(new Token { Kind = c == '@' ? TokenKind.Variable : TokenKind.Word, Text = sql.Substring(start, i - start), Position = start });
                    continue;
                }
                var two = i + 1 < sql.Length ? sql.Substring(i, 2) : null;
                if (two != null && System.Array.IndexOf(TwoCharSymbols, two) >= 0)
                {
                    tokens.Add(new Token { Kind = TokenKind.Symbol, Text = two, Position = start });
                    i += 2;
                    continue;
                }
                tokens.Add(new Token { Kind = TokenKind.Symbol, Text = c.ToString(), Position = start });
                i++;
            }
            tokens.Add(new Token { Kind = TokenKind.End, Text = "", Position = sql.Length });
            return tokens;
        }

        private static bool At(string sql, int i, char c) => i < sql.Length && sql[i] == c;

        /// <summary>Reads text up to the closing quote, where a doubled quote stands for one.</summary>
        private static string Quoted(string sql, ref int i, char close)
        {
            var text = new StringBuilder();
            i++;
            while (i < sql.Length)
            {
                if (sql[i] == close)
                {
                    if (At(sql, i + 1, close)) { text.Append(close); i += 2; continue; }
                    i++;
                    return text.ToString();
                }
                text.Append(sql[i++]);
            }
            throw new SqlError(105, $"Unclosed quotation mark after the character string '{text}'.");
        }
    }
}
