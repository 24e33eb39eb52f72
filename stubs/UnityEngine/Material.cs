// The engine's plain stand-in: Shader, Material and MaterialPropertyBlock, holding named properties, keywords and tags.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Shader.Find makes and caches one Shader for any non-empty name, where Unity returns null for
    /// an unknown shader. Every shader declares the same nine common properties, reports itself
    /// supported and has queue 2000. PropertyToID numbers names from 1 in order of first request,
    /// and Material and MaterialPropertyBlock turn ids back into names through IdToName, so the int
    /// and string overloads reach one entry. Both keep values as objects in a dictionary keyed by
    /// name. Material's getters convert between float, Color and Vector4 and fall back to defaults,
    /// while the block's getters need the stored type.
    /// </summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>(StringComparer.Ordinal);
        private static readonly Dictionary<string, object> Globals = new Dictionary<string, object>(StringComparer.Ordinal);
        private static readonly HashSet<string> GlobalKeywords = new HashSet<string>(StringComparer.Ordinal);

        internal static readonly (string Name, ShaderPropertyType Type)[] CommonProperties =
        {
            ("_Color", ShaderPropertyType.Color),
            ("_MainTex", ShaderPropertyType.Texture),
            ("_Cutoff", ShaderPropertyType.Range),
            ("_Glossiness", ShaderPropertyType.Range),
            ("_Metallic", ShaderPropertyType.Range),
            ("_BumpMap", ShaderPropertyType.Texture),
            ("_BumpScale", ShaderPropertyType.Float),
            ("_EmissionColor", ShaderPropertyType.Color),
            ("_EmissionMap", ShaderPropertyType.Texture)
        };

        private readonly List<(string Name, ShaderPropertyType Type)> _properties;

        private Shader(string name)
        {
            this.name = name;
            _properties = new List<(string, ShaderPropertyType)>(CommonProperties);
        }

        public bool isSupported => true;

        public int renderQueue => 2000;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            lock (Found)
            {
                if (!Found.TryGetValue(name, out Shader shader) || !shader)
                {
                    shader = new Shader(name);
                    Found[name] = shader;
                }
                return shader;
            }
        }

        internal static Shader Default => Find("Standard");

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id))
                {
                    id = Ids.Count + 1;
                    Ids[name] = id;
                    Names[id] = name;
                }
                return id;
            }
        }

        internal static string IdToName(int nameID)
        {
            lock (Ids)
            {
                return Names.TryGetValue(nameID, out string name) ? name : "#" + nameID;
            }
        }

        public int GetPropertyCount() => _properties.Count;

        public string GetPropertyName(int propertyIndex) => _properties[propertyIndex].Name;

        public ShaderPropertyType GetPropertyType(int propertyIndex) => _properties[propertyIndex].Type;

        internal bool Declares(string propertyName) => _properties.Exists(property => property.Name == propertyName);

        public static void SetGlobalColor(string name, Color value) => Globals[name] = value;
        public static void SetGlobalColor(int nameID, Color value) => Globals[IdToName(nameID)] = value;
        public static Color GetGlobalColor(string name) => Globals.TryGetValue(name, out object value) && value is Color color ? color : Color.clear;
        public static Color GetGlobalColor(int nameID) => GetGlobalColor(IdToName(nameID));
        public static float GetGlobalFloat(string name) => Globals.TryGetValue(name, out object value) && value is float number ? number : 0f;
        public static float GetGlobalFloat(int nameID) => GetGlobalFloat(IdToName(nameID));
        public static Vector4 GetGlobalVector(string name) => Globals.TryGetValue(name, out object value) && value is Vector4 vector ? vector : Vector4.zero;
        public static Vector4 GetGlobalVector(int nameID) => GetGlobalVector(IdToName(nameID));
        public static Texture GetGlobalTexture(string name) => Globals.TryGetValue(name, out object value) ? value as Texture : null;
        public static Texture GetGlobalTexture(int nameID) => GetGlobalTexture(IdToName(nameID));
        public static void EnableKeyword(string keyword) => GlobalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => GlobalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => GlobalKeywords.Contains(keyword);
    }

    public class Material : Object
    {
        private Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);
        private Dictionary<string, Vector2> _offsets = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        private Dictionary<string, Vector2> _scales = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        private HashSet<string> _keywords = new HashSet<string>(StringComparer.Ordinal);
        private Dictionary<string, string> _tags = new Dictionary<string, string>(StringComparer.Ordinal);
        private Dictionary<string, bool> _passes = new Dictionary<string, bool>(StringComparer.Ordinal);
        private Shader _shader;
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            _shader = shader ?? Shader.Default;
            name = string.Empty;
        }

        public Material(Material source)
        {
            if (source != null)
            {
                name = source.name;
                CopyAll(source);
            }
            else
            {
                _shader = Shader.Default;
            }
        }

        public Material(string contents)
        {
            _shader = Shader.Default;
        }

        public Shader shader
        {
            get => _shader;
            set => _shader = value ?? Shader.Default;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset("_MainTex");
            set => SetTextureOffset("_MainTex", value);
        }

        public Vector2 mainTextureScale
        {
            get => GetTextureScale("_MainTex");
            set => SetTextureScale("_MainTex", value);
        }

        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : (_shader != null ? _shader.renderQueue : 2000);
            set => _renderQueue = value;
        }

        public string[] shaderKeywords
        {
            get => _keywords.ToArray();
            set => _keywords = new HashSet<string>(value ?? Array.Empty<string>(), StringComparer.Ordinal);
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public bool enableInstancing { get; set; }

        public bool doubleSidedGI { get; set; }

        private static string Key(int nameID) => Shader.IdToName(nameID);

        /// <summary>
        /// This is also true for any name set on this material, even one its shader lacks, unlike
        /// Unity, which asks only the shader. The HasFloat, HasColor, HasVector and HasTexture
        /// forms below make no check of the property's type, where Unity's also match the type.
        /// </summary>
        public bool HasProperty(string name) => _values.ContainsKey(name) || (_shader != null && _shader.Declares(name));
        public bool HasProperty(int nameID) => HasProperty(Key(nameID));
        public bool HasFloat(string name) => HasProperty(name);
        public bool HasFloat(int nameID) => HasProperty(nameID);
        public bool HasColor(string name) => HasProperty(name);
        public bool HasColor(int nameID) => HasProperty(nameID);
        public bool HasVector(string name) => HasProperty(name);
        public bool HasVector(int nameID) => HasProperty(nameID);
        public bool HasTexture(string name) => HasProperty(name);
        public bool HasTexture(int nameID) => HasProperty(nameID);

        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetFloat(int nameID, float value) => _values[Key(nameID)] = value;
        public void SetInt(string name, int value) => _values[name] = (float)value;
        public void SetInt(int nameID, int value) => _values[Key(nameID)] = (float)value;
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetColor(int nameID, Color value) => _values[Key(nameID)] = value;
        public void SetVector(string name, Vector4 value) => _values[name] = value;
        public void SetVector(int nameID, Vector4 value) => _values[Key(nameID)] = value;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public void SetTexture(int nameID, Texture value) => _values[Key(nameID)] = value;

        private object Value(string name) => _values.TryGetValue(name, out object value) ? value : null;

        public float GetFloat(string name)
        {
            object value = Value(name);
            switch (value)
            {
                case float number: return number;
                case Color color: return color.r;
                case Vector4 vector: return vector.x;
                default: return 0f;
            }
        }

        public float GetFloat(int nameID) => GetFloat(Key(nameID));
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public int GetInteger(string name) => (int)GetFloat(name);
        public int GetInteger(int nameID) => (int)GetFloat(nameID);

        public Color GetColor(string name)
        {
            object value = Value(name);
            switch (value)
            {
                case Color color: return color;
                case Vector4 vector: return vector;
                case float number: return new Color(number, number, number, number);
                default: return name == "_Color" && !_values.ContainsKey(name) ? Color.white : new Color(0f, 0f, 0f, 0f);
            }
        }

        public Color GetColor(int nameID) => GetColor(Key(nameID));

        public Vector4 GetVector(string name)
        {
            object value = Value(name);
            switch (value)
            {
                case Vector4 vector: return vector;
                case Color color: return color;
                case float number: return new Vector4(number, number, number, number);
                default: return Vector4.zero;
            }
        }

        public Vector4 GetVector(int nameID) => GetVector(Key(nameID));
        public Matrix4x4 GetMatrix(string name) => Value(name) is Matrix4x4 matrix ? matrix : Matrix4x4.identity;
        public Matrix4x4 GetMatrix(int nameID) => GetMatrix(Key(nameID));
        public Texture GetTexture(string name) => Value(name) as Texture;
        public Texture GetTexture(int nameID) => GetTexture(Key(nameID));

        public void SetTextureOffset(string name, Vector2 value) => _offsets[name] = value;
        public void SetTextureOffset(int nameID, Vector2 value) => _offsets[Key(nameID)] = value;
        public void SetTextureScale(string name, Vector2 value) => _scales[name] = value;
        public void SetTextureScale(int nameID, Vector2 value) => _scales[Key(nameID)] = value;
        public Vector2 GetTextureOffset(string name) => _offsets.TryGetValue(name, out Vector2 value) ? value : Vector2.zero;
        public Vector2 GetTextureOffset(int nameID) => GetTextureOffset(Key(nameID));
        public Vector2 GetTextureScale(string name) => _scales.TryGetValue(name, out Vector2 value) ? value : Vector2.one;
        public Vector2 GetTextureScale(int nameID) => GetTextureScale(Key(nameID));

        /// <summary>
        /// Lists the shader's texture properties, then any other name that holds a Texture on this
        /// material, where Unity lists only what the shader declares.
        /// </summary>
        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            if (_shader != null)
            {
                for (int i = 0; i < _shader.GetPropertyCount(); i++)
                {
                    if (_shader.GetPropertyType(i) == ShaderPropertyType.Texture)
                    {
                        names.Add(_shader.GetPropertyName(i));
                    }
                }
            }
            foreach (KeyValuePair<string, object> pair in _values)
            {
                if (pair.Value is Texture && !names.Contains(pair.Key))
                {
                    names.Add(pair.Key);
                }
            }
            return names.ToArray();
        }

        public void GetTexturePropertyNames(List<string> outNames)
        {
            outNames.Clear();
            outNames.AddRange(GetTexturePropertyNames());
        }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val) => _tags[tag] = val;

        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, string.Empty);

        /// <summary>
        /// searchFallbacks is ignored, and only tags set through SetOverrideTag are found, where
        /// Unity also reads the shader's own tags.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => _tags.TryGetValue(tag, out string value) ? value : defaultValue;

        /// <summary>
        /// Always returns true and sets up nothing, where Unity activates the pass for drawing.
        /// </summary>
        public bool SetPass(int pass) => true;

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null)
            {
                return;
            }
            Shader keep = _shader;
            CopyAll(mat);
            _shader = keep;
        }

        public void Lerp(Material start, Material end, float t)
        {
            foreach (KeyValuePair<string, object> pair in start._values)
            {
                if (!end._values.TryGetValue(pair.Key, out object other))
                {
                    continue;
                }
                switch (pair.Value)
                {
                    case float a when other is float b:
                        _values[pair.Key] = Mathf.Lerp(a, b, t);
                        break;
                    case Color a when other is Color b:
                        _values[pair.Key] = Color.Lerp(a, b, t);
                        break;
                    case Vector4 a when other is Vector4 b:
                        _values[pair.Key] = Vector4.Lerp(a, b, t);
                        break;
                }
            }
        }

        private void CopyAll(Material source)
        {
            _shader = source._shader;
            _values = new Dictionary<string, object>(source._values, StringComparer.Ordinal);
            _offsets = new Dictionary<string, Vector2>(source._offsets, StringComparer.Ordinal);
            _scales = new Dictionary<string, Vector2>(source._scales, StringComparer.Ordinal);
            _keywords = new HashSet<string>(source._keywords, StringComparer.Ordinal);
            _tags = new Dictionary<string, string>(source._tags, StringComparer.Ordinal);
            _passes = new Dictionary<string, bool>(source._passes, StringComparer.Ordinal);
            _renderQueue = source._renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            enableInstancing = source.enableInstancing;
            doubleSidedGI = source.doubleSidedGI;
            hideFlags = source.hideFlags;
        }

        internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy.CopyAll(this);
            return copy;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);

        public bool isEmpty => _values.Count == 0;

        public void Clear() => _values.Clear();

        private static string Key(int nameID) => Shader.IdToName(nameID);

        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetFloat(int nameID, float value) => _values[Key(nameID)] = value;
        public void SetInt(string name, int value) => _values[name] = (float)value;
        public void SetInt(int nameID, int value) => _values[Key(nameID)] = (float)value;
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetColor(int nameID, Color value) => _values[Key(nameID)] = value;
        public void SetVector(string name, Vector4 value) => _values[name] = value;
        public void SetVector(int nameID, Vector4 value) => _values[Key(nameID)] = value;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public void SetTexture(int nameID, Texture value) => _values[Key(nameID)] = value;

        public bool HasProperty(string name) => _values.ContainsKey(name);
        public bool HasProperty(int nameID) => _values.ContainsKey(Key(nameID));
        public bool HasFloat(string name) => _values.TryGetValue(name, out object value) && value is float;
        public bool HasFloat(int nameID) => HasFloat(Key(nameID));
        public bool HasColor(string name) => _values.TryGetValue(name, out object value) && value is Color;
        public bool HasColor(int nameID) => HasColor(Key(nameID));
        public bool HasVector(string name) => _values.TryGetValue(name, out object value) && value is Vector4;
        public bool HasVector(int nameID) => HasVector(Key(nameID));
        public bool HasTexture(string name) => _values.TryGetValue(name, out object value) && value is Texture;
        public bool HasTexture(int nameID) => HasTexture(Key(nameID));

        public float GetFloat(string name) => _values.TryGetValue(name, out object value) && value is float number ? number : 0f;
        public float GetFloat(int nameID) => GetFloat(Key(nameID));
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public Color GetColor(string name) => _values.TryGetValue(name, out object value) && value is Color color ? color : new Color(0f, 0f, 0f, 0f);
        public Color GetColor(int nameID) => GetColor(Key(nameID));
        public Vector4 GetVector(string name) => _values.TryGetValue(name, out object value) && value is Vector4 vector ? vector : Vector4.zero;
        public Vector4 GetVector(int nameID) => GetVector(Key(nameID));
        public Matrix4x4 GetMatrix(string name) => _values.TryGetValue(name, out object value) && value is Matrix4x4 matrix ? matrix : Matrix4x4.identity;
        public Texture GetTexture(string name) => _values.TryGetValue(name, out object value) ? value as Texture : null;
        public Texture GetTexture(int nameID) => GetTexture(Key(nameID));

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _values.Clear();
            foreach (KeyValuePair<string, object> pair in other._values)
            {
                _values[pair.Key] = pair.Value;
            }
        }
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4,
        AnyEmissive = 3
    }
}
