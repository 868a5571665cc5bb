/*
 * Binds the graphics options panel to a GameSettingsData: Setup builds the resolution list and
 * loads saved values, Populate writes the controls back by index, and UpdateLoc rebuilds the
 * quality, frame-rate and window-mode options in the current language. _filteredResolutions and
 * _fpsOptions turn dropdown indices back into settings, so Setup must run before Populate. The
 * quality dropdown first gets its options when Setup calls UpdateLoc.
 */
using System.Linq;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Forge.Core;
using Forge.Core.Settings;
using Forge.Core.Localization;

namespace Forge.View.UI.Menus
{
    public class GraphicsOptionsTab : MonoBehaviour
    {
        [SerializeField] private TMP_Dropdown _resDrop, _qualityDrop, _fpsDrop;
        [SerializeField] private Toggle _vsyncTog, _postTog;
        [SerializeField] private TMP_Dropdown _windowModeDrop;
        [SerializeField] private TextMeshProUGUI _txtRes, _txtQual, _txtFps, _txtVsync, _txtPost, _txtFull;
        /// <summary>
        /// Resolutions shown in _resDrop, in the same order, so dropdown index i is entry i here.
        /// </summary>
        private List<Resolution> _filteredResolutions = new List<Resolution>();
        /// <summary>
        /// Frame-rate limits by dropdown index; -1 is the entry labelled unlimited.
        /// </summary>
        private readonly int[] _fpsOptions = { -1, 30, 45, 60, 90, 120, 144 };
        /// <summary>
        /// Quality level from the last Setup, applied in UpdateLoc once the quality options exist.
        /// </summary>
        private int _savedQualityLevel;

        public void Setup(GameSettingsData data)
        {
            // The size of this resolution is kept even below the 1280 width cutoff. Example:
            // 1920x1080 at 60 Hz and 144 Hz collapse into one 144 Hz entry, and the list is sorted
            // by width then height.
            Resolution desktopRes = Screen.currentResolution;

            // Build filtered resolution list:
            // 1. All resolutions >= 1280 width (HD+)
            // 2. PLUS always include the desktop resolution (even if it's smaller, e.g., laptop at 1366x768)
            // 3. Remove duplicates by (width x height, keep highest refresh)
            _filteredResolutions = Screen.resolutions
                .Where(r => r.width >= 1280 || (r.width == desktopRes.width && r.height == desktopRes.height))
                .GroupBy(r => new { r.width, r.height })
                .Select(g => g.OrderByDescending(r => r.refreshRateRatio.value).First())
                .OrderBy(r => r.width).ThenBy(r => r.height)
                .ToList();

            // Ensure desktop resolution is always in the list
            if (!_filteredResolutions.Any(r => r.width == desktopRes.width && r.height == desktopRes.height))
            {
                // Reached when Screen.resolutions has no entry of that size at all; re-sorting
                // puts the added entry in width order.
                _filteredResolutions.Add(desktopRes);
                _filteredResolutions = _filteredResolutions.OrderBy(r => r.width).ThenBy(r => r.height).ToList();
            }

            _resDrop.ClearOptions();
            List<string> resList = new List<string>();
            int selectedResIndex = 0;

            for (int i = 0; i < _filteredResolutions.Count; i++)
            {
                Resolution res = _filteredResolutions[i];
                
                // Example: 1920 x 1080 gives ratio 1.778, so the 16:9 tag is appended; sizes
                // matching no known ratio get no tag.
                string aspectRatio = GetAspectRatioString(res.width, res.height);
                resList.Add($"{res.width} x {res.height} {aspectRatio}");

                // Match current resolution
                if (data.ResolutionWidth == res.width && data.ResolutionHeight == res.height)
                {
                    // An exact saved size wins; when the saved width is 0 the desktop entry is
                    // used, and if neither matches, index 0, the smallest resolution, stays
                    // selected.
                    selectedResIndex = i;
                }
                // If no resolution is saved (0), default to desktop resolution
                else if (data.ResolutionWidth == 0 && res.width == desktopRes.width && res.height == desktopRes.height)
                {
                    selectedResIndex = i;
                }
            }
            
            _resDrop.AddOptions(resList);
            _resDrop.value = selectedResIndex;

            // Store saved quality index; the quality dropdown is rebuilt in UpdateLoc
            _savedQualityLevel = data.QualityLevel;

            // IndexOf gives -1 when the saved limit is not in _fpsOptions, e.g. 75, which falls
            // back to index 0, the unlimited entry.
            _fpsDrop.value = System.Array.IndexOf(_fpsOptions, data.FPSLimit);
            if (_fpsDrop.value == -1) _fpsDrop.value = 0;

            _vsyncTog.isOn = data.VSyncEnabled;
            _postTog.isOn = data.PostProcessingEnabled;
            // Clamped to the three window-mode options UpdateLoc lists: borderless, exclusive,
            // windowed.
            if (_windowModeDrop != null) _windowModeDrop.value = Mathf.Clamp(data.FullscreenMode, 0, 2);
            
            UpdateLoc();
        }

