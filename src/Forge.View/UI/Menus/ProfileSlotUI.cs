/*
 * Fills one profile slot view from a ProfileSaveData preview. It binds the select and delete
 * buttons to callbacks that carry the slot number. It then shows either an empty-slot prompt or
 * the player's name, play time and counts. Setup can run again on the same instance because it
 * clears earlier listeners first. Localized strings fall back to built-in text when the lookup
 * returns the bare key or the key in brackets.
 */
using Forge.Core.Localization;
using Forge.Core.Data;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Menus
{
    /// <summary>
    /// Componente de Single Slot.
    /// USO NO INSPECTOR:
    /// O prefab DEVE CONTER o componente 'Button' no objeto raiz ou atribuido no campo '_btnSelect' (Recomendado).
    /// TODOS OS ELEMENTOS ADICIONAIS DEVEM SER SUBITENS (filhos) ATRIBUÍDOS COMO REFERÊNCIAS.
    /// Este componente NÃO precisa de um UIJuicePanel.
    /// </summary>
    public class ProfileSlotUI : MonoBehaviour
    {
        [Header("UI")]
        [Tooltip("Este texto será usado tanto para o estado Vazio quanto para o Ativo.")]
        [SerializeField] private TextMeshProUGUI _txtInfo;
        [SerializeField] private Image _imgIcon;

        [SerializeField] private Button _btnSelect;
        [SerializeField] private Button _btnDelete;

        public void Setup(
            int slotId,
            ProfileSaveData profileData,
            Sprite iconSprite,
            System.Action<int> onSelect,
            System.Action<int> onDelete
        )
        {
            // If _btnSelect is unassigned, a Button on this object is used instead; if neither
            // exists, selection is not wired at all.
            if (_btnSelect != null)
            {
                // Clears listeners added from code, so a reused instance never fires callbacks for
                // an earlier slot number.
                _btnSelect.onClick.RemoveAllListeners();
                _btnSelect.onClick.AddListener(() => onSelect?.Invoke(slotId));
            }
            else
            {
                var btn = GetComponent<Button>();
                if (btn != null)
                {
                    btn.onClick.RemoveAllListeners();
                    btn.onClick.AddListener(() => onSelect?.Invoke(slotId));
                }
            }

            if (_btnDelete != null)
            {
                _btnDelete.onClick.RemoveAllListeners();
                _btnDelete.onClick.AddListener(() => onDelete?.Invoke(slotId));
            }

            if (profileData == null)
            {
                string emptyText = "ui_profile_empty".Loc();
                // Both the bare key and the bracketed key are treated as a missing translation.
                if (emptyText == "ui_profile_empty" || emptyText == "[ui_profile_empty]")
                {
                    emptyText = "Slot Vazio - Clique para Criar";
                }

                if (_txtInfo != null)
                {
                    // For slot 2 this shows "Slot 2" at 120% size, with the empty prompt below it
                    // in smaller gray text.
                    _txtInfo.text = $"<size=120%>Slot {slotId}</size>\n<color=#888888><size=80%>{emptyText}</size></color>";
                }

                if (_imgIcon != null) _imgIcon.gameObject.SetActive(false);
                // An empty slot hides the icon and the delete button, since there is nothing to
                // show or delete.
                if (_btnDelete != null) _btnDelete.gameObject.SetActive(false);
            }
            else
            {
                string playerName = string.IsNullOrEmpty(profileData.PlayerName) ? "Aventureiro" : profileData.PlayerName;

                float totalSeconds = profileData.TotalPlayTime;
                // For example, 5000 seconds gives hours = 1 and mins = floor(1400 / 60) = 23,
                // which displays as "1h 23m". 1500 seconds gives 0 hours and displays as "25m".
                int hours = Mathf.FloorToInt(totalSeconds / 3600f);
                int mins = Mathf.FloorToInt((totalSeconds - (hours * 3600)) / 60f);
                string timeStr = hours > 0 ? $"{hours}h {mins}m" : $"{mins}m";

                playerName += $" <color=#AAAAAA><size=70%>({timeStr})</size></color>";

                int forgesCount = profileData.DiscoveredUnits?.Count ?? 0;
                int questsCount = profileData.CompletedProfileQuests?.Count ?? 0;
                // A null progression list counts as one world, while a null unit or quest list
                // counts as zero.
                int worldsCount = profileData.LevelProgressions?.Count ?? 1;

                string format = "ui_profile_info_format".Loc();
                if (format == "ui_profile_info_format" || format == "[ui_profile_info_format]")
                {
                    format = "<size=110%>{0}</size>\n<size=85%>Mokomons: {1} | Cenários: {2} | Quests: {3}</size>";
                }

                // Argument order matches the fallback format: {0} is the name with play time, {1}
                // the units, {2} the worlds and {3} the quests.
                if (_txtInfo != null) _txtInfo.text = string.Format(format, playerName, forgesCount, worldsCount, questsCount);

                if (_imgIcon != null)
                {
                    _imgIcon.gameObject.SetActive(true);
                    // The sprite may be null when no icon was found, and the image is still shown.
                    _imgIcon.sprite = iconSprite;
                }

                if (_btnDelete != null) _btnDelete.gameObject.SetActive(true);
            }
        }
    }
}
