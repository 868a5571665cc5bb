/*
 * Holds an editor-filled list of id and sprite pairs for profile icons and returns the sprite of
 * the first entry whose id matches exactly, or null for an empty id or no match.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Forge.Core.Data
{
    /// <summary>
    /// Banco de dados de ícones de perfil disponíveis.
    /// </summary>
    [CreateAssetMenuAttribute(fileName = "ProfileIconDatabase", menuName = "Forge/Data/Profile Icon Database")]
    public class ProfileIconDatabaseSO : ScriptableObject
    {
        [System.Serializable]
        public class ProfileIconDef
        {
            public string Id;
            public Sprite Icon;
        }

        /// <summary>
        /// Ids are not checked for duplicates, and each lookup scans the list in order.
        /// </summary>
        public List<ProfileIconDef> Icons = new List<ProfileIconDef>();

        public Sprite GetIcon(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var icon in Icons)
            {
                if (icon.Id == id) return icon.Icon;
            }
            return null;
        }
    }
}
