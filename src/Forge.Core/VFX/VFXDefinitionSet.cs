using UnityEngine;

namespace Forge.Core.VFX
{
    /// <summary>
    /// Um set compacto com todos os VFX de uma habilidade.
    /// Cria um asset por skill e liga os IDs de cada tipo.
    /// </summary>
    [CreateAssetMenu(menuName = "Forge/VFX/VFX Definition Set")]
    public class VFXDefinitionSet : ScriptableObject
    {
        /// <summary>
        /// VFXLibrary indexes sets by this value. An empty AbilityId is skipped, and a duplicate
        /// replaces an earlier set in the list.
        /// </summary>
        [Tooltip("Deve ser igual ao ability.name no projeto (ex: 'Ability_Aquarat_GotaGelada')")]
        public string AbilityId;

        public VFXDefinition CastVFX;

        public VFXDefinition ImpactVFX;

        public VFXDefinition AOEVFX;

        public VFXDefinition BeamVFX;

        public VFXDefinition ConeVFX;

        public VFXDefinition ZoneVFX;

        public VFXDefinition ProjectileVFX;

        public VFXDefinition DashVFX;

        public VFXDefinition StatusAuraVFX;
    }
}
