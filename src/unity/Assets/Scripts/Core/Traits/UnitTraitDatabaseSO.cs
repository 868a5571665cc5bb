/*
 * Holds the game's trait catalogue, birth-roll weights and inheritance chances as one shared
 * ScriptableObject. Instance is resolved lazily, and SetInstance can swap it. BuildCache turns the
 * trait list into a case-insensitive Id lookup and sums the birth weights. RollBirthTrait then
 * walks the same source with the same filters to pick a trait by weight. GetInheritChance maps a
 * trait's quality and rarity to one of the configured probabilities. When no asset can be loaded,
 * an in-memory set of seven traits is built so lookups and rolls still return something.
 */
using UnityEngine;
using System.Collections.Generic;
using Forge.Core.Enums;

namespace Forge.Core.Traits
{
    [CreateAssetMenu(fileName = "UnitTraitDatabase", menuName = "Forge/Traits/Unit Trait Database")]
    public class UnitTraitDatabaseSO : ScriptableObject
    {
        private static UnitTraitDatabaseSO _instance;
        /// <summary>
        /// Resolves in three steps: the asset at Resources/Traits/UnitTraitDatabase, then any
        /// database under any Resources folder, then an in-memory fallback. Unity's overloaded null
        /// check also treats a destroyed instance as missing, so the next access resolves again.
        /// </summary>
        public static UnitTraitDatabaseSO Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = Resources.Load<UnitTraitDatabaseSO>("Traits/UnitTraitDatabase");
                    
                    if (_instance == null)
                    {
                        // Taking the first result means that, with several databases present, the
                        // choice depends on the order LoadAll returns them.
                        var all = Resources.LoadAll<UnitTraitDatabaseSO>("");
                        if (all != null && all.Length > 0)
                            _instance = all[0];
                    }

