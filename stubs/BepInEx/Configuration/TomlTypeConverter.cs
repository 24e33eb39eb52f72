// The loader's stand-in, configuration (working): TomlTypeConverter, turning setting values into the file's text and back (invariant culture).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        private sealed class Converter
        {
            public Func<object, Type, string> ConvertToString;
            public Func<string, Type, object> ConvertToObject;
        }

        private static readonly Dictionary<Type, Converter> Converters = new Dictionary<Type, Converter>
        {
            [typeof(string)] = new Converter
            {
                ConvertToString = (value, type) => Escape((string)value),
                ConvertToObject = (text, type) => Unescape(text)
            },
            [typeof(bool)] = new Converter
            {
                ConvertToString = (value, type) => (bool)value ? "true" : "false",
                ConvertToObject = (text, type) => bool.Parse(text.Trim())
            },
            [typeof(byte)] = Number(text => byte.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture)),
            [typeof(sbyte)] = Number(text => sbyte.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture)),
            [typeof(short)] = Number(text => short.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture)),
            [typeof(ushort)] = Number(text => ushort.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture)),
            [typeof(int)] = Number(text => int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture)),
            [typeof(uint)] = Number(text => uint.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture)),
            [typeof(long)] = Number(text => long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture)),
            [typeof(ulong)] = Number(text => ulong.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture)),
            [typeof(float)] = Number(text => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)),
            [typeof(double)] = Number(text => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)),
            [typeof(decimal)] = Number(text => decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)),
            [typeof(KeyboardShortcut)] = new Converter
            {
                ConvertToString = (value, type) => ((KeyboardShortcut)value).Serialize(),
                ConvertToObject = (text, type) => KeyboardShortcut.Deserialize(text)
            },
            [typeof(Color)] = new Converter
            {
                ConvertToString = (value, type) => ColorToHex((Color)value),
                ConvertToObject = (text, type) => HexToColor(text)
            },
            [typeof(Vector2)] = new Converter
            {
                ConvertToString = (value, type) => Fields(("x", ((Vector2)value).x), ("y", ((Vector2)value).y)),
                ConvertToObject = (text, type) =>
                {
                    float[] parts = ReadFields(text, "x", "y");
                    return new Vector2(parts[0], parts[1]);
                }
            },
            [typeof(Vector3)] = new Converter
            {
                ConvertToString = (value, type) => Fields(("x", ((Vector3)value).x), ("y", ((Vector3)value).y), ("z", ((Vector3)value).z)),
                ConvertToObject = (text, type) =>
                {
                    float[] parts = ReadFields(text, "x", "y", "z");
                    return new Vector3(parts[0], parts[1], parts[2]);
                }
            },
            [typeof(Vector4)] = new Converter
            {
                ConvertToString = (value, type) => Fields(("x", ((Vector4)value).x), ("y", ((Vector4)value).y), ("z", ((Vector4)value).z), ("w", ((Vector4)value).w)),
                ConvertToObject = (text, type) =>
                {
                    float[] parts = ReadFields(text, "x", "y", "z", "w");
                    return new Vector4(parts[0], parts[1], parts[2], parts[3]);
                }
            },
            [typeof(Quaternion)] = new Converter
            {
                ConvertToString = (value, type) => Fields(("x", ((Quaternion)value).x), ("y", ((Quaternion)value).y), ("z", ((Quaternion)value).z), ("w", ((Quaternion)value).w)),
                ConvertToObject = (text, type) =>
                {
                    float[] parts = ReadFields(text, "x", "y", "z", "w");
                    return new Quaternion(parts[0], parts[1], parts[2], parts[3]);
                }
            }
        };

        private static readonly Converter EnumConverter = new Converter
        {
            ConvertToString = (value, type) => value.ToString(),
            ConvertToObject = (text, type) => ParseEnum(text, type)
        };

        public static string ConvertToString(object value, Type valueType)
        {
            Converter converter = GetConverter(valueType);
            if (converter == null)
            {
                throw new InvalidOperationException("Cannot convert from type " + valueType);
            }
            return converter.ConvertToString(value, valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            Converter converter = GetConverter(valueType);
            if (converter == null)
            {
                throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            }
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            return converter.ConvertToObject(value, valueType);
        }

        internal static bool CanConvert(Type type) => GetConverter(type) != null;

        internal static IEnumerable<Type> GetSupportedTypes() => Converters.Keys;

        private static Converter GetConverter(Type valueType)
        {
            if (valueType == null)
            {
                throw new ArgumentNullException(nameof(valueType));
            }
            if (valueType.IsEnum)
            {
                return EnumConverter;
            }
            Converter converter;
            return Converters.TryGetValue(valueType, out converter) ? converter : null;
        }

        private static Converter Number(Func<string, object> parse)
        {
            return new Converter
            {
                ConvertToString = (value, type) => ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture),
                ConvertToObject = (text, type) => parse(text.Trim())
            };
        }

        private static object ParseEnum(string text, Type type)
        {
            string trimmed = text.Trim();
            if (trimmed.Length == 0)
            {
                throw new FormatException("No value given for " + type.Name);
            }
            // Names are matched without regard to case; a [Flags] enum takes several names split by commas.
            return Enum.Parse(type, trimmed, true);
        }

        /// <summary>
        /// Only backslash, newline, carriage return and tab are escaped here; BepInEx also escapes
        /// quotes, NUL and the other C-style control characters (\a, \b, \v, \f).
        /// </summary>
        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            var builder = new StringBuilder(text.Length + 8);
            foreach (char character in text)
            {
                switch (character)
                {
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
                    default:
                        builder.Append(character);
                        break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// BepInEx returns a string that starts like a Windows drive path with no doubled backslash
        /// as written, without unescaping it. This stub unescapes every string, so C:\new comes
        /// back with \n turned into a newline.
        /// </summary>
        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('\\') < 0)
            {
                return text ?? "";
            }
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char character = text[i];
                if (character != '\\' || i + 1 >= text.Length)
                {
                    builder.Append(character);
                    continue;
                }
                char next = text[i + 1];
                switch (next)
                {
                    case '\\':
                        builder.Append('\\');
                        i++;
                        break;
                    case 'n':
                        builder.Append('\n');
                        i++;
                        break;
                    case 'r':
                        builder.Append('\r');
                        i++;
                        break;
                    case 't':
                        builder.Append('\t');
                        i++;
                        break;
                    default:
                        // A backslash before anything else (a Windows path) stays as written.
                        builder.Append(character);
                        break;
                }
            }
            return builder.ToString();
        }

        private static string ColorToHex(Color color)
        {
            return Channel(color.r) + Channel(color.g) + Channel(color.b) + Channel(color.a);
        }

        private static string Channel(float value)
        {
            return ((int)Math.Round(Math.Max(0f, Math.Min(1f, value)) * 255f)).ToString("X2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only 6 or 8 hex digits are taken, with or without a leading '#'. BepInEx reads colours
        /// through Unity's ColorUtility.TryParseHtmlString, which also takes short RGB/RGBA forms
        /// and colour names such as red.
        /// </summary>
        private static Color HexToColor(string text)
        {
            string hex = text.Trim().TrimStart('#');
            if (hex.Length != 6 && hex.Length != 8)
            {
                throw new FormatException("A colour is written as RRGGBB or RRGGBBAA in hexadecimal, not \"" + text + "\"");
            }
            float[] channels = new float[4] { 1f, 1f, 1f, 1f };
            for (int i = 0; i < hex.Length / 2; i++)
            {
                channels[i] = int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255f;
            }
            return new Color(channels[0], channels[1], channels[2], channels[3]);
        }

        private static string Fields(params (string Name, float Value)[] fields)
        {
            return "{" + string.Join(",", fields.Select(field => "\"" + field.Name + "\":" + field.Value.ToString(CultureInfo.InvariantCulture))) + "}";
        }

        /// <summary>
        /// A missing field throws a FormatException here; BepInEx reads vectors and quaternions
        /// with Unity's JsonUtility, which leaves a missing field at zero.
        /// </summary>
        private static float[] ReadFields(string text, params string[] names)
        {
            var values = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            string body = text.Trim().TrimStart('{').TrimEnd('}');
            foreach (string part in body.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = part.IndexOf(':');
                if (colon < 0)
                {
                    throw new FormatException("Expected \"name\":value pairs, not \"" + text + "\"");
                }
                string name = part.Substring(0, colon).Trim().Trim('"');
                values[name] = float.Parse(part.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            float[] result = new float[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                if (!values.TryGetValue(names[i], out result[i]))
                {
                    throw new FormatException("Missing \"" + names[i] + "\" in \"" + text + "\"");
                }
            }
            return result;
        }
    }
}
