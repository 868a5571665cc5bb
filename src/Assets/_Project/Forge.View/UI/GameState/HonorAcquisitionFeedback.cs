/*
 * Plays sound, camera shake and floating texts when the player gains a relic or an oracle
 * blessing. It also replays the texts of all active relics and blessings on units that newly
 * appear in slots. It hooks three singleton events in Start and unhooks them in OnDestroy. Both
 * paths share the set of known units: units shown texts on an acquisition are marked known, and a
 * slot change replays texts only for units not yet in the set. Texts for one unit are staggered in
 * time by coroutines.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Data.Events;
using Forge.Core.Systems.HonorMode;
using Forge.Core.Systems.Bench;
using Forge.Core.Logic;
using Forge.View.CameraSystems;
using Forge.Core.Audio;
using Forge.Core.Localization;
using System.Linq;

namespace Forge.View.UI.GameState
{
    public class HonorAcquisitionFeedback : MonoBehaviour
    {
        [Header("Audio Settings")]
        [SerializeField] private AudioCueSO _relicAcquiredSound;
        [SerializeField] private AudioCueSO _blessingAcquiredSound;
        [SerializeField] private AudioCueSO _cursedRelicSound;

        [Header("Camera Shake")]
        [SerializeField] private float _relicTrauma = 0.6f;
        [SerializeField] private float _blessingTrauma = 0.4f;

        /// <summary>
        /// Holds the units that have already been given floating texts. Entries are only ever
        /// added, never removed, so the same unit instance gets no replay if it reappears later.
        /// </summary>
        private HashSet<UnitEntity> _knownUnits = new HashSet<UnitEntity>();

        private void Start()
        {
            // Each subscription is skipped when its singleton does not exist yet at Start, and
            // this component then never handles that event.
            if (RelicManager.Instance != null)
                RelicManager.Instance.OnRelicAcquired += HandleRelicAcquired;
            
            if (OracleManager.Instance != null)
                OracleManager.Instance.OnBlessingApplied += HandleBlessingApplied;

            if (SlotManager.Instance != null)
                SlotManager.Instance.OnSlotsChanged += HandleSlotsChanged;
        }

        private void OnDestroy()
        {
            // Unhooking mirrors Start so the singletons keep no handler of a destroyed component.
            if (RelicManager.Instance != null)
                RelicManager.Instance.OnRelicAcquired -= HandleRelicAcquired;
            
            if (OracleManager.Instance != null)
                OracleManager.Instance.OnBlessingApplied -= HandleBlessingApplied;

            if (SlotManager.Instance != null)
                SlotManager.Instance.OnSlotsChanged -= HandleSlotsChanged;
        }

        private void HandleSlotsChanged()
        {
            // Only units missing from _knownUnits are collected. They are marked known at once, so
            // a later slot change does not replay texts for them.
            var currentUnits = GetActivePlayerUnits();
            var newUnits = new List<UnitEntity>();
            
            foreach (var u in currentUnits)
            {
                if (u != null && !_knownUnits.Contains(u))
                {
                    _knownUnits.Add(u);
                    newUnits.Add(u);
                }
            }

            if (newUnits.Count > 0)
            {
                // One offset table is shared by every relic and blessing, so a new unit's texts
                // queue one after another instead of each source starting again at zero delay.
                var unitTextOffsets = new Dictionary<UnitEntity, int>();

                if (RelicManager.Instance != null)
                {
                    foreach (var relic in RelicManager.Instance.ActiveRelics)
                    {
                        PlayFloatingTextForEffects(relic.Effects, relic.LocalizedName, true, relic.Rarity == RelicRarity.Cursed, newUnits, unitTextOffsets);
                    }
                }

                if (OracleManager.Instance != null)
                {
                    foreach (var ab in OracleManager.Instance.ActiveBlessings)
                    {
                        PlayFloatingTextForEffects(ab.Blessing.Effects, ab.Blessing.LocalizedName, false, false, newUnits, unitTextOffsets);
                    }
                }
            }
        }

        private void HandleRelicAcquired(HonorRelicSO relic)
        {
            if (relic == null) return;

            // Audio
            AudioCueSO soundToPlay = relic.Rarity == RelicRarity.Cursed ? _cursedRelicSound : _relicAcquiredSound;
            // Cursed relics use their own cue. Nothing plays when the chosen cue or the audio
            // manager is missing.
            if (soundToPlay != null && AudioManager.Instance != null)
                AudioManager.Instance.PlayUI(soundToPlay);

            // Camera Juice
            if (CameraJuice.Instance != null)
            {
                // Relics zoom harder than blessings (1.2 against 1.1) and use their own trauma
                // setting. Like blessings, they pass no target units, so the texts reach every
                // active player unit.
                CameraJuice.Instance.AddTrauma(_relicTrauma);
                CameraJuice.Instance.PunchZoom(1.2f);
            }

            // Floating Text (Effects)
            PlayFloatingTextForEffects(relic.Effects, relic.LocalizedName, true, relic.Rarity == RelicRarity.Cursed, null, null);
        }

        private void HandleBlessingApplied(OracleBlessingSO blessing)
        {
            if (blessing == null) return;

            // Audio
            if (_blessingAcquiredSound != null && AudioManager.Instance != null)
                AudioManager.Instance.PlayUI(_blessingAcquiredSound);

            // Camera Juice
            if (CameraJuice.Instance != null)
            {
                CameraJuice.Instance.AddTrauma(_blessingTrauma);
                CameraJuice.Instance.PunchZoom(1.1f);
            }

            // Floating Text (Effects)
            PlayFloatingTextForEffects(blessing.Effects, blessing.LocalizedName, false, false, null, null);
        }

        private IEnumerator SpawnTextSequentially(UnitEntity unit, string text, Color color, float delay)
        {
            // The wait comes before the checks below because the unit may die, or be disabled or
            // destroyed, during the delay.
            if (delay > 0) yield return new WaitForSeconds(delay);

            if (unit != null && unit.gameObject.activeInHierarchy && FloatingTextManager.Instance != null)
            {
                // The text appears 1.5 units above the unit's pivot.
                Vector3 spawnPos = unit.transform.position + Vector3.up * 1.5f;
                FloatingTextManager.Instance.SpawnPermanentBuffText(text, spawnPos, color);
            }
        }

        private void PlayFloatingTextForEffects(List<RelicEffect> effects, string sourceName, bool isRelic, bool isCursed, List<UnitEntity> targetUnits = null, Dictionary<UnitEntity, int> unitTextOffsets = null)
        {
            // When there are no effects or no text manager, nothing is queued and no unit is
            // marked known either.
            if (effects == null || effects.Count == 0 || FloatingTextManager.Instance == null) return;

            List<UnitEntity> units = targetUnits;
            // A null target list means an acquisition. Every active player unit gets the text and
            // is marked known, so a following slot change does not show the same effects to it
            // again.
            if (units == null)
            {
                units = GetActivePlayerUnits();
                foreach (var u in units)
                {
                    if (u != null && !_knownUnits.Contains(u)) _knownUnits.Add(u);
                }
            }

            if (units.Count == 0) return;

            Color associationColor = isRelic ? new Color(1f, 0.84f, 0f) : new Color(0.8f, 0.5f, 1f); // Or vs Mauve
            Color curseColor = new Color(0.8f, 0.3f, 1f); // Violet foncé si maudit

            // Ensure every parent unit participates if it doesn't for some unexpected edge cases
            if (unitTextOffsets == null) unitTextOffsets = new Dictionary<UnitEntity, int>();
            // Every non-null unit is seeded at zero so the lookup below never misses. Units
            // already in a shared table keep the count left by earlier sources.
            foreach (var u in units)
            {
                if (u != null && !unitTextOffsets.ContainsKey(u))
                    unitTextOffsets[u] = 0;
            }

            foreach (var effect in effects)
            {
                // Effects that are null or have a zero value are skipped and take no delay slot.
                if (effect == null || effect.Value == 0) continue;

                string textToPlay = "";
                Color colorToUse = associationColor;

                // Values are fractions shown as whole percentages: 0.25 gives +25%. Bonus texts
                // name the source in parentheses. The reduction and damage-taken cases name the
                // curse instead and use the curse colour.
                switch (effect.Type)
                {
                    case RelicEffectType.BonusAttack:
                        textToPlay = $"+{effect.Value * 100:0}% {("stat_atk").Loc()} ({sourceName})";
                        break;
                    case RelicEffectType.BonusDefense:
                        textToPlay = $"+{effect.Value * 100:0}% {("stat_def").Loc()} ({sourceName})";
                        break;
                    case RelicEffectType.BonusHealth:
                        textToPlay = $"+{effect.Value * 100:0}% {("stat_maxhp").Loc()} ({sourceName})";
                        break;
                    case RelicEffectType.BonusSpeed:
                        textToPlay = $"+{effect.Value * 100:0}% {("stat_speed").Loc()} ({sourceName})";
                        break;
                    case RelicEffectType.BonusCritChance:
                        textToPlay = $"+{effect.Value * 100:0}% {("stat_crit").Loc()} ({sourceName})";
                        break;
                    case RelicEffectType.BonusCritDamage:
                        textToPlay = $"+{effect.Value * 100:0}% {("stat_critdmg").Loc()} ({sourceName})";
                        break;
                    case RelicEffectType.BonusDodgeChance:
                        textToPlay = $"+{effect.Value * 100:0}% {("stat_dodge").Loc()} ({sourceName})";
                        break;
                    case RelicEffectType.StartWithShield:
                        textToPlay = $"+{effect.Value * 100:0}% {("status_shield").Loc()} ({sourceName})";
                        break;
                    case RelicEffectType.ReduceAttack:
                        textToPlay = $"-{effect.Value * 100:0}% {"stat_atk".Loc()} ({"combat_curse".Loc()})";
                        colorToUse = curseColor;
                        break;
                    case RelicEffectType.ReduceMaxHP:
                        textToPlay = $"-{effect.Value * 100:0}% {"stat_maxhp".Loc()} ({"combat_curse".Loc()})";
                        colorToUse = curseColor;
                        break;
                    case RelicEffectType.IncreaseDamageTaken:
                        textToPlay = $"+{effect.Value * 100:0}% {("stat_def").Loc()} ({"combat_curse".Loc()})";
                        colorToUse = curseColor;
                        break;
                    default:
                        textToPlay = ""; // Reroll, Gold are not typically unit floating texts or too boring
                        break;
                }

                if (!string.IsNullOrEmpty(textToPlay))
                {
                    foreach (var unit in units)
                    {
                        if (unit != null && unit.gameObject.activeInHierarchy)
                        {
                            // The delay grows by 0.7 s for each earlier text on this unit, so its
                            // third text waits 1.4 s. Inactive units are skipped without using a
                            // slot.
                            int countSoFar = unitTextOffsets[unit];
                            float delay = countSoFar * 0.7f; // 0.7s delay between consecutive texts for this unit

                            StartCoroutine(SpawnTextSequentially(unit, textToPlay, colorToUse, delay));
                            unitTextOffsets[unit] = countSoFar + 1;
                        }
                    }
                }
            }
        }

        private List<UnitEntity> GetActivePlayerUnits()
        {
            List<UnitEntity> undyingUnits = new List<UnitEntity>();

            if (BattleManager.Instance != null)
            {
                // Living player units from the battle are preferred. The slot occupants are read
                // only when the battle has none or no battle manager exists.
                var playerUnits = BattleManager.Instance.GetAllUnits().Where(u => u.Team == Forge.Core.Enums.Team.Player && !u.IsDead).ToList();
                if (playerUnits.Count > 0)
                {
                    undyingUnits.AddRange(playerUnits);
                    return undyingUnits;
                }
            }

            if (SlotManager.Instance != null)
            {
                var slots = SlotManager.Instance.GetAllSlots();
                if (slots != null)
                {
                    foreach (var slot in slots)
                    {
                        // Slots with no occupant or no unit entity are skipped. The method returns
                        // a fresh list on each call, and that list may be empty.
                        if (slot != null && slot.IsOccupied && slot.Occupant != null && slot.Occupant.UnitEntity != null)
                        {
                            UnitEntity entity = slot.Occupant.UnitEntity;
                            if (!entity.IsDead && entity.Team == Forge.Core.Enums.Team.Player)
                            {
                                undyingUnits.Add(entity);
                            }
                        }
                    }
                }
            }

            return undyingUnits;
        }
    }
}
