/*
 * Presents one mod in the mod list: its manifest name, author, version and declared type, an
 * active toggle mirrored by the background color, and an optional banner image. Setup fills the
 * texts and binds the toggle. It then reads the banner bytes asynchronously through ModManager and
 * builds the texture in a callback given to RunOnMainThread. Toggle changes recolor the background
 * and report the mod id and new state to the callback stored by Setup. The runtime banner texture
 * belongs to this component and is destroyed when it is replaced or on OnDestroy.
 */
using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Forge.Core.Infrastructure.Modding;

namespace Forge.View.UI.Menus
{
    public class ModItemUI : MonoBehaviour
    {
        [Header("UI Elements")]
        [SerializeField] private TextMeshProUGUI _txtName;
        [SerializeField] private TextMeshProUGUI _txtAuthor;
        [SerializeField] private TextMeshProUGUI _txtVersion;
        [SerializeField] private TextMeshProUGUI _txtType;
        [SerializeField] private Image _imgBanner;
        [SerializeField] private Toggle _toggleActive;
        [SerializeField] private Image _imgBackground;

        [Header("Colors")]
        [SerializeField] private Color _activeColor = new Color(0.2f, 0.6f, 0.2f, 0.5f);
        [SerializeField] private Color _inactiveColor = new Color(0.1f, 0.1f, 0.1f, 0.5f);

        private ModManifest _mod;
        private Action<string, bool> _onToggleCallback;
        private Texture2D _loadedBanner;

        public async void Setup(ModManifest mod, bool isActive, Action<string, bool> onToggle)
        {
            _mod = mod;
            _onToggleCallback = onToggle;

            // An empty or missing name falls back to the mod id.
            if (_txtName != null) _txtName.text = string.IsNullOrEmpty(mod.Name) ? mod.Id : mod.Name;
            if (_txtAuthor != null) _txtAuthor.text = "by " + mod.Author;
            if (_txtVersion != null) _txtVersion.text = "v" + mod.Version;
            if (_txtType != null)
            {
                // Every type other than Cosmetic is labeled Data.
                _txtType.text = mod.DeclaredType == ModType.Cosmetic ? "Cosmetic" : "Data";
                _txtType.color = mod.DeclaredType == ModType.Cosmetic ? Color.cyan : Color.red;
            }

            if (_toggleActive != null)
            {
                // Setting isOn fires onValueChanged when the value changes. Old listeners are
                // removed first and the new one is added only afterwards, so setup does not report
                // a toggle the user did not make.
                _toggleActive.onValueChanged.RemoveAllListeners();
                _toggleActive.isOn = isActive;
                _toggleActive.onValueChanged.AddListener(OnToggleChanged);
            }

            UpdateVisuals(isActive);

            // Load banner asynchronously from the mod's asset stream
            if (_imgBanner != null && !string.IsNullOrEmpty(mod.BannerImagePath))
            {
                var stream = await ModManager.Instance.GetAssetStreamFromModAsync(mod.Id, mod.BannerImagePath);
                if (stream != null)
                {
                    byte[] fileData;
                    using (var memoryStream = new MemoryStream())
                    {
                        await stream.CopyToAsync(memoryStream);
                        fileData = memoryStream.ToArray();
                    }
                    // The using block disposes only the memory stream; the mod's stream is
                    // disposed here.
                    stream.Dispose();

                    // Return to main thread to create Texture2D from bytes
                    ModManager.Instance.RunOnMainThread(_ =>
                    {
                        // Unity's overloaded null check is true once the component is destroyed,
                        // so a row removed while the stream was read is left alone.
                        if (this == null || gameObject == null) return;

                        // Runtime textures are not freed with their GameObject, so the previous
                        // banner is destroyed before being replaced.
                        if (_loadedBanner != null) Destroy(_loadedBanner);
                        // The 2x2 size is a placeholder; LoadImage resizes the texture to the
                        // decoded image.
                        _loadedBanner = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        _loadedBanner.filterMode = FilterMode.Point;
                        
                        // If decoding fails, the banner keeps its current sprite and visibility.
                        if (_loadedBanner.LoadImage(fileData))
                        {
                            _imgBanner.sprite = Sprite.Create(
                                _loadedBanner, 
                                new Rect(0, 0, _loadedBanner.width, _loadedBanner.height), 
                                new Vector2(0.5f, 0.5f)
                            );
                            _imgBanner.gameObject.SetActive(true);
                        }
                    }, null);
                }
                else
                {
                    _imgBanner.gameObject.SetActive(false);
                }
            }
            else if (_imgBanner != null)
            {
                _imgBanner.gameObject.SetActive(false);
            }
        }

        private void OnToggleChanged(bool isOn)
        {
            UpdateVisuals(isOn);
            _onToggleCallback?.Invoke(_mod.Id, isOn);
        }

        private void UpdateVisuals(bool isOn)
        {
            if (_imgBackground != null)
            {
                _imgBackground.color = isOn ? _activeColor : _inactiveColor;
            }
        }

        private void OnDestroy()
        {
            if (_loadedBanner != null)
            {
                Destroy(_loadedBanner);
                _loadedBanner = null;
            }
        }
    }
}
