/*
 * Holds the per-species data of a unit as an editable asset: identity and element, visuals, shiny
 * colours, audio cues, combat and advanced stats, ranged settings, ability, and loot values.
 * Almost every member is a plain serialized field that other code reads. The only logic here is
 * ShopCost, which derives the price from EvolutionStage through a fixed switch, and an Inspector
 * context-menu action that resets the shiny settings.
 */
using System;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Abilities;
using Forge.Core.Localization;
using Forge.Core.Audio;

namespace Forge.Core.Data
{
    [CreateAssetMenu(fileName = "NewUnitStats", menuName = "Forge/Unit Stats")]
    public class UnitStatsSO : ScriptableObject
    {
        // ═══════════════════════════════════════════════════════════════
        // IDENTITY
        // ═══════════════════════════════════════════════════════════════

        [Header("Identity")]
        [Tooltip("ID único da espécie. Ex: aquarat")]
        public string SpeciesId;

        public LocString UnitName;
        public LocString Description;

        public ElementType Element;
        /// <summary>
        /// Starting elemental points for a fresh unit of this species, stored as an ElementalPoints
        /// value on the asset.
        /// </summary>
        public ElementalPoints InitialElementalPoints;

        // ═══════════════════════════════════════════════════════════════
        // VISUAL — ASSETS
        // ═══════════════════════════════════════════════════════════════

        [Header("Visual Assets")]
        public Sprite UnitSprite;           // Ícones de UI / fallback 2D
        public GameObject ModelPrefab;      // Prefab 3D do modelo

        // ═══════════════════════════════════════════════════════════════
        // VISUAL — SHINY SYSTEM
        // ═══════════════════════════════════════════════════════════════

        [Header("Shiny Settings & Overrides")]
        public ShinyArchetype ShinyMode = ShinyArchetype.ProceduralRandom;

        // ═══════════════════════════════════════════════════════════════
        // EVOLUTION STAGE
        // ═══════════════════════════════════════════════════════════════

        public EvolutionStage EvolutionStage = EvolutionStage.Baby;
        /// <summary>
        /// A plain multiplier with no range limit. The default of 1 means no scaling.
        /// </summary>
        public float VisualScale = 1.0f;

        [Tooltip("The position of the unit's head relative to its pivot, used for placing cosmetics.")]
        public Vector2 HeadSocketOffset = new Vector2(0, 1.0f);

        // ═══════════════════════════════════════════════════════════════
        // AUDIO — SFX de combate
        // ═══════════════════════════════════════════════════════════════

        [Header("Audio")]
        public AudioCueSO AttackSound;
        public AudioCueSO HitSound;
        public AudioCueSO DeathSound;
        public AudioCueSO EvolutionSound;
        public AudioCueSO AbsorptionSound;
        /// <summary>
        /// Because it is a const, this value belongs to the type and not to each asset. It cannot
        /// differ between units or be edited per asset.
        /// </summary>
        [HideInInspector] public const float GlobalShinyMultiplier = 1.1f;

        /// <summary>
        /// Runs from the asset's context menu in the Inspector. It puts the mode back to
        /// ProceduralRandom and sets the three override colours to fully transparent black. The
        /// baked Primary, Secondary and Detail colours stay as they are.
        /// </summary>
        [ContextMenu("Reset Shiny Settings")]
        void ResetShinySettings()
        {
            ShinyMode = ShinyArchetype.ProceduralRandom;
            ShinyPrimaryOverride = new Color(0,0,0,0);
            ShinySecondaryOverride = new Color(0,0,0,0);
            ShinyDetailOverride = new Color(0,0,0,0);
        }

        // ═══════════════════════════════════════════════════════════════
        // SHINY COLORS — Auto-Baked from Texture
        // ═══════════════════════════════════════════════════════════════

        [Header("Shiny Colors (Auto-Baked)")]
        public Color PrimaryColor = new Color(0, 0, 0, 0);
        public Color SecondaryColor = new Color(0, 0, 0, 0);
        public Color DetailColor = new Color(0, 0, 0, 0);

