using System.Globalization;
using System.Text;

namespace KerbTac.Core
{
    /// <summary>
    /// Minimal forward-only JSON builder, so the core library needs no serializer package in the
    /// game. It places the commas itself, so callers only say what comes next.
    /// </summary>
    public sealed class JsonWriter
    {
        private readonly StringBuilder _text;

        /// <summary>
        /// True once a value is complete at the current level. One flag is enough, because a
        /// closed container is itself a complete value in its parent.
        /// </summary>
        private bool _needComma;

        public JsonWriter(int capacity)
        {
            _text = new StringBuilder(capacity);
        }

        public JsonWriter BeginObject()
        {
            StartValue();
            _text.Append('{');
            _needComma = false;
            return this;
        }

        public JsonWriter EndObject()
        {
            _text.Append('}');
            _needComma = true;
            return this;
        }

        public JsonWriter BeginArray()
        {
            StartValue();
            _text.Append('[');
            _needComma = false;
            return this;
        }

        public JsonWriter EndArray()
        {
            _text.Append(']');
            _needComma = true;
            return this;
        }

        public JsonWriter Name(string name)
        {
            StartValue();
            AppendQuoted(name);
            _text.Append(':');
            _needComma = false;
            return this;
        }

        public JsonWriter Prop(string name, string value) { return Name(name).Value(value); }
        public JsonWriter Prop(string name, double value) { return Name(name).Value(value); }
        public JsonWriter Prop(string name, bool value) { return Name(name).Value(value); }

        public JsonWriter Prop(string name, int value)
        {
            Name(name);
            return Raw(value.ToString(CultureInfo.InvariantCulture));
        }

        public JsonWriter PropNull(string name) { return Name(name).Null(); }

        /// <summary>A null string is written as null, so a missing text stays distinct from "".</summary>
        public JsonWriter Value(string value)
        {
            if (value == null) return Null();
            StartValue();
            AppendQuoted(value);
            _needComma = true;
            return this;
        }

        /// <summary>
        /// "R" reads back as the same double. JSON has no NaN or infinity, so those become null,
        /// which readers treat as unknown.
        /// </summary>
        public JsonWriter Value(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return Null();
            return Raw(value.ToString("R", CultureInfo.InvariantCulture));
        }

        public JsonWriter Value(bool value)
        {
            return Raw(value ? "true" : "false");
        }

        public JsonWriter Null()
        {
            return Raw("null");
        }

        /// <summary>Pre-formatted value text. It still counts as one value, so it gets its comma.</summary>
        public JsonWriter Raw(string json)
        {
            StartValue();
            _text.Append(json);
            _needComma = true;
            return this;
        }

        /// <summary>
        /// The text so far, even with containers still open, so a caller can stream the rest of
        /// a document itself.
        /// </summary>
        public override string ToString()
        {
            return _text.ToString();
        }

        private void StartValue()
        {
            if (_needComma) _text.Append(',');
        }

        private void AppendQuoted(string value)
        {
            _text.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '"') _text.Append("\\\"");
                else if (c == '\\') _text.Append("\\\\");
                else if (c < ' ') _text.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else _text.Append(c);
            }
            _text.Append('"');
        }
    }
}
