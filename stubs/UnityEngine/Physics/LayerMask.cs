// Stand-in for Unity's LayerMask (UnityEngine): a bit mask of layers, with a fixed table of Unity's default layer names plus the ones the game asks for.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    [Serializable]
    [JsonConverter(typeof(LayerMaskJsonConverter))]
    public struct LayerMask
    {
        [SerializeField] int m_Mask;

        // Unity's built-in layers, then the game's own (Tags and Layers settings) at free indices.
        static readonly Dictionary<int, string> Names = new Dictionary<int, string>
        {
            [0] = "Default", [1] = "TransparentFX", [2] = "Ignore Raycast", [4] = "Water", [5] = "UI",
            [6] = "Ground", [7] = "Arena", [8] = "Units",
        };

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            foreach (var kv in Names) if (kv.Value == layerName) return kv.Key;
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }

    /// <summary>Reads a LayerMask written as a number, as layer names ("Ground, Default") or as {"m_Mask"|"m_Bits"|"value": n}.</summary>
    sealed class LayerMaskJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(LayerMask);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var tok = JToken.Load(reader);
            switch (tok.Type)
            {
                case JTokenType.Integer: return (LayerMask)(int)(long)tok;
                case JTokenType.Float: return (LayerMask)(int)(double)tok;
                case JTokenType.String:
                    return (LayerMask)LayerMask.GetMask(((string)tok).Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                case JTokenType.Object:
                    var v = tok["m_Mask"] ?? tok["m_Bits"] ?? tok["value"];
                    return (LayerMask)(v != null ? (int)(long)v : 0);
                default: return default(LayerMask);
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(((LayerMask)value).value);
    }
}