        /// <summary>
        /// The overrides start as transparent black (all four channels zero). ResetShinySettings
        /// writes the same value back.
        /// </summary>
        public Color ShinyPrimaryOverride = new Color(0, 0, 0, 0);
        public Color ShinySecondaryOverride = new Color(0, 0, 0, 0);
        public Color ShinyDetailOverride = new Color(0, 0, 0, 0);

        // ═══════════════════════════════════════════════════════════════
        // STATS — SAÚDE / COMBATE
        // ═══════════════════════════════════════════════════════════════

        [Header("Base Stats")]
        public float MaxHealth = 100f;
        public float AttackDamage = 10f;
        public float AttackSpeed = 1f;
        public float AttackRange = 1.5f;
        public float MoveSpeed = 3f;
        public float ProjectileSpeed = 10f;

        // ═══════════════════════════════════════════════════════════════
        // ADVANCED STATS
        // ═══════════════════════════════════════════════════════════════

        [Header("Advanced Stats")]
        [Range(0f, 1f)] public float CriticalChance = 0.10f;
        /// <summary>
        /// Unlike the two chance fields, this has no Range attribute, so the Inspector accepts any
        /// value, including values below 1.
        /// </summary>
        public float CriticalMultiplier = 1.5f;
        /// <summary>
        /// Range only limits the Inspector slider to 0–1. A value assigned from code is not clamped
        /// here.
        /// </summary>
        [Range(0f, 1f)] public float DodgeChance = 0.05f;

        // ═══════════════════════════════════════════════════════════════
        // PHYSICS
        // ═══════════════════════════════════════════════════════════════

        [Header("Physics")]
        public float Mass = 1f;

        // ═══════════════════════════════════════════════════════════════
        // COMBAT IDENTITY
        // ═══════════════════════════════════════════════════════════════

        [Header("Combat Identity")]
        public CombatRole Role;
        public bool IsBoss;
        /// <summary>
        /// Using the formula in the tooltip, a Defense of 100 turns 10 damage into 10 × 100 / 200 =
        /// 5. This class stores the value and does not apply the formula itself.
        /// </summary>
        [Tooltip("Defesa base. Fórmula: Dano * (100 / (100 + Defesa))")]
        public float Defense;

        // ═══════════════════════════════════════════════════════════════
        // RANGED COMBAT
        // ═══════════════════════════════════════════════════════════════

        [Header("Ranged Combat")]
        public bool IsRanged;
        public GameObject ProjectilePrefab;

        // ═══════════════════════════════════════════════════════════════
        // ABILITIES & SPECIAL RULES
        // ═══════════════════════════════════════════════════════════════

        [Header("Abilities")]
        public AbilitySO SpecialAbility;
        public float KnockbackResistance;

        // ═══════════════════════════════════════════════════════════════
        // ECONOMY & LOOT
        // ═══════════════════════════════════════════════════════════════

        [Header("Economy & Loot")]
        public int GoldDrop = 2;

        /// <summary>
        /// HideInInspector hides these public fields from the Inspector, but Unity still serializes
        /// them with the asset. The defaults 1 and 10 apply unless code sets other values.
        /// </summary>
        [HideInInspector] public int MinRoundAppearance = 1;
        [HideInInspector] public int ThreatCost = 10;

        // ═══════════════════════════════════════════════════════════════
        // SHOP COST — Auto-calculated from EvolutionStage
        // ═══════════════════════════════════════════════════════════════

        public int ShopCost => CalculateShopCost();

        /// <summary>
        /// This is recomputed on every read of ShopCost, so changing EvolutionStage changes the
        /// price at once. For example, Adult gives 32. Any stage outside the five listed arms falls
        /// to the default of 2, which is below even a Baby's 3.
        /// </summary>
        private int CalculateShopCost()
        {
            // Baby=3, Child=12, Adult=32, Ultimate=70, Mega=200
            return EvolutionStage switch
            {
                EvolutionStage.Baby => 3,
                EvolutionStage.Child => 12,
                EvolutionStage.Adult => 32,
                EvolutionStage.Ultimate => 70,
                EvolutionStage.Mega => 200,
                _ => 2
            };
        }
    }
}
