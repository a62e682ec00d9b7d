// Unity engine stand-in: Shader (a declared list of properties, found by name; global values) and Material (property values and keywords).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new();
        private static readonly Dictionary<string, object> Globals = new();
        internal readonly List<(string name, ShaderPropertyType type, object value)> Properties = new();

        static Shader()
        {
            Declare("Standard",
                ("_Color", ShaderPropertyType.Color, Color.white), ("_MainTex", ShaderPropertyType.Texture, null),
                ("_Cutoff", ShaderPropertyType.Range, 0.5f), ("_Glossiness", ShaderPropertyType.Range, 0.5f),
                ("_GlossMapScale", ShaderPropertyType.Range, 1f), ("_SmoothnessTextureChannel", ShaderPropertyType.Float, 0f),
                ("_Metallic", ShaderPropertyType.Range, 0f), ("_MetallicGlossMap", ShaderPropertyType.Texture, null),
                ("_BumpScale", ShaderPropertyType.Float, 1f), ("_BumpMap", ShaderPropertyType.Texture, null),
                ("_EmissionColor", ShaderPropertyType.Color, Color.black), ("_EmissionMap", ShaderPropertyType.Texture, null));
        }

        private Shader() { }

        /// <summary>
        /// Only shaders declared in this class can be found, which here means just "Standard".
        /// Unity finds any shader by name that is in the project or included in the build.
        /// </summary>
        public static Shader Find(string name) => Shaders.TryGetValue(name, out Shader shader) && shader ? shader : null;

        private static Shader Declare(string name, params (string, ShaderPropertyType, object)[] properties)
        {
            var shader = new Shader { name = name };
            shader.Properties.AddRange(properties);
            return Shaders[name] = shader;
        }

        public int GetPropertyCount() => Properties.Count;
        public string GetPropertyName(int propertyIndex) => Properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => Properties[propertyIndex].type;
        internal int FindProperty(string propertyName) => Properties.FindIndex(p => p.name == propertyName);

        public static void SetGlobalColor(string name, Color value) => Globals[name] = value;
        public static void SetGlobalVector(string name, Vector4 value) => Globals[name] = value;
        public static void SetGlobalFloat(string name, float value) => Globals[name] = value;
    }

    public class Material : Object
    {
        private Shader shaderValue;
        private Dictionary<string, Color> colors = new();
        private Dictionary<string, float> floats = new();
        private Dictionary<string, Texture> textures = new();
        private Dictionary<string, Vector2> scales = new(), offsets = new();
        private List<string> keywords = new();
        internal Renderer instanceOwner; // the renderer whose Renderer.material made this copy

        public Material(Shader shader) { shaderValue = shader; }
        public Material(Material source)
        {
            shaderValue = source.shaderValue;
            name = source.name;
            CopyValues(source);
        }

        public Shader shader { get => shaderValue; set => shaderValue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(string name) => shaderValue && shaderValue.FindProperty(name) >= 0;

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : Default(name) is Color d ? d : default;
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : Default(name) is float d ? d : 0f;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTextureScale(string name, Vector2 value) => scales[name] = value;
        public void SetTextureOffset(string name, Vector2 value) => offsets[name] = value;

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new List<string>((value ?? Array.Empty<string>()).Distinct()); }

        private object Default(string name)
        {
            int index = shaderValue ? shaderValue.FindProperty(name) : -1;
            return index >= 0 ? shaderValue.Properties[index].value : null;
        }

        private void CopyValues(Material source)
        {
            colors = new(source.colors); floats = new(source.floats); textures = new(source.textures);
            scales = new(source.scales); offsets = new(source.offsets); keywords = new(source.keywords);
        }

        internal override void OnCloned(Object original) { CopyValues((Material)original); instanceOwner = null; }
    }
}
