/*
 * Runs a unit's evolution lifecycle. It feeds points from absorbed units, shop cards or bonus
 * grants into the owner's UnitEvolutionData, decides whether to evolve, and plays the DOTween
 * animations for evolution, regression and bond saves, built from spawned primitives and line
 * renderers. Each absorb path updates the data, raises events, then calls TryEvolve or plays a
 * small scale pop; TryEvolve picks a recipe and dispatches to a stage-specific sequence. Midway
 * through, that sequence calls CompleteEvolution, which changes the data and swaps the owner's
 * stats through the supplied getter and setter delegates. The sequences share the cached
 * silhouette shader and an EvolutionMaterialGuard component: ApplySilhouetteEffect creates the
 * guard and RestoreMaterials releases it. Initialize sets the stage, species and points that
 * recipe lookups read.
 */
using System;
using Forge.Core.Systems.Events;
using UnityEngine;
using DG.Tweening;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Infrastructure;
using Forge.View.CameraSystems;
using Forge.View.Animation;
using Forge.View.UI;
using Forge.View.VFX;
using Forge.Core.Systems;
using Forge.Core.Audio;

namespace Forge.Core.Logic.Handlers
{
    /// <summary>
    /// A plain class rather than a component. Its tweens are tied to the owner's GameObject or to
    /// the spawned effect objects through SetLink, so destroying the unit stops them.
    /// </summary>
    public class UnitEvolutionHandler
    {
        /// <summary>
        /// The unit being evolved. It is used for team and death checks, gold, shiny state, hover
        /// aura, the heart prefab and as the link target that kills tweens when the unit is
        /// destroyed.
        /// </summary>
        private readonly UnitEntity _owner;
        /// <summary>
        /// Every animation scales or shakes this transform, and every spawned effect takes its
        /// position as the origin.
        /// </summary>
        private readonly Transform _transform;
        /// <summary>
        /// The stats live on the owner. Reading and writing them through these delegates lets
        /// CompleteEvolution and CompleteRegression replace the owner's stats without this class
        /// holding a copy.
        /// </summary>
        private readonly Func<UnitStatsSO> _getStats;
        private readonly Action<UnitStatsSO> _setStats;
        
        /// <summary>
        /// Growth per absorption in the fallback pop. For example, 4 absorptions give 4 × 0.03 =
        /// 0.12, a 1.12 scale multiplier.
        /// </summary>
        private const float SCALE_PER_ABSORPTION = 0.03f;
        /// <summary>
        /// Caps the fallback growth at +30%, which is reached at 10 absorptions. The same 0.3 value
        /// also serves as the collapse factor in the first two evolution sequences, as a charge
        /// ring height, a ring base radius, a color channel and a debris size bound.
        /// </summary>
        private const float SCALE_CAP = 0.3f;
        
        /// <summary>
        /// May stay null if the shader is not found; ApplySilhouetteEffect tries the lookup again
        /// before each use.
        /// </summary>
        private Shader _silhouetteShader;
        /// <summary>
        /// Added to the owner when a silhouette phase begins and set back to null by
        /// RestoreMaterials once it has received the correct materials. Between evolutions it is
        /// therefore null.
        /// </summary>
        private EvolutionMaterialGuard _materialGuard;
        
        /// <summary>Fires when another unit is absorbed into this one.</summary>
        public event Action<UnitEntity> OnAbsorption;
        
        /// <summary>Fires with the new total absorption count after every absorb/bonus/restore so the UI can refresh its evolution-level indicator.</summary>
        public event Action<int> OnAbsorptionCountChanged;

        /// <summary>Fires on successful evolution, carrying the new stage.</summary>
        public event Action<EvolutionStage> OnEvolution;
        
        /// <summary>Exposed so UnitEntity can serialize absorption data.</summary>
        public UnitEvolutionData EvolutionData => _evolutionData;

        /// <summary>Current evolution stage.</summary>
        public EvolutionStage CurrentStage => _evolutionData.CurrentStage;

        public ElementalPoints Points => _evolutionData.Points;

        public string SpeciesId => _evolutionData.SpeciesId;

        /// <summary>
        /// Checked before TryEvolve in both absorb paths and at the top of GrantBonusPoints.
        /// CanAbsorb does not check it, so a locked unit can still absorb and gain points.
        /// </summary>
        public bool IsLocked => _evolutionData.IsLocked;

        /// <summary>
        /// Created inline and never reassigned, so the properties never see null, even before
        /// Initialize. EvolutionData hands out this same live instance.
        /// </summary>
        private UnitEvolutionData _evolutionData = new UnitEvolutionData();

        /// <summary>
        /// Creates a new UnitEvolutionHandler instance.
        /// </summary>
        public UnitEvolutionHandler(UnitEntity owner, Transform transform, Func<UnitStatsSO> getStats, Action<UnitStatsSO> setStats)
        {
            _owner = owner;
            _transform = transform;
            _getStats = getStats;
            _setStats = setStats;
            
            // The lookup runs once at construction. A missing shader only logs a warning; later
            // evolutions then skip the silhouette swap instead of failing.
            InitializeShaders();
        }
        
        private void InitializeShaders()
        {
            _silhouetteShader = ShaderKeepAlive.GetShader("Forge/EvolutionSilhouette");
            if (_silhouetteShader == null)
            {
                Debug.LogWarning("[UnitEvolutionHandler] Shader 'Forge/EvolutionSilhouette' not found");
            }
        }

        /// <summary>
        /// Initializes the class state.
        /// </summary>
        public void Initialize(EvolutionStage initialStage, string speciesId, ElementalPoints initialPoints)
        {
            // Overwrites only stage, species and points. TotalAbsorptions and the evolution
            // history keep whatever the data object already held.
            _evolutionData.CurrentStage = initialStage;
            _evolutionData.SpeciesId = speciesId;
            _evolutionData.Points = initialPoints;
        }

        /// <summary>
        /// Returns true when CanAbsorb conditions are met.
        /// </summary>
        public bool CanAbsorb(UnitEntity other, Team ownerTeam)
        {
            // Rejects a null target, the owner itself, a dead unit on either side, a unit of
            // another team, and any owner already at Mega.
            return other != null && other != _owner && !other.IsDead && !_owner.IsDead
                   && other.Team == ownerTeam
                   && CurrentStage != EvolutionStage.Mega;
        }

        /// <summary>
        /// Absorbs another living unit: merges its points and absorption count, inherits shininess
        /// and invested gold, destroys the sacrifice, then either evolves or pops.
        /// </summary>
        public void AbsorbUnit(UnitEntity sacrifice, Action onComplete)
        {
            // Turns off the merge-hover highlight that was shown while the sacrifice was dragged
            // over this unit.
            _owner.SetMergeHoverAura(false, isValid: true);
            
            // Shininess only spreads upward; a non-shiny sacrifice never clears the owner's shiny
            // state.
            if (sacrifice != null && sacrifice.IsShiny)
            {
                _owner.SetShiny(true);
            }

            UnitStatsSO currentStats = _getStats();
            // Without stats, the method returns before any data change: the sacrifice is not
            // destroyed and onComplete is not invoked.
            if (currentStats == null) return;
            
            // Adds the sacrifice's points and its own absorption count. Whether to try evolving is
            // decided inside UnitEvolutionData.AbsorbPoints.
            bool shouldAttemptEvolution = _evolutionData.AbsorbPoints(sacrifice.EvolutionData.Points, sacrifice.EvolutionData.TotalAbsorptions);
            
            // Events fire after AbsorbPoints, so listeners read the updated totals.
            OnAbsorption?.Invoke(sacrifice);
            OnAbsorptionCountChanged?.Invoke(_evolutionData.TotalAbsorptions);
            BattleEventBus.Instance?.TriggerAbsorptionComplete(_owner, _evolutionData.TotalAbsorptions);
            
            // Feedback reads the sacrifice's element and points here, before DestroyByAbsorption
            // on 118 tears the sacrifice down.
            ShowAbsorptionFeedback(sacrifice.Element, sacrifice.EvolutionData.Points.Total);
            
            // Gold invested accumulates, so an evolved unit carries the combined cost of
            // everything merged into it.
            _owner.AddGoldInvested(sacrifice.GoldInvested);
            
            // Every read from the sacrifice happens above this line; nothing touches it afterward.
            sacrifice.DestroyByAbsorption();
            
            // Evolution requires the data's go-ahead, a stage that can still evolve, and no lock.
            // If TryEvolve then finds no recipe, neither an evolution nor a pop plays.
            if (shouldAttemptEvolution && _evolutionData.CurrentStage.CanEvolve() && !_evolutionData.IsLocked)
            {
                TryEvolve();
            }
            else
            {
                ApplyAbsorptionPop();
            }
            
            // Called synchronously once the animation has been started, so callers continue while
            // the evolution sequence is still playing.
            onComplete?.Invoke();
        }


        /// <summary>
        /// Absorbs a shop card instead of a unit. Points come either from a saved card state or
        /// from the card's stats asset, and the card's shop cost is added as invested gold.
        /// </summary>
        public void AbsorbCard(UnitStatsSO cardStats, Action onComplete, SavedUnit cardState = null)
        {
            _owner.SetMergeHoverAura(false, isValid: true);
            
            UnitStatsSO currentStats = _getStats();
            // As in AbsorbUnit, missing stats end the call without changing data and without
            // invoking onComplete.
            if (currentStats == null) return;

            ElementalPoints absorbedPoints;
            int absorptions = 0;
            
            // A saved card brings back its five element totals and its absorption count, so a card
            // that had already grown keeps that progress when merged.
            if (cardState != null)
            {
                absorbedPoints = new ElementalPoints
                {
                    Fire = cardState.PointsFire,
                    Water = cardState.PointsWater,
                    Wood = cardState.PointsWood,
                    Metal = cardState.PointsMetal,
                    Earth = cardState.PointsEarth
                };
                absorptions = cardState.TotalAbsorptions;
            }
            else
            {
                // A fresh card uses its initial points. If those are empty and the card has an
                // element, it is credited one point of that element instead. For example, a Fire
                // card with empty initial points yields Single(Fire, 1), total 1; an element-less
                // card with empty points adds nothing.
                absorbedPoints = cardStats.InitialElementalPoints.IsEmpty
                    && cardStats.Element != ElementType.None
                    ? ElementalPoints.Single(cardStats.Element, 1)
                    : cardStats.InitialElementalPoints;
            }
            
            bool shouldAttemptEvolution = _evolutionData.AbsorbPoints(absorbedPoints, absorptions);
            
            // Null is passed because no unit is absorbed. Listeners must accept a null argument on
            // this event.
            OnAbsorption?.Invoke(null);
            OnAbsorptionCountChanged?.Invoke(_evolutionData.TotalAbsorptions);
            // Uses the card-specific bus event, not TriggerAbsorptionComplete as AbsorbUnit does.
            BattleEventBus.Instance?.TriggerCardAbsorbed(_owner, cardStats);

            // The card's ShopCost counts as invested gold even when cardState is supplied.
            _owner.AddGoldInvested(cardStats.ShopCost);
            
            ShowAbsorptionFeedback(cardStats.Element, absorbedPoints.Total);
            // Only cards get the extra particle, flash and ripple merge effects; unit absorption
            // shows just the floating XP text.
            ShowMergeFeedback(cardStats.Element);

            if (shouldAttemptEvolution && _evolutionData.CurrentStage.CanEvolve() && !_evolutionData.IsLocked)
            {
                TryEvolve();
            }
            else
            {
                ApplyAbsorptionPop();
            }
            
            onComplete?.Invoke();
        }
        
