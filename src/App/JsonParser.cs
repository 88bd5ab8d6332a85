/*
 * A small recursive-descent reader that turns JSON text into Dictionary<string, object>, object[],
 * string, bool, null, int, long or double values. ParseJson creates a JsonCursor, parses one
 * value, allows only whitespace after it and requires the root to be an object. The cursor keeps
 * one position into the text; each Parse method starts on its first character and advances past
 * what it consumed. Every syntax error is an InvalidOperationException whose message includes the
 * position reached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Localization;

namespace App
{
    internal static class JsonParser
    {
        internal static Dictionary<string, object> ParseJson(string json)
        {
            // Null is rejected here because the cursor indexes the text directly.
            if (string.IsNullOrEmpty(json))
            {
                throw new InvalidOperationException(StringDecoder.GetString273());
            }

            var cursor = new JsonCursor(json);
            object root = cursor.ParseValue();
            // Trailing non-whitespace, as in '{} x', is an error rather than being ignored.
            cursor.ExpectEnd();

            // A valid array or scalar at the root is still rejected.
            var result = root as Dictionary<string, object>;
            if (result == null)
            {
                throw new InvalidOperationException(StringDecoder.GetString274());
            }
            return result;
        }

        private sealed class JsonCursor
        {
            private readonly string text;
            /// <summary>
            /// Index of the next unread character; it only moves forward.
            /// </summary>
            private int position;

            internal JsonCursor(string json)
            {
                text = json;
                position = 0;
            }

            /// <summary>
            /// Dispatches on the first non-whitespace character. 't', 'f' and 'n' must be followed
            /// by the full decoded literal. Anything else, including a stray '}' or ']', goes to
            /// ParseNumber, which reports it.
            /// </summary>
            internal object ParseValue()
            {
                this.SkipWhitespace();
                if (position >= text.Length)
                {
                    throw this.CreateError(StringDecoder.Lf());
                }

                char current = text[position];
                if (current == '{')
                {
                    return this.ParseObject();
                }
                if (current == '[')
                {
                    return this.ParseArray();
                }
                if (current == '"')
                {
                    return this.ParseString();
                }
                if (current == 't')
                {
                    this.ExpectLiteral(StringDecoder.Kh());
                    return true;
                }
                if (current == 'f')
                {
                    this.ExpectLiteral(StringDecoder.LG());
                    return false;
                }
                if (current == 'n')
                {
                    this.ExpectLiteral(StringDecoder.Lg());
                    return null;
                }
                return this.ParseNumber();
            }

            internal void ExpectEnd()
            {
                this.SkipWhitespace();
                if (position != text.Length)
                {
                    throw this.CreateError(StringDecoder.LH());
                }
            }

            private void SkipWhitespace()
            {
                while (position < text.Length)
                {
                    char current = text[position];
                    // Only the four JSON whitespace characters are skipped; other Unicode spaces
                    // end up in ParseNumber and fail there.
                    if (current != ' ' && current != '\t' && current != '\r' && current != '\n')
                    {
                        break;
                    }

                    position++;
                }
            }

            private void ExpectLiteral(string literal)
            {
                // The length check comes first, so a literal cut off at the end of the text is a
                // syntax error; on a match the cursor moves past it.
                if (position + literal.Length > text.Length || string.CompareOrdinal(text, position, literal, 0, literal.Length) != 0)
                {
                    throw this.CreateError(StringDecoder.Lh() + literal);
                }
                position += literal.Length;
            }

            /// <summary>
            /// Entered on '{', which it skips; an empty object returns at once. Each member needs a
            /// string key, a ':', a value, then ',' or '}'. A repeated key overwrites the earlier
            /// value. A trailing comma, as in {"a":1,}, fails because the next round expects '"'.
            /// </summary>
            private Dictionary<string, object> ParseObject()
            {
                var result = new Dictionary<string, object>(StringComparer.Ordinal);
                position++;
                this.SkipWhitespace();
                if (position < text.Length && text[position] == '}')
                {
                    position++;
                    return result;
                }

                while (true)
                {
                    this.SkipWhitespace();
                    if (position >= text.Length || text[position] != '"')
                    {
                        throw this.CreateError(StringDecoder.LI());
                    }
                    string key = this.ParseString();
                    this.SkipWhitespace();
                    if (position >= text.Length || text[position] != ':')
                    {
                        throw this.CreateError(StringDecoder.Li());
                    }
                    position++;
                    result[key] = this.ParseValue();
                    this.SkipWhitespace();
                    if (position >= text.Length)
                    {
                        throw this.CreateError(StringDecoder.LJ());
                    }
                    char separator = text[position++];
                    if (separator == ',') continue;
                    if (separator == '}') return result;
                    throw this.CreateError(StringDecoder.Lj());
                }
            }

            /// <summary>
            /// Same pattern for arrays: items are collected in a list and returned as object[],
            /// e.g. [1, "a", null] gives {1, "a", null}. A trailing comma hands ']' to ParseValue,
            /// which fails in ParseNumber.
            /// </summary>
            private object[] ParseArray()
            {
                var result = new List<object>();
                position++;
                this.SkipWhitespace();
                if (position < text.Length && text[position] == ']')
                {
                    position++;
                    return result.ToArray();
                }

                while (true)
                {
                    result.Add(this.ParseValue());
                    this.SkipWhitespace();
                    if (position >= text.Length)
                    {
                        throw this.CreateError(StringDecoder.LK());
                    }
                    char separator = text[position++];
                    if (separator == ',') continue;
                    if (separator == ']') return result.ToArray();
                    throw this.CreateError(StringDecoder.Lk());
                }
            }

            /// <summary>
            /// Entered on the opening quote and builds the value up to the closing quote, which is
            /// consumed. Characters other than '\\' and '"' are copied as they stand, including raw
            /// control characters.
            /// </summary>
            private string ParseString()
            {
                var result = new StringBuilder();
                position++;
                while (true)
                {
                    if (position >= text.Length)
                    {
                        throw this.CreateError(StringDecoder.LL());
                    }
                    char current = text[position++];
                    if (current == '"')
                    {
                        return result.ToString();
                    }
                    if (current != '\\')
                    {
                        result.Append(current);
                        continue;
                    }
                    if (position >= text.Length)
                    {
                        throw this.CreateError(StringDecoder.Ll());
                    }
                    char escape = text[position++];
                    switch (escape)
                    {
                        case '"': result.Append('"'); continue;
                        case '\\': result.Append('\\'); continue;
                        case '/': result.Append('/'); continue;
                        case 'b': result.Append('\b'); continue;
                        case 'f': result.Append('\f'); continue;
                        case 'n': result.Append('\n'); continue;
                        case 'r': result.Append('\r'); continue;
                        case 't': result.Append('\t'); continue;
                        case 'u':
                            if (position + 4 > text.Length)
                            {
                                throw this.CreateError(StringDecoder.LM());
                            }
                            int code;
                            if (!int.TryParse(text.Substring(position, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            {
                                throw this.CreateError(StringDecoder.Lm());
                            }
                            result.Append((char)code);
                            position += 4;
                            continue;
                    }
                    // Any other escape letter is an error naming that letter.
                    throw this.CreateError(StringDecoder.LN() + escape);
                }
            }

            /// <summary>
            /// Takes the longest run of digits, signs, '.', 'e' and 'E' and only then validates it,
            /// so '1-2' is read as one token and rejected. Integers without '.' or an exponent
            /// become int when they fit and long otherwise: 42 gives int and 3000000000 gives long.
            /// Anything else that parses is a double, so 1.0 is a double and an integer beyond long
            /// range becomes a double.
            /// </summary>
            private object ParseNumber()
            {
                int start = position;
                while (position < text.Length)
                {
                    char ch = text[position];
                    if ((ch < '0' || ch > '9') && ch != '-' && ch != '+' && ch != '.' && ch != 'e' && ch != 'E') break;
                    position++;
                }
                if (start == position)
                {
                    throw this.CreateError(StringDecoder.Ln());
                }
                string value = text.Substring(start, position - start);
                long i64;
                if (value.IndexOf('.') < 0 && value.IndexOf('e') < 0 && value.IndexOf('E') < 0 &&
                    long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out i64))
                {
                    return i64 >= int.MinValue && i64 <= int.MaxValue ? (object)(int)i64 : i64;
                }
                double dbl;
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out dbl))
                {
                    return dbl;
                }
                throw this.CreateError(StringDecoder.LO() + value);
            }

            private InvalidOperationException CreateError(string message)
            {
                // The message puts the cursor position before the specific text, so each error
                // shows where parsing stopped.
                return new InvalidOperationException(StringDecoder.Lo() + position + StringDecoder.LP() + message);
            }
        }
    }
}
