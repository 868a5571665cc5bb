/*
 * Holds a serialized list of projectile presets in a ScriptableObject asset and answers lookups on
 * it by ID, category, element and projectile type. Each query scans the list in its stored order
 * and returns a new list, so callers can change a result without touching the library. AddTemplate
 * refuses a template whose ID is already present, while RemoveTemplate drops every entry with the
 * given ID. GenerateDefaultTemplates is run from the inspector context menu; it wipes the list and
 * refills it with the twelve presets that CreateDefaultTemplates builds.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Forge.Core.Abilities;
using Forge.Core.Enums;

namespace Forge.Core.Abilities.Projectiles
{
    /// <summary>
    /// Library of pre-configured projectile templates for ability creation.
    /// Contains common FC projectile presets (arrows, bolts, orbs, missiles, etc.)
    /// </summary>
    [CreateAssetMenu(menuName = "Forge/Projectiles/Template Library")]
    public class ProjectileTemplateLibrary : ScriptableObject
    {
        /// <summary>
        /// Serialized so the asset keeps its templates between sessions. Every query and edit in
        /// this class works on this one list, and its order is the order in which results come
        /// back.
        /// </summary>
        [SerializeField]
        private List<ProjectileTemplate> _templates = new List<ProjectileTemplate>();

        /// <summary>
        /// All available templates.
        /// </summary>
        public IReadOnlyList<ProjectileTemplate> Templates => _templates;

        /// <summary>
        /// Get a template by ID.
        /// </summary>
        public ProjectileTemplate GetTemplate(string templateId)
        {
            // List.Find stops at the first template whose ID equals templateId, using ordinal,
            // case-sensitive string equality. With no match it returns the default value for
            // ProjectileTemplate. If the list was edited by hand to hold two entries with one ID,
            // only the earlier entry can be reached here.
            return _templates.Find(t => t.TemplateId == templateId);
        }

        /// <summary>
        /// Get templates by category.
        /// </summary>
        public List<ProjectileTemplate> GetTemplatesByCategory(string category)
        {
            // Returns a fresh list, which is empty when nothing matches. The match is exact, so
            // "bolt" does not find the "Bolt" defaults.
            return _templates.Where(t => t.Category == category).ToList();
        }

        /// <summary>
        /// Get templates by element type.
        /// </summary>
        public List<ProjectileTemplate> GetTemplatesByElement(ElementType element)
        {
            // After GenerateDefaultTemplates, ElementType.Fire returns bolt_fire, orb_explosive
            // and missile_homing, in that order, because Where keeps the list order.
            return _templates.Where(t => t.SuggestedElement == element).ToList();
        }

        /// <summary>
        /// Get templates by projectile type.
        /// </summary>
        public List<ProjectileTemplate> GetTemplatesByType(ProjectileType type)
        {
            // Type and Category are separate fields. In the defaults they line up, with five
            // templates that are Bolt under both, but a hand-made template can set one without the
            // other.
            return _templates.Where(t => t.Type == type).ToList();
        }

        /// <summary>
        /// Get all unique categories.
        /// </summary>
        public List<string> GetAllCategories()
        {
            // For the defaults this yields six names: Arrow, Bolt, Orb, Missile, Bullet and Wave.
            // Distinct uses default string equality, so names that differ only in case both
            // appear, and a template with a null Category adds a null entry.
            return _templates.Select(t => t.Category).Distinct().ToList();
        }

        /// <summary>
        /// Add a template to the library.
        /// </summary>
        public void AddTemplate(ProjectileTemplate template)
        {
            // A null input, or any template whose ID is already present, is ignored without a
            // message, so the caller can't tell a skipped add from a done one. The Any check scans
            // the whole list on each call.
            if (template != null && !_templates.Any(t => t.TemplateId == template.TemplateId))
            {
                // Appended at the end, so the new template comes last in every query result.
                _templates.Add(template);
            }
        }

        /// <summary>
        /// Remove a template from the library.
        /// </summary>
        public void RemoveTemplate(string templateId)
        {
            // RemoveAll deletes every entry with that ID, not only the first, and does nothing
            // when none match.
            _templates.RemoveAll(t => t.TemplateId == templateId);
        }

        /// <summary>
        /// Generate all default FC projectile templates.
        /// </summary>
        [ContextMenu("Generate Default Templates")]
        public void GenerateDefaultTemplates()
        {
            // Clearing first means any template added by hand or through AddTemplate is lost. The
            // library then ends with exactly the default set rather than duplicates of it.
            _templates.Clear();
            // CreateDefaultTemplates builds new objects on each call, so regenerating never leaves
            // this list holding entries from an earlier run.
            _templates.AddRange(CreateDefaultTemplates());
            // The color tag is Unity console rich text. With the current default set the logged
            // count is 12.
            UnityEngine.Debug.Log($"<color=green>[ProjectileLibrary] Generated {_templates.Count} default templates</color>");
        }

        /// <summary>
        /// Create all default FC projectile templates.
        /// </summary>
        private List<ProjectileTemplate> CreateDefaultTemplates()
        {
            // Any field left out of an initializer below keeps whatever ProjectileTemplate
            // declares as its default. For example, arrow_piercing sets no MaxLifetime of its own,
            // while arrow_basic sets 5. Every TemplateId in this set is distinct, which
            // GetTemplate needs in order to reach each preset.
            var templates = new List<ProjectileTemplate>();

            // ========== ARROW TEMPLATES ==========
            templates.Add(new ProjectileTemplate
            {
                TemplateId = "arrow_basic",
                TemplateName = "Basic Arrow",
                Category = "Arrow",
                Description = "A simple arrow projectile for archers",
                Type = ProjectileType.Arrow,
                SuggestedElement = ElementType.None,
                DefaultSpeed = 20f,
                IsHoming = true,
                HomingStrength = 8f,
                RotationSpeed = 20f,
                HasGravity = false,
                HitDistance = 0.5f,
                MaxLifetime = 5f,
                CanPierce = false,
                ModelType = ProjectileModelType.Capsule,
                ModelScale = new Vector3(0.05f, 0.15f, 0.05f),
                UseElementColor = true,
                EmissionIntensity = 0.5f,
                HasTrail = true,
                TrailTime = 0.15f,
                TrailStartWidth = 0.03f,
                TrailEndWidth = 0f,
                HasParticles = false,
                HasLight = false,
                ScreenShakeIntensity = 0.05f
            });

            // Pierces up to MaxPierceTargets 3 and turns homing off, unlike arrow_basic. It is
            // also the only arrow template with particles and a light.
            templates.Add(new ProjectileTemplate
            {
                TemplateId = "arrow_piercing",
                TemplateName = "Piercing Arrow",
                Category = "Arrow",
                Description = "An arrow that pierces through multiple enemies",
                Type = ProjectileType.Arrow,
                SuggestedElement = ElementType.Metal,
                DefaultSpeed = 25f,
                IsHoming = false,
                RotationSpeed = 25f,
                HitDistance = 0.5f,
                CanPierce = true,
                MaxPierceTargets = 3,
                ModelType = ProjectileModelType.Capsule,
                ModelScale = new Vector3(0.06f, 0.2f, 0.06f),
                UseElementColor = true,
                EmissionIntensity = 1f,
                HasTrail = true,
                TrailTime = 0.25f,
                TrailStartWidth = 0.05f,
                TrailEndWidth = 0.02f,
                HasParticles = true,
                ParticleEmissionRate = 15f,
                ParticleLifetime = 0.2f,
                ParticleSize = 0.05f,
                HasLight = true,
                LightIntensity = 0.5f,
                LightRange = 1.5f,
                ScreenShakeIntensity = 0.1f
            });

            // ========== BOLT TEMPLATES ==========
            templates.Add(new ProjectileTemplate
            {
                TemplateId = "bolt_fire",
                TemplateName = "Fire Bolt",
                Category = "Bolt",
                Description = "A blazing bolt of fire",
                Type = ProjectileType.Bolt,
                SuggestedElement = ElementType.Fire,
                DefaultSpeed = 15f,
                IsHoming = true,
                HomingStrength = 10f,
                RotationSpeed = 10f,
                HitDistance = 0.7f,
                ModelType = ProjectileModelType.Sphere,
                ModelScale = Vector3.one * 0.25f,
                UseElementColor = true,
                EmissionIntensity = 2f,
                HasTrail = true,
                TrailTime = 0.35f,
                TrailStartWidth = 0.2f,
                TrailEndWidth = 0.05f,
                HasParticles = true,
                ParticleEmissionRate = 40f,
                ParticleLifetime = 0.4f,
                ParticleSize = 0.15f,
                ParticleSpeed = 2f,
                ParticleShape = ParticleSystemShapeType.Cone,
                ParticleShapeRadius = 0.1f,
                HasLight = true,
                LightIntensity = 1.5f,
                LightRange = 3f,
                LightFlicker = true,
                FlickerSpeed = 15f,
                ScreenShakeIntensity = 0.15f
            });

            // Homes hardest among the bolts, with HomingStrength 12 against 10 for fire and wood
            // and 6 for earth. Apart from earth, it has the lowest RotationSpeed of the bolts at
            // 8.
            templates.Add(new ProjectileTemplate
            {
                TemplateId = "bolt_water",
                TemplateName = "Water Bolt",
                Category = "Bolt",
                Description = "A flowing bolt of water",
                Type = ProjectileType.Bolt,
                SuggestedElement = ElementType.Water,
                DefaultSpeed = 18f,
                IsHoming = true,
                HomingStrength = 12f,
                RotationSpeed = 8f,
                HitDistance = 0.6f,
                ModelType = ProjectileModelType.Sphere,
                ModelScale = Vector3.one * 0.2f,
                UseElementColor = true,
                EmissionIntensity = 1.5f,
                HasTrail = true,
                TrailTime = 0.4f,
                TrailStartWidth = 0.15f,
                TrailEndWidth = 0.03f,
                HasParticles = true,
                ParticleEmissionRate = 30f,
                ParticleLifetime = 0.5f,
                ParticleSize = 0.1f,
                ParticleSpeed = 1f,
                ParticleShape = ParticleSystemShapeType.Sphere,
                ParticleShapeRadius = 0.15f,
                HasLight = true,
                LightIntensity = 1f,
                LightRange = 2.5f,
                ScreenShakeIntensity = 0.1f
            });

            // The only default that sets HasGravity true, with GravityStrength 0.5, and the only
            // one using the Cube model. It is also the slowest bolt, at DefaultSpeed 12 against 15
            // to 30 for the others.
            templates.Add(new ProjectileTemplate
            {
                TemplateId = "bolt_earth",
                TemplateName = "Earth Bolt",
                Category = "Bolt",
                Description = "A solid bolt of earth energy",
                Type = ProjectileType.Bolt,
                SuggestedElement = ElementType.Earth,
                DefaultSpeed = 12f,
                IsHoming = true,
                HomingStrength = 6f,
                RotationSpeed = 5f,
                HasGravity = true,
                GravityStrength = 0.5f,
                HitDistance = 0.8f,
                ModelType = ProjectileModelType.Cube,
                ModelScale = Vector3.one * 0.25f,
                UseElementColor = true,
                EmissionIntensity = 1f,
                HasTrail = true,
                TrailTime = 0.25f,
                TrailStartWidth = 0.15f,
                TrailEndWidth = 0.05f,
                HasParticles = true,
                ParticleEmissionRate = 20f,
                ParticleLifetime = 0.6f,
                ParticleSize = 0.12f,
                ParticleSpeed = 0.5f,
                HasLight = true,
                LightIntensity = 0.8f,
                LightRange = 2f,
                ScreenShakeIntensity = 0.2f
            });

            // The fastest bolt, at DefaultSpeed 30, and the only bolt with IsHoming false. Its
            // TrailTime of 0.1 is the shortest among the bolts, and its TrailEndWidth of 0 makes
            // the trail end at zero width.
            templates.Add(new ProjectileTemplate
            {
                TemplateId = "bolt_metal",
                TemplateName = "Metal Bolt",
                Category = "Bolt",
                Description = "A sharp metallic bolt",
                Type = ProjectileType.Bolt,
                SuggestedElement = ElementType.Metal,
                DefaultSpeed = 30f,
                IsHoming = false,
                RotationSpeed = 30f,
                HitDistance = 0.5f,
                ModelType = ProjectileModelType.Capsule,
                ModelScale = new Vector3(0.08f, 0.2f, 0.08f),
                UseElementColor = true,
                EmissionIntensity = 1.5f,
                HasTrail = true,
                TrailTime = 0.1f,
                TrailStartWidth = 0.08f,
                TrailEndWidth = 0f,
                HasParticles = true,
                ParticleEmissionRate = 50f,
                ParticleLifetime = 0.15f,
                ParticleSize = 0.05f,
                ParticleSpeed = 3f,
                HasLight = true,
                LightIntensity = 1.2f,
                LightRange = 2f,
                LightFlicker = true,
                FlickerSpeed = 20f,
                ScreenShakeIntensity = 0.15f
            });

            // The TemplateId says wood while the TemplateName reads Nature Bolt. GetTemplate and
            // GetTemplatesByElement match on the ID and on ElementType.Wood, never on the name.
            templates.Add(new ProjectileTemplate
            {
                TemplateId = "bolt_wood",
                TemplateName = "Nature Bolt",
                Category = "Bolt",
                Description = "A bolt of natural energy",
                Type = ProjectileType.Bolt,
                SuggestedElement = ElementType.Wood,
                DefaultSpeed = 16f,
                IsHoming = true,
                HomingStrength = 10f,
                RotationSpeed = 12f,
                HitDistance = 0.6f,
                ModelType = ProjectileModelType.Sphere,
                ModelScale = Vector3.one * 0.2f,
                UseElementColor = true,
                EmissionIntensity = 1.2f,
                HasTrail = true,
                TrailTime = 0.3f,
                TrailStartWidth = 0.12f,
                TrailEndWidth = 0.02f,
                HasParticles = true,
                ParticleEmissionRate = 25f,
                ParticleLifetime = 0.6f,
                ParticleSize = 0.08f,
                ParticleSpeed = 1.5f,
                HasLight = true,
                LightIntensity = 0.8f,
                LightRange = 2f,
                ScreenShakeIntensity = 0.08f
            });

            // ========== ORB TEMPLATES ==========
            templates.Add(new ProjectileTemplate
            {
                TemplateId = "orb_magic",
                TemplateName = "Magic Orb",
                Category = "Orb",
                Description = "A slow-moving magical orb",
                Type = ProjectileType.Orb,
                SuggestedElement = ElementType.None,
                DefaultSpeed = 8f,
                IsHoming = true,
                HomingStrength = 15f,
                RotationSpeed = 5f,
                HitDistance = 0.8f,
                ModelType = ProjectileModelType.Sphere,
                ModelScale = Vector3.one * 0.4f,
                UseElementColor = true,
                EmissionIntensity = 2f,
                HasTrail = true,
                TrailTime = 0.5f,
                TrailStartWidth = 0.3f,
                TrailEndWidth = 0.1f,
                HasParticles = true,
                ParticleEmissionRate = 35f,
                ParticleLifetime = 0.8f,
                ParticleSize = 0.15f,
                ParticleSpeed = 0.5f,
                ParticleShape = ParticleSystemShapeType.Sphere,
                ParticleShapeRadius = 0.3f,
                HasLight = true,
                LightIntensity = 2f,
                LightRange = 4f,
                ScreenShakeIntensity = 0.1f
            });

            // Sets ExplodesOnImpact with ExplosionRadius 3, the largest radius in the set, against
            // 2.5 on missile_homing. Its ScreenShakeIntensity of 0.4 is the highest of all twelve
            // presets.
            templates.Add(new ProjectileTemplate
            {
                TemplateId = "orb_explosive",
                TemplateName = "Explosive Orb",
                Category = "Orb",
                Description = "An orb that explodes on impact",
                Type = ProjectileType.Orb,
                SuggestedElement = ElementType.Fire,
                DefaultSpeed = 10f,
                IsHoming = true,
                HomingStrength = 8f,
                RotationSpeed = 3f,
                HitDistance = 0.9f,
                ModelType = ProjectileModelType.Sphere,
                ModelScale = Vector3.one * 0.35f,
                UseElementColor = true,
                EmissionIntensity = 2.5f,
                HasTrail = true,
                TrailTime = 0.4f,
                TrailStartWidth = 0.25f,
                TrailEndWidth = 0.08f,
                HasParticles = true,
                ParticleEmissionRate = 50f,
                ParticleLifetime = 0.5f,
                ParticleSize = 0.12f,
                ParticleSpeed = 2f,
                HasLight = true,
                LightIntensity = 2f,
                LightRange = 4f,
                LightFlicker = true,
                FlickerSpeed = 12f,
                ExplodesOnImpact = true,
                ExplosionRadius = 3f,
                ScreenShakeIntensity = 0.4f
            });

            // ========== MISSILE TEMPLATES ==========
            templates.Add(new ProjectileTemplate
            {
                TemplateId = "missile_homing",
                TemplateName = "Homing Missile",
                Category = "Missile",
                Description = "A missile that aggressively tracks its target",
                Type = ProjectileType.Missile,
                SuggestedElement = ElementType.Fire,
                DefaultSpeed = 12f,
                IsHoming = true,
                HomingStrength = 18f,
                RotationSpeed = 15f,
                HitDistance = 0.7f,
                ModelType = ProjectileModelType.Capsule,
                ModelScale = new Vector3(0.1f, 0.25f, 0.1f),
                UseElementColor = true,
                EmissionIntensity = 1.5f,
                HasTrail = true,
                TrailTime = 0.6f,
                TrailStartWidth = 0.15f,
                TrailEndWidth = 0.03f,
                HasParticles = true,
                ParticleEmissionRate = 60f,
                ParticleLifetime = 0.3f,
                ParticleSize = 0.1f,
                ParticleSpeed = 3f,
                ParticleShape = ParticleSystemShapeType.Cone,
                ParticleShapeRadius = 0.05f,
                HasLight = true,
                LightIntensity = 1.5f,
                LightRange = 3f,
                LightFlicker = true,
                FlickerSpeed = 20f,
                ExplodesOnImpact = true,
                ExplosionRadius = 2.5f,
                ScreenShakeIntensity = 0.35f
            });

            // ========== BULLET TEMPLATES ==========
            templates.Add(new ProjectileTemplate
            {
                TemplateId = "bullet_basic",
                TemplateName = "Basic Bullet",
                Category = "Bullet",
                Description = "A fast, simple bullet",
                Type = ProjectileType.Bullet,
                SuggestedElement = ElementType.Metal,
                DefaultSpeed = 40f,
                IsHoming = false,
                RotationSpeed = 0f,
                HitDistance = 0.4f,
                ModelType = ProjectileModelType.Sphere,
                ModelScale = Vector3.one * 0.08f,
                UseElementColor = true,
                EmissionIntensity = 1f,
                HasTrail = true,
                TrailTime = 0.08f,
                TrailStartWidth = 0.04f,
                TrailEndWidth = 0f,
                HasParticles = false,
                HasLight = false,
                ScreenShakeIntensity = 0.03f
            });

            // ========== WAVE TEMPLATES ==========
            templates.Add(new ProjectileTemplate
            {
                TemplateId = "wave_energy",
                TemplateName = "Energy Wave",
                Category = "Wave",
                Description = "A wide energy wave",
                Type = ProjectileType.Wave,
                SuggestedElement = ElementType.None,
                DefaultSpeed = 10f,
                IsHoming = false,
                RotationSpeed = 0f,
                HitDistance = 1.5f,
                CanPierce = true,
                MaxPierceTargets = 10,
                ModelType = ProjectileModelType.Quad,
                ModelScale = new Vector3(2f, 0.5f, 0.1f),
                UseElementColor = true,
                EmissionIntensity = 2f,
                HasTrail = true,
                TrailTime = 0.3f,
                TrailStartWidth = 2f,
                TrailEndWidth = 0.5f,
                HasParticles = true,
                ParticleEmissionRate = 80f,
                ParticleLifetime = 0.4f,
                ParticleSize = 0.2f,
                ParticleSpeed = 1f,
                ParticleShape = ParticleSystemShapeType.Box,
                HasLight = true,
                LightIntensity = 1.5f,
                LightRange = 5f,
                ScreenShakeIntensity = 0.2f
            });

            // Returned in declaration order. That order becomes the library's order, and so the
            // order of every query result after GenerateDefaultTemplates.
            return templates;
        }
    }
}