        /// <summary>
        /// Přičítá bonusové body.
        /// </summary>
        public void GrantBonusPoints(ElementalPoints bonusPoints)
        {
            // Empty grants and locked units return immediately, without any event or feedback.
            if (bonusPoints.IsEmpty || _evolutionData.IsLocked) return;
            
            // Passes zero absorptions, so only points grow; the count event below still fires with
            // the current total.
            bool shouldEvolve = _evolutionData.AbsorbPoints(bonusPoints, 0);
            
            // Unlike the absorb paths, this branch does not check CanEvolve; TryEvolve simply does
            // nothing when no recipe matches.
            if (shouldEvolve)
            {
                TryEvolve();
            }
            else
            {
                ApplyAbsorptionPop();
            }
            
            // Text uses the grant's dominant element and total, for example a grant of Fire 2 and
            // Water 1 shows 3 XP with Fire as the element, assuming GetDominant picks the largest
            // entry.
            ShowAbsorptionFeedback(bonusPoints.GetDominant(), bonusPoints.Total);
            OnAbsorptionCountChanged?.Invoke(_evolutionData.TotalAbsorptions);
        }

        /// <summary>Applies a saved evolution state (points + absorption count) immediately, without an evolution check or vfx, then re-applies the absorption pop when any absorptions were restored.</summary>
        public void RestoreState(ElementalPoints points, int totalAbsorptions)
        {
            // Writes straight into the data, bypassing AbsorbPoints. No evolution check runs, no
            // points are merged, and the current stage stays as it is.
            _evolutionData.Points = points;
            _evolutionData.TotalAbsorptions = totalAbsorptions;
            
            // The pop plays only when absorptions were restored, so an unmerged unit keeps its
            // resting scale. When the fallback branch runs, the pop size reflects the restored
            // count.
            if (totalAbsorptions > 0) ApplyAbsorptionPop();
            
            OnAbsorptionCountChanged?.Invoke(_evolutionData.TotalAbsorptions);
            // Null stands for no specific absorbed unit, matching AbsorbCard.
            OnAbsorption?.Invoke(null); 
        }



        #region Evolution Animations
        
        /// <summary>
        /// Asks RecipeValidator for the best recipe for the current species, stage and points.
        /// Without a match the method returns, leaving points and stage unchanged.
        /// </summary>
        private void TryEvolve()
        {
            EvolutionRecipeSO bestRecipe = RecipeValidator.FindBestRecipe(_evolutionData.SpeciesId, _evolutionData.CurrentStage, _evolutionData.Points);
            
            if (bestRecipe == null) return;
            
            // Captured before CompleteEvolution changes the stage, so the bus event can report
            // both the old and the new stage.
            EvolutionStage previousStage = _evolutionData.CurrentStage;
            
            // The sequence is chosen by the recipe's result stage, not the current one. A recipe
            // without ResultStats is treated as Adult and plays EvolveChildToAdult; any stage not
            // listed falls back to the Baby-to-Child sequence.
            switch (bestRecipe.ResultStats?.EvolutionStage ?? EvolutionStage.Adult)
            {
                case EvolutionStage.Child:
                    EvolveBabyToChild(bestRecipe, previousStage);
                    break;
                case EvolutionStage.Adult:
                    EvolveChildToAdult(bestRecipe, previousStage);
                    break;
                case EvolutionStage.Ultimate:
                    EvolveAdultToUltimate(bestRecipe, previousStage);
                    break;
                case EvolutionStage.Mega:
                    EvolveUltimateToMega(bestRecipe, previousStage);
                    break;
                default:
                    EvolveBabyToChild(bestRecipe, previousStage);
                    break;
            }
        }

        /// <summary>
        /// Smallest evolution sequence, built up front and played in order. The timeline is: 0.5 s
        /// emission ramp, silhouette swap, 0.3 s collapse with shake, then camera and sound, then a
        /// 0.2 s hold. CompleteEvolution runs at about 1.0 s, followed by a 0.7 s elastic regrow, a
        /// material restore, a 0.4 s punch and closing feedback at about 2.1 s.
        /// </summary>
        private void EvolveBabyToChild(EvolutionRecipeSO recipe, EvolutionStage previousStage)
        {
            // Read from the recipe before the stats change; 1 when the recipe has no result stats.
            float targetVisualScale = recipe.ResultStats?.VisualScale ?? 1f;
            // Taken from the points before CompleteEvolution floors them, so all effect colors
            // reflect the pre-evolution points.
            ElementType dominantElement = _evolutionData.Points.GetDominant();
            
            Sequence seq = DOTween.Sequence();
            
            // Reading renderer.material gives each renderer its own material instance. The
            // snapshot, index-aligned with renderers, holds exactly the objects to put back after
            // the silhouette swap.
            Renderer[] renderers = _transform.GetComponentsInChildren<Renderer>();
            Material[] originalMats = new Material[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                originalMats[i] = renderers[i].material;
            }
            
            // Declared outside the callbacks so the creation step and the later cleanup step share
            // the same references. They stay null if the sequence is killed before the first
            // callback runs.
            GameObject chargeRing = null;
            GameObject[] particleRings = null;
            
            seq.AppendCallback(() => {
                chargeRing = CreateChargeRing(dominantElement, 1.0f);
                particleRings = CreateParticleRings(dominantElement, 3);
            });
            
            // Ramps emission from 0 to 3 with InQuad easing, only on materials that expose
            // _EmissionStrength; other materials are skipped.
            seq.Append(DOVirtual.Float(0f, 1f, 0.5f, (v) => {
                foreach(var r in renderers) 
                {
                    if(r != null && r.material.HasProperty("_EmissionStrength")) 
                        r.material.SetFloat("_EmissionStrength", v * 3f);
                }
            }).SetEase(Ease.InQuad));
            
            seq.AppendCallback(() => {
                ApplySilhouetteEffect(renderers, dominantElement, 0.5f);
            });
            
            // The end value is computed when the sequence is built, from the scale at that moment.
            // A unit at localScale 1.2 collapses to 0.36 over 0.3 s with a strong InBack
            // overshoot.
            seq.Append(_transform.DOScale(_transform.localScale * SCALE_CAP, 0.3f).SetEase(Ease.InBack, 3f));
            // Shake for 0.3 s with strength 0.25 and 40 vibrations, running alongside the
            // collapse.
            seq.Join(_transform.DOShakePosition(0.3f, 0.25f, 40, 90f, false, true));
            
            // Removes the charge ring and particle rings at the end of the collapse. Their own
            // tweens do not destroy them.
            seq.AppendCallback(() => {
                if (chargeRing != null) GameObject.Destroy(chargeRing);
                DestroyRings(particleRings);
            });
            
            seq.AppendCallback(() => {
                if (CameraJuice.Instance != null) 
                {
                    CameraJuice.Instance.AddTrauma(0.5f);
                    CameraJuice.Instance.PunchZoom(1f);
                }
                PlayEvolutionSound();
            });
            
            seq.AppendInterval(0.2f);
            
            // The data and stats switch here, mid-animation, while the unit is at its smallest.
            // The scale is then snapped to 0.05, after CompleteEvolution, so the regrow always
            // starts from the same tiny size.
            seq.AppendCallback(() => {
                CompleteEvolution(recipe, previousStage);
                CreateShockwaveRings(dominantElement, 3);
                CreateProceduralBurst(dominantElement, 20);
                _transform.localScale = Vector3.one * 0.05f;
            });
            
            // Elastic regrow to the new form's visual scale over 0.7 s.
            seq.Append(_transform.DOScale(Vector3.one * targetVisualScale, 0.7f).SetEase(Ease.OutElastic, 2.2f, 0.45f));
            // The orb burst fires 0.25 s into the regrow. Its own SetLink stops it if the unit is
            // destroyed first.
            seq.Join(DOVirtual.DelayedCall(0.25f, () => {
                CreateEnergyOrbs(dominantElement, 12);
            }).SetLink(_owner.gameObject));
            
            // Original materials return before the punch, so the closing bounce is seen with
            // normal shading.
            seq.AppendCallback(() => RestoreMaterials(renderers, originalMats));
            seq.Append(_transform.DOPunchScale(Vector3.one * 0.12f, 0.4f, 4, 0.7f));
            seq.AppendCallback(() => {
                ShowEvolutionFeedback(dominantElement);
                // Contemplation runs last with the target scale, sized to the new form rather than
                // the collapsed transform.
                CreateContemplationEffect(dominantElement, targetVisualScale, 2f);
            });
            
            // Restores materials if the sequence is killed early, for example when the linked
            // owner is destroyed. A normal finish also auto-kills the sequence, so this runs a
            // second time after 317; by then the guard is null and only the material reassignment
            // repeats.
            seq.OnKill(() => RestoreMaterials(renderers, originalMats));
            // Destroying the owner kills the whole sequence, including its pending
            // CompleteEvolution step.
            seq.SetLink(_owner.gameObject);
        }

