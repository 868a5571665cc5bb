/*
 * Serves the mods bundled under StreamingAssets/DefaultMods. InitializeAsync fixes the folder
 * path. GetAvailableModsAsync scans each subfolder for a manifest.json and records the folder each
 * mod Id came from. The two asset methods resolve a relative path against that recorded folder.
 * Calls must follow that order: until a scan has filled the Id map, every asset lookup throws
 * FileNotFoundException.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace Forge.Core.Infrastructure.Modding
{
    /// <summary>
    /// Provedor embutido que carrega mods localizados na pasta StreamingAssets/DefaultMods.
    /// </summary>
    public class BuiltInModProvider : IModProvider
    {
        /// <summary>
        /// Stays null until InitializeAsync runs; Directory.Exists returns false for null, so a
        /// scan before initialization just yields an empty list.
        /// </summary>
        private string _modsDirectory;
        /// <summary>
        /// Maps each mod Id to its folder and is rebuilt on every scan, with Ids compared
        /// case-sensitively. If two folders declare the same Id, both manifests are returned, but
        /// the folder enumerated later wins here.
        /// </summary>
        private Dictionary<string, string> _modIdToPathMap = new Dictionary<string, string>();

        public Task<bool> InitializeAsync()
        {
            try
            {
                _modsDirectory = Path.Combine(Application.streamingAssetsPath, "DefaultMods");
                return Task.FromResult(true);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[BuiltInModProvider] Falha ao inicializar pasta de default mods: {ex.Message}");
                return Task.FromResult(false);
            }
        }

        public async Task<List<ModManifest>> GetAvailableModsAsync()
        {
            var manifests = new List<ModManifest>();
            // Cleared before the directory check, so a scan after DefaultMods disappears also
            // forgets mods found earlier.
            _modIdToPathMap.Clear();

            if (!Directory.Exists(_modsDirectory))
            {
                return manifests;
            }

            // Directory listing, file reads and JSON parsing run on a thread-pool thread, and the
            // Id map is filled from that thread.
            return await Task.Run(() =>
            {
                var modDirectories = Directory.GetDirectories(_modsDirectory);
                foreach (var modDir in modDirectories)
                {
                    string manifestPath = Path.Combine(modDir, "manifest.json");
                    if (File.Exists(manifestPath))
                    {
                        try
                        {
                            string jsonContent = File.ReadAllText(manifestPath);
                            ModManifest manifest = JsonUtility.FromJson<ModManifest>(jsonContent);
                            
                            // The Id is the map key, so a manifest without one is left out of the
                            // result instead of being added.
                            if (!string.IsNullOrEmpty(manifest.Id))
                            {
                                manifests.Add(manifest);
                                _modIdToPathMap[manifest.Id] = modDir;
                            }
                            else
                            {
                                Debug.LogWarning($"[BuiltInModProvider] Mod ignorado: 'Id' ausente em {manifestPath}");
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // A malformed manifest only skips its own folder; the loop goes on
                            // with the next one.
                            Debug.LogError($"[BuiltInModProvider] Erro ao fazer parse do manifesto em {modDir}: {ex.Message}");
                        }
                    }
                }
                return manifests;
            });
        }

        /// <summary>
        /// Applies the same three checks as GetAssetLocalPath: a known Id, a path accepted by
        /// ModUtils.IsSafeRelativePath, and an existing file. It then opens the file read-only;
        /// FileShare.ReadWrite lets other handles read or write it meanwhile. The caller owns the
        /// returned stream and must dispose it.
        /// </summary>
        public async Task<Stream> GetAssetStreamAsync(string modId, string safeRelativePath)
        {
            if (!_modIdToPathMap.TryGetValue(modId, out string modRoot))
            {
                throw new FileNotFoundException($"Mod com ID '{modId}' não está carregado ou não foi encontrado.");
            }

            if (!ModUtils.IsSafeRelativePath(modRoot, safeRelativePath))
            {
                throw new System.UnauthorizedAccessException($"Tentativa de Path Traversal bloqueada: {safeRelativePath}");
            }

            // GetFullPath collapses the combined path, so the existence test and the opened file
            // refer to the same normalized location.
            string fullPath = Path.GetFullPath(Path.Combine(modRoot, safeRelativePath));
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException($"Asset não encontrado no mod: {safeRelativePath}");
            }

            return await Task.Run(() => new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }

        public string GetAssetLocalPath(string modId, string safeRelativePath)
        {
            if (!_modIdToPathMap.TryGetValue(modId, out string modRoot))
            {
                throw new FileNotFoundException($"Mod com ID '{modId}' não está carregado ou não foi encontrado.");
            }

            if (!ModUtils.IsSafeRelativePath(modRoot, safeRelativePath))
            {
                throw new System.UnauthorizedAccessException($"Tentativa de Path Traversal bloqueada: {safeRelativePath}");
            }

            string fullPath = Path.GetFullPath(Path.Combine(modRoot, safeRelativePath));
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException($"Asset não encontrado no mod: {safeRelativePath}");
            }

            return fullPath;
        }
    }
}