                    if (_instance == null)
                    {
                        // CreateInstance already triggers OnEnable on an empty list, so the
                        // fallback data needs its own BuildCache at the end of
                        // InitializeFallbackTraits.
                        _instance = ScriptableObject.CreateInstance<UnitTraitDatabaseSO>();
                        _instance.InitializeFallbackTraits();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// A null argument leaves the current instance untouched. The cache is rebuilt so edits
        /// made since the asset's OnEnable are reflected in lookups and roll totals.
        /// </summary>
        public static void SetInstance(UnitTraitDatabaseSO database)
        {
            if (database != null)
            {
                _instance = database;
                _instance.BuildCache();
            }
        }

        [Header("All Registered Traits")]
        [Tooltip("Lista principal de todas as Traits disponíveis no jogo.")]
        [SerializeField] private List<UnitTraitSO> _allTraits = new List<UnitTraitSO>();

        [Header("Capacity Settings")]
        [Tooltip("Quantidade máxima de Traits que uma unidade pode possuir (padrão: 4).")]
        [Range(1, 10)]
        [SerializeField] private int _maxTraitsPerUnit = 4;

        [Header("Birth Roll Weights (Opcional - Customizar probabilidades)")]
        [Tooltip("Pesos manuais de sorteio no nascimento. Se vazio, o banco calcula pesos automáticos com base na raridade de cada Trait.")]
        [SerializeField] private List<TraitDropWeight> _birthWeights = new List<TraitDropWeight>();

        [Header("Inheritance Settings (Gene Dominance & Recessiveness)")]
        [Tooltip("Taxa base de transmissão quando a candidata não se enquadra nas regras específicas.")]
        [Range(0f, 1f)]
        [SerializeField] private float _mergeInheritChance = 0.65f;

        [Tooltip("Chance de herança para traits Lendárias (Super Dominantes).")]
        [Range(0f, 1f)]
        [SerializeField] private float _legendaryInheritChance = 0.85f;

        [Tooltip("Chance de herança para traits Épicas (Dominantes).")]
        [Range(0f, 1f)]
        [SerializeField] private float _epicInheritChance = 0.80f;

        [Tooltip("Chance de herança para traits Raras (Dominantes).")]
        [Range(0f, 1f)]
        [SerializeField] private float _rareInheritChance = 0.70f;

        [Tooltip("Chance de herança para traits Incomuns Positivas.")]
        [Range(0f, 1f)]
        [SerializeField] private float _uncommonInheritChance = 0.55f;

        [Tooltip("Chance de herança para traits Comuns Positivas.")]
        [Range(0f, 1f)]
        [SerializeField] private float _commonInheritChance = 0.45f;

        [Tooltip("Chance de herança para traits Mistas com trade-off (ex: Berserker, Colossus).")]
        [Range(0f, 1f)]
        [SerializeField] private float _mixedInheritChance = 0.40f;

        [Tooltip("Chance de herança para traits Negativas/Ruins (Altamente Recessivas - evita 'sujar' o monstro).")]
        [Range(0f, 1f)]
        [SerializeField] private float _negativeInheritChance = 0.12f;

        [Tooltip("Chance base de uma carta comprada da loja sem histórico transferir genética no merge (evita 100% de garantia ao absorver cartas).")]
        [Range(0f, 1f)]
        [SerializeField] private float _cardMergeInheritChance = 0.50f;

        [Tooltip("Chance de despertar genético (mutação benéfica) quando a unidade sacrificada possui apenas trait Normal/Neutra.")]
        [Range(0f, 1f)]
        [SerializeField] private float _mutationChanceOnNeutralMerge = 0.20f;

        /// <summary>
        /// The Range attribute only constrains the inspector, so a zero or negative value set
        /// another way falls back to 4.
        /// </summary>
        public int MaxTraitsPerUnit => _maxTraitsPerUnit > 0 ? _maxTraitsPerUnit : 4;
        public float MergeInheritChance => _mergeInheritChance;
        public float LegendaryInheritChance => _legendaryInheritChance;
        public float EpicInheritChance => _epicInheritChance;
        public float RareInheritChance => _rareInheritChance;
        public float UncommonInheritChance => _uncommonInheritChance;
        public float CommonInheritChance => _commonInheritChance;
        public float MixedInheritChance => _mixedInheritChance;
        public float NegativeInheritChance => _negativeInheritChance;
        public float CardMergeInheritChance => _cardMergeInheritChance;
        public float MutationChanceOnNeutralMerge => _mutationChanceOnNeutralMerge;

        public IReadOnlyList<UnitTraitSO> AllTraits => _allTraits;

        /// <summary>
        /// Checks run in a fixed order, and quality outranks rarity. A Negative Legendary trait
        /// gets 0.12, not 0.85, and a Mixed Uncommon one gets 0.40. Neutral or "normal" traits
        /// return 0, so they are never passed on. Any rarity outside the five listed gets the
        /// general merge chance.
        /// </summary>
        public float GetInheritChance(UnitTraitSO trait)
        {
            if (trait == null) return 0f;

            if (trait.Quality == TraitQuality.Negative) return _negativeInheritChance;
            if (trait.Quality == TraitQuality.Mixed) return _mixedInheritChance;

            // Traits neutras ou do tipo "Normal" não representam genética
            if (trait.Quality == TraitQuality.Neutral || trait.TraitId.Equals("normal", System.StringComparison.OrdinalIgnoreCase))
                return 0f;

            // Traits Positivas/Especiais baseadas em raridade e dominância de genes
            switch (trait.Rarity)
            {
                case TraitRarity.Legendary: return _legendaryInheritChance;
                case TraitRarity.Epic: return _epicInheritChance;
                case TraitRarity.Rare: return _rareInheritChance;
                case TraitRarity.Uncommon: return _uncommonInheritChance;
                case TraitRarity.Common: return _commonInheritChance;
                default: return _mergeInheritChance;
            }
        }

        /// <summary>
        /// Case-insensitive Id lookup built by BuildCache. For a duplicate Id, the first trait in
        /// the list wins.
        /// </summary>
        private Dictionary<string, UnitTraitSO> _traitCache;
        /// <summary>
        /// Sum of the weights RollBirthTrait draws from, coming from either the manual list or the
        /// rarity defaults, never both.
        /// </summary>
        private int _totalBirthWeight = 0;

        private void OnEnable()
        {
            BuildCache();
        }

        /// <summary>
        /// The weight source is chosen by whether _birthWeights has any entries at all. If it has
        /// entries but none are valid, the total stays 0 and RollBirthTrait ends at the normal
        /// trait instead of using rarity defaults. For example, a list of one normal, one Rare and
        /// one Legendary trait with no manual weights totals 100 + 25 + 8 = 133.
        /// </summary>
        public void BuildCache()
        {
            _traitCache = new Dictionary<string, UnitTraitSO>(System.StringComparer.OrdinalIgnoreCase);
            _totalBirthWeight = 0;

            if (_allTraits != null)
            {
                foreach (var trait in _allTraits)
                {
                    if (trait != null && !string.IsNullOrEmpty(trait.TraitId))
                    {
                        if (!_traitCache.ContainsKey(trait.TraitId))
                        {
                            _traitCache.Add(trait.TraitId, trait);
                        }
                    }
                }
            }

            if (_birthWeights != null && _birthWeights.Count > 0)
            {
                foreach (var w in _birthWeights)
                {
                    if (w.Trait != null && w.Weight > 0)
                    {
                        _totalBirthWeight += w.Weight;
                    }
                }
            }
            else if (_allTraits != null && _allTraits.Count > 0)
            {
                foreach (var trait in _allTraits)
                {
                    if (trait == null) continue;
                    _totalBirthWeight += GetDefaultWeight(trait);
                }
            }
        }

        /// <summary>
        /// Neutral or "normal" traits weigh 100. Common traits weigh 20 when Negative and 35
        /// otherwise. Weights then fall with rarity, down to 8 for Legendary, and any other rarity
        /// gets 25. Mixed and Special qualities change nothing here.
        /// </summary>
        private static int GetDefaultWeight(UnitTraitSO trait)
        {
            if (trait == null) return 0;
            
            // Known neutral traits get the highest weight
            if (trait.Quality == TraitQuality.Neutral || trait.TraitId.Equals("normal", System.StringComparison.OrdinalIgnoreCase))
                return 100;

            // Default weights based on rarity
            switch (trait.Rarity)
            {
                case TraitRarity.Common:
                    return trait.Quality == TraitQuality.Negative ? 20 : 35;
                case TraitRarity.Uncommon:
                    return 35;
                case TraitRarity.Rare:
                    return 25;
                case TraitRarity.Epic:
                    return 15;
                case TraitRarity.Legendary:
                    return 8;
                default:
                    return 25;
            }
        }

        /// <summary>
        /// Adds an entry only for traits that have no weight entry yet, using the rarity default,
        /// and leaves existing weights as they are. Once the list is non-empty, rolls switch from
        /// default weights to this list.
        /// </summary>
        [ContextMenu("Sync Birth Weights From All Traits")]
        public void SyncBirthWeightsFromAllTraits()
        {
            if (_allTraits == null) return;

            if (_birthWeights == null)
            {
                _birthWeights = new List<TraitDropWeight>();
            }

            var existingTraits = new HashSet<UnitTraitSO>();
            foreach (var w in _birthWeights)
            {
                if (w.Trait != null) existingTraits.Add(w.Trait);
            }

            foreach (var trait in _allTraits)
            {
                if (trait == null) continue;
                if (!existingTraits.Contains(trait))
                {
                    _birthWeights.Add(new TraitDropWeight
                    {
                        Trait = trait,
                        Weight = GetDefaultWeight(trait)
                    });
                }
            }

            BuildCache();
        }

        /// <summary>
        /// Returns the normal trait for an empty or unknown Id instead of null. Ids match
        /// case-insensitively, and the cache is built on first use if OnEnable has not filled it.
        /// </summary>
        public UnitTraitSO GetTrait(string traitId)
        {
            if (string.IsNullOrEmpty(traitId)) return GetNormalTrait();
            if (_traitCache == null || _traitCache.Count == 0) BuildCache();

            if (_traitCache != null && _traitCache.TryGetValue(traitId, out var trait))
                return trait;

            return GetNormalTrait();
        }

        /// <summary>
        /// Tries the cache first, then a linear search of the list, and finally falls back to the
        /// first trait in the list. It returns null only when the list is null or empty.
        /// </summary>
        public UnitTraitSO GetNormalTrait()
        {
            if (_traitCache != null && _traitCache.TryGetValue("normal", out var normal))
                return normal;

            if (_allTraits != null && _allTraits.Count > 0)
                return _allTraits.Find(t => t != null && t.TraitId.Equals("normal", System.StringComparison.OrdinalIgnoreCase)) ?? _allTraits[0];

            return null;
        }

        /// <summary>
        /// Dev Test Flag: If true, rolls for birth will guarantee the rarest possible trait.
        /// </summary>
        public bool DevForceRarestTraits { get; set; } = false;

        /// <summary>
        /// Draws an integer in [0, total) and walks the entries, adding up weights until the draw
        /// falls below the running sum. With the fallback weights (total 90), draws 0–59 give
        /// normal, 60–67 bodybuilder, 68–75 swift, 76–83 colossus, 84–85 titan, 86–87 fire_born and
        /// 88–89 water_born.
        /// </summary>
        public UnitTraitSO RollBirthTrait()
        {
            // 0. Dev Testing: Force Rarest Trait if active
            if (DevForceRarestTraits)
            {
                // A null result, from an empty trait list, drops through to the weighted roll.
                var rarest = RollRarestTrait();
                if (rarest != null) return rarest;
            }

            if (_totalBirthWeight <= 0) BuildCache();

            if (_totalBirthWeight > 0)
            {
                int roll = Random.Range(0, _totalBirthWeight);
                int accum = 0;

                if (_birthWeights != null && _birthWeights.Count > 0)
                {
                    foreach (var w in _birthWeights)
                    {
                        // These skips mirror the filters BuildCache used when summing. If the
                        // lists change after the last BuildCache, a draw can pass every entry and
                        // end at GetNormalTrait.
                        if (w.Trait == null || w.Weight <= 0) continue;
                        accum += w.Weight;
                        if (roll < accum) return w.Trait;
                    }
                }
                else if (_allTraits != null)
                {
                    foreach (var trait in _allTraits)
                    {
                        if (trait == null) continue;
                        accum += GetDefaultWeight(trait);
                        if (roll < accum) return trait;
                    }
                }
            }

            return GetNormalTrait();
        }

        /// <summary>
        /// Rolls a trait prioritizing the highest possible rarity (Legendary -> Epic -> Rare -> Uncommon -> Common).
        /// Ignores the 'normal' trait.
        /// </summary>
        public UnitTraitSO RollRarestTrait()
        {
            if (_allTraits == null || _allTraits.Count == 0) BuildCache();
            if (_allTraits == null || _allTraits.Count == 0) return null;

            // Steps through the rarity enum's numeric values from Legendary down to Common, then
            // picks uniformly among the non-"normal" traits of the highest rarity found. With the
            // fallback data it always returns titan.
            for (int rarityInt = (int)TraitRarity.Legendary; rarityInt >= (int)TraitRarity.Common; rarityInt--)
            {
                TraitRarity targetRarity = (TraitRarity)rarityInt;
                var candidates = _allTraits.FindAll(t => t != null && t.Rarity == targetRarity && !t.TraitId.Equals("normal", System.StringComparison.OrdinalIgnoreCase));

                if (candidates.Count > 0)
                {
                    return candidates[Random.Range(0, candidates.Count)];
                }
            }

            return null;
        }

        /// <summary>
        /// Builds seven in-memory traits with manual weights summing to 90, so normal is born about
        /// two times in three (60/90). These objects are not saved as assets.
        /// </summary>
        private void InitializeFallbackTraits()
        {
            Debug.Log("[UnitTraitDatabaseSO] Inicializando banco de fallback de Traits em memória.");
            
            _allTraits = new List<UnitTraitSO>();
            _birthWeights = new List<TraitDropWeight>();

            var normalTrait = ScriptableObject.CreateInstance<UnitTraitSO>();
            normalTrait.name = "Trait_Normal";
            SetTraitData(normalTrait, "normal", "trait_normal_name", "trait_normal_desc", TraitRarity.Common, TraitQuality.Neutral, 0, 0f, 0f, 0f, 0f, 0f, 0f, ElementType.None, 0, false, Color.gray);
            _allTraits.Add(normalTrait);
            _birthWeights.Add(new TraitDropWeight { Trait = normalTrait, Weight = 60 });

            var muscularTrait = ScriptableObject.CreateInstance<UnitTraitSO>();
            muscularTrait.name = "Trait_Bodybuilder";
            SetTraitData(muscularTrait, "bodybuilder", "trait_bodybuilder_name", "", TraitRarity.Uncommon, TraitQuality.Mixed, 10, 0.10f, -0.05f, 0.0f, 0.0f, 0.0f, 0f, ElementType.None, 0, false, new Color(0.2f, 0.7f, 1.0f));
            _allTraits.Add(muscularTrait);
            _birthWeights.Add(new TraitDropWeight { Trait = muscularTrait, Weight = 8 });

            var quickTrait = ScriptableObject.CreateInstance<UnitTraitSO>();
            quickTrait.name = "Trait_Swift";
            SetTraitData(quickTrait, "swift", "trait_swift_name", "", TraitRarity.Uncommon, TraitQuality.Mixed, 10, 0f, 0.10f, 0.0f, -0.05f, 0.0f, 0f, ElementType.None, 0, false, new Color(0.3f, 0.9f, 0.4f));
            _allTraits.Add(quickTrait);
            _birthWeights.Add(new TraitDropWeight { Trait = quickTrait, Weight = 8 });

            var tankTrait = ScriptableObject.CreateInstance<UnitTraitSO>();
            tankTrait.name = "Trait_Colossus";
            SetTraitData(tankTrait, "colossus", "trait_colossus_name", "", TraitRarity.Uncommon, TraitQuality.Mixed, 10, 0f, 0f, 0.15f, 0f, -0.10f, 0f, ElementType.None, 0, false, new Color(0.6f, 0.4f, 0.2f));
            _allTraits.Add(tankTrait);
            _birthWeights.Add(new TraitDropWeight { Trait = tankTrait, Weight = 8 });

            var powerTrait = ScriptableObject.CreateInstance<UnitTraitSO>();
            powerTrait.name = "Trait_Titan";
            // Legendary and Special, and the only fallback trait that raises two stats: attack and
            // health by 0.15 each.
            SetTraitData(powerTrait, "titan", "trait_titan_name", "", TraitRarity.Legendary, TraitQuality.Special, 50, 0.15f, 0f, 0.15f, 0f, 0f, 0f, ElementType.None, 0, true, Color.yellow);
            _allTraits.Add(powerTrait);
            _birthWeights.Add(new TraitDropWeight { Trait = powerTrait, Weight = 2 });

            var fireTrait = ScriptableObject.CreateInstance<UnitTraitSO>();
            fireTrait.name = "Trait_FireBorn";
            SetTraitData(fireTrait, "fire_born", "trait_fire_born_name", "", TraitRarity.Epic, TraitQuality.Special, 40, 0f, 0f, 0f, 0f, 0f, 0f, ElementType.Fire, 3, true, new Color(1.0f, 0.4f, 0.0f));
            _allTraits.Add(fireTrait);
            _birthWeights.Add(new TraitDropWeight { Trait = fireTrait, Weight = 2 });

            var waterTrait = ScriptableObject.CreateInstance<UnitTraitSO>();
            waterTrait.name = "Trait_WaterBorn";
            SetTraitData(waterTrait, "water_born", "trait_water_born_name", "", TraitRarity.Epic, TraitQuality.Special, 40, 0f, 0f, 0f, 0f, 0f, 0f, ElementType.Water, 3, true, new Color(0.2f, 0.5f, 1.0f));
            _allTraits.Add(waterTrait);
            _birthWeights.Add(new TraitDropWeight { Trait = waterTrait, Weight = 2 });

            BuildCache();
        }

        /// <summary>
        /// Writes the private serialized fields of UnitTraitSO by name, so each field keeps the
        /// value passed in its own position. For example, bodybuilder passes 0.10 attack and −0.05
        /// attack speed. A field name that does not exist makes GetField return null, and the ?.
        /// call then skips that value silently.
        /// </summary>
        private static void SetTraitData(
            UnitTraitSO trait,
            string id,
            string nameKey,
            string descKey,
            TraitRarity rarity,
            TraitQuality quality,
            int tierScore,
            float atk,
            float aspd,
            float hp,
            float def,
            float spd,
            float crit,
            ElementType affinityElem,
            int affinityPts,
            bool rainbow,
            Color frameCol)
        {
            var type = typeof(UnitTraitSO);
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;

            type.GetField("_traitId", flags)?.SetValue(trait, id);
            type.GetField("_nameLocKey", flags)?.SetValue(trait, nameKey);
            type.GetField("_descriptionLocKey", flags)?.SetValue(trait, descKey);
            type.GetField("_rarity", flags)?.SetValue(trait, rarity);
            type.GetField("_quality", flags)?.SetValue(trait, quality);
            type.GetField("_tierScore", flags)?.SetValue(trait, tierScore);
            type.GetField("_attackBonusPercent", flags)?.SetValue(trait, atk);
            type.GetField("_attackSpeedBonusPercent", flags)?.SetValue(trait, aspd);
            type.GetField("_maxHealthBonusPercent", flags)?.SetValue(trait, hp);
            type.GetField("_defenseBonusPercent", flags)?.SetValue(trait, def);
            type.GetField("_moveSpeedBonusPercent", flags)?.SetValue(trait, spd);
            type.GetField("_critChanceBonusPercent", flags)?.SetValue(trait, crit);
            type.GetField("_affinityElement", flags)?.SetValue(trait, affinityElem);
            type.GetField("_affinityBonusPoints", flags)?.SetValue(trait, affinityPts);
            type.GetField("_hasRainbowFrame", flags)?.SetValue(trait, rainbow);
            type.GetField("_frameColor", flags)?.SetValue(trait, frameCol);
        }
    }
}
