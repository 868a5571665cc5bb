/*
 * Binds the gameplay options panel to a GameSettingsData: Setup copies saved values into the
 * controls, Populate copies the control state back, and UpdateLoc refills labels and dropdown
 * options from localization keys. Setup ends with UpdateLoc, which rebuilds the speed, difficulty
 * and honor options while keeping each selected index, so those saved integers map to options only
 * by list position. The "all" floating-text toggle and the three individual toggles follow each
 * other through listeners, and _isUpdatingToggles stops them re-entering while code changes
 * values. _availableLangCodes holds the listed language codes in dropdown order for Populate to
 * read back.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Forge.Core;
using Forge.Core.Settings;
using System.Collections.Generic;
using Forge.Core.Localization;

namespace Forge.View.UI.Menus
{
    public class GameplayOptionsTab : MonoBehaviour
    {
        [SerializeField] private TMP_Dropdown _speedDrop, _langDrop, _difficultyDrop, _honorDiffDrop;
        [SerializeField] private Toggle _skipIntro, _fastRes, _camShake, _camSway, _fastPreCombat;
        [SerializeField] private Toggle _showAllTexts, _showDamageTexts, _showHealTexts, _showStatusTexts;
        [SerializeField] private TextMeshProUGUI _txtSpeed, _txtSkip, _txtFast, _txtShake, _txtSway, _txtLang, _txtDifficulty, _txtHonorDiff, _txtFastPreCombat;
        [SerializeField] private TextMeshProUGUI _txtTitleBattle, _txtTitleCamera, _txtTitleLocale, _txtTitleTexts, _txtShowAll, _txtShowDamage, _txtShowHeal, _txtShowStatus;
        
        /// <summary>
        /// Re-entry guard shared by Setup and both toggle listeners; setting a Toggle's isOn from
        /// code fires its onValueChanged, so while this is true the listeners return at once
        /// instead of rewriting the other toggles.
        /// </summary>
        private bool _isUpdatingToggles;
        /// <summary>
        /// Language codes in the same order as the language dropdown options, so dropdown index i
        /// maps to entry i; rebuilt on each Setup and left empty when no localization config is
        /// found.
        /// </summary>
        private List<string> _availableLangCodes = new List<string>();

        /// <summary>
        /// Listeners are added only for assigned toggles, so a panel without the floating-text
        /// group still works.
        /// </summary>
        private void Awake()
        {
            if (_showAllTexts != null) _showAllTexts.onValueChanged.AddListener(OnShowAllToggled);
            if (_showDamageTexts != null) _showDamageTexts.onValueChanged.AddListener(OnIndividualToggled);
            if (_showHealTexts != null) _showHealTexts.onValueChanged.AddListener(OnIndividualToggled);
            if (_showStatusTexts != null) _showStatusTexts.onValueChanged.AddListener(OnIndividualToggled);
        }

        private void OnShowAllToggled(bool isOn)
        {
            if (_isUpdatingToggles) return;
            // Without the flag, turning "all" on would first switch damage on while heal is still
            // off, OnIndividualToggled would compute false and switch "all" back off, and that
            // would in turn clear every individual toggle.
            _isUpdatingToggles = true;
            
            if (_showDamageTexts != null) _showDamageTexts.isOn = isOn;
            if (_showHealTexts != null) _showHealTexts.isOn = isOn;
            if (_showStatusTexts != null) _showStatusTexts.isOn = isOn;
            
            _isUpdatingToggles = false;
        }

        private void OnIndividualToggled(bool isOn)
        {
            if (_isUpdatingToggles) return;
            if (_showAllTexts != null)
            {
                _isUpdatingToggles = true;
                // A missing toggle counts as on. Example: damage and heal on, status off gives
                // false, so "all" is unchecked; the flag keeps OnShowAllToggled from then forcing
                // damage and heal off.
                bool allOn = (_showDamageTexts == null || _showDamageTexts.isOn) &&
                             (_showHealTexts == null || _showHealTexts.isOn) &&
                             (_showStatusTexts == null || _showStatusTexts.isOn);
                _showAllTexts.isOn = allOn;
                _isUpdatingToggles = false;
            }
        }

        public void Setup(GameSettingsData data)
        {
            // The guard stays on for the whole load so saved values are applied as stored;
            // otherwise setting "all" would overwrite the individual toggles, and each individual
            // one would recompute "all".
            _isUpdatingToggles = true;
            
            // These four toggles are set without a null check, so they must be assigned in the
            // inspector.
            _skipIntro.isOn = data.SkipBattleIntro;
            _fastRes.isOn = data.FastResolution;
            _camShake.isOn = data.CameraShakeEnabled;
            _camSway.isOn = data.CameraSwayEnabled;
            if (_fastPreCombat != null) _fastPreCombat.isOn = data.FastPreCombat;
            if (_showAllTexts != null) _showAllTexts.isOn = data.ShowAllFloatingTexts;
            if (_showDamageTexts != null) _showDamageTexts.isOn = data.ShowDamageFloatingTexts;
            if (_showHealTexts != null) _showHealTexts.isOn = data.ShowHealFloatingTexts;
            if (_showStatusTexts != null) _showStatusTexts.isOn = data.ShowStatusFloatingTexts;
            
            if (_speedDrop) _speedDrop.value = data.CombatSpeedIndex;
            if (_difficultyDrop) _difficultyDrop.value = data.AIDifficultyOverrideIndex;
            if (_honorDiffDrop) _honorDiffDrop.value = data.HonorDifficultyIndex;
            
            if (_langDrop)
            {
                // Options and the code list are cleared together so they stay index-aligned; if no
                // config is found both stay empty and Populate leaves LanguageCode untouched.
                _langDrop.ClearOptions();
                _availableLangCodes.Clear();
                
                var config = Forge.Core.Localization.LocalizationManager.Instance?.Config;
                if (config != null && config.SupportedLanguages != null)
                {
                    var codes = config.SupportedLanguages;
                    List<string> availableDisplayNames = new List<string>();
                    int selectedIndex = 0;
                    
                    for (int i = 0; i < codes.Count; i++)
                    {
                        string code = codes[i];
                        // A language is offered only if at least one TextAsset exists under
                        // Resources at Loc/ plus its code; codes without assets are skipped.
                        var assets = UnityEngine.Resources.LoadAll<UnityEngine.TextAsset>("Loc/" + code);
                        if (assets != null && assets.Length > 0)
                        {
                            _availableLangCodes.Add(code);
                            
                            // Known codes get a native-language label; any other code is shown as
                            // the raw code string.
                            string displayName = code switch {
                                "en-US" => "English",
                                "pt-BR" => "Português (BR)",
                                "pt-PT" => "Português (PT)",
                                "fr-FR" => "Français",
                                "it-IT" => "Italiano",
                                "de-DE" => "Deutsch",
                                "es-ES" => "Español (ES)",
                                "es-419" => "Español (LA)",
                                "zh-CN" => "中文 (简体)",
                                "zh-TW" => "中文 (繁體)",
                                "ko-KR" => "한국어",
                                "ja-JP" => "日本語",
                                "ru-RU" => "Русский",
                                "uk-UA" => "Українська",
                                _ => code
                            };
                            
                            availableDisplayNames.Add(displayName);
                            
                            // The index is taken after the Add, so Count - 1 is this code's
                            // position; if the saved code is not available, the first listed
                            // language stays selected.
                            if (code == data.LanguageCode)
                            {
                                selectedIndex = _availableLangCodes.Count - 1;
                            }
                        }
                    }
                    
                    _langDrop.AddOptions(availableDisplayNames);
                    _langDrop.value = selectedIndex >= 0 ? selectedIndex : 0;
                }
            }
            
            _isUpdatingToggles = false;
            UpdateLoc();
        }

        /// <summary>
        /// Writes straight into the caller's data; fields whose optional control is not assigned
        /// keep the value data already had.
        /// </summary>
        public void Populate(ref GameSettingsData data)
        {
            data.SkipBattleIntro = _skipIntro.isOn;
            data.FastResolution = _fastRes.isOn;
            data.CameraShakeEnabled = _camShake.isOn;
            data.CameraSwayEnabled = _camSway.isOn;
            if (_fastPreCombat != null) data.FastPreCombat = _fastPreCombat.isOn;
            if (_showAllTexts != null) data.ShowAllFloatingTexts = _showAllTexts.isOn;
            if (_showDamageTexts != null) data.ShowDamageFloatingTexts = _showDamageTexts.isOn;
            if (_showHealTexts != null) data.ShowHealFloatingTexts = _showHealTexts.isOn;
            if (_showStatusTexts != null) data.ShowStatusFloatingTexts = _showStatusTexts.isOn;
            
            if (_speedDrop) data.CombatSpeedIndex = _speedDrop.value;
            if (_difficultyDrop) data.AIDifficultyOverrideIndex = _difficultyDrop.value;
            if (_honorDiffDrop) data.HonorDifficultyIndex = _honorDiffDrop.value;
            // The dropdown index is mapped back through _availableLangCodes; with an empty list
            // nothing is written.
            if (_langDrop && _availableLangCodes != null && _langDrop.value >= 0 && _langDrop.value < _availableLangCodes.Count) {
                data.LanguageCode = _availableLangCodes[_langDrop.value];
            }
        }

        public void UpdateLoc()
        {
            // Each label is optional and skipped when not assigned; calling this again after a
            // language change relabels the whole panel.
            if (_txtSpeed) _txtSpeed.text = "ui_opt_game_speed".Loc();
            if (_txtSkip) _txtSkip.text = "ui_opt_game_skip".Loc();
            if (_txtFast) _txtFast.text = "ui_opt_game_fastres".Loc();
            if (_txtShake) _txtShake.text = "ui_opt_game_shake".Loc();
            if (_txtSway) _txtSway.text = "ui_opt_game_sway".Loc();
            if (_txtLang) _txtLang.text = "ui_opt_game_lang".Loc();
            if (_txtFastPreCombat) _txtFastPreCombat.text = "ui_opt_fast_precombat".Loc();
            
            if (_txtDifficulty) _txtDifficulty.text = "ui_opt_game_difficulty".Loc();
            if (_txtHonorDiff) _txtHonorDiff.text = "ui_opt_honor_difficulty".Loc();
            
            // Update section titles
            if (_txtTitleBattle) _txtTitleBattle.text = "ui_opt_section_battle".Loc();
            if (_txtTitleCamera) _txtTitleCamera.text = "ui_opt_section_camera".Loc();
            if (_txtTitleLocale) _txtTitleLocale.text = "ui_opt_section_locale".Loc();
            if (_txtTitleTexts) _txtTitleTexts.text = "ui_opt_section_texts".Loc();
            
            // Update floating text toggles
            if (_txtShowAll) _txtShowAll.text = "ui_opt_game_text_all".Loc();
            if (_txtShowDamage) _txtShowDamage.text = "ui_opt_game_text_dmg".Loc();
            if (_txtShowHeal) _txtShowHeal.text = "ui_opt_game_text_heal".Loc();
            if (_txtShowStatus) _txtShowStatus.text = "ui_opt_game_text_status".Loc();

            if (_speedDrop)
            {
                // The selected index is saved before ClearOptions and restored after the new
                // options are added, so relabelling keeps the same choice; RefreshShownValue then
                // updates the caption text.
                int v = _speedDrop.value;
                _speedDrop.ClearOptions();
                _speedDrop.AddOptions(new List<string> { "ui_opt_speed_10".Loc(), "ui_opt_speed_15".Loc(), "ui_opt_speed_20".Loc(), "ui_opt_speed_30".Loc() });
                _speedDrop.value = v;
                _speedDrop.RefreshShownValue();
            }
            
            if (_difficultyDrop)
            {
                int v = _difficultyDrop.value;
                _difficultyDrop.ClearOptions();
                // Option order defines AIDifficultyOverrideIndex: index 0 is the default entry,
                // followed by six tiers.
                _difficultyDrop.AddOptions(new List<string> { 
                    "ui_opt_diff_default".Loc(), 
                    "ui_opt_diff_novice".Loc(), 
                    "ui_opt_diff_apprentice".Loc(), 
                    "ui_opt_diff_challenger".Loc(), 
                    "ui_opt_diff_veteran".Loc(), 
                    "ui_opt_diff_mythic".Loc(),
                    "ui_opt_diff_ascended".Loc()
                });
                _difficultyDrop.value = v;
                _difficultyDrop.RefreshShownValue();
            }

            if (_honorDiffDrop)
            {
                int v = _honorDiffDrop.value;
                _honorDiffDrop.ClearOptions();
                // Index order here is normal, easy, hard, which is how HonorDifficultyIndex is
                // read and stored.
                _honorDiffDrop.AddOptions(new List<string> { "ui_opt_honor_normal".Loc(), "ui_opt_honor_easy".Loc(), "ui_opt_honor_hard".Loc() });
                _honorDiffDrop.value = v;
                _honorDiffDrop.RefreshShownValue();
            }
        }
    }
}
