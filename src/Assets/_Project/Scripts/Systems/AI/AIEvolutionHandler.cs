/*
 * Drives an AI player's automatic unit merging. It scores every ordered pair of army units and
 * merges the best pair by adding the sacrifice's initial elemental points to the absorber and
 * removing the sacrifice. The absorber evolves when RecipeValidator finds a matching recipe, and
 * the process repeats until no worthwhile pair is left. All queries read the shared PlayerData
 * army and RecipeValidator's recipe tables. If the validator is not initialized, scoring falls
 * back to a stage and strength heuristic, and absorption only removes the sacrifice. The other
 * public methods rank units by percentage progress toward their nearest recipe, and
 * ForceEvolutionBoost tops up points to complete one recipe outright.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Systems.Lobby;

namespace Forge.Core.Systems.AI
{
    /// <summary>
    /// AI 진화 핸들러 - AI 플레이어의 자동 진화/흡수 로직을 담당합니다.
    /// PvP 자동 전투에서 AI가 유닛을 진화시킬 수 있도록 지원합니다.
    /// </summary>
    public class AIEvolutionHandler
    {
        /// <summary>
        /// Most public methods accept a null player or army and then return their empty result.
        /// </summary>
        private readonly PlayerData _player;
        /// <summary>
        /// Every absorption score is multiplied by this value. The constructor clamps it to between
        /// 0.1 and 1.0, so 2.0 becomes 1.0 and 0.05 becomes 0.1. Because it is always positive, it
        /// never changes the ranking of pairs or the sign that ends the merge loop.
        /// </summary>
        private readonly float _efficiencyMultiplier;

        /// <summary>
        /// AI 진화 핸들러 생성자
        /// </summary>
        /// <param name="player">AI 플레이어 데이터</param>
        /// <param name="efficiencyMultiplier">AI 효율성 배율 (보너스 계산에 사용, 기본값 1.0)</param>
        public AIEvolutionHandler(PlayerData player, float efficiencyMultiplier = 1.0f)
        {
            _player = player;
            _efficiencyMultiplier = Mathf.Clamp(efficiencyMultiplier, 0.1f, 1.0f);
        }

        /// <summary>
        /// 자동 흡수 처리 - 가장 효율적인 진화를 찾아 실행
        /// </summary>
        /// <returns>수행한 흡수 횟수</returns>
        public int ProcessAbsorptions()
        {
            // A pair needs at least two units.
            if (_player?.Army == null || _player.ArmySize < 2)
            {
                return 0;
            }

            int absorptionCount = 0;

            // 모든 가능한 흡수 조합을 찾아서 가장 효율적인 것부터 실행
            while (true)
            {
                // The whole army is searched again on each pass, because the previous merge
                // changed points and stages and removed a unit.
                var bestPair = FindBestAbsorptionPair();
                // The winning pair's score is computed again here. A negative best score means
                // even the best merge loses more than it gains, so merging stops; a score of
                // exactly zero still merges.
                if (bestPair == null ||
                    CalculateAbsorptionScore(bestPair.Value.absorber, bestPair.Value.sacrifice) < 0f)
                {
                    break;
                }

                PerformAbsorption(bestPair.Value.absorber, bestPair.Value.sacrifice);
                absorptionCount++;
            }

            return absorptionCount;
        }

        /// <summary>
        /// 흡수 가능한지 확인
        /// </summary>
        public bool CanAbsorb(PlayerUnitData absorber, PlayerUnitData sacrifice)
        {
            if (absorber == null || sacrifice == null)
            {
                return false;
            }

            // The pair search walks the same list twice, so this check rules out a unit pairing
            // with itself.
            if (absorber == sacrifice)
            {
                return false;
            }

            if (absorber.Stats == null || sacrifice.Stats == null)
            {
                return false;
            }

            // 동일 유닛 군대 내에 있는지 확인
            if (!_player.Army.Contains(absorber) || !_player.Army.Contains(sacrifice))
            {
                return false;
            }

            // Mega-stage units can never absorb, but a Mega unit can still be a sacrifice.
            return absorber.Stage != EvolutionStage.Mega;
        }

        /// <summary>
        /// 현재 가장 가까운 진화 대상 반환
        /// </summary>
        public UnitStatsSO GetPriorityEvolutionTarget()
        {
            // Units with no recipes are skipped. The result is the Stats of the unit with the
            // highest progress percentage. Starting at -1 lets a unit at 0% qualify, and the
            // strict comparison keeps the earliest unit in army order on ties.
            if (!RecipeValidator.IsInitialized || _player?.Army == null)
            {
                return null;
            }

            // 가장 진화에 가까운 유닛 찾기
            PlayerUnitData closestToEvolution = null;
            int highestProgress = -1;

            foreach (var unit in _player.Army)
            {
                if (unit.Stage == EvolutionStage.Mega || string.IsNullOrEmpty(unit.SpeciesId))
                {
                    continue;
                }

                var recipes = RecipeValidator.GetAllRecipes(unit.SpeciesId, unit.Stage);
                if (recipes.Count == 0) continue;

                int progress = CalculateRecipeProgress(unit, recipes);
                if (progress > highestProgress)
                {
                    highestProgress = progress;
                    closestToEvolution = unit;
                }
            }

            if (closestToEvolution == null)
            {
                return null;
            }

            return closestToEvolution.Stats;
        }

        /// <summary>
        /// 우선 원소 반환 (가장 진화에 가까운 유닛의 부족한 원소)
        /// </summary>
        public ElementType GetPriorityElement()
        {
            if (!RecipeValidator.IsInitialized || _player?.Army == null)
            {
                return ElementType.None;
            }

            // The target can be a unit with no recipes, because GetClosestToEvolution does not
            // skip such units; that case returns the unit's own element.
            var target = GetClosestToEvolution();

            if (target == null)
            {
                return ElementType.None;
            }

            var recipes = RecipeValidator.GetAllRecipes(target.SpeciesId, target.Stage);
            if (recipes.Count == 0)
            {
                return target.Element;
            }

            // Only the recipe with the highest CalculatedPriority is examined, not the recipe
            // nearest completion.
            var bestRecipe = recipes.OrderByDescending(r => r.CalculatedPriority).First();

            var deficit = ElementType.None;
            var maxDeficit = 0;
            
            // Picks the element with the largest positive shortfall. Example: the recipe needs
            // Fire 5 and Water 3, and the unit has Fire 4 and Water 0. Fire is missing 1 and Water
            // is missing 3, so Water is returned. Ties keep the earlier enum value.
            foreach (ElementType element in System.Enum.GetValues(typeof(ElementType)))
            {
                if (element == ElementType.None) continue;

                int required = bestRecipe.Requirements.GetElement(element);
                if (required > 0)
                {
                    int current = target.AccumulatedPoints.GetElement(element);
                    int missing = required - current;

                    if (missing > maxDeficit)
                    {
                        maxDeficit = missing;
                        deficit = element;
                    }
                }
            }

            // Reached when every required element is already met.
            if (deficit == ElementType.None)
            {
                return target.Element;
            }

            return deficit;
        }

        /// <summary>
        /// 가장 진화에 가까운 유닛 반환
        /// </summary>
        public PlayerUnitData GetClosestToEvolution()
        {
            if (_player?.Army == null)
            {
                return null;
            }

            PlayerUnitData closestUnit = null;
            int highestProgress = -1;

            foreach (var unit in _player.Army)
            {
                if (unit.Stage == EvolutionStage.Mega || string.IsNullOrEmpty(unit.SpeciesId))
                {
                    continue;
                }

                var recipes = RecipeValidator.GetAllRecipes(unit.SpeciesId, unit.Stage);
                // A unit with no recipes gets progress 0, which still beats the starting -1. So
                // such a unit is returned if it comes first and no later unit exceeds 0%.
                int progress = CalculateRecipeProgress(unit, recipes);
                if (progress > highestProgress)
                {
                    highestProgress = progress;
                    closestUnit = unit;
                }
            }

            return closestUnit;
        }

        /// <summary>
        /// 후보 유닛이 진화에 얼마나 기여하는지 점수 반환
        /// </summary>
        public float GetEvolutionContributionScore(UnitStatsSO candidate)
        {
            if (candidate == null || !RecipeValidator.IsInitialized)
            {
                return 0f;
            }

            if (_player?.Army == null || _player.ArmySize == 0)
            {
                return 0f;
            }

            float maxContribution = 0f;

            foreach (var unit in _player.Army)
            {
                if (unit.Stage == EvolutionStage.Mega || string.IsNullOrEmpty(unit.SpeciesId))
                {
                    continue;
                }

                var recipes = RecipeValidator.GetAllRecipes(unit.SpeciesId, unit.Stage);
                if (recipes.Count == 0) continue;

                var preview = RecipeValidator.PreviewAbsorption(
                    unit.SpeciesId, unit.Stage,
                    unit.AccumulatedPoints, candidate.InitialElementalPoints);

                // A merge that would evolve the unit earns a fixed 10, the top of this scale.
                if (preview.WillEvolve)
                {
                    maxContribution = Mathf.Max(maxContribution, 10f);
                }
                else
                {
                    // Otherwise the score is the progress gain as a fraction times 8. Example: 40%
                    // rising to 70% gives 0.3 × 8 = 2.4. Progress is clamped to 100, so this part
                    // stays below 8.
                    float currentProgress = CalculateRecipeProgress(unit, recipes) / 100f;

                    var mergedPoints = unit.AccumulatedPoints + candidate.InitialElementalPoints;
                    float projectedProgress = CalculateProgressWithPoints(mergedPoints, unit.SpeciesId, unit.Stage) / 100f;

                    float contribution = projectedProgress - currentProgress;
                    maxContribution = Mathf.Max(maxContribution, contribution * 8f);
                }

                // A candidate of the same species gets at least 5. The result is the maximum over
                // all army units and is never below 0.
                if (candidate.SpeciesId == unit.SpeciesId)
                {
                    maxContribution = Mathf.Max(maxContribution, 5f);
                }
            }

            return maxContribution;
        }

        #region Private Methods

        /// <summary>
        /// 가장 효율적인 흡수 쌍 찾기
        /// </summary>
        public (PlayerUnitData absorber, PlayerUnitData sacrifice)? FindBestAbsorptionPair()
        {
            if (_player?.Army == null || _player.ArmySize < 2)
            {
                return null;
            }

            // Both loops walk this snapshot rather than the live army.
            var army = _player.Army.ToList();
            // Starting at MinValue lets the first valid pair win even with a negative score.
            // ProcessAbsorptions then decides whether to act on it.
            float bestScore = float.MinValue;
            PlayerUnitData bestAbsorber = null;
            PlayerUnitData bestSacrifice = null;

            foreach (var absorber in army)
            {
                // CanAbsorb also rejects Mega absorbers, but it does not check SpeciesId, so that
                // filter lives only here.
                if (absorber.Stage == EvolutionStage.Mega || string.IsNullOrEmpty(absorber.SpeciesId))
                {
                    continue;
                }

                foreach (var sacrifice in army)
                {
                    if (!CanAbsorb(absorber, sacrifice))
                    {
                        continue;
                    }

                    float score = CalculateAbsorptionScore(absorber, sacrifice);

                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestAbsorber = absorber;
                        bestSacrifice = sacrifice;
                    }
                }
            }

            // Null when no pair passed CanAbsorb.
            if (bestAbsorber == null)
            {
                return null;
            }

            return (bestAbsorber, bestSacrifice);
        }

        /// <summary>
        /// 실제 흡수 실행
        /// </summary>
        private void PerformAbsorption(PlayerUnitData absorber, PlayerUnitData sacrifice)
        {
            // With no recipe data, the sacrifice is removed and the absorber is left unchanged.
            if (!RecipeValidator.IsInitialized)
            {
                _player.RemoveUnit(sacrifice);
                return;
            }

            // 포인트 합산
            absorber.AccumulatedPoints = absorber.AccumulatedPoints + sacrifice.Stats.InitialElementalPoints;

            // 흡수 횟수 증가
            absorber.AbsorptionCount += 1 + sacrifice.AbsorptionCount;

            // 희생된 유닛 제거
            _player.RemoveUnit(sacrifice);

            // 진화 조건 확인
            var recipe = RecipeValidator.FindBestRecipe(absorber.SpeciesId, absorber.Stage, absorber.AccumulatedPoints);
            // The sacrifice's own absorption count carries over plus one, so a sacrifice with 2
            // prior absorptions adds 3. Evolution is checked against the merged points. A recipe
            // without ResultStats leaves the unit unevolved, but the merged points stay.
            if (recipe != null && recipe.ResultStats != null)
            {
                ApplyEvolution(absorber, recipe);
            }
        }

        /// <summary>
        /// 진화 적용
        /// </summary>
        private void ApplyEvolution(PlayerUnitData unit, EvolutionRecipeSO recipe)
        {
            // Stage and species are replaced together, so later recipe lookups use the evolved
            // form.
            unit.Stats = recipe.ResultStats;
            unit.Stage = recipe.ResultStats.EvolutionStage;
            unit.Element = recipe.ResultStats.Element;
            unit.SpeciesId = recipe.ResultSpeciesId;

            // 진화 후 하한선 적용
            if (recipe.ResultStats != null)
            {
                // Accumulated points carry over rather than being reset. They pass through
                // EnforceFloor with the evolved form's initial points.
                unit.AccumulatedPoints = ElementalPoints.EnforceFloor(
                    unit.AccumulatedPoints,
                    recipe.ResultStats.InitialElementalPoints);
            }
        }

        /// <summary>
        /// 강제 진화 부스트 (라운드 종료 시 보정용)
        /// </summary>
        public bool ForceEvolutionBoost()
        {
            if (!RecipeValidator.IsInitialized || _player?.Army == null)
            {
                return false;
            }

            var target = GetClosestToEvolution();
            if (target == null)
            {
                return false;
            }

            var recipes = RecipeValidator.GetAllRecipes(target.SpeciesId, target.Stage);
            if (recipes.Count == 0)
            {
                return false;
            }

            EvolutionRecipeSO closestToComplete = null;
            int minDeficit = int.MaxValue;

            foreach (var recipe in recipes)
            {
                // Only positive per-element shortfalls are summed, so a surplus in one element
                // never offsets another. Example: the recipe needs Fire 5 and Water 3, and the
                // unit has Fire 7 and Water 1, giving a deficit of 0 + 2 = 2. Ties keep the first
                // recipe.
                int deficit =
                    Mathf.Max(0, recipe.Requirements.Wood - target.AccumulatedPoints.Wood) +
                    Mathf.Max(0, recipe.Requirements.Fire - target.AccumulatedPoints.Fire) +
                    Mathf.Max(0, recipe.Requirements.Earth - target.AccumulatedPoints.Earth) +
                    Mathf.Max(0, recipe.Requirements.Metal - target.AccumulatedPoints.Metal) +
                    Mathf.Max(0, recipe.Requirements.Water - target.AccumulatedPoints.Water);

                if (deficit < minDeficit)
                {
                    minDeficit = deficit;
                    closestToComplete = recipe;
                }
            }

            if (closestToComplete == null)
            {
                return false;
            }

            // The boost equals the shortfall exactly, so the chosen recipe's requirements are then
            // met in every element.
            var boost = new ElementalPoints(
                Mathf.Max(0, closestToComplete.Requirements.Wood - target.AccumulatedPoints.Wood),
                Mathf.Max(0, closestToComplete.Requirements.Fire - target.AccumulatedPoints.Fire),
                Mathf.Max(0, closestToComplete.Requirements.Earth - target.AccumulatedPoints.Earth),
                Mathf.Max(0, closestToComplete.Requirements.Metal - target.AccumulatedPoints.Metal),
                Mathf.Max(0, closestToComplete.Requirements.Water - target.AccumulatedPoints.Water)
            );

            target.AccumulatedPoints = target.AccumulatedPoints + boost;

            // FindBestRecipe may choose a different recipe from the one that was boosted. If
            // nothing with ResultStats matches, the method returns false, and the added points
            // remain.
            var updatedRecipe = RecipeValidator.FindBestRecipe(target.SpeciesId, target.Stage, target.AccumulatedPoints);
            if (updatedRecipe?.ResultStats != null)
            {
                ApplyEvolution(target, updatedRecipe);
                return true;
            }

            return false;
        }

        /// <summary>
        /// An evolving merge gets 1000 plus a bonus from the result's strength. A non-evolving
        /// merge gets 5 per percentage point of progress gained, so at most 500. Both kinds then
        /// receive the same-species bonus and the sacrifice-stage penalty.
        /// </summary>
        private float CalculateAbsorptionScore(PlayerUnitData absorber, PlayerUnitData sacrifice)
        {
            if (!RecipeValidator.IsInitialized)
            {
                return ScoreFallback(absorber, sacrifice);
            }

            float score = 0f;

            var preview = RecipeValidator.PreviewAbsorption(
                absorber.SpeciesId, absorber.Stage,
                absorber.AccumulatedPoints, sacrifice.Stats.InitialElementalPoints);

            if (preview.WillEvolve)
            {
                score += 1000f;

                // Example: a result with MaxHealth 200 and AttackDamage 20 gives 200 + 100 = 300,
                // which adds 150 for a total of 1150.
                float evolutionStrength =
                    (preview.TriggeredRecipe.ResultStats?.MaxHealth ?? 0) +
                    (preview.TriggeredRecipe.ResultStats?.AttackDamage ?? 0) * 5;
                score += evolutionStrength * 0.5f;
            }
            else
            {
                var currentRecipes = RecipeValidator.GetAllRecipes(absorber.SpeciesId, absorber.Stage);
                var currentProgress = CalculateRecipeProgress(absorber, currentRecipes);
                var projectedProgress = CalculateProgressWithPoints(
                    preview.MergedPoints, absorber.SpeciesId, absorber.Stage);

                // Example: progress rising from 40% to 60% adds 100.
                score += (projectedProgress - currentProgress) * 5f;
            }

            if (absorber.SpeciesId == sacrifice.SpeciesId)
            {
                score += 200f;
            }

            float sacrificeStrength = sacrifice.GetStrength();
            if (!preview.WillEvolve)
            {
                // The sacrifice's strength counts against the merge only when the merge does not
                // evolve the absorber.
                score -= sacrificeStrength * 0.1f;
            }

            // The penalty is 50 per stage ordinal, which discourages spending evolved units as
            // sacrifices.
            score -= (int)sacrifice.Stage * 50f;

            score *= _efficiencyMultiplier;

            return score;
        }

        private float ScoreFallback(PlayerUnitData absorber, PlayerUnitData sacrifice)
        {
            // Example: a sacrifice with strength 300 at stage ordinal 0 and an absorber at ordinal
            // 1 score 50 − 30 − 0 + 10 = 30. That is positive, so the merge loop keeps removing
            // units in this mode.
            float score = 50f;
            score -= sacrifice.GetStrength() * 0.1f;
            score -= (int)sacrifice.Stage * 20f;
            score += (int)absorber.Stage * 10f;
            return score * _efficiencyMultiplier;
        }

        private int CalculateRecipeProgress(PlayerUnitData unit, List<EvolutionRecipeSO> recipes)
        {
            // Progress is recomputed from the unit's current points, species and stage.
            return CalculateProgressWithPoints(unit.AccumulatedPoints, unit.SpeciesId, unit.Stage);
        }

        private int CalculateProgressWithPoints(
            ElementalPoints points, string speciesId, EvolutionStage stage)
        {
            if (!RecipeValidator.IsInitialized) return 0;

            var recipes = RecipeValidator.GetAllRecipes(speciesId, stage);
            if (recipes.Count == 0) return 0;

            int maxProgress = 0;

            foreach (var recipe in recipes)
            {
                int requiredTotal = recipe.Requirements.Total;
                // Recipes with no total requirement are skipped, which avoids dividing by zero.
                if (requiredTotal <= 0) continue;

                // Points above a recipe's need count only up to that need. Example: a recipe needs
                // Fire 4 and Water 6 (total 10), and the unit has Fire 9 and Water 3. That gives 4
                // + 3 = 7 relevant points, or 70%.
                int relevant =
                    Mathf.Min(points.Wood, recipe.Requirements.Wood) +
                    Mathf.Min(points.Fire, recipe.Requirements.Fire) +
                    Mathf.Min(points.Earth, recipe.Requirements.Earth) +
                    Mathf.Min(points.Metal, recipe.Requirements.Metal) +
                    Mathf.Min(points.Water, recipe.Requirements.Water);

                int progress = Mathf.RoundToInt((float)relevant / requiredTotal * 100f);
                if (progress > maxProgress)
                    maxProgress = progress;
            }

            // The best recipe's percentage is returned, from 0 to 100.
            return Mathf.Clamp(maxProgress, 0, 100);
        }

        #endregion
    }
}
