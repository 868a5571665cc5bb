using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Forge.Core.Infrastructure.Modding
{
    /// <summary>
    /// Fonte de mods registrada no ModManager (pasta local, mods embutidos, ...).
    /// </summary>
    public interface IModProvider
    {
        Task<bool> InitializeAsync();
        Task<List<ModManifest>> GetAvailableModsAsync();
        Task<Stream> GetAssetStreamAsync(string modId, string safeRelativePath);
        string GetAssetLocalPath(string modId, string safeRelativePath);
    }
}
