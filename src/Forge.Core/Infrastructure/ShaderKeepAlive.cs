/*
 * Before the first scene loads, builds a name-to-shader map from a ShaderKeepAlive asset in
 * Resources, then answers lookups from that map and falls back to Shader.Find for names it lacks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Forge.Core.Infrastructure
{
    [CreateAssetMenu(fileName = "ShaderKeepAlive", menuName = "Forge/Infrastructure/ShaderKeepAlive")]
    public class ShaderKeepAlive : ScriptableObject
    {
        public Shader[] Shaders;

        private static Dictionary<string, Shader> _shaderMap;
        private static bool _isInitialized = false;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void InitializeRuntimeShaders()
        {
            // Skips rebuilding once the map exists, so the lazy call from GetShader costs nothing
            // after startup.
            if (_isInitialized && _shaderMap != null)
                return;

            _shaderMap = new Dictionary<string, Shader>();
            
            // The asset must be named ShaderKeepAlive inside a Resources folder; if it is absent,
            // the map stays empty and every lookup falls back.
            ShaderKeepAlive keepAlive = Resources.Load<ShaderKeepAlive>("ShaderKeepAlive");
            if (keepAlive != null && keepAlive.Shaders != null)
            {
                foreach (var s in keepAlive.Shaders)
                {
                    if (s != null && !string.IsNullOrEmpty(s.name))
                    {
                        // Assigning through the indexer means a duplicate name keeps the later
                        // array entry instead of throwing.
                        _shaderMap[s.name] = s;
                    }
                }
            }
            _isInitialized = true;
        }

        public static Shader GetShader(string shaderName)
        {
            if (!_isInitialized || _shaderMap == null)
            {
                InitializeRuntimeShaders();
            }

            // Unity's overloaded null check also treats a destroyed shader as null, so that case
            // falls through to Shader.Find.
            if (_shaderMap != null && _shaderMap.TryGetValue(shaderName, out Shader s) && s != null)
            {
                return s;
            }

            // Fallback dinâmico (caso em Editor ou se o asset não carregue)
            return Shader.Find(shaderName);
        }
    }
}
