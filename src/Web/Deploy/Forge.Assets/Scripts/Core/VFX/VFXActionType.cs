using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.VFX
{
    /// <summary>
    /// Categorias de VFX disponíveis para seleção no VFXRegistrySO.
    /// Cada VFXLibrarySO.asset segue uma dessas categorias.
    /// </summary>
    public enum VFXCategory
    {
        Cast,       // Magia no caster (ex: MagicCircle, CasterAura)
        Impact,     // Impacto no alvo principal
        AOE,        // Área de efeito
        Beam,       // Laser/feixe
        Cone,       // Cone frontal
        Zone,       // Zona persistente no chão
        Projectile, // Projétil físico (faca, raio)
        Dash,       // Avanço/dash do caster
        Aura,       // Aura persistente
        Status,     // Efeito de status (queimar, congelar)
        Summon      // Invocação
    }

    /// <summary>
    /// Ações que uma habilidade pode ter. O VFXRegistrySO recebe um desses valores
    /// e resolve qual VFXLibrarySO.asset usar.
    /// </summary>
    public enum VFXActionType
    {
        SingleDamage,   // Ataque em alvo único (flechas, lanças, sleep darts)
        AOE,            // Dano em área (meteors, fire, acid bottles)
        Cone,           // Cone frontal (dash attacks, winged stares, ultimas frontais)
        Beam,           // Laser/feixe contínuo (Gatling, fogo de canhão)
        Projectile,     // Projétil físico (faca/shuriken)
        Zone,           // Zona persistente no chão (Sulfur Pit, Anaerobic Mire)
        Dash,           // Movimento do caster (Flying Kick, Ram, Beaconing Call)
        Heal            // Cura/tangibilidade restaurada (Motion Trance)
    }

    /// <summary>
    /// Modo de escala aplicado ao VFX.
    /// </summary>
    public enum VFXScaleMode
    {
        Fixed,
        ByRange,
        ByRangeXZOnly,
        ByRangeXOnly,
        ByRangeUniform,
        ParticleLifetime
    }

    /// <summary>
    /// Variação condicional de um VFX dentro de uma VFXLibrarySO.
    /// Ex: uma habilidade tem 3 meteoros (Common/Rare/Epic) com valores diferentes
    /// de dano — cada um é uma VFXVariant com range e opcionalmente condições de estágio.
    /// </summary>
    [System.Serializable]
    public struct VFXVariant
    {
        public GameObject Prefab;
        public float MinDamage;
        public float MaxDamage;
        public bool RequiresBoss;
        public bool RequiresShiny;
        public EvolutionStage MinStage;
    }
}