        /// <summary>
        /// Same structure as EvolveBabyToChild, scaled up: a larger charge ring, 4 particle rings,
        /// 12 spiral particles, emission peaking at 4, more shockwaves, a larger burst and more
        /// orbs.
        /// </summary>
        private void EvolveChildToAdult(EvolutionRecipeSO recipe, EvolutionStage previousStage)
        {
            float targetVisualScale = recipe.ResultStats?.VisualScale ?? 1f;
            ElementType dominantElement = _evolutionData.Points.GetDominant();
            
            Sequence seq = DOTween.Sequence();
            
            Renderer[] renderers = _transform.GetComponentsInChildren<Renderer>();
            Material[] originalMats = new Material[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                originalMats[i] = renderers[i].material;
            }
            
            GameObject chargeRing = null;
            GameObject[] particleRings = null;
            
            seq.AppendCallback(() => {
                chargeRing = CreateChargeRing(dominantElement, 1.3f);
                particleRings = CreateParticleRings(dominantElement, 4);
                CreateSpiralParticles(dominantElement, 12);
            });
            
            // Emission ramps to 4 over 0.5 s.
            seq.Append(DOVirtual.Float(0f, 1f, 0.5f, (v) => {
                foreach(var r in renderers) 
                {
                    if(r != null && r.material.HasProperty("_EmissionStrength")) 
                        r.material.SetFloat("_EmissionStrength", v * 4f);
                }
            }).SetEase(Ease.InQuad));
            
            seq.AppendCallback(() => ApplySilhouetteEffect(renderers, dominantElement, 0.6f));
            // Collapse to 30% of the build-time scale, the same as the Child sequence.
            seq.Append(_transform.DOScale(_transform.localScale * SCALE_CAP, 0.3f).SetEase(Ease.InBack, 3f));
            seq.Join(_transform.DOShakePosition(0.3f, 0.25f, 40, 90f, false, true));
            
            seq.AppendCallback(() => {
                if (chargeRing != null) GameObject.Destroy(chargeRing);
                DestroyRings(particleRings);
            });
            
            seq.AppendCallback(() => {
                if (CameraJuice.Instance != null) 
                {
                    CameraJuice.Instance.AddTrauma(0.5f);
                    CameraJuice.Instance.PunchZoom(1f);
                }
                PlayEvolutionSound();
            });
            
            seq.AppendInterval(0.2f);
            
            seq.AppendCallback(() => {
                CompleteEvolution(recipe, previousStage);
                CreateShockwaveRings(dominantElement, 4);
                CreateProceduralBurst(dominantElement, 24);
                // Snap to 0.05 so the regrow starts tiny, after the data and stats have switched.
                _transform.localScale = Vector3.one * 0.05f; 
            });
            
            seq.Append(_transform.DOScale(Vector3.one * targetVisualScale, 0.7f).SetEase(Ease.OutElastic, 2.2f, 0.45f));
            seq.Join(DOVirtual.DelayedCall(0.25f, () => {
                CreateEnergyOrbs(dominantElement, 14);
            }).SetLink(_owner.gameObject));
            
            seq.AppendCallback(() => RestoreMaterials(renderers, originalMats));
            seq.Append(_transform.DOPunchScale(Vector3.one * 0.12f, 0.4f, 4, 0.7f));
            seq.AppendCallback(() => {
                ShowEvolutionFeedback(dominantElement);
                CreateContemplationEffect(dominantElement, targetVisualScale, 2f);
            });
            
            seq.OnKill(() => RestoreMaterials(renderers, originalMats));
            seq.SetLink(_owner.gameObject);
        }

        /// <summary>
        /// Heavier variant. Collapse goes to 25% with a stronger shake, camera trauma is 0.7, and
        /// debris is added. CompleteEvolution runs at about 0.6 + 0.35 + 0.25 = 1.2 s. The regrow
        /// starts from 0.03 and lasts 0.8 s, with a 0.5 s punch.
        /// </summary>
        private void EvolveAdultToUltimate(EvolutionRecipeSO recipe, EvolutionStage previousStage)
        {
            float targetVisualScale = recipe.ResultStats?.VisualScale ?? 1f;
            ElementType dominantElement = _evolutionData.Points.GetDominant();
            
            Sequence seq = DOTween.Sequence();
            
            Renderer[] renderers = _transform.GetComponentsInChildren<Renderer>();
            Material[] originalMats = new Material[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                originalMats[i] = renderers[i].material;
            }
            
            GameObject chargeRing = null;
            GameObject[] particleRings = null;
            
            seq.AppendCallback(() => {
                chargeRing = CreateChargeRing(dominantElement, 1.5f);
                particleRings = CreateParticleRings(dominantElement, 5);
                CreateSpiralParticles(dominantElement, 20);
                // Eight bolts spread over 1.0 s, one every 0.125 s. They are scheduled
                // independently of this sequence and linked to the owner.
                CreateAnimatedLightningBolts(dominantElement, 8, 1.0f);
            });
            
            seq.Append(DOVirtual.Float(0f, 1f, 0.6f, (v) => {
                foreach(var r in renderers) 
                {
                    if(r != null && r.material.HasProperty("_EmissionStrength")) 
                        r.material.SetFloat("_EmissionStrength", v * 5f);
                }
            }).SetEase(Ease.InQuad));
            
            seq.AppendCallback(() => ApplySilhouetteEffect(renderers, dominantElement, 0.7f));
            // Collapses to a quarter of the build-time scale over 0.35 s.
            seq.Append(_transform.DOScale(_transform.localScale * 0.25f, 0.35f).SetEase(Ease.InBack, 3.5f));
            seq.Join(_transform.DOShakePosition(0.35f, 0.3f, 50, 90f, false, true));
            
            seq.AppendCallback(() => {
                 if (chargeRing != null) GameObject.Destroy(chargeRing);
                DestroyRings(particleRings);
            });
            
            seq.AppendCallback(() => {
                if (CameraJuice.Instance != null) 
                {
                    CameraJuice.Instance.AddTrauma(0.7f);
                    CameraJuice.Instance.PunchZoom(1.5f);
                }
                PlayEvolutionSound();
            });
            
            seq.AppendInterval(0.25f);
            
            seq.AppendCallback(() => {
                CompleteEvolution(recipe, previousStage);
                CreateShockwaveRings(dominantElement, 5);
                CreateProceduralBurst(dominantElement, 32);
                // Sixteen debris cubes scatter alongside the shockwave and burst.
                CreateDebrisExplosion(dominantElement, 16);
                // Snaps smaller than the lower stages before a longer 0.8 s regrow.
                _transform.localScale = Vector3.one * 0.03f; 
            });
            
            seq.Append(_transform.DOScale(Vector3.one * targetVisualScale, 0.8f).SetEase(Ease.OutElastic, 2.5f, 0.4f));
            seq.Join(DOVirtual.DelayedCall(0.3f, () => {
                CreateEnergyOrbs(dominantElement, 16);
            }).SetLink(_owner.gameObject));
            
            seq.AppendCallback(() => RestoreMaterials(renderers, originalMats));
            seq.Append(_transform.DOPunchScale(Vector3.one * 0.15f, 0.5f, 5, 0.8f));
            seq.AppendCallback(() => {
                ShowEvolutionFeedback(dominantElement);
                CreateContemplationEffect(dominantElement, targetVisualScale, 2f);
            });
            
            seq.OnKill(() => RestoreMaterials(renderers, originalMats));
            seq.SetLink(_owner.gameObject);
        }

        /// <summary>
        /// Largest sequence. Emission ramps to 8 over 0.8 s, the unit collapses to 20% over 0.4 s
        /// and holds for 0.3 s, so CompleteEvolution runs at about 1.5 s. It adds ground cracks, a
        /// lightning storm and a flame aura, regrows from 0.02 over 1.0 s and holds the
        /// contemplation for 3 s.
        /// </summary>
        private void EvolveUltimateToMega(EvolutionRecipeSO recipe, EvolutionStage previousStage)
        {
            float targetVisualScale = recipe.ResultStats?.VisualScale ?? 1f;
            ElementType dominantElement = _evolutionData.Points.GetDominant();
            
            Sequence seq = DOTween.Sequence();
            
            Renderer[] renderers = _transform.GetComponentsInChildren<Renderer>();
            Material[] originalMats = new Material[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                originalMats[i] = renderers[i].material;
            }
            
            GameObject chargeRing = null;
            GameObject[] particleRings = null;
            
            seq.AppendCallback(() => {
                chargeRing = CreateChargeRing(dominantElement, 2.0f);
                particleRings = CreateParticleRings(dominantElement, 7);
                CreateSpiralParticles(dominantElement, 30);
                CreateAnimatedLightningBolts(dominantElement, 16, 1.5f);
                // Twelve cracks over 1.5 s, one every 0.125 s, drawn while the charge builds.
                CreateAnimatedGroundCracks(dominantElement, 12, 1.5f);
            });
            
            seq.Append(DOVirtual.Float(0f, 1f, 0.8f, (v) => {
                foreach(var r in renderers) 
                {
                    if(r != null && r.material.HasProperty("_EmissionStrength")) 
                        r.material.SetFloat("_EmissionStrength", v * 8f);
                }
            }).SetEase(Ease.InQuad));
            
            seq.AppendCallback(() => ApplySilhouetteEffect(renderers, dominantElement, 0.8f));
            seq.Append(_transform.DOScale(_transform.localScale * 0.2f, 0.4f).SetEase(Ease.InBack, 4f));
            seq.Join(_transform.DOShakePosition(0.4f, 0.4f, 60, 90f, false, true));
            
            seq.AppendCallback(() => {
                if (chargeRing != null) GameObject.Destroy(chargeRing);
                DestroyRings(particleRings);
            });
            
            seq.AppendCallback(() => {
                if (CameraJuice.Instance != null) 
                {
                    CameraJuice.Instance.AddTrauma(1.0f);
                    CameraJuice.Instance.PunchZoom(2.0f);
                }
                PlayEvolutionSound();
            });
            
            seq.AppendInterval(0.3f);
            
            seq.AppendCallback(() => {
                CompleteEvolution(recipe, previousStage);
                CreateShockwaveRings(dominantElement, 7);
                CreateProceduralBurst(dominantElement, 48);
                CreateDebrisExplosion(dominantElement, 24);
                // Twenty bursts over 2 s, each of 3 bolts, for 60 bolts in total.
                CreateAnimatedLightningStorm(dominantElement, 20);
                _transform.localScale = Vector3.one * 0.02f; 
            });
            
            seq.Append(_transform.DOScale(Vector3.one * targetVisualScale, 1.0f).SetEase(Ease.OutElastic, 3f, 0.35f));
            seq.Join(DOVirtual.DelayedCall(0.4f, () => {
                CreateEnergyOrbs(dominantElement, 24);
                // The flame aura spawns 40 rising flames over 3 s, starting 0.4 s into the regrow.
                CreateFlameAura(dominantElement, 3f);
            }).SetLink(_owner.gameObject));
            
            seq.AppendCallback(() => RestoreMaterials(renderers, originalMats));
            seq.Append(_transform.DOPunchScale(Vector3.one * 0.2f, 0.6f, 6, 1f));
            seq.AppendCallback(() => {
                ShowEvolutionFeedback(dominantElement);
                CreateContemplationEffect(dominantElement, targetVisualScale, 3f);
            });
            
            seq.OnKill(() => RestoreMaterials(renderers, originalMats));
            seq.SetLink(_owner.gameObject);
        }

        /// <summary>
        /// Applies a chosen recipe. The data takes the result species, points are raised to the new
        /// form's floor, the outgoing stats name is recorded in the history, the owner's stats are
        /// replaced, and events fire. The stats are read before _setStats, so the history and the
        /// bus event both receive the pre-evolution stats.
        /// </summary>
        private void CompleteEvolution(EvolutionRecipeSO recipe, EvolutionStage previousStage)
        {
            _evolutionData.CompleteEvolution(recipe.ResultSpeciesId);
                    
            //Preserve overshoot + per-stage initial points.
            if (recipe.ResultStats != null)
            {
                // Only the difference between the floored and pre-floor points is shown as
                // floating text. When the floor adds nothing, the difference is empty and no text
                // spawns.
                var preFloor = _evolutionData.Points;
                _evolutionData.Points = ElementalPoints.EnforceFloor(preFloor, recipe.ResultStats.InitialElementalPoints);
                var floorBonus = _evolutionData.Points - preFloor;
                if (!floorBonus.IsEmpty) ShowFloorBonusFeedback(floorBonus);
            }
            
            UnitStatsSO currentStats = _getStats();
            
            if (currentStats != null) 
            {
                // Appends the asset name of the form being left, building the chain of earlier
                // forms, for example Baby then Child after two evolutions.
                _evolutionData.EvolutionHistoryStatsIds.Add(currentStats.name);
            }
            
            if (recipe.ResultStats != null) 
            {
                // Without result stats, the stage and species still change but the owner keeps its
                // current stats.
                _setStats(recipe.ResultStats);
            }
            
            OnEvolution?.Invoke(_evolutionData.CurrentStage);
            // The bus receives the previous stats, the previous stage and the new stage taken
            // after CompleteEvolution.
            BattleEventBus.Instance?.TriggerEvolutionComplete(_owner, currentStats, previousStage, _evolutionData.CurrentStage);
        }