        public void Populate(ref GameSettingsData data)
        {
            // When the list is empty or the index is out of range, the saved resolution is left
            // unchanged.
            if (_filteredResolutions.Count > 0 && _resDrop.value < _filteredResolutions.Count)
            {
                Resolution selectedRes = _filteredResolutions[_resDrop.value];
                data.ResolutionWidth = selectedRes.width;
                data.ResolutionHeight = selectedRes.height;
            }

            data.QualityLevel = _qualityDrop.value;
            data.FPSLimit = _fpsOptions[_fpsDrop.value];
            data.VSyncEnabled = _vsyncTog.isOn;
            data.PostProcessingEnabled = _postTog.isOn;
            if (_windowModeDrop != null) data.FullscreenMode = _windowModeDrop.value;

        }

        public void UpdateLoc()
        {
            if (_txtRes) _txtRes.text = "ui_opt_gfx_res".Loc();
            if (_txtQual) _txtQual.text = "ui_opt_gfx_quality".Loc();
            if (_txtFps) _txtFps.text = "ui_opt_gfx_fps".Loc();
            if (_txtVsync) _txtVsync.text = "ui_opt_gfx_vsync".Loc();
            if (_txtPost) _txtPost.text = "ui_opt_gfx_post".Loc();
            if (_txtFull) _txtFull.text = "ui_opt_gfx_full".Loc();

            _qualityDrop.ClearOptions();
            var locaQualities = new List<string>();
            // One option per Unity quality level, labelled by key ui_opt_qual_ plus the level
            // index, so the dropdown index equals the quality level.
            for (int i = 0; i < QualitySettings.names.Length; i++)
            {
                locaQualities.Add($"ui_opt_qual_{i}".Loc());
            }
            _qualityDrop.AddOptions(locaQualities);
            _qualityDrop.value = _savedQualityLevel;
            _qualityDrop.RefreshShownValue();

            // The current selection is saved before clearing and restored after the new labels, so
            // relabelling keeps the choice.
            int fpsValue = _fpsDrop.value;
            _fpsDrop.ClearOptions();
            var locaFps = _fpsOptions.Select(fps => fps == -1 ? "ui_opt_fps_unlimited".Loc() : $"{fps} FPS").ToList();
            _fpsDrop.AddOptions(locaFps);
            _fpsDrop.value = fpsValue;
            _fpsDrop.RefreshShownValue();

            if (_windowModeDrop != null)
            {
                int currentVal = _windowModeDrop.value;
                _windowModeDrop.ClearOptions();
                _windowModeDrop.AddOptions(new List<string> {
                    "ui_opt_full_borderless".Loc(),
                    "ui_opt_full_exclusive".Loc(),
                    "ui_opt_full_windowed".Loc()
                });
                _windowModeDrop.value = currentVal;
                _windowModeDrop.RefreshShownValue();
            }
        }

        private string GetAspectRatioString(int width, int height)
        {
            // Width over height is compared to each known ratio within 0.05. Example: 1366x768
            // gives 1.7786, 0.0009 from 16:9; 1280x1024 gives 1.25, more than 0.05 from every
            // entry, so the result is empty.
            float ratio = (float)width / height;
            float tolerance = 0.05f;

            // Common 16:9 resolutions (e.g., 1366x768, 1600x900, 1920x1080, 2560x1440)
            if (Mathf.Abs(ratio - 1.7777778f) < tolerance) return "<color=#94a3b8>(16:9)</color>";
            
            // 16:10 resolutions (1280x800, 1440x900, 1920x1200, 2560x1600)
            if (Mathf.Abs(ratio - 1.6f) < tolerance) return "<color=#fbbf24>(16:10)</color>";
            
            // Ultrawide 21:9 (2560x1080, 3440x1440)
            if (Mathf.Abs(ratio - 2.3333333f) < tolerance) return "<color=#34d399>(Ultrawide)</color>";
            
            // Super Ultrawide 32:9 (5120x1440, 3840x1080)
            if (Mathf.Abs(ratio - 3.5555556f) < tolerance) return "<color=#34d399>(Super Ultra)</color>";

            // 4:3 resolutions (1024x768, 1280x960)
            if (Mathf.Abs(ratio - 1.3333334f) < tolerance) return "<color=#94a3b8>(4:3)</color>";

            return ""; // Non-standard resolutions
        }
    }
}
