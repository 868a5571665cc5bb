/*
 * Plays a flame particle effect held above a unit for a fixed time and then destroys itself.
 * Initialize must be called first: it parents the effect to the owner and sets each particle
 * system's color, reach and cone spread. Update then counts elapsed time and turns the effect
 * toward a living target other than the owner, or eases it back to the owner's facing.
 */
using UnityEngine;
using Forge.Core.Logic;

namespace Forge.Core.Abilities.VFX
{
    public class VFXFlamethrower : MonoBehaviour
    {
        private UnitEntity _owner;
        private UnitEntity _target;
        private float _duration;
        private float _elapsed;

        public void Initialize(UnitEntity owner, UnitEntity target, float duration, float angle, float range, Color elementColor)
        {
            _owner = owner;
            _target = target;
            _duration = duration;

            transform.SetParent(owner.transform);
            transform.localPosition = Vector3.up;

            var particleSystems = GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in particleSystems)
            {
                var main = ps.main;
                main.startColor = elementColor;
                
                // Only the constant start speed is read. Setting lifetime to range divided by
                // speed makes particles travel about the range; for example, range 6 at speed 3
                // gives 2 seconds.
                float speed = main.startSpeed.constant;
                if (speed > 0.1f)
                {
                    main.startLifetime = range / speed;
                }
                else
                {
                    // Particles that barely move can't cover the range by travelling, so the whole
                    // system is scaled to the range instead.
                    ps.transform.localScale = new Vector3(range, range, range);
                }

                var shape = ps.shape;
                if (shape.shapeType == ParticleSystemShapeType.Cone)
                {
                    // The cone's angle is a half-angle, so a 60 degree spread becomes 30.
                    shape.angle = angle / 2f;
                }

                // Forzar renderizado superior
                var psRenderer = ps.GetComponent<ParticleSystemRenderer>();
                if (psRenderer != null)
                {
                    psRenderer.sortingOrder = 30000;
                }
            }
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;

            // With a duration of zero, the effect is destroyed on the first frame that has a
            // positive delta time.
            if (_elapsed > _duration)
            {
                Destroy(gameObject);
                return;
            }

            // Rotate towards target if it is valid and not the owner
            if (_target != null && !_target.IsDead && _target != _owner)
            {
                Vector3 dir = (_target.transform.position - transform.position).normalized;
                // The direction is flattened to keep the turn horizontal. The length check skips a
                // target that is directly above or level with the effect, since that direction
                // would be near zero.
                dir.y = 0f;
                if (dir.sqrMagnitude > 0.001f)
                {
                    transform.rotation = Quaternion.Lerp(transform.rotation, Quaternion.LookRotation(dir), Time.deltaTime * 10f);
                }
            }
            else if (_owner != null)
            {
                // Return to the owner's forward rotation if no target is selected.
                transform.localRotation = Quaternion.Lerp(transform.localRotation, Quaternion.identity, Time.deltaTime * 10f);
            }
        }
    }
}
