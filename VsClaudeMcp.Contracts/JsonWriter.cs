using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VsClaudeMcp.Contracts
{
    /// <summary>
    /// A compact JSON writer: no whitespace, so a reader can look for <c>"success":true</c> as
    /// text. Every call returns the writer; <see cref="ToString"/> gives the JSON. A null string
    /// is written as null.
    /// </summary>
    public sealed class JsonWriter
    {
        private readonly StringBuilder _sb = new StringBuilder();
        // One entry per open object or array: whether it already holds a member.
        private readonly Stack<bool> _hasItems = new Stack<bool>();
        // Set by Name, so the value that follows takes no comma of its own.
        private bool _afterName;

        public JsonWriter BeginObject() => Open('{');
        public JsonWriter EndObject() => Close('}');
        public JsonWriter BeginArray() => Open('[');
        public JsonWriter EndArray() => Close(']');

        public JsonWriter Name(string name)
        {
            Separate();
            WriteString(name ?? "");
            _sb.Append(':');
            _afterName = true;
            return this;
        }

        public JsonWriter Null() => Raw("null");

        public JsonWriter Value(string value)
        {
            if (value == null)
                return Null();
            Separate();
            WriteString(value);
            return this;
        }

        public JsonWriter Value(int value) => Raw(value.ToString(CultureInfo.InvariantCulture));

        public JsonWriter Prop(string name, string value) => Name(name).Value(value);
        public JsonWriter Prop(string name, bool value) => Name(name).Raw(value ? "true" : "false");
        public JsonWriter Prop(string name, int value) => Name(name).Value(value);
        public JsonWriter Prop(string name, int? value) => value.HasValue ? Prop(name, value.Value) : Name(name).Null();
        public JsonWriter Prop(string name, double value) => Name(name).Raw(value.ToString(CultureInfo.InvariantCulture));

        public override string ToString() => _sb.ToString();

        private JsonWriter Open(char c)
        {
            Separate();
            _sb.Append(c);
            _hasItems.Push(false);
            return this;
        }

        private JsonWriter Close(char c)
        {
            if (_hasItems.Count > 0)
                _hasItems.Pop();
            _sb.Append(c);
            _afterName = false;
            return this;
        }

        private JsonWriter Raw(string token)
        {
            Separate();
            _sb.Append(token);
            return this;
        }

        // Puts the comma between members: before anything written into a container that already
        // holds something, except a value that follows its name.
        private void Separate()
        {
            if (_afterName)
            {
                _afterName = false;
                return;
            }
            if (_hasItems.Count == 0)
                return;
            if (_hasItems.Peek())
                _sb.Append(',');
            else
            {
                _hasItems.Pop();
                _hasItems.Push(true);
            }
        }

        private void WriteString(string s)
        {
            _sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': _sb.Append("\\\""); break;
                    case '\\': _sb.Append("\\\\"); break;
                    case '\n': _sb.Append("\\n"); break;
                    case '\r': _sb.Append("\\r"); break;
                    case '\t': _sb.Append("\\t"); break;
                    case '\b': _sb.Append("\\b"); break;
                    case '\f': _sb.Append("\\f"); break;
                    default:
                        if (c < 0x20)
                            _sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            _sb.Append(c);
                        break;
                }
            }
            _sb.Append('"');
        }
    }
}