        /// <summary>
        /// Plays a downgrade back to previousStats and returns at once when it is null. It flickers
        /// for 0.5 s, squashes flat for 0.4 s, applies a camera hit and a 0.1 s pause, then calls
        /// CompleteRegression at about 1.0 s and bounces back up over 0.8 s.
        /// </summary>
        public void PlayRegressionAnimation(UnitStatsSO previousStats)
        {
            if (previousStats == null) return;
            
            float targetVisualScale = previousStats.VisualScale;
            ElementType dominantElement = _evolutionData.Points.GetDominant();
            
            Sequence seq = DOTween.Sequence();
            
            Renderer[] renderers = _transform.GetComponentsInChildren<Renderer>();
            Material[] originalMats = new Material[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                originalMats[i] = renderers[i].material;
            }
            
            seq.Append(DOVirtual.Float(0f, 1f, 0.5f, (v) => {
                foreach(var r in renderers) 
                {
                    if(r != null && r.material.HasProperty("_Color")) 
                    {
                        // Alternates red and black as v × 15 crosses each odd value, about 7.5
                        // cycles over the ramp. For example, v = 0.1 gives 1.5 % 2 = 1.5, which is
                        // red, and v = 0.2 gives 3 % 2 = 1, which is black. Lerp weight v makes
                        // the tint stronger over time.
                        Color flashColor = (v * 15f % 2f > 1f) ? Color.red : Color.black;
                        r.material.SetColor("_Color", Color.Lerp(Color.white, flashColor, v));
                    }
                }
            }).SetEase(Ease.Linear));
            
            // Captured when the sequence is built; the squash targets 1.5× width and 0.1× height
            // of this scale.
            Vector3 originalScale = _transform.localScale;
            seq.Append(_transform.DOScale(new Vector3(originalScale.x * 1.5f, originalScale.y * 0.1f, originalScale.z * 1.5f), 0.4f).SetEase(Ease.InSine));
            // Shake only on x and z, so the flattened unit stays on the ground.
            seq.Join(_transform.DOShakePosition(0.4f, new Vector3(0.5f, 0, 0.5f), 60, 90f, false, true));
            
            seq.AppendCallback(() => {
                if (CameraJuice.Instance != null) 
                {
                    CameraJuice.Instance.AddTrauma(0.6f);
                    CameraJuice.Instance.PunchZoom(0.8f);
                }
            });
            
            seq.AppendInterval(0.1f);
            
            seq.AppendCallback(() => {
                // The stats and stage switch while the unit is flattened and shaken, hiding the
                // sprite change.
                CompleteRegression(previousStats);
                CreateDebrisExplosion(dominantElement, 25);
                // Restarts from a flattened shape at the target scale (0.8 wide, 0.2 tall relative
                // to it) so the bounce reads as springing back up.
                _transform.localScale = new Vector3(targetVisualScale * 0.8f, targetVisualScale * 0.2f, targetVisualScale * 0.8f);
            });
            
            seq.Append(_transform.DOScale(Vector3.one * targetVisualScale, 0.8f).SetEase(Ease.OutBounce));
            
            seq.AppendCallback(() => {
                // The flicker wrote _Color into these same material instances, since no swap
                // happened in between. They are reset to white before being reassigned, or the
                // last flicker tint would persist.
                for (int i = 0; i < originalMats.Length; i++)
                {
                    if (originalMats[i] != null && originalMats[i].HasProperty("_Color"))
                    {
                        originalMats[i].SetColor("_Color", Color.white);
                    }
                }
                RestoreMaterials(renderers, originalMats);
            });
            
            // Same cleanup if the sequence is killed early, and again after a normal finish
            // because of auto-kill.
            seq.OnKill(() => {
                for (int i = 0; i < originalMats.Length; i++)
                {
                    if (originalMats[i] != null && originalMats[i].HasProperty("_Color"))
                    {
                        originalMats[i].SetColor("_Color", Color.white);
                    }
                }
                RestoreMaterials(renderers, originalMats);
            });
            seq.SetLink(_owner.gameObject);
        }
        
        /// <summary>
        /// Spustí animaci záchrany poutem: záblesk, střídání spritu s předchůdcem a srdíčka.
        /// </summary>
        public void PlayBondSaveAnimation(UnitStatsSO precursorStats = null)
        {
            UnitStatsSO currentStats = _getStats();
            if (currentStats == null) return;
            
            // The final settle targets the stats' VisualScale, not the transform's current scale.
            // Any extra scale from absorptions is not part of the target here.
            float currentScale = currentStats.VisualScale;
            Vector3 targetVisualScale = Vector3.one * currentScale;
            
            Sequence seq = DOTween.Sequence();
            
            Renderer[] renderers = _transform.GetComponentsInChildren<Renderer>();
            Material[] originalMats = new Material[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                originalMats[i] = renderers[i].material;
            }
            
            // Only the first SpriteRenderer found among the children is swapped; its sprite is
            // stored to restore later.
            SpriteRenderer spriteRend = _transform.GetComponentInChildren<SpriteRenderer>();
            Sprite originalSprite = spriteRend != null ? spriteRend.sprite : null;
            // Without precursor stats this is null. The helper then leaves the sprite unchanged
            // and only tints the materials.
            Sprite precursorSprite = precursorStats != null ? precursorStats.UnitSprite : null;
            
            // Swaps the sprite when one is given and writes the color into every renderer material
            // that has _Color.
            System.Action<Sprite, Color> applySpriteAndColor = (spr, col) => {
                if (spriteRend != null && spr != null) 
                {
                    spriteRend.sprite = spr;
                }
                
                foreach(var r in renderers) 
                {
                    if(r != null && r.material.HasProperty("_Color")) 
                    {
                        r.material.SetColor("_Color", col);
                    }
                }
            };
            
            //1. Flash + shake + compress
            seq.Append(DOVirtual.Float(0f, 1f, 0.5f, (v) => {
                foreach(var r in renderers) 
                {
                    if(r != null && r.material.HasProperty("_Color")) 
                    {
                        Color flashColor = (v * 15f % 2f > 1f) ? Color.red : Color.black;
                        r.material.SetColor("_Color", Color.Lerp(Color.white, flashColor, v));
                    }
                }
            }).SetEase(Ease.Linear));
            
            // Built from the stats scale, so all the pulse sizes below are multiples of
            // VisualScale rather than of the live transform scale.
            Vector3 originalScale = currentScale * Vector3.one;
            seq.Append(_transform.DOScale(new Vector3(originalScale.x * 1.5f, originalScale.y * 0.1f, originalScale.z * 1.5f), 0.4f).SetEase(Ease.InSine));
            seq.Join(_transform.DOShakePosition(0.4f, new Vector3(0.5f, 0f, 0.5f), 60, 90f, false, true));
            
            //2. Rapid sprite flicker with growing scale pulses
            seq.AppendCallback(() => applySpriteAndColor(precursorSprite, Color.black));
            seq.Append(_transform.DOScale(originalScale * 1.35f, 0.2f).SetEase(Ease.OutQuad));
            seq.Append(_transform.DOScale(originalScale * 0.35f, 0.2f).SetEase(Ease.InQuad));
            
            seq.AppendCallback(() => applySpriteAndColor(originalSprite, Color.black));
            seq.Append(_transform.DOScale(originalScale * 1.45f, 0.2f).SetEase(Ease.OutQuad));
            seq.Append(_transform.DOScale(originalScale * 0.4f, 0.2f).SetEase(Ease.InQuad));
            
            seq.AppendCallback(() => applySpriteAndColor(precursorSprite, Color.black));
            seq.Append(_transform.DOScale(originalScale * 1.55f, 0.2f).SetEase(Ease.OutQuad));
            seq.Append(_transform.DOScale(originalScale * 0.45f, 0.2f).SetEase(Ease.InQuad));
            
            seq.AppendCallback(() => applySpriteAndColor(originalSprite, Color.black));
            seq.Append(_transform.DOScale(originalScale * 1.65f, 0.2f).SetEase(Ease.OutQuad));
            
            seq.AppendCallback(() => {
                if (CameraJuice.Instance != null) 
                {
                    CameraJuice.Instance.AddTrauma(0.6f);
                    CameraJuice.Instance.PunchZoom(1.2f);
                }
                
                // Color.white × 3 gives an overbright (3, 3, 3, 3) flash on the restored sprite.
                applySpriteAndColor(originalSprite, Color.white * 3f);
                
                // Scheduled as a separate tween, not linked to the owner, with time scale ignored.
                // The hearts appear 0.75 s later, half a unit above the unit's position at that
                // moment.
                DOVirtual.DelayedCall(0.75f, () => {
                    if (_transform != null) 
                    {
                        CreateHeartParticles(_transform.position + Vector3.up * 0.5f, 14);
                    }
                }, true);
            });
            
            seq.AppendInterval(0.25f);
            // Settles to the stats scale with a soft elastic over 0.6 s.
            seq.Append(_transform.DOScale(targetVisualScale, 0.6f).SetEase(Ease.OutElastic, 0.4f, 0.2f));
            
            // Puts back the original sprite, resets the _Color channels the helper tinted, then
            // reassigns the snapshot materials.
            seq.AppendCallback(() => {
                if (spriteRend != null && originalSprite != null) 
                {
                    spriteRend.sprite = originalSprite;
                }
                for (int i = 0; i < originalMats.Length; i++)
                {
                    if (originalMats[i] != null && originalMats[i].HasProperty("_Color"))
                    {
                        originalMats[i].SetColor("_Color", Color.white);
                    }
                }
                RestoreMaterials(renderers, originalMats);
            });
            
            // Repeats the end-of-sequence cleanup on early kill and after the automatic kill on
            // completion.
            seq.OnKill(() => {
                if (spriteRend != null && originalSprite != null) 
                {
                    spriteRend.sprite = originalSprite;
                }
                for (int i = 0; i < originalMats.Length; i++)
                {
                    if (originalMats[i] != null && originalMats[i].HasProperty("_Color"))
                    {
                        originalMats[i].SetColor("_Color", Color.white);
                    }
                }
                RestoreMaterials(renderers, originalMats);
            });
            
            seq.SetLink(_owner.gameObject);
        }

