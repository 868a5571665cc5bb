/*
 * Replaces advisor portraits and audio cue clips with files supplied by active cosmetic mods, and
 * puts the originals back when no mod supplies them any more. Whenever the mod manager reports a
 * change or refresh, portraits are processed first, then audio, each looked up under a fixed
 * relative path built from the advisor's name or the cue's CueId. Textures, sprites and clips
 * created at runtime are kept in dictionaries keyed by that path, so a later swap or removal can
 * destroy the previous object first. Callers read portraits through the static GetPortrait, which
 * falls back to the asset's own portrait when no override exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Forge.Core.Data;
using Forge.Core.Audio;

namespace Forge.Core.Infrastructure.Modding
{
    public class AssetSwapper : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first instance and cleared in OnDestroy only by that same instance.
        /// </summary>
        public static AssetSwapper Instance { get; private set; }

        // Cache interno: mapeia qualquer AdvisorSO  o Sprite do mod
        private readonly Dictionary<AdvisorSO, Sprite> _portraitOverrides = new Dictionary<AdvisorSO, Sprite>();

        // Texturas e Sprites criados em Runtime (precisam de Destroy manual no cleanup)
        private readonly Dictionary<string, Texture2D> _dynamicTextures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Shares its keys with the texture dictionary (the relative asset path, such as
        /// Sprites/Tamers/ plus the advisor name plus .png), so a sprite and its texture are
        /// destroyed together.
        /// </summary>
        private readonly Dictionary<string, Sprite>    _dynamicSprites = new Dictionary<string, Sprite>();

        // Áudio dinâmico por CueId
        private readonly Dictionary<string, AudioClip> _dynamicAudio = new Dictionary<string, AudioClip>();

        /// <summary>
        /// Source of the advisors whose portraits can be overridden; if it or its list is null, no
        /// portrait swap happens.
        /// </summary>
        [SerializeField] private AdvisorDatabaseSO _advisorDatabase;

        /// <summary>
        /// Only cues listed here are checked for mod audio, and null entries are skipped.
        /// </summary>
        [Header("Áudio")]
        [SerializeField] private AudioCueSO[] _registeredCuesToMod;

        // Retorna o Sprite correto: mod se registrado, fallback para o original do SO
        public static Sprite GetPortrait(AdvisorSO advisor)
        {
            if (advisor == null) return null;

            // Without a live instance, or when no mod sprite has been applied, the asset's own
            // Portrait is returned.
            if (Instance != null && Instance._portraitOverrides.TryGetValue(advisor, out var modSprite))
                return modSprite;

            return advisor.Portrait;
        }

        private void Awake()
        {
            // A second AssetSwapper destroys its own GameObject; its OnDestroy still runs but
            // leaves Instance alone because of the Instance == this check.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            // Subscriptions exist only if ModManager is already alive at Start; otherwise this
            // component never reacts to mod changes.
            if (ModManager.Instance != null)
            {
                ModManager.Instance.OnActiveModsChanged += HandleActiveModsChanged;
                ModManager.Instance.OnModsRefreshed    += HandleActiveModsChanged;
                // Runs once immediately so mods already active at startup are applied without
                // waiting for an event.
                HandleActiveModsChanged();
            }
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (ModManager.Instance != null)
            {
                ModManager.Instance.OnActiveModsChanged -= HandleActiveModsChanged;
                ModManager.Instance.OnModsRefreshed    -= HandleActiveModsChanged;
            }
            // Destroys every runtime texture, sprite and clip this component created, so none
            // outlive it.
            ClearAllOverrides();
        }

        /// <summary>
        /// Because this is async void, exceptions from either swap are not returned to the event
        /// raiser. Audio starts only after every portrait has been requested.
        /// </summary>
        private async void HandleActiveModsChanged()
        {
            await SwapAdvisorPortraitsAsync();
            await SwapAudioCuesAsync();
        }

        private async Task SwapAdvisorPortraitsAsync()
        {
            if (_advisorDatabase == null || _advisorDatabase.Advisors == null) return;

            foreach (var advisor in _advisorDatabase.Advisors)
            {
                string safeRelativePath = $"Sprites/Tamers/{advisor.name}.png";
                // A null stream means no active cosmetic mod supplies this file, which leads to
                // the removal branch below.
                var stream = await ModManager.Instance.GetAssetStreamAsync(safeRelativePath, ModType.Cosmetic);

                if (stream != null)
                {
                    byte[] fileData;
                    // The whole file is buffered in memory so PNG validation and decoding work on
                    // a plain byte array.
                    using (var ms = new MemoryStream()) { await stream.CopyToAsync(ms); fileData = ms.ToArray(); }
                    stream.Dispose();

                    if (!ModUtils.IsValidPNG(fileData))
                    {
                        Debug.LogError($"[AssetSwapper] PNG inválido para '{advisor.name}'. Ignorado.");
                        continue;
                    }

                    // Texture and sprite creation are Unity object operations, so they are queued
                    // through RunOnMainThread instead of done here.
                    ModManager.Instance.RunOnMainThread(_ =>
                    {
                        ApplyPortraitOverride(advisor, safeRelativePath, fileData);
                    }, null);
                }
                else
                {
                    ModManager.Instance.RunOnMainThread(_ =>
                    {
                        RemovePortraitOverride(advisor, safeRelativePath);
                    }, null);
                }
            }
        }

        // Recebe o SO original e cria um Sprite override apenas para ele
        private void ApplyPortraitOverride(AdvisorSO advisor, string key, byte[] fileData)
        {
            // The 2x2 size is a placeholder; LoadImage replaces the size and contents with the
            // decoded image.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Point filtering samples pixels without interpolation, so scaled portraits keep hard
            // pixel edges.
            texture.filterMode = FilterMode.Point;

            if (!texture.LoadImage(fileData))
            {
                Debug.LogError($"[AssetSwapper] Falha ao decodificar PNG para '{advisor.name}'.");
                Destroy(texture);
                return;
            }

            // The limit applies to each side: a 2048x2048 image passes, while a 2049x16 image is
            // rejected and its texture destroyed.
            if (texture.width > 2048 || texture.height > 2048)
            {
                Debug.LogWarning($"[AssetSwapper] Imagem de '{advisor.name}' ultrapassa 2048px. Ignorada.");
                Destroy(texture);
                return;
            }

            // Uses the full image rect, a centre pivot and 100 pixels per unit, so a 256x256
            // portrait spans 2.56 x 2.56 world units.
            var sprite = Sprite.Create(
                texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f,
                0u,
                SpriteMeshType.FullRect
            );
            sprite.name = $"Mod_{advisor.name}";

            // The previous sprite and texture for this key are destroyed before the new ones are
            // stored, so repeated swaps do not pile up orphaned objects.
            DestroyOverrideForKey(key);
            _dynamicTextures[key] = texture;
            _dynamicSprites[key]  = sprite;
            _portraitOverrides[advisor] = sprite; // índice por referência direta ao SO

            Debug.Log($"[AssetSwapper] Override de portrait aplicado para '{advisor.name}'.");
        }

        private void RemovePortraitOverride(AdvisorSO advisor, string key)
        {
            // Removing the mapping is what makes GetPortrait fall back to the original; the
            // dynamic objects are destroyed afterwards even if no mapping existed.
            if (_portraitOverrides.ContainsKey(advisor))
            {
                _portraitOverrides.Remove(advisor);
                Debug.Log($"[AssetSwapper] Override de portrait removido para '{advisor.name}'. Restaurado ao original.");
            }
            DestroyOverrideForKey(key);
        }

        private void DestroyOverrideForKey(string key)
        {
            if (_dynamicSprites.TryGetValue(key, out var oldSprite))
            {
                // The null checks use Unity's overloaded comparison, so objects already destroyed
                // elsewhere are skipped while their entries are still removed.
                if (oldSprite != null) Destroy(oldSprite);
                _dynamicSprites.Remove(key);
            }
            if (_dynamicTextures.TryGetValue(key, out var oldTex))
            {
                if (oldTex != null) Destroy(oldTex);
                _dynamicTextures.Remove(key);
            }
        }

        private void ClearAllOverrides()
        {
            _portraitOverrides.Clear();

            foreach (var sprite in _dynamicSprites.Values)
                if (sprite != null) Destroy(sprite);
            foreach (var tex in _dynamicTextures.Values)
                if (tex != null) Destroy(tex);
            // Clips are destroyed here too, but this method does not restore cues to their
            // original clips.
            foreach (var clip in _dynamicAudio.Values)
                if (clip != null) Destroy(clip);

            _dynamicSprites.Clear();
            _dynamicTextures.Clear();
            _dynamicAudio.Clear();
        }

        private async Task SwapAudioCuesAsync()
        {
            if (_registeredCuesToMod == null) return;

            foreach (var cue in _registeredCuesToMod)
            {
                if (cue == null) continue;
                // The key also names the file: a cue with CueId Hit is looked for at
                // Audio/SFX/Hit.ogg.
                string key = $"Audio/SFX/{cue.CueId}.ogg";
                // A file path is requested rather than a stream because the clip is loaded through
                // UnityWebRequest from a file URI.
                string localPath = ModManager.Instance.GetAssetLocalPath(key, ModType.Cosmetic);

                if (!string.IsNullOrEmpty(localPath))
                {
                    ModManager.Instance.RunOnMainThread(_ =>
                    {
                        StartCoroutine(DownloadAudioRoutine(cue, localPath, key));
                    }, null);
                }
                else
                {
                    ModManager.Instance.RunOnMainThread(_ =>
                    {
                        // Originals are restored before the mod clip is destroyed, so the cue is
                        // not left pointing at a destroyed clip.
                        cue.RestoreOriginalClips();
                        DestroyAudio(key);
                    }, null);
                }
            }
        }

        private IEnumerator DownloadAudioRoutine(AudioCueSO cue, string absolutePath, string key)
        {
            string uri = "file:///" + absolutePath;
            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.OGGVORBIS))
            {
                yield return www.SendWebRequest();
                // On a connection or protocol error the cue goes back to its original clips. Any
                // earlier mod clip for this key stays in the dictionary until the next swap or
                // cleanup.
                if (www.result == UnityWebRequest.Result.ConnectionError ||
                    www.result == UnityWebRequest.Result.ProtocolError)
                {
                    Debug.LogError($"[AssetSwapper] Erro ao carregar áudio '{uri}': {www.error}");
                    cue.RestoreOriginalClips();
                }
                else
                {
                    // The previous clip for this key is destroyed before the new one replaces it,
                    // and the cue then plays only this single clip.
                    DestroyAudio(key);
                    var clip = DownloadHandlerAudioClip.GetContent(www);
                    clip.name = $"Mod_{cue.CueId}";
                    _dynamicAudio[key] = clip;
                    cue.OverrideClips(new AudioClip[] { clip });
                    Debug.Log($"[AssetSwapper] Áudio '{cue.CueId}' substituído via mod.");
                }
            }
        }

        private void DestroyAudio(string key)
        {
            // Same pattern as DestroyOverrideForKey, applied to the audio dictionary.
            if (_dynamicAudio.TryGetValue(key, out var oldClip))
            {
                if (oldClip != null) Destroy(oldClip);
                _dynamicAudio.Remove(key);
            }
        }
    }
}
