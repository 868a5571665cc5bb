/*
 * Lets the player pick a target tamer from an advisor database, enter a mod name and author, and
 * request a template. OnEnable fills the dropdown from the entries that are not null, and the
 * confirm handler applies the same filter so the dropdown index points at the same advisor. On
 * success the generator's result closes the window and reloads the main mod panel.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Forge.Core.Data;
using Forge.Core.Infrastructure.Modding;
using Forge.View.UI.Juice;

namespace Forge.View.UI.Menus
{
    /// <summary>
    /// Motor de UI da janela flutuante (Wizard) do Gerador de Templates dos Criadores.
    /// Permite escolher o tipo de tamer alvo e fornecer o nome/autor do seu mod
    /// antes de solicitar a geração do template.
    /// </summary>
    public class ModTemplateWizardUI : UIJuicePanel
    {
        [Header("Wizard Fields")]
        [SerializeField] private TMP_Dropdown _tamerDropdown;
        [SerializeField] private TMP_InputField _inputModName;
        [SerializeField] private TMP_InputField _inputModAuthor;
        [SerializeField] private AdvisorDatabaseSO _tamerDatabase;

        [Header("Buttons")]
        [SerializeField] private Button _btnConfirmGenerate;
        [SerializeField] private Button _btnClose;

        [SerializeField] private ModPanelUI _mainModPanel;

        protected override void Awake()
        {
            base.Awake();

            if (_btnConfirmGenerate != null)
                _btnConfirmGenerate.onClick.AddListener(OnConfirmGenerateClicked);
            if (_btnClose != null)
                _btnClose.onClick.AddListener(() => Close());
        }

        /// <summary>
        /// Runs each time the panel is enabled, so the list is rebuilt on every opening. Clearing
        /// it first keeps options from piling up.
        /// </summary>
        private void OnEnable()
        {
            if (_tamerDropdown != null && _tamerDatabase != null)
            {
                _tamerDropdown.ClearOptions();

                // Null entries are skipped both here and in the confirm handler. With Advisors [A,
                // null, B], the options are A and B, and choosing index 1 gives B.
                var options = _tamerDatabase.Advisors
                    .Where(a => a != null)
                    .Select(a => string.IsNullOrEmpty(a.LocalizedName) ? a.name : a.LocalizedName)
                    .ToList();

                _tamerDropdown.AddOptions(options);
            }
        }

        private void OnConfirmGenerateClicked()
        {
            if (_tamerDatabase == null || _tamerDatabase.Advisors.Count == 0 || _tamerDropdown == null)
            {
                Debug.LogWarning("[ModTemplateWizardUI] Tamer database or dropdown is missing!");
                return;
            }

            int index = _tamerDropdown.value;
            var selectedAdvisor = _tamerDatabase.Advisors
                .Where(a => a != null)
                .ElementAtOrDefault(index);

            // This is reached when the index is past the end of the filtered list, for example
            // when the database holds only null entries and so passes the Count check above.
            // Nothing is generated and the window stays open.
            if (selectedAdvisor == null) return;

            // Blank or whitespace-only input falls back to the default. Text that is not blank is
            // passed exactly as typed, with no trimming.
            string modName = _inputModName != null && !string.IsNullOrWhiteSpace(_inputModName.text) 
                ? _inputModName.text 
                : "My First Tamer Mod";
            
            string author = _inputModAuthor != null && !string.IsNullOrWhiteSpace(_inputModAuthor.text) 
                ? _inputModAuthor.text 
                : "Player123";

            // Delega a geração ao ModTemplateGenerator
            bool success = ModTemplateGenerator.GenerateAdvisorTemplate(selectedAdvisor, modName, author);
            if (success)
            {
                Debug.Log($"[ModTemplateWizardUI] Template for {modName} generated successfully! Check the Mods folder.");
                Close();
                
                // Recarrega a lista principal se possível
                if (_mainModPanel != null)
                {
                    _mainModPanel.ReloadAssets();
                }
            }
        }
    }
}