        /// <summary>
        /// Vypustí srdíčka: heart-VFX prefab, nebo jako náhradu animované quady.
        /// </summary>
        public void CreateHeartParticles(Vector3 position, int count = 12)
        {
            if (_transform == null) return;

            GameObject vfxPrefab = _owner != null ? _owner.HeartVFXPrefab : null;
            if (vfxPrefab == null)
            {
                UnitVisualController visual = _transform.GetComponentInChildren<UnitVisualController>();
                if (visual != null)
                {
                    vfxPrefab = visual.HeartVFXPrefab;
                }
            }
            
            if (vfxPrefab != null)
            {
                GameObject heartGo = GameObject.Instantiate(vfxPrefab, position, Quaternion.identity);
                GameObject.Destroy(heartGo, 3.0f);
                return;
            }

            for (int i = 0; i < count; i++)
            {
                // The primitive's collider is removed so the heart cannot interfere with physics
                // or clicks.
                GameObject heart = GameObject.CreatePrimitive(PrimitiveType.Quad);
                GameObject.Destroy(heart.GetComponent<Collider>());
                
                Vector3 spawnOffset = new Vector3(
                    UnityEngine.Random.Range(-0.5f, 0.5f),
                    UnityEngine.Random.Range(0.2f, 0.8f),
                    UnityEngine.Random.Range(-0.5f, 0.5f)
                );
                
                heart.transform.position = position + spawnOffset;
                // Starts at zero scale so each heart pops in through the OutBack scale step.
                heart.transform.localScale = Vector3.zero;
                heart.transform.rotation = Quaternion.Euler(
                    UnityEngine.Random.Range(-20f, 20f),
                    UnityEngine.Random.Range(0, 360),
                    UnityEngine.Random.Range(-20f, 20f)
                );
                
                Renderer rend = heart.GetComponent<Renderer>();
                // Every heart gets its own material, so fading one does not affect the others.
                Material mat = new Material(Shader.Find("Sprites/Default"));
                Color heartColor = Color.Lerp(
                    new Color(1f, 0.35f, 0.65f),
                    new Color(1f, 0.15f, 0.45f),
                    UnityEngine.Random.value
                );
                mat.color = heartColor;
                rend.material = mat;
                
                Sequence seq = DOTween.Sequence();
                float delay = UnityEngine.Random.Range(0f, 0.2f);
                float duration = UnityEngine.Random.Range(1.2f, 1.8f);
                Vector3 endPos = heart.transform.position + Vector3.up * UnityEngine.Random.Range(1.8f, 2.8f) + new Vector3(
                    UnityEngine.Random.Range(-0.4f, 0.4f),
                    0f,
                    UnityEngine.Random.Range(-0.4f, 0.4f)
                );

                // A random 0–0.2 s delay staggers the hearts. The 0.3 s pop, the rise of 1.8–2.8
                // units over 1.2–1.8 s and the alpha fade then run together.
                seq.PrependInterval(delay);
                seq.Append(heart.transform.DOScale(Vector3.one * UnityEngine.Random.Range(0.3f, 0.5f), 0.3f).SetEase(Ease.OutBack));
                seq.Join(heart.transform.DOMove(endPos, duration).SetEase(Ease.OutSine));
                seq.Join(DOVirtual.Float(1f, 0f, duration, (v) => {
                    if (mat != null)
                    {
                        Color c = heartColor;
                        c.a = v;
                        mat.color = c;
                    }
                }));
                // The heart is destroyed when its fade completes; SetLink on the next line kills
                // the sequence if the heart disappears earlier.
                seq.OnComplete(() => {
                    if (heart != null) GameObject.Destroy(heart);
                });
                seq.SetLink(heart);
            }
        }
        
        /// <summary>
        /// Sets stage and species straight from previousStats, without going through the data's
        /// CompleteEvolution. Points and evolution history are left unchanged. Stats are read
        /// before _setStats, so the bus gets the stats being left.
        /// </summary>
        private void CompleteRegression(UnitStatsSO previousStats)
        {
            EvolutionStage previousStage = _evolutionData.CurrentStage;
            _evolutionData.CurrentStage = previousStats.EvolutionStage;
            _evolutionData.SpeciesId = previousStats.SpeciesId;
            
            UnitStatsSO currentStats = _getStats();
            _setStats(previousStats);
            
            // Regression raises the same OnEvolution event as evolving; listeners see only the
            // new, lower stage.
            OnEvolution?.Invoke(_evolutionData.CurrentStage);
            BattleEventBus.Instance?.TriggerEvolutionComplete(_owner, currentStats, previousStage, _evolutionData.CurrentStage);
        }

        /// <summary>
        /// Reassigns the snapshot materials to the renderers found now, paired by index and limited
        /// to the shorter of the two arrays. Shiny units have their materials reconfigured, then
        /// the material guard is finalized and released.
        /// </summary>
        private void RestoreMaterials(Renderer[] renderers, Material[] originalMats)
        {
            Renderer[] activeRenderers = _transform.GetComponentsInChildren<Renderer>();
            
            UnitStatsSO currentStats = _getStats?.Invoke();
            bool isShiny = _owner != null && _owner.IsShiny;
            
            for (int i = 0; i < activeRenderers.Length && i < originalMats.Length; i++)
            {
                if (activeRenderers[i] != null && originalMats[i] != null)
                {   
                    activeRenderers[i].material = originalMats[i];
                    
                    // Only materials with a _BaseColor1 property get the shiny configuration.
                    if (isShiny && currentStats != null && originalMats[i].HasProperty("_BaseColor1"))
                    {
                        ShinyVisualsUtility.ConfigureShinyMaterial(activeRenderers[i].material, currentStats);
                    }
                }
            }
            
            // The Equals(null) check also catches a guard component that Unity has destroyed while
            // the C# reference remains.
            if (_materialGuard != null && !_materialGuard.Equals(null))
            {
                // Hands the guard the correct materials before telling it the evolution has
                // finished. Clearing the reference means the next silhouette phase adds a new
                // guard.
                _materialGuard.SetCorrectMaterials(activeRenderers, originalMats, isShiny, _getStats);
                _materialGuard.EvolutionFinished();
                _materialGuard = null;
            }
            
            if (_owner != null)
            {
                // Clears the hover aura again, as an absorb may have re-enabled it during the
                // animation.
                _owner.SetMergeHoverAura(false, isValid: true);
            }
        }

        private void DestroyRings(GameObject[] rings)
        {
            // Null occurs when the sequence is killed before the creation callback runs; null
            // entries are skipped too.
            if (rings == null) return;
            
            foreach (var ring in rings)
            {
                if (ring != null) 
                    GameObject.Destroy(ring);
            }
        }

        /// <summary>
        /// Spawns a horizontal quad 0.3 above the unit that grows from 0.5 × m to 3 × m, spins 720
        /// × m degrees and fades from 0.6 alpha over 0.4 + 0.1 × m seconds. For m = 1.5 that is
        /// 0.55 s, growing 0.75 to 4.5 and spinning 1080°. The caller destroys it.
        /// </summary>
        private GameObject CreateChargeRing(ElementType element, float sizeMultiplier)
        {
            GameObject ring = GameObject.CreatePrimitive(PrimitiveType.Quad);
            GameObject.Destroy(ring.GetComponent<Collider>());
            ring.transform.position = _transform.position + Vector3.up * SCALE_CAP;
            ring.transform.rotation = Quaternion.Euler(90, 0, 0);
            ring.transform.localScale = Vector3.one * (0.5f * sizeMultiplier);
            
            Renderer rend = ring.GetComponent<Renderer>();
            Material mat = new Material(Shader.Find("Sprites/Default"));
            Color color = GetElementColor(element);
            color.a = 0.6f;
            mat.color = color;
            rend.material = mat;
            
            float duration = 0.4f + (sizeMultiplier * 0.1f);
            Sequence seq = DOTween.Sequence();
            seq.Append(ring.transform.DOScale(Vector3.one * (3f * sizeMultiplier), duration).SetEase(Ease.InQuad));
            seq.Join(ring.transform.DORotate(new Vector3(90, 720f * sizeMultiplier, 0), duration, RotateMode.FastBeyond360).SetEase(Ease.InQuad));
            seq.Join(DOVirtual.Float(0.6f, 0f, duration, (v) => {
                if (mat != null)
                {
                    Color c = mat.color;
                    c.a = v;
                    mat.color = c;
                }
            }));
            seq.SetLink(ring);
            
            return ring;
        }

        /// <summary>
        /// Builds count flat circles of 36 points, one every 10°, in local space so they follow the
        /// ring object. Ring i starts at radius 0.3 + 0.2 × i, waits 0.08 × i s, then expands 2.5×
        /// and fades within the remaining 0.5 − 0.08 × i s, so all rings finish together at 0.5 s.
        /// With 7 rings the last one gets 0.02 s. The caller destroys them.
        /// </summary>
        private GameObject[] CreateParticleRings(ElementType element, int count)
        {
            GameObject[] rings = new GameObject[count];
            Color color = GetElementColor(element);
            
            for (int i = 0; i < count; i++)
            {
                GameObject ring = new GameObject($"ParticleRing_{i}");
                ring.transform.position = _transform.position + Vector3.up * 0.5f;
                
                LineRenderer line = ring.AddComponent<LineRenderer>();
                line.positionCount = 36;
                line.loop = true;
                line.startWidth = 0.05f;
                line.endWidth = 0.05f;
                // Assigning the material and then reading line.material gives the renderer's own
                // instance, which the fade tween changes per ring.
                line.material = new Material(Shader.Find("Sprites/Default"));
                line.material.color = color;
                line.useWorldSpace = false;
                
                float radius = SCALE_CAP + (i * 0.2f);
                for (int j = 0; j < 36; j++)
                {
                    float angle = j * 10f * Mathf.Deg2Rad;
                    Vector3 pos = new Vector3(
                        Mathf.Cos(angle) * radius,
                        0,
                        Mathf.Sin(angle) * radius
                    );
                    line.SetPosition(j, pos);
                }
                
                float delay = i * 0.08f;
                float dur = 0.5f - delay;
                
                Sequence seq = DOTween.Sequence();
                seq.AppendInterval(delay);
                seq.Append(DOVirtual.Float(radius, radius * 2.5f, dur, (v) => {
                    if (line != null) 
                    {
                        for (int j = 0; j < 36; j++)
                        {
                            float angle = j * 10f * Mathf.Deg2Rad;
                            Vector3 pos = new Vector3(
                                Mathf.Cos(angle) * v,
                                0,
                                Mathf.Sin(angle) * v
                            );
                            line.SetPosition(j, pos);
                        }
                    }
                }).SetEase(Ease.InQuad));
                seq.Join(DOVirtual.Float(1f, 0f, dur, (v) => {
                    if (line != null) 
                    {
                        Color c = line.material.color;
                        c.a = v;
                        line.material.color = c;
                    }
                }));
                seq.SetLink(ring);
                
                rings[i] = ring;
            }
            
            return rings;
        }

