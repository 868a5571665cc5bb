/*
 * Holds presentation data for each combat role (icon, theme color and localization keys) in a
 * ScriptableObject reached through a lazily resolved static instance. The Instance getter first
 * tries an asset named CombatRoleDatabase in Resources, then the first such asset anywhere under
 * Resources, and finally an in-memory instance seeded with four default roles. Lookups go through
 * a dictionary built on first use from the Roles list. A role missing from that list falls back to
 * a fixed color, an English name or a synthesized entry. Names and descriptions come from
 * LocalizationManager, using keys built from the enum name.
 */
using UnityEngine;
using System.Collections.Generic;
using Forge.Core.Enums;

namespace Forge.Core.Data
{
    [CreateAssetMenu(fileName = "CombatRoleDatabase", menuName = "Forge/Combat/Combat Role Database")]
    public class CombatRoleDatabaseSO : ScriptableObject
    {
        /// <summary>
        /// Resolved again only while it compares equal to null, so under Unity's null semantics a
        /// destroyed object triggers a fresh lookup.
        /// </summary>
        private static CombatRoleDatabaseSO _instance;
        public static CombatRoleDatabaseSO Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = Resources.Load<CombatRoleDatabaseSO>("CombatRoleDatabase");
                    if (_instance == null)
                    {
                        // Tenta achar em qualquer Resource folder
                        var all = Resources.LoadAll<CombatRoleDatabaseSO>("");
                        if (all != null && all.Length > 0)
                        {
                            // When several assets exist, the first element that LoadAll returns
                            // wins.
                            _instance = all[0];
                        }
                    }

                    if (_instance == null)
                    {
                        // CreateInstance does not save this object as an asset, so its defaults
                        // exist only for the current session.
                        _instance = ScriptableObject.CreateInstance<CombatRoleDatabaseSO>();
                        _instance.InitializeDefaultFallback();
                    }
                }
                return _instance;
            }
        }

        [System.Serializable]
        public struct RoleEntry
        {
            public CombatRole Role;
            public Sprite Icon;
            public Color ThemeColor;
            public string LocalizationKey;
            public string DescriptionLocalizationKey;
        }

        [Header("═══ ROLES DEFINITION ═══")]
        public List<RoleEntry> Roles = new List<RoleEntry>();

        private Dictionary<CombatRole, RoleEntry> _cache;

        private void BuildCache()
        {
            // The dictionary is built once, so edits to Roles after the first lookup do not reach
            // it.
            if (_cache != null) return;

            _cache = new Dictionary<CombatRole, RoleEntry>();
            if (Roles != null)
            {
                foreach (var entry in Roles)
                {
                    // The indexer overwrites instead of throwing, so a duplicated role keeps its
                    // last entry in list order.
                    _cache[entry.Role] = entry;
                }
            }
        }

        public Sprite GetIcon(CombatRole role)
        {
            BuildCache();
            if (_cache != null && _cache.TryGetValue(role, out var entry))
            {
                return entry.Icon;
            }
            return null;
        }

        public Color GetColor(CombatRole role)
        {
            BuildCache();
            if (_cache != null && _cache.TryGetValue(role, out var entry))
            {
                return entry.ThemeColor;
            }

            // Fallbacks fixos
            switch (role)
            {
                // Reached only when the role has no entry. These values match the defaults in
                // InitializeDefaultFallback, and any other role gets white.
                case CombatRole.Frontline: return new Color(0.95f, 0.65f, 0.2f);
                case CombatRole.Midline: return new Color(0.35f, 0.75f, 0.95f);
                case CombatRole.Backline: return new Color(0.45f, 0.85f, 0.45f);
                case CombatRole.Assassin: return new Color(0.9f, 0.25f, 0.45f);
                default: return Color.white;
            }
        }

        public string GetLocalizedName(CombatRole role)
        {
            // The key comes from the enum name and not from the Roles list; for example,
            // CombatRole.Frontline gives role_frontline.
            string key = $"role_{role.ToString().ToLower()}";
            // Both a live manager and an existing key are required. Otherwise the English fallback
            // below is used, and a role outside the four listed returns its enum name.
            if (Localization.LocalizationManager.Instance != null && Localization.LocalizationManager.Instance.HasKey(key))
            {
                return Localization.LocalizationManager.Instance.Get(key);
            }

            // Fallback hardcoded
            return role switch
            {
                CombatRole.Frontline => "Frontline", 
                CombatRole.Midline => "Midline",
                CombatRole.Backline => "Backline", 
                CombatRole.Assassin => "Assassin",
                _ => role.ToString()
            };
        }

        public string GetLocalizedDescription(CombatRole role)
        {
            string key = $"role_{role.ToString().ToLower()}_desc";
            if (Localization.LocalizationManager.Instance != null && Localization.LocalizationManager.Instance.HasKey(key))
            {
                return Localization.LocalizationManager.Instance.Get(key);
            }
            // There is no hardcoded description, so a missing manager or key yields an empty
            // string.
            return string.Empty;
        }

        public RoleEntry GetEntry(CombatRole role)
        {
            BuildCache();
            if (_cache != null && _cache.TryGetValue(role, out var entry))
            {
                return entry;
            }

            // Synthesized entry for an unlisted role: no icon, the fallback color from GetColor,
            // and the same role_<name> key pattern the name and description lookups use.
            return new RoleEntry
            {
                Role = role,
                Icon = null,
                ThemeColor = GetColor(role),
                LocalizationKey = $"role_{role.ToString().ToLower()}",
                DescriptionLocalizationKey = $"role_{role.ToString().ToLower()}_desc"
            };
        }

        private void InitializeDefaultFallback()
        {
            Roles = new List<RoleEntry>
            {
                new RoleEntry { Role = CombatRole.Frontline, Icon = null, ThemeColor = new Color(0.95f, 0.65f, 0.2f), LocalizationKey = "role_frontline", DescriptionLocalizationKey = "role_frontline_desc" },
                new RoleEntry { Role = CombatRole.Midline, Icon = null, ThemeColor = new Color(0.35f, 0.75f, 0.95f), LocalizationKey = "role_midline", DescriptionLocalizationKey = "role_midline_desc" },
                new RoleEntry { Role = CombatRole.Backline, Icon = null, ThemeColor = new Color(0.45f, 0.85f, 0.45f), LocalizationKey = "role_backline", DescriptionLocalizationKey = "role_backline_desc" },
                new RoleEntry { Role = CombatRole.Assassin, Icon = null, ThemeColor = new Color(0.9f, 0.25f, 0.45f), LocalizationKey = "role_assassin", DescriptionLocalizationKey = "role_assassin_desc" }
            };
            // On a freshly created instance _cache is still null, so this builds it from the four
            // defaults.
            BuildCache();
        }
    }
}
