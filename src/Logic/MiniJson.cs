/*
 * Writes objects as indented JSON and reads JSON back into typed objects, reflecting over public
 * instance fields only. Writing recurses through values. Enums become integers, numbers use
 * invariant culture, lists become arrays, and any other object becomes a JSON object of its
 * fields. Reading first parses the text into a neutral tree of dictionaries, lists, strings,
 * booleans, nulls and raw number tokens. ConvertNode then shapes that tree to the requested type,
 * converting between numbers, strings and booleans where it can. Malformed text throws
 * FormatException with a character position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace ValheimLocationRestorer.Logic
{
    /// <summary>
    /// Serializador/leitor JSON mínimo. Mantém o mod sem dependências externas.
    /// </summary>
    public static class MiniJson
    {
        // ---------------- serialização ----------------

        public static string Serialize(object value)
        {
            StringBuilder sb = new StringBuilder();
            // The root starts at indent level 0, and each nesting level adds four spaces.
            Write(sb, value, 0);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object value, int indent)
        {
            // A null at any depth, including a null field or list item, is written as the literal
            // null.
            if (value == null) { sb.Append("null"); return; }
            Type type = value.GetType();
            // Strings are handled before the list and object branches so they come out as quoted
            // text.
            string s = value as string;
            if (s != null) { WriteString(sb, s); return; }
            if (value is bool) { sb.Append((bool)value ? "true" : "false"); return; }
            // Enums are written as their numeric value, not their name; ConvertNode accepts either
            // form when reading back.
            if (type.IsEnum) { sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            // NaN and infinities have no JSON form, so they are written as 0. The R format keeps
            // enough digits for the value to round-trip.
            if (value is float) { sb.Append(FiniteOrZero((float)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (value is double) { sb.Append(FiniteOrZero((double)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            // Invariant culture keeps a comma decimal separator out of int, long, decimal and
            // similar values.
            if (type.IsPrimitive || value is decimal) { sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }

            // Arrays and List<T> both implement IList and become JSON arrays.
            IList list = value as IList;
            if (list != null)
            {
                // Empty lists stay on one line as []. Non-empty lists put each item on its own
                // indented line, with a comma after every item except the last.
                if (list.Count == 0) { sb.Append("[]"); return; }
                sb.Append("[\n");
                for (int i = 0; i < list.Count; i++)
                {
                    Indent(sb, indent + 1);
                    Write(sb, list[i], indent + 1);
                    if (i < list.Count - 1) sb.Append(',');
                    sb.Append('\n');
                }
                Indent(sb, indent); sb.Append(']');
                return;
            }

            // Any other object is written field by field, in the order GetFields returns them,
            // using each field name as the key.
            FieldInfo[] fields = Fields(type);
            sb.Append("{\n");
            for (int i = 0; i < fields.Length; i++)
            {
                Indent(sb, indent + 1);
                WriteString(sb, fields[i].Name);
                sb.Append(": ");
                Write(sb, fields[i].GetValue(value), indent + 1);
                if (i < fields.Length - 1) sb.Append(',');
                sb.Append('\n');
            }
            Indent(sb, indent); sb.Append('}');
        }

        private static float FiniteOrZero(float v) { return float.IsNaN(v) || float.IsInfinity(v) ? 0f : v; }
        private static double FiniteOrZero(double v) { return double.IsNaN(v) || double.IsInfinity(v) ? 0.0 : v; }

        private static void Indent(StringBuilder sb, int n) { sb.Append(' ', n * 4); }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        private static FieldInfo[] Fields(Type type)
        {
            // Properties, private fields and static fields never appear in the output. When
            // reading, they keep their constructor values.
            return type.GetFields(BindingFlags.Public | BindingFlags.Instance);
        }

        // ---------------- desserialização ----------------

        public static T Deserialize<T>(string json) where T : class, new()
        {
            // The whole text is parsed before any conversion, so a syntax error throws before any
            // object is created.
            Parser p = new Parser(json);
            object node = p.ParseValue();
            p.SkipWhitespace();
            // Anything after the first value, such as a second object, is rejected; trailing
            // whitespace is allowed.
            if (!p.AtEnd) throw new FormatException("Conteúdo extra após o JSON na posição " + p.Position);
            // The cast yields null when the root cannot be shaped into T, for example a bare
            // number read as an object type.
            return ConvertNode(node, typeof(T)) as T;
        }

        private static object ConvertNode(object node, Type target)
        {
            // JSON null gives the type's default: a zero-filled value for value types, or null for
            // reference types.
            if (node == null)
                return target.IsValueType ? Activator.CreateInstance(target) : null;
            // A nullable field holding a value reads it as its underlying type.
            Type underlying = Nullable.GetUnderlyingType(target);
            if (underlying != null) return ConvertNode(node, underlying);

            if (target == typeof(string))
            {
                // A number read into a string keeps its original text, so 42.50 stays "42.50".
                // Booleans become "True" or "False" through ToString.
                string asString = node as string;
                if (asString == null)
                {
                    NumberToken numberToken = node as NumberToken;
                    if (numberToken != null) asString = numberToken.Text;
                    else return node.ToString();
                }
                return asString;
            }
            if (target == typeof(bool))
            {
                if (node is bool) return (bool)node;
                NumberToken num = node as NumberToken;
                // A number is true unless its text is exactly "0", so 0.0 and 2 both read as true.
                // Strings read as false.
                return num != null && num.Text != "0";
            }
            if (target.IsEnum)
            {
                NumberToken num = node as NumberToken;
                // Enums accept a number or a case-insensitive name. Enum.Parse also accepts
                // comma-separated names such as "A, B". Anything else gives the zero value.
                if (num != null) return Enum.ToObject(target, long.Parse(num.Text, NumberStyles.Integer, CultureInfo.InvariantCulture));
                string names = node as string;
                if (names != null) return Enum.Parse(target, names, true);
                return Activator.CreateInstance(target);
            }
            if (target.IsPrimitive || target == typeof(decimal))
            {
                // The text comes from a number token, from a boolean as 1 or 0, or from a JSON
                // string such as "12". Other nodes give null and therefore the zero value.
                string text = node as NumberToken != null ? ((NumberToken)node).Text :
                              node is bool ? ((bool)node ? "1" : "0") : node as string;
                if (string.IsNullOrEmpty(text)) return Activator.CreateInstance(target);
                if (target == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                if (target == typeof(double)) return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                // Integers go through ParseInteger so forms such as 1e3 still load.
                if (target == typeof(long)) return ParseInteger(text);
                if (target == typeof(int)) return (int)ParseInteger(text);
                // Remaining targets such as short or byte are parsed as double and then converted.
                return System.Convert.ChangeType(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture), target, CultureInfo.InvariantCulture);
            }
            if (target.IsArray)
            {
                // Read as a list of the element type, then copied into an array of its length.
                IList items = (IList)ConvertNode(node, typeof(List<>).MakeGenericType(target.GetElementType()));
                Array array = Array.CreateInstance(target.GetElementType(), items.Count);
                items.CopyTo(array, 0);
                return array;
            }
            if (target.IsGenericType && target.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = target.GetGenericArguments()[0];
                IList result = (IList)Activator.CreateInstance(target);
                // A non-array node for a list target yields an empty list rather than an error.
                List<object> items = node as List<object>;
                if (items != null)
                    foreach (object item in items) result.Add(ConvertNode(item, element));
                return result;
            }

            // Other types need a parameterless constructor. Keys match field names
            // case-sensitively. Missing keys leave the constructor's value in place, and unknown
            // keys are ignored.
            Dictionary<string, object> obj = node as Dictionary<string, object>;
            if (obj != null)
            {
                object instance = Activator.CreateInstance(target);
                foreach (FieldInfo field in Fields(target))
                {
                    object raw;
                    if (obj.TryGetValue(field.Name, out raw)) field.SetValue(instance, ConvertNode(raw, field.FieldType));
                }
                return instance;
            }
            // A node that does not fit the target, such as an array for an object type, gives the
            // default instead of an error.
            return target.IsValueType ? Activator.CreateInstance(target) : null;
        }

        private static long ParseInteger(string text)
        {
            long l;
            // Plain integers parse exactly. Otherwise the text is read as a double and truncated
            // toward zero, so 1e3 gives 1000 and 2.9 gives 2.
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
            return (long)double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Numbers stay as raw text until the target type is known. This lets longs keep full
        /// precision and lets strings keep the original digits.
        /// </summary>
        private sealed class NumberToken { public string Text; }

        private sealed class Parser
        {
            private readonly string _s;
            private int _i;

            /// <summary>
            /// Null input is treated as empty text, so parsing it throws the incomplete-JSON
            /// FormatException.
            /// </summary>
            public Parser(string s) { _s = s ?? string.Empty; }
            public int Position { get { return _i; } }
            public bool AtEnd { get { return _i >= _s.Length; } }

            public void SkipWhitespace() { while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++; }

            /// <summary>
            /// Peek skips whitespace before looking, so every token reader tolerates spaces and
            /// newlines between tokens. Running out of text throws.
            /// </summary>
            private char Peek() { SkipWhitespace(); if (_i >= _s.Length) throw new FormatException("JSON incompleto."); return _s[_i]; }
            private void Expect(char c)
            {
                if (Peek() != c) throw new FormatException("Esperado '" + c + "' na posição " + _i + ".");
                _i++;
            }

            public object ParseValue()
            {
                char c = Peek();
                if (c == '{') return ParseObject();
                if (c == '[') return ParseArray();
                if (c == '"') return ParseString();
                if (c == 't') { Literal("true"); return true; }
                if (c == 'f') { Literal("false"); return false; }
                if (c == 'n') { Literal("null"); return null; }
                // Numbers must start with a minus sign or a digit; a leading plus or dot is
                // rejected here.
                if (c == '-' || char.IsDigit(c)) return ParseNumber();
                throw new FormatException("Caractere inesperado '" + c + "' na posição " + _i + ".");
            }

            private void Literal(string word)
            {
                // The comparison stops at the end of the text, so a cut-off literal such as "tru"
                // fails this check.
                if (string.CompareOrdinal(_s, _i, word, 0, word.Length) != 0)
                    throw new FormatException("Literal inválido na posição " + _i);
                _i += word.Length;
            }

            private Dictionary<string, object> ParseObject()
            {
                // Keys compare ordinally, and a repeated key keeps its last value because
                // assignment overwrites.
                Dictionary<string, object> dict = new Dictionary<string, object>(StringComparer.Ordinal);
                Expect('{');
                // An empty object is accepted. A comma directly before } is not, because the loop
                // then requires another quoted key.
                if (Peek() == '}') { _i++; return dict; }
                while (true)
                {
                    string key = ParseString();
                    Expect(':');
                    dict[key] = ParseValue();
                    // The separator is consumed before it is checked, which is why the error
                    // position is moved back by one.
                    char sep = Peek(); _i++;
                    if (sep == '}') return dict;
                    if (sep != ',') throw new FormatException("Esperado ',' ou '}' na posição " + (_i - 1));
                }
            }

            private List<object> ParseArray()
            {
                List<object> list = new List<object>();
                Expect('[');
                // A comma directly before ] is rejected, because ParseValue then meets ] as an
                // unexpected character.
                if (Peek() == ']') { _i++; return list; }
                while (true)
                {
                    list.Add(ParseValue());
                    char sep = Peek(); _i++;
                    if (sep == ']') return list;
                    if (sep != ',') throw new FormatException("Esperado ',' ou ']' na posição " + (_i - 1));
                }
            }

            private string ParseString()
            {
                Expect('"');
                StringBuilder sb = new StringBuilder();
                while (true)
                {
                    // Raw control characters inside a string are copied as they are; only a
                    // missing closing quote is an error.
                    if (_i >= _s.Length) throw new FormatException("Texto não terminado.");
                    char c = _s[_i++];
                    if (c == '"') return sb.ToString();
                    if (c == '\\')
                    {
                        if (_i >= _s.Length) throw new FormatException("Escape incompleto.");
                        char e = _s[_i++];
                        switch (e)
                        {
                            case '"': sb.Append('"'); break;
                            case '\\': sb.Append('\\'); break;
                            case '/': sb.Append('/'); break;
                            case 'n': sb.Append('\n'); break;
                            case 'r': sb.Append('\r'); break;
                            case 't': sb.Append('\t'); break;
                            case 'b': sb.Append('\b'); break;
                            case 'f': sb.Append('\f'); break;
                            case 'u':
                                if (_i + 4 > _s.Length) throw new FormatException("Escape \\u incompleto.");
                                sb.Append((char)int.Parse(_s.Substring(_i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                                _i += 4; break;
                            default: throw new FormatException("Escape inválido \\" + e);
                        }
                    }
                    else sb.Append(c);
                }
            }

            private NumberToken ParseNumber()
            {
                // Number scanning only collects a run of digits, dots, signs and exponent letters.
                // Whether the text is a valid number is decided later, when ConvertNode parses it.
                int start = _i;
                if (_s[_i] == '-') _i++;
                while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.' || _s[_i] == 'e' || _s[_i] == 'E' || _s[_i] == '+' || _s[_i] == '-'))
                    _i++;
                return new NumberToken { Text = _s.Substring(start, _i - start) };
            }
        }
    }
}