        /// <summary>
        /// Expanding ground rings of 50 points (7.2° apart), each growing from radius 0.2 to 5 over
        /// 0.6 s with OutQuad while alpha falls from 0.8. Ring i starts 0.1 × i s later. Each ring
        /// destroys itself on completion.
        /// </summary>
        private void CreateShockwaveRings(ElementType element, int ringCount)
        {
            Color color = GetElementColor(element);
            
            for (int i = 0; i < ringCount; i++)
            {
                GameObject ring = new GameObject($"Shockwave_{i}");
                ring.transform.position = _transform.position + Vector3.up * 0.1f;
                
                LineRenderer line = ring.AddComponent<LineRenderer>();
                line.positionCount = 50;
                line.loop = true;
                line.startWidth = 0.1f;
                line.endWidth = 0.1f;
                line.material = new Material(Shader.Find("Sprites/Default"));
                color.a = 0.8f;
                line.material.color = color;
                line.useWorldSpace = false;
                
                float radius = 0.2f;
                for (int j = 0; j < 50; j++)
                {
                    float angle = j * 7.2f * Mathf.Deg2Rad;
                    Vector3 pos = new Vector3(
                        Mathf.Cos(angle) * radius,
                        0,
                        Mathf.Sin(angle) * radius
                    );
                    line.SetPosition(j, pos);
                }
                
                float delay = i * 0.1f;
                Sequence seq = DOTween.Sequence();
                seq.AppendInterval(delay);
                seq.Append(DOVirtual.Float(radius, 5f, 0.6f, (v) => {
                    if (line != null)
                    {
                        for (int j = 0; j < 50; j++)
                        {
                            float angle = j * 7.2f * Mathf.Deg2Rad;
                            Vector3 pos = new Vector3(
                                Mathf.Cos(angle) * v,
                                0,
                                Mathf.Sin(angle) * v
                            );
                            line.SetPosition(j, pos);
                        }
                    }
                }).SetEase(Ease.OutQuad));
                seq.Join(DOVirtual.Float(0.8f, 0f, 0.6f, (v) => {
                    if (line != null) 
                    {
                        Color c = line.material.color;
                        c.a = v;
                        line.material.color = c;
                    }
                }));
                seq.OnComplete(() => GameObject.Destroy(ring));
                seq.SetLink(ring);
            }
        }

        /// <summary>
        /// Orbs start 1.5 above the unit at evenly spaced angles; 12 orbs are 30° apart. Each flies
        /// out 2.2 units in 0.4 s, then rises to 3 above the unit while shrinking to zero. Target
        /// positions are fixed when the orb is created.
        /// </summary>
        private void CreateEnergyOrbs(ElementType element, int orbCount)
        {
            Color color = GetElementColor(element);
            
            for (int i = 0; i < orbCount; i++)
            {
                GameObject orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                GameObject.Destroy(orb.GetComponent<Collider>());
                orb.transform.position = _transform.position + Vector3.up * 1.5f;
                orb.transform.localScale = Vector3.one * 0.15f;
                
                Renderer rend = orb.GetComponent<Renderer>();
                Material mat = new Material(Shader.Find("Sprites/Default"));
                mat.color = color;
                rend.material = mat;
                
                float angle = i * (360f / orbCount);
                Vector3 offset = new Vector3(
                    Mathf.Cos(angle * Mathf.Deg2Rad),
                    0,
                    Mathf.Sin(angle * Mathf.Deg2Rad)
                );
                Vector3 targetPos = _transform.position + offset * 2.2f + Vector3.up * 1.5f;
                
                Sequence seq = DOTween.Sequence();
                seq.Append(orb.transform.DOMove(targetPos, 0.4f).SetEase(Ease.OutQuad));
                seq.Append(orb.transform.DOMove(_transform.position + Vector3.up * 3f, 0.4f).SetEase(Ease.InQuad));
                seq.Join(orb.transform.DOScale(Vector3.zero, 0.4f).SetEase(Ease.InBack));
                seq.OnComplete(() => GameObject.Destroy(orb));
                seq.SetLink(orb);
            }
        }

        /// <summary>
        /// A burst of spheres from 1.2 above the unit. Each direction is a random unit vector with
        /// y replaced by |y| + 0.7, then normalized, so particles lean upward. For example, (1, 0,
        /// 0) becomes (1, 0.7, 0) → about (0.82, 0.57, 0), travelling 2.5–4 units in 0.5–0.8 s.
        /// </summary>
        private void CreateProceduralBurst(ElementType element, int particleCount)
        {
            if (_transform == null) return;
            
            Vector3 burstPos = _transform.position + Vector3.up * 1.2f;
            Color color = GetElementColor(element);
            
            for (int i = 0; i < particleCount; i++)
            {
                GameObject orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                GameObject.Destroy(orb.GetComponent<Collider>());
                orb.transform.position = burstPos;
                orb.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.1f, 0.25f);
                
                Renderer rend = orb.GetComponent<Renderer>();
                if (rend != null)
                {
                    rend.material = new Material(Shader.Find("Sprites/Default"));
                    rend.material.color = color;
                }
                
                Vector3 randomDir = UnityEngine.Random.onUnitSphere;
                randomDir.y = Mathf.Abs(randomDir.y) + 0.7f;
                Vector3 targetPos = burstPos + randomDir.normalized * UnityEngine.Random.Range(2.5f, 4.0f);
                
                float duration = UnityEngine.Random.Range(0.5f, 0.8f);
                
                // Move and shrink run as two separate tweens of equal duration; only the scale
                // tween's completion destroys the sphere.
                orb.transform.DOMove(targetPos, duration).SetEase(Ease.OutCirc);
                orb.transform.DOScale(Vector3.zero, duration).SetEase(Ease.InBack).OnComplete(() => 
                {
                    GameObject.Destroy(orb);
                });
            }
        }

        /// <summary>
        /// Each particle traces two turns (720°) while its radius grows to 1.5 and its height to 3,
        /// both linear in t. At t = 0.5 it sits one full turn round, at radius 0.75 and height 1.5.
        /// Positions are computed from the current transform position each update, so the spiral
        /// moves with the unit. Starts are staggered 0.05 s apart.
        /// </summary>
        private void CreateSpiralParticles(ElementType element, int count)
        {
            Color color = GetElementColor(element);
            float spiralHeight = 3f;
            float spiralRadius = 1.5f;
            
            for (int i = 0; i < count; i++)
            {
                GameObject particle = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                GameObject.Destroy(particle.GetComponent<Collider>());
                particle.transform.position = _transform.position;
                particle.transform.localScale = Vector3.one * 0.1f;
                
                Renderer rend = particle.GetComponent<Renderer>();
                Material mat = new Material(Shader.Find("Sprites/Default"));
                mat.color = color;
                rend.material = mat;
                
                float delay = i * 0.05f;
                float duration = 0.8f;
                
                Sequence seq = DOTween.Sequence();
                seq.AppendInterval(delay);
                seq.Append(DOVirtual.Float(0f, 1f, duration, (t) => {
                    if (particle != null)
                    {
                        float angle = t * 720f * Mathf.Deg2Rad;
                        float r = spiralRadius * t;
                        float h = spiralHeight * t;
                        
                        Vector3 pos = _transform.position + new Vector3(
                            Mathf.Cos(angle) * r,
                            h,
                            Mathf.Sin(angle) * r
                        );
                        particle.transform.position = pos;
                    }
                }).SetEase(Ease.OutQuad));
                seq.Join(particle.transform.DOScale(Vector3.zero, duration).SetEase(Ease.InQuad));
                seq.OnComplete(() => GameObject.Destroy(particle));
                seq.SetLink(particle);
            }
        }

        /// <summary>
        /// Spawns count bolts evenly over totalDuration through delayed calls linked to the owner.
        /// Each bolt is an 8-point line from 3 above the unit to a ground point 0.2 up at 1.5–2.5
        /// units out, with every point jittered up to 0.3. It flickers 1 → 0.5 → 1 in 0.2 s, fades
        /// to 0 in 0.15 s and then destroys itself.
        /// </summary>
        private void CreateAnimatedLightningBolts(ElementType element, int count, float totalDuration)
        {
            Color elementColor = GetElementColor(element);
            float delayPerBolt = totalDuration / count;
            
            for (int i = 0; i < count; i++)
            {   
                DOVirtual.DelayedCall(i * delayPerBolt, () => {
                    GameObject bolt = new GameObject("Lightning");
                    bolt.transform.position = _transform.position;
                    
                    LineRenderer line = bolt.AddComponent<LineRenderer>();
                    line.positionCount = 8;
                    line.startWidth = 0.08f;
                    line.endWidth = 0.02f;
                    line.material = new Material(Shader.Find("Sprites/Default"));
                    // elementColor is captured by all the delayed callbacks; setting alpha to 1
                    // only resets that shared copy.
                    elementColor.a = 1f;
                    line.material.color = elementColor;
                    
                    Vector3 start = _transform.position + Vector3.up * 3f;
                    float randomAngle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                    Vector3 end = _transform.position + new Vector3(
                        Mathf.Cos(randomAngle) * UnityEngine.Random.Range(1.5f, 2.5f),
                        0.2f,
                        Mathf.Sin(randomAngle) * UnityEngine.Random.Range(1.5f, 2.5f)
                    );
                    
                    for (int j = 0; j < 8; j++)
                    {
                        float t = j / 7f;
                        Vector3 pos = Vector3.Lerp(start, end, t);
                        pos += UnityEngine.Random.insideUnitSphere * 0.3f;
                        line.SetPosition(j, pos);
                    }
                    
                    Sequence seq = DOTween.Sequence();
                    seq.Append(DOVirtual.Float(1f, 0.5f, 0.1f, (v) => {
                        if (line != null)
                        {
                            Color c = line.material.color;
                            c.a = v;
                            line.material.color = c;
                        }
                    }).SetLoops(2, LoopType.Yoyo));
                    seq.Append(DOVirtual.Float(0.5f, 0f, 0.15f, (v) => {
                        if (line != null)
                        {
                            Color c = line.material.color;
                            c.a = v;
                            line.material.color = c;
                        }
                    }));
                    seq.OnComplete(() => GameObject.Destroy(bolt));
                    seq.SetLink(bolt);
                }).SetLink(_owner.gameObject);
            }
        }

