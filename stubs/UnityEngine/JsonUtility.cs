// Stand-in for UnityEngine.JsonUtility (Unity engine; not the engine's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Field-based JSON. Serialized fields are the public and [SerializeField] instance fields that are
    /// neither readonly nor [NonSerialized], whose type is a primitive, string, enum (as its number),
    /// a [Serializable] class or struct, or an array or List of those. A null string is written as "",
    /// a null array or list as [], and a null [Serializable] class as an object of its defaults.
    /// Reading ignores unknown members and leaves missing ones at their constructed defaults.
    /// </summary>
    public static class JsonUtility
    {
        private const int MaxDepth = 10;

        public static string ToJson(object obj)
        {
            if (obj is null)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            WriteObject(builder, obj, 0);
            return builder.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default;
            }

            object tree = new JsonReader(json).ReadDocument();
            if (!(tree is Dictionary<string, object> members))
            {
                throw new ArgumentException("JSON parse error: the root must be an object.");
            }

            // When T is a MonoBehaviour or ScriptableObject, this stub still builds a new instance
            // through CreateInstance, while Unity refuses to deserialize into new instances of
            // those types and throws ArgumentException.
            return (T)ReadObject(typeof(T), members, 0);
        }

        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var levels = new List<Type>();
            for (Type current = type; current != null && current != typeof(object) && !IsEngineBase(current); current = current.BaseType)
            {
                levels.Insert(0, current);
            }

            foreach (Type level in levels)
            {
                foreach (FieldInfo field in level.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsNotSerialized ||
                        (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false)) ||
                        !IsSerializable(field.FieldType))
                    {
                        continue;
                    }

                    yield return field;
                }
            }
        }

        private static bool IsEngineBase(Type type) =>
            type == typeof(Object) || type == typeof(Component) || type == typeof(Behaviour) ||
            type == typeof(MonoBehaviour) || type == typeof(ScriptableObject);

        private static bool IsSerializable(Type type)
        {
            if (IsScalar(type))
            {
                return true;
            }

            Type element = ElementType(type);
            if (element != null)
            {
                return ElementType(element) is null && IsSerializable(element);
            }

            // Fields that reference a UnityEngine.Object are left out entirely here, while Unity
            // writes each one as an object holding the referenced instance's instanceID.
            return !typeof(Object).IsAssignableFrom(type) &&
                   !typeof(Delegate).IsAssignableFrom(type) &&
                   !type.IsAbstract &&
                   !type.IsGenericType &&
                   type.IsDefined(typeof(SerializableAttribute), false) &&
                   type.Assembly != typeof(object).Assembly;
        }

        private static bool IsScalar(Type type) => type.IsPrimitive || type.IsEnum || type == typeof(string);

        /// <summary>The element type of an array or List&lt;T&gt;, else null.</summary>
        private static Type ElementType(Type type)
        {
            if (type.IsArray && type.GetArrayRank() == 1)
            {
                return type.GetElementType();
            }

            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
        }

        private static void WriteObject(StringBuilder builder, object obj, int depth)
        {
            builder.Append('{');
            bool first = true;
            foreach (FieldInfo field in SerializedFields(obj.GetType()))
            {
                if (!first)
                {
                    builder.Append(',');
                }

                first = false;
                WriteString(builder, field.Name);
                builder.Append(':');
                WriteValue(builder, field.FieldType, field.GetValue(obj), depth + 1);
            }

            builder.Append('}');
        }

        private static void WriteValue(StringBuilder builder, Type type, object value, int depth)
        {
            Type element = ElementType(type);
            if (type == typeof(string))
            {
                WriteString(builder, (string)value ?? string.Empty);
            }
            else if (type == typeof(bool))
            {
                builder.Append((bool)value ? "true" : "false");
            }
            else if (type == typeof(char))
            {
                builder.Append(((int)(char)value).ToString(CultureInfo.InvariantCulture));
            }
            else if (type.IsEnum)
            {
                builder.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            else if (type == typeof(float))
            {
                builder.Append(((float)value).ToString("R", CultureInfo.InvariantCulture));
            }
            else if (type == typeof(double))
            {
                builder.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
            }
            else if (type.IsPrimitive)
            {
                builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            else if (element != null)
            {
                builder.Append('[');
                if (value is IList list && depth < MaxDepth)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (i > 0)
                        {
                            builder.Append(',');
                        }

                        WriteValue(builder, element, list[i], depth + 1);
                    }
                }

                builder.Append(']');
            }
            else if (depth >= MaxDepth)
            {
                builder.Append("{}");
            }
            else
            {
                WriteObject(builder, value ?? CreateInstance(type), depth);
            }
        }

        private static void WriteString(StringBuilder builder, string text)
        {
            builder.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"':
                        builder.Append("\\\"");
                        break;
                    case '\\':
                        builder.Append("\\\\");
                        break;
                    case '\n':
                        builder.Append("\\n");
                        break;
                    case '\r':
                        builder.Append("\\r");
                        break;
                    case '\t':
                        builder.Append("\\t");
                        break;
                    case '\b':
                        builder.Append("\\b");
                        break;
                    case '\f':
                        builder.Append("\\f");
                        break;
                    default:
                        if (c < ' ')
                        {
                            builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            builder.Append(c);
                        }

                        break;
                }
            }

            builder.Append('"');
        }

        private static object CreateInstance(Type type)
        {
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }

            return typeof(ScriptableObject).IsAssignableFrom(type) || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
        }

        private static object ReadObject(Type type, Dictionary<string, object> members, int depth)
        {
            object target = CreateInstance(type);
            foreach (FieldInfo field in SerializedFields(type))
            {
                if (members.TryGetValue(field.Name, out object raw))
                {
                    field.SetValue(target, ReadValue(field.FieldType, raw, depth + 1));
                }
            }

            return target;
        }

        private static object ReadValue(Type type, object raw, int depth)
        {
            Type element = ElementType(type);
            if (type == typeof(string))
            {
                return raw as string ?? (raw is JsonNumber n ? n.text : null);
            }

            if (type == typeof(bool))
            {
                return raw is bool b && b;
            }

            if (type.IsEnum)
            {
                return Enum.ToObject(type, raw is JsonNumber n ? long.Parse(n.text, NumberStyles.Integer, CultureInfo.InvariantCulture) : 0L);
            }

            if (type.IsPrimitive)
            {
                if (!(raw is JsonNumber number))
                {
                    return Activator.CreateInstance(type);
                }

                if (type == typeof(float))
                {
                    return float.Parse(number.text, NumberStyles.Float, CultureInfo.InvariantCulture);
                }

                if (type == typeof(double))
                {
                    return double.Parse(number.text, NumberStyles.Float, CultureInfo.InvariantCulture);
                }

                if (type == typeof(char))
                {
                    return (char)int.Parse(number.text, NumberStyles.Integer, CultureInfo.InvariantCulture);
                }

                decimal value = decimal.Parse(number.text, NumberStyles.Float, CultureInfo.InvariantCulture);
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }

            if (element != null)
            {
                var items = raw as List<object> ?? new List<object>();
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++)
                    {
                        array.SetValue(ReadValue(element, items[i], depth + 1), i);
                    }

                    return array;
                }

                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in items)
                {
                    list.Add(ReadValue(element, item, depth + 1));
                }

                return list;
            }

            return raw is Dictionary<string, object> members && depth < MaxDepth
                ? ReadObject(type, members, depth)
                : CreateInstance(type);
        }

        /// <summary>A number kept as its source text, converted once the target field type is known.</summary>
        private sealed class JsonNumber
        {
            internal readonly string text;

            internal JsonNumber(string text)
            {
                this.text = text;
            }
        }

        /// <summary>Reads JSON text into objects (Dictionary), arrays (List), strings, numbers, booleans and null.</summary>
        private sealed class JsonReader
        {
            private readonly string _text;
            private int _position;

            internal JsonReader(string text)
            {
                _text = text;
            }

            internal object ReadDocument()
            {
                object value = ReadValue();
                SkipWhitespace();
                if (_position != _text.Length)
                {
                    throw Error("unexpected text after the root value");
                }

                return value;
            }

            private object ReadValue()
            {
                SkipWhitespace();
                if (_position >= _text.Length)
                {
                    throw Error("unexpected end");
                }

                char c = _text[_position];
                switch (c)
                {
                    case '{':
                        return ReadObject();
                    case '[':
                        return ReadArray();
                    case '"':
                        return ReadString();
                    case 't':
                        Expect("true");
                        return true;
                    case 'f':
                        Expect("false");
                        return false;
                    case 'n':
                        Expect("null");
                        return null;
                    default:
                        return ReadNumber();
                }
            }

            private Dictionary<string, object> ReadObject()
            {
                var members = new Dictionary<string, object>(StringComparer.Ordinal);
                _position++;
                SkipWhitespace();
                if (Peek() == '}')
                {
                    _position++;
                    return members;
                }

                while (true)
                {
                    SkipWhitespace();
                    if (Peek() != '"')
                    {
                        throw Error("expected a member name");
                    }

                    string key = ReadString();
                    SkipWhitespace();
                    if (Peek() != ':')
                    {
                        throw Error("expected ':'");
                    }

                    _position++;
                    members[key] = ReadValue();
                    SkipWhitespace();
                    char next = Peek();
                    _position++;
                    if (next == '}')
                    {
                        return members;
                    }

                    if (next != ',')
                    {
                        throw Error("expected ',' or '}'");
                    }
                }
            }

            private List<object> ReadArray()
            {
                var items = new List<object>();
                _position++;
                SkipWhitespace();
                if (Peek() == ']')
                {
                    _position++;
                    return items;
                }

                while (true)
                {
                    items.Add(ReadValue());
                    SkipWhitespace();
                    char next = Peek();
                    _position++;
                    if (next == ']')
                    {
                        return items;
                    }

                    if (next != ',')
                    {
                        throw Error("expected ',' or ']'");
                    }
                }
            }

            private string ReadString()
            {
                var builder = new StringBuilder();
                _position++;
                while (true)
                {
                    if (_position >= _text.Length)
                    {
                        throw Error("unterminated string");
                    }

                    char c = _text[_position++];
                    if (c == '"')
                    {
                        return builder.ToString();
                    }

                    if (c != '\\')
                    {
                        builder.Append(c);
                        continue;
                    }

                    if (_position >= _text.Length)
                    {
                        throw Error("unterminated escape");
                    }

                    char escape = _text[_position++];
                    switch (escape)
                    {
                        case 'n':
                            builder.Append('\n');
                            break;
                        case 'r':
                            builder.Append('\r');
                            break;
                        case 't':
                            builder.Append('\t');
                            break;
                        case 'b':
                            builder.Append('\b');
                            break;
                        case 'f':
                            builder.Append('\f');
                            break;
                        case 'u':
                            if (_position + 4 > _text.Length)
                            {
                                throw Error("bad unicode escape");
                            }

                            builder.Append((char)int.Parse(_text.Substring(_position, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            _position += 4;
                            break;
                        default:
                            builder.Append(escape);
                            break;
                    }
                }
            }

            private JsonNumber ReadNumber()
            {
                int start = _position;
                while (_position < _text.Length && "+-0123456789.eE".IndexOf(_text[_position]) >= 0)
                {
                    _position++;
                }

                if (start == _position)
                {
                    throw Error("unexpected character '" + _text[start] + "'");
                }

                return new JsonNumber(_text.Substring(start, _position - start));
            }

            private void Expect(string word)
            {
                if (string.CompareOrdinal(_text, _position, word, 0, word.Length) != 0)
                {
                    throw Error("expected '" + word + "'");
                }

                _position += word.Length;
            }

            private char Peek() => _position < _text.Length ? _text[_position] : '\0';

            private void SkipWhitespace()
            {
                while (_position < _text.Length && char.IsWhiteSpace(_text[_position]))
                {
                    _position++;
                }
            }

            private ArgumentException Error(string what) =>
                new ArgumentException("JSON parse error at " + _position.ToString(CultureInfo.InvariantCulture) + ": " + what + ".");
        }
    }
}
