/*
 * Finds mods as subfolders of a Mods folder under Application.persistentDataPath, each described
 * by a manifest.json, and serves files from inside a mod's folder. InitializeAsync sets the base
 * folder, GetAvailableModsAsync rebuilds the map from mod Id to folder, and both asset lookups
 * depend on that map, so the calls must happen in that order. Each lookup checks the Id, then the
 * path's safety, then the file's existence, and throws on the first failure.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace Forge.Core.Infrastructure.Modding
{
    /// <summary>
    /// Provedor que descobre mods em pastas locais do dispositivo.
    /// Localização: pasta "Mods" dentro de Application.persistentDataPath.
    /// </summary>
    public class LocalFolderModProvider : IModProvider
    {
        private string _modsDirectory;
        /// <summary>
        /// Filled only by GetAvailableModsAsync. If two folders declare the same Id, both manifests
        /// are returned, but this map keeps whichever folder was written last.
        /// </summary>
        private Dictionary<string, string> _modIdToPathMap = new Dictionary<string, string>();

        public Task<bool> InitializeAsync()
        {
            // Runs synchronously, with the Task only wrapping the result. Any IO failure gives
            // false instead of throwing.
            try
            {
                _modsDirectory = Path.Combine(Application.persistentDataPath, "Mods");
                if (!Directory.Exists(_modsDirectory))
                    Directory.CreateDirectory(_modsDirectory);
                return Task.FromResult(true);
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[LocalFolderModProvider] Falha ao inicializar pasta local: {e.Message}");
                return Task.FromResult(false);
            }
        }

        public async Task<List<ModManifest>> GetAvailableModsAsync()
        {
            var manifests = new List<ModManifest>();
            // Cleared first so mods whose folders were deleted can no longer serve assets after a
            // rescan.
            _modIdToPathMap.Clear();

            // Before InitializeAsync the directory is null, so Directory.Exists returns false and
            // an empty list comes back.
            if (!Directory.Exists(_modsDirectory)) return manifests;

            // The folder scan and file reads run on a thread-pool thread, and the map is filled
            // from that thread.
            return await Task.Run(() =>
            {
                foreach (var dir in Directory.GetDirectories(_modsDirectory))
                {
                    string manifestPath = Path.Combine(dir, "manifest.json");
                    // Folders without a manifest.json are skipped without any log.
                    if (File.Exists(manifestPath))
                    {
                        try
                        {
                            string json = File.ReadAllText(manifestPath);
                            var manifest = JsonUtility.FromJson<ModManifest>(json);

                            if (string.IsNullOrEmpty(manifest.Id))
                            {
                                Debug.LogWarning($"[LocalFolderModProvider] Mod ignorado: 'Id' ausente em {manifestPath}");
                                continue;
                            }

                            manifests.Add(manifest);
                            _modIdToPathMap[manifest.Id] = dir;
                        }
                        catch (System.Exception e)
                        {
                            // A malformed manifest drops only that one mod, and the scan continues
                            // with the next folder.
                            Debug.LogError($"[LocalFolderModProvider] Erro ao fazer parse do manifesto em {dir}: {e.Message}");
                        }
                    }
                }
                return manifests;
            });
        }

        public async Task<Stream> GetAssetStreamAsync(string modId, string safeRelativePath)
        {
            if (!_modIdToPathMap.TryGetValue(modId, out string modPath))
                throw new FileNotFoundException($"Mod com ID '{modId}' não está carregado ou não foi encontrado.");

            // The relative path is checked against the mod folder before it is resolved; a failing
            // check throws instead of returning null.
            if (!ModUtils.IsSafeRelativePath(modPath, safeRelativePath))
                throw new System.UnauthorizedAccessException($"Tentativa de Path Traversal bloqueada: {safeRelativePath}");

            string fullPath = Path.GetFullPath(Path.Combine(modPath, safeRelativePath));
            if (!File.Exists(fullPath))
                throw new FileNotFoundException($"Asset não encontrado no mod: {safeRelativePath}");

            return await Task.Run(() =>
            {
                // FileShare.ReadWrite lets others keep the file open for reading and writing while
                // this stream is open. The caller owns the stream and must dispose it.
                return (Stream)new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            });
        }

        /// <summary>
        /// Applies the same checks as GetAssetStreamAsync but returns the resolved absolute path,
        /// for callers that load the file themselves.
        /// </summary>
        public string GetAssetLocalPath(string modId, string safeRelativePath)
        {
            if (!_modIdToPathMap.TryGetValue(modId, out string modPath))
                throw new FileNotFoundException($"Mod com ID '{modId}' não está carregado ou não foi encontrado.");

            if (!ModUtils.IsSafeRelativePath(modPath, safeRelativePath))
                throw new System.UnauthorizedAccessException($"Tentativa de Path Traversal bloqueada: {safeRelativePath}");

            string fullPath = Path.GetFullPath(Path.Combine(modPath, safeRelativePath));
            if (!File.Exists(fullPath))
                throw new FileNotFoundException($"Asset não encontrado no mod: {safeRelativePath}");

            return fullPath;
        }
    }
}