        /// <summary>
        /// Cubes of random size and rotation scatter 2–4 units from the unit's position. Direction
        /// y is halved after taking its absolute value, so debris spreads mostly sideways and
        /// slightly up. They tumble, shrink and destroy themselves over 0.8 s.
        /// </summary>
        private void CreateDebrisExplosion(ElementType element, int count)
        {
            Color color = GetElementColor(element);
            
            for (int i = 0; i < count; i++)
            {
                GameObject debris = GameObject.CreatePrimitive(PrimitiveType.Cube);
                GameObject.Destroy(debris.GetComponent<Collider>());
                debris.transform.position = _transform.position + Vector3.up * 0.5f;
                debris.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.1f, SCALE_CAP);
                debris.transform.rotation = UnityEngine.Random.rotation;
                
                Renderer rend = debris.GetComponent<Renderer>();
                Material mat = new Material(Shader.Find("Sprites/Default"));
                mat.color = color;
                rend.material = mat;
                
                Vector3 direction = UnityEngine.Random.onUnitSphere;
                direction.y = Mathf.Abs(direction.y) * 0.5f;
                Vector3 targetPos = _transform.position + direction * UnityEngine.Random.Range(2f, 4f);
                
                Sequence seq = DOTween.Sequence();
                seq.Append(debris.transform.DOMove(targetPos, 0.8f).SetEase(Ease.OutQuad));
                seq.Join(debris.transform.DORotate(UnityEngine.Random.insideUnitSphere * 360f, 0.8f, RotateMode.FastBeyond360));
                seq.Join(debris.transform.DOScale(Vector3.zero, 0.8f).SetEase(Ease.InQuad));
                seq.OnComplete(() => GameObject.Destroy(debris));
                seq.SetLink(debris);
            }
        }

        /// <summary>
        /// Each crack is a 5-point world-space line along a random ground direction. Points are 0.5
        /// apart with ±0.2 jitter, and points 1–4 are pinned to y 0.05. One more point is revealed
        /// every 0.05 s, and the line then fades over 0.8 s before being destroyed. Cracks are
        /// started every totalDuration / count seconds.
        /// </summary>
        private void CreateAnimatedGroundCracks(ElementType element, int count, float totalDuration)
        {
            Color color = GetElementColor(element);
            float delayPerCrack = totalDuration / count;
            
            for (int i = 0; i < count; i++)
            {
                DOVirtual.DelayedCall(i * delayPerCrack, () => {
                    GameObject crack = new GameObject("GroundCrack");
                    crack.transform.position = _transform.position + Vector3.up * 0.05f;
                    
                    LineRenderer line = crack.AddComponent<LineRenderer>();
                    line.positionCount = 5;
                    line.startWidth = 0.1f;
                    line.endWidth = 0.02f;
                    line.material = new Material(Shader.Find("Sprites/Default"));
                    color.a = 0.9f;
                    line.material.color = color;
                    
                    float randomAngle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                    Vector3 direction = new Vector3(Mathf.Cos(randomAngle), 0, Mathf.Sin(randomAngle));
                    
                    Vector3[] positions = new Vector3[5];
                    positions[0] = _transform.position;
                    
                    for (int j = 1; j < 5; j++)
                    {
                        Vector3 pos = _transform.position + direction * (j * 0.5f);
                        pos += new Vector3(
                            UnityEngine.Random.Range(-0.2f, 0.2f),
                            0,
                            UnityEngine.Random.Range(-0.2f, 0.2f)
                        );
                        pos.y = 0.05f;
                        positions[j] = pos;
                    }
                    
                    Sequence seq = DOTween.Sequence();
                    for (int j = 0; j < 5; j++)
                    {
                        // Copies the loop variable so each callback reveals its own vertex count
                        // instead of the final value.
                        int index = j;
                        seq.AppendCallback(() => {
                            if (line != null)
                            {
                                line.positionCount = index + 1;
                                for (int k = 0; k <= index; k++)
                                {
                                    line.SetPosition(k, positions[k]);
                                }
                            }
                        });
                        seq.AppendInterval(0.05f);
                    }
                    seq.Append(DOVirtual.Float(0.9f, 0f, 0.8f, (v) => {
                        if (line != null) 
                        {
                            Color c = line.material.color;
                            c.a = v;
                            line.material.color = c;
                        }
                    }));
                    seq.OnComplete(() => GameObject.Destroy(crack));
                    seq.SetLink(crack);
                }).SetLink(_owner.gameObject);
            }
        }

        /// <summary>
        /// Spreads count batches over 2 s; each batch is 3 bolts over 0.3 s. For count 20 a batch
        /// starts every 0.1 s, giving 60 bolts.
        /// </summary>
        private void CreateAnimatedLightningStorm(ElementType element, int count)
        {
            float delayPerBolt = 2f / count;
            
            for (int i = 0; i < count; i++)
            {
                DOVirtual.DelayedCall(i * delayPerBolt, () => {
                    CreateAnimatedLightningBolts(element, 3, 0.3f);
                }).SetLink(_owner.gameObject);
            }
        }

        /// <summary>
        /// Spawns 40 flames evenly over duration, one every 0.075 s for 3 s. Each starts on a
        /// random ring 0.8–1.5 units out and 0.2–0.5 up, then rises 2 units and shrinks to zero in
        /// 0.8 s before being destroyed.
        /// </summary>
        private void CreateFlameAura(ElementType element, float duration)
        {
            int particleCount = 40;
            Color color = GetElementColor(element);
            
            for (int i = 0; i < particleCount; i++)
            {
                DOVirtual.DelayedCall(i * (duration / particleCount), () => {
                    GameObject flame = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    GameObject.Destroy(flame.GetComponent<Collider>());
                    
                    float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                    float radius = UnityEngine.Random.Range(0.8f, 1.5f);
                    Vector3 startPos = _transform.position + new Vector3(
                        Mathf.Cos(angle) * radius,
                        UnityEngine.Random.Range(0.2f, 0.5f),
                        Mathf.Sin(angle) * radius
                    );
                    
                    flame.transform.position = startPos;
                    flame.transform.localScale = Vector3.one * 0.15f;
                    
                    Renderer rend = flame.GetComponent<Renderer>();
                    Material mat = new Material(Shader.Find("Sprites/Default"));
                    mat.color = color;
                    rend.material = mat;
                    
                    Vector3 endPos = startPos + Vector3.up * 2f;
                    
                    Sequence seq = DOTween.Sequence();
                    seq.Append(flame.transform.DOMove(endPos, 0.8f).SetEase(Ease.OutQuad));
                    seq.Join(flame.transform.DOScale(Vector3.zero, 0.8f).SetEase(Ease.InQuad));
                    seq.OnComplete(() => GameObject.Destroy(flame));
                    seq.SetLink(flame);
                }).SetLink(_owner.gameObject);
            }
        }

        /// <summary>
        /// A closing effect made of two parts. A unit circle at ground level scales from 0.3 ×
        /// unitScale to 1.5 × unitScale over 60% of duration while fading from 0.8 alpha. Three
        /// spheres with trails orbit on pivots 120° apart, spinning 900° while rising 1.5 ×
        /// unitScale and shrinking over the full duration. For unitScale 1 and duration 2, the
        /// pulse grows from 0.3 to 1.5 over 1.2 s and the orbs circle at radius 0.9.
        /// </summary>
        private void CreateContemplationEffect(ElementType element, float unitScale, float duration = 2f)
        {
            Color color = GetElementColor(element);
            Vector3 basePos = _transform.position + Vector3.up * 0.1f;
            
            GameObject groundPulse = new GameObject("ContemplationPulse");
            groundPulse.transform.position = basePos;
            LineRenderer pulseLine = groundPulse.AddComponent<LineRenderer>();
            pulseLine.positionCount = 40;
            pulseLine.loop = true;
            pulseLine.useWorldSpace = false;
            pulseLine.startWidth = 0.08f;
            pulseLine.endWidth = 0.08f;
            pulseLine.material = new Material(Shader.Find("Sprites/Default"));
            pulseLine.material.color = color;
            
            for (int i = 0; i < 40; i++)
            {
                float angle = i * 9f * Mathf.Deg2Rad;
                pulseLine.SetPosition(i, new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)));
            }
            
            groundPulse.transform.localScale = Vector3.one * (unitScale * SCALE_CAP);
            
            Sequence seq = DOTween.Sequence();
            seq.Append(groundPulse.transform.DOScale(Vector3.one * (unitScale * 1.5f), duration * 0.6f).SetEase(Ease.OutCubic));
            seq.Join(DOVirtual.Float(0.8f, 0f, duration * 0.6f, (v) => {
                if (pulseLine != null) 
                {
                    Color c = pulseLine.material.color;
                    c.a = v;
                    pulseLine.material.color = c;
                }
            }));
            seq.OnComplete(() => GameObject.Destroy(groundPulse));
            
            int orbitingParticleCount = 3;
            // Orbit radius never drops below 0.6, so small forms still show visible orbits.
            float orbRadius = Mathf.Max(0.6f, unitScale * 0.9f);
            
            for (int i = 0; i < orbitingParticleCount; i++)
            {
                GameObject pivot = new GameObject($"OrbPivot_{i}");
                pivot.transform.position = basePos;
                pivot.transform.eulerAngles = new Vector3(0, i * (360f / orbitingParticleCount), 0);
                
                GameObject particle = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                GameObject.Destroy(particle.GetComponent<Collider>());
                particle.transform.SetParent(pivot.transform);
                particle.transform.localPosition = new Vector3(orbRadius, 0, 0);
                particle.transform.localScale = Vector3.one * 0.15f;
                
                Renderer rend = particle.GetComponent<Renderer>();
                Material mat = new Material(Shader.Find("Sprites/Default"));
                mat.color = color;
                rend.material = mat;
                
                // The trail reuses the sphere's material and stays alive until the pivot and its
                // child are destroyed at the end of the sequence.
                TrailRenderer trail = particle.AddComponent<TrailRenderer>();
                trail.time = 0.4f;
                trail.startWidth = 0.1f;
                trail.endWidth = 0f;
                trail.material = mat;
                trail.autodestruct = false;
                
                Sequence particleSeq = DOTween.Sequence();
                particleSeq.Append(pivot.transform.DORotate(new Vector3(0, 900f, 0), duration, RotateMode.LocalAxisAdd).SetEase(Ease.OutCubic));
                particleSeq.Join(pivot.transform.DOMoveY(basePos.y + unitScale * 1.5f, duration).SetEase(Ease.OutQuad));
                particleSeq.Join(particle.transform.DOScale(Vector3.zero, duration).SetEase(Ease.InExpo));
                particleSeq.OnComplete(() => GameObject.Destroy(pivot));
            }
        }

        /// <summary>
        /// Fixed effect color per element; None and any other value fall back to white.
        /// </summary>
        private Color GetElementColor(ElementType element)
        {
            switch (element)
            {
                case ElementType.Fire: return new Color(1f, SCALE_CAP, 0.1f);
                case ElementType.Water: return new Color(0.2f, 0.5f, 1f);
                case ElementType.Wood: return new Color(0.2f, 0.9f, SCALE_CAP);
                case ElementType.Metal: return new Color(0.85f, 0.85f, 0.95f);
                case ElementType.Earth: return new Color(0.8f, 0.6f, 0.2f);
                default: return Color.white;
            }
        }

        /// <summary>
        /// Swaps each renderer to a fresh silhouette material with the element glow and intensity
        /// 8, copying the main texture so the outline keeps the sprite's shape. Renderers with a
        /// DynamicShadowMarker or with "Shadow" in their name keep their material. Without the
        /// shader, no guard is created and nothing is swapped.
        /// </summary>
        private void ApplySilhouetteEffect(Renderer[] renderers, ElementType element, float duration)
        {
            if (_silhouetteShader == null)
            {
                _silhouetteShader = ShaderKeepAlive.GetShader("Forge/EvolutionSilhouette");
            }
            
            if (renderers == null || renderers.Length == 0 || _silhouetteShader == null) return;
            
            Color glowColor = GetElementColor(element);
            
            // A missing or destroyed guard is replaced by a new component on the owner;
            // BeginGuarding runs before any material is swapped.
            if (_materialGuard == null || _materialGuard.Equals(null))
            {
                _materialGuard = _owner.gameObject.AddComponent<EvolutionMaterialGuard>();
            }
            _materialGuard.BeginGuarding();
            
            foreach (var renderer in renderers)
            {
                if (renderer == null) continue;
                if (renderer.GetComponent<DynamicShadowMarker>() != null) continue;
                if (renderer.gameObject.name.Contains("Shadow")) continue;
                
                Material mat = new Material(_silhouetteShader);
                mat.SetColor("_GlowColor", glowColor);
                mat.SetFloat("_GlowIntensity", 8f);
                
                if (renderer.material.HasProperty("_MainTex"))
                {
                    mat.SetTexture("_MainTex", renderer.material.GetTexture("_MainTex"));
                }
                
                renderer.material = mat;
            }
        }

        /// <summary>
        /// Loads the cue from Resources on every call. It plays nothing when the audio manager or
        /// the cue is missing.
        /// </summary>
        private void PlayEvolutionSound()
        {
            if (AudioManager.Instance == null) return;
            
            var smallPopCue = Resources.Load<AudioCueSO>("Audio/SFX_Evolution");
            if (smallPopCue != null)
            {
                AudioManager.Instance.PlaySFX(smallPopCue);
            }
        }
        
        /// <summary>
        /// A short 1.25× pop that then bounces back to the resting scale. Existing tweens on the
        /// transform are killed first without being completed. With a UnitVisualController, the
        /// resting scale comes from its immediate refresh.
        /// </summary>
        private void ApplyAbsorptionPop()
        {
            if (_transform == null) return;
            
            UnitVisualController vc = _owner?.GetComponentInChildren<UnitVisualController>();
            if (vc != null)
            {
                vc.RefreshVisualScaleImmediate();
                // Read after the refresh, so the pop returns to whatever scale the visual
                // controller has just set.
                Vector3 targetScale = _transform.localScale;
                
                _transform.DOKill(false);
                Sequence seq = DOTween.Sequence();
                seq.Append(_transform.DOScale(targetScale * 1.25f, 0.15f).SetEase(Ease.OutQuad));
                seq.Append(_transform.DOScale(targetScale, 0.2f).SetEase(Ease.OutBounce));
                seq.SetLink(_transform.gameObject);
                return;
            }
            
            // Fallback resting scale = VisualScale × (1 + min(absorptions × 0.03, 0.3)). For
            // VisualScale 1.2 and 5 absorptions: 1.2 × 1.15 = 1.38, popping to 1.725 first.
            var stats = _getStats();
            float baseScale = stats?.VisualScale ?? 1f;
            float absorptionBoost = 1f + Mathf.Min(_evolutionData.TotalAbsorptions * SCALE_PER_ABSORPTION, SCALE_CAP);
            float calculatedScale = baseScale * absorptionBoost;
            
            _transform.DOKill(false);
            Sequence fallbackSeq = DOTween.Sequence();
            fallbackSeq.Append(_transform.DOScale(calculatedScale * 1.25f, 0.15f).SetEase(Ease.OutQuad));
            fallbackSeq.Append(_transform.DOScale(calculatedScale, 0.2f).SetEase(Ease.OutBounce));
            fallbackSeq.SetLink(_transform.gameObject);
        }
        /// <summary>
        /// Returns 1 at a stage that can no longer evolve or when any recipe is already satisfied.
        /// It returns 0 with no recipes or a zero-cost cheapest recipe. Otherwise it returns total
        /// points divided by the cheapest recipe's total, clamped to 0–1. For example, recipes
        /// costing 10 and 6 with 3 points and none satisfied give 3 / 6 = 0.5.
        /// </summary>
        public float GetEvolutionProgress()
        {
            if (!_evolutionData.CurrentStage.CanEvolve()) return 1f;
            
            var recipes = RecipeValidator.GetAllRecipes(_evolutionData.SpeciesId, _evolutionData.CurrentStage);
            if (recipes == null || recipes.Count == 0) return 0f;
            
            int cheapestRequirement = int.MaxValue;
            
            foreach (var recipe in recipes)
            {
                if (recipe.Requirements.Total < cheapestRequirement)
                {
                    cheapestRequirement = recipe.Requirements.Total;
                }
                
                // May return before every recipe has been checked for the minimum, which is
                // harmless because the result is then 1.
                if (recipe.AreSatisfiedBy(_evolutionData.Points))
                {
                    return 1f;
                }
            }
            
            if (cheapestRequirement == 0 || cheapestRequirement == int.MaxValue) return 0f;
            
            return Mathf.Clamp01((float)_evolutionData.Points.Total / cheapestRequirement);
        }

        /// <summary>
        /// Floating XP text 1.5 above the unit, showing the element and the amount absorbed.
        /// </summary>
        private void ShowAbsorptionFeedback(ElementType element, int amount)
        {
            FloatingTextManager.Instance?.SpawnXPText(
                _transform.position + Vector3.up * 1.5f,
                element,
                amount
            );
        }

        /// <summary>
        /// Particles travel from 2 above the unit down to its position, alongside the local flash
        /// and ripple.
        /// </summary>
        private void ShowMergeFeedback(ElementType element)
        {
            VFXManager.Instance?.PlayAbsorptionParticles(
                _transform.position + Vector3.up * 2f,
                _transform.position,
                element
            );
            
            CreateMergeFlash(element);
            CreateMergeRipple(element);
        }
        
        /// <summary>
        /// Eight spheres 45° apart fly out 1.5 units at height 0.8 while shrinking over 0.3 s, then
        /// destroy themselves.
        /// </summary>
        private void CreateMergeFlash(ElementType element)
        {
            Color color = GetElementColor(element);
            
            for (int i = 0; i < 8; i++)
            {
                GameObject flash = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                GameObject.Destroy(flash.GetComponent<Collider>());
                flash.transform.position = _transform.position + Vector3.up * 0.8f;
                flash.transform.localScale = Vector3.one * 0.15f;
                
                Renderer rend = flash.GetComponent<Renderer>();
                Material mat = new Material(Shader.Find("Sprites/Default"));
                mat.color = color;
                rend.material = mat;
                
                float angle = i * 45f * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                
                Sequence seq = DOTween.Sequence();
                seq.Append(flash.transform.DOMove(_transform.position + dir * 1.5f + Vector3.up * 0.8f, 0.3f).SetEase(Ease.OutQuad));
                seq.Join(flash.transform.DOScale(Vector3.zero, 0.3f).SetEase(Ease.InQuad));
                seq.OnComplete(() => GameObject.Destroy(flash));
                seq.SetLink(flash);
            }
        }
        
        /// <summary>
        /// Two rings of 30 points (12° apart), the second 0.15 s later, each expanding from radius
        /// 0.2 to 2.5 over 0.5 s while alpha drops from 0.7.
        /// </summary>
        private void CreateMergeRipple(ElementType element)
        {
            Color color = GetElementColor(element);
            
            for (int i = 0; i < 2; i++)
            {
                GameObject ripple = new GameObject($"MergeRipple_{i}");
                ripple.transform.position = _transform.position + Vector3.up * 0.1f;
                
                LineRenderer line = ripple.AddComponent<LineRenderer>();
                line.positionCount = 30;
                line.loop = true;
                line.startWidth = 0.08f;
                line.endWidth = 0.08f;
                line.material = new Material(Shader.Find("Sprites/Default"));
                color.a = 0.7f;
                line.material.color = color;
                line.useWorldSpace = false;
                
                float radius = 0.2f;
                for (int j = 0; j < 30; j++)
                {
                    float angle = j * 12f * Mathf.Deg2Rad;
                    Vector3 pos = new Vector3(
                        Mathf.Cos(angle) * radius,
                        0,
                        Mathf.Sin(angle) * radius
                    );
                    line.SetPosition(j, pos);
                }
                
                // The material instance is cached once so the fade tween does not need to query
                // line.material on each update.
                Material lineMat = line.material;
                
                float delay = i * 0.15f;
                Sequence seq = DOTween.Sequence();
                seq.AppendInterval(delay);
                seq.Append(DOVirtual.Float(radius, 2.5f, 0.5f, (v) => {
                    if (line != null)
                    {
                        for (int j = 0; j < 30; j++)
                        {
                            float angle = j * 12f * Mathf.Deg2Rad;
                            Vector3 pos = new Vector3(
                                Mathf.Cos(angle) * v,
                                0,
                                Mathf.Sin(angle) * v
                            );
                            line.SetPosition(j, pos);
                        }
                    }
                }).SetEase(Ease.OutQuad));
                seq.Join(DOVirtual.Float(0.7f, 0f, 0.5f, (v) => {
                    if (line != null && lineMat != null) 
                    {
                        Color c = lineMat.color;
                        c.a = v;
                        lineMat.color = c;
                    }
                }));
                seq.OnComplete(() => GameObject.Destroy(ripple));
                seq.SetLink(ripple);
            }
        }
        
        /// <summary>
        /// Runs at the end of the sequence, after CompleteEvolution, so the effect and the text use
        /// the new stage, for example "-&gt; Adult &lt;-".
        /// </summary>
        private void ShowEvolutionFeedback(ElementType dominantElement)
        {
            VFXManager.Instance?.PlayEvolutionEffect(
                _transform.position,
                _evolutionData.CurrentStage,
                dominantElement
            );
            
            FloatingTextManager.Instance?.SpawnEvolutionText(
                _transform.position + Vector3.up * 2f,
                $"-> {_evolutionData.CurrentStage} <-",
                _evolutionData.CurrentStage
            );
        }

        /// <summary>
        /// One floating label per element with a positive bonus, stacked upward from 2.5 in steps
        /// of 0.6 in enum declaration order. A bonus of Water 2 and Earth 1 gives two labels at
        /// heights 2.5 and 3.1, assuming Water is declared before Earth. None is skipped.
        /// </summary>
        private void ShowFloorBonusFeedback(ElementalPoints bonus)
        {
            if (_transform == null) return;
            const float baseY = 2.5f;
            float y = baseY;
            foreach (ElementType e in System.Enum.GetValues(typeof(ElementType)))
            {
                if (e == ElementType.None) continue;
                int amount = bonus.GetElement(e);
                if (amount <= 0) continue;
                string kanji = e.GetKanji();
                Color color = e.GetColor();
                FloatingTextManager.Instance?.SpawnText(
                    $"+{amount} {kanji}",
                    _transform.position + Vector3.up * y,
                    color,
                    1.3f);
                y += 0.6f;
            }
        }
        #endregion
    }
}
