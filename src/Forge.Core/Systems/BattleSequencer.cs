/*
 * Runs the per-phase setup of the battle scene and the scripted intro that leads from unit
 * placement into a fight. ConfigureSystemsForPhase and ConfigureCameraForPhase each respond to the
 * GamePhase they are given. They toggle unit dragging, bench visibility, saving, mega timers, the
 * combat health UI and camera framing. StartIntroSequence runs a coroutine that enters BattleIntro
 * and waits for the player formation and any ghost-army invasion, or for a 15 second timeout. It
 * then plays the versus banner, synergy and event animations, enters Combat and raises the
 * combat-started event. Most singletons are null-checked, but GameLoopManager.Instance is used
 * throughout without a check.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Localization;
using Forge.Core.Systems.Combat.MatchSystems;
using Forge.Core.Systems.Lobby;
using Forge.View.UI.Combat.BattleAnalytics;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Events;
using Forge.Core.Data.Events;
using Forge.Core.Systems.Combat.Formation;
using Forge.Core.Systems.Online;
using Forge.Core.Data;
using Forge.Core.Systems.Economy;
using Forge.View.UI.GameState;
using Forge.View.UI.Setup;
using Forge.View.UI.Core;
using Forge.View.CameraSystems;
using Forge.View.UI.Events;
using DG.Tweening;

namespace Forge.Core.Systems
{
    public class BattleSequencer : MonoBehaviour
    {
        /// <summary>
        /// Dragging follows phase.AllowsDrag, and the bench is shown only in Setup and Shopping.
        /// Each other branch reacts to one specific phase, so entering a phase not named here
        /// changes only drag and bench state.
        /// </summary>
        public void ConfigureSystemsForPhase(GamePhase phase)
        {
            bool allowDrag = phase.AllowsDrag();
            bool showBench = phase == GamePhase.Setup || phase == GamePhase.Shopping;

            if (BattleManager.Instance != null)
            {
                BattleManager.Instance.SetUnitsInteractive(allowDrag);
                
                if (phase == GamePhase.Setup)
                {
                    BattleManager.Instance.ResetUnitsForSetup();
                }
                else if (phase == GamePhase.BattleIntro)
                {
                    // Positions and reset data are captured on entering BattleIntro, before
                    // StartCombat runs on entering Combat, so the snapshot holds the formation as
                    // placed and not any state from the fight.
                    BattleManager.Instance.SaveUnitPositions();
                    UnitResetManager.Instance?.SaveResetData();
                }
                else if (phase == GamePhase.Combat)
                {
                    BattleManager.Instance.StartCombat();
                }
            }

            if (BenchManager.Instance != null)
            {
                if (showBench)
                {
                    BenchManager.Instance.ShowAllSlots();
                }
                else
                {
                    BenchManager.Instance.HideAllSlots();
                }

                if (phase == GamePhase.Combat)
                {
                    // The bench slots are already hidden just above. This delayed check
                    // force-hides them again 1.5 seconds later, but only if the loop is still in
                    // Combat at that moment.
                    StartCoroutine(EnsureSlotsHidden());
                }
            }

            if (phase == GamePhase.Setup)
            {
                // MegaTimerSystem.Instance and GameLoopManager.Instance are dereferenced without a
                // null check, so both must exist whenever Setup is entered.
                SaveManager.Instance?.SaveCurrentRun(true);
                MegaTimerSystem.Instance.ProcessMegaTimersOnSetupPhase(GameLoopManager.Instance.CurrentWave);
            }

            // The health UI is started on Combat and stopped on Resolution. Every other phase
            // leaves it in whatever state it already had.
            if (phase == GamePhase.Combat) { Forge.View.UI.Lobby.CombatHealthUI.Instance?.Show(); Forge.View.UI.Lobby.CombatHealthUI.Instance?.StartTracking(); }
            if (phase == GamePhase.Resolution) { Forge.View.UI.Lobby.CombatHealthUI.Instance?.StopTracking(); Forge.View.UI.Lobby.CombatHealthUI.Instance?.Hide(); }
        }

        private IEnumerator EnsureSlotsHidden()
        {
            // WaitForSeconds uses scaled time, so a paused or slowed Time.timeScale stretches this
            // delay.
            yield return new WaitForSeconds(1.5f);
            
            if (GameLoopManager.Instance.CurrentPhase == GamePhase.Combat)
            {
                BenchVisualController.Instance?.ForceHideAllImmediate();
            }
        }

        /// <summary>
        /// Shopping and Setup share the bench framing with SetupProfile, BattleIntro frames the
        /// arena centre with IntroProfile, and Combat switches to the dynamic camera. Any other
        /// phase, or a missing focus point, leaves the camera where it is.
        /// </summary>
        public void ConfigureCameraForPhase(GamePhase phase)
        {
            GameLoopManager loop = GameLoopManager.Instance;

            // Returning here comes before any use of loop, so a missing camera controller makes
            // the call a no-op.
            if (CameraStateController.Instance == null)
            {
                return;
            }

            switch (phase)
            {
                case GamePhase.Shopping:
                case GamePhase.Setup:
                    if (loop.BenchFocusPoint != null)
                    {
                        CameraStateController.Instance.TransitionToStatic(loop.BenchFocusPoint, CameraStateController.Instance.SetupProfile);
                    }
                    break;
                    
                case GamePhase.BattleIntro:
                    if (loop.ArenaCenterPoint != null)
                    {
                        CameraStateController.Instance.TransitionToStatic(loop.ArenaCenterPoint, CameraStateController.Instance.IntroProfile);
                    }
                    break;
                    
                case GamePhase.Combat:
                    CameraStateController.Instance.TransitionToDynamicCombat(CameraStateController.Instance.CombatProfile);
                    break;
            }
        }

        /// <summary>
        /// Returns the Coroutine so a caller can yield on it and resume only after Combat has been
        /// entered and announced.
        /// </summary>
        public Coroutine StartIntroSequence()
        {
            return StartCoroutine(BattleIntroSequence());
        }

        private IEnumerator BattleIntroSequence()
        {
            GameLoopManager loop = GameLoopManager.Instance;

            // Os bônus de HP máx. (sinergias) passam a contar na BattleIntro (StatModifierCalculator): quem estava com a vida cheia entra com a nova máxima
            List<UnitEntity> fullHealth = BattleManager.Instance?.GetAllUnits().FindAll(u => u != null && !u.IsDead && u.CurrentHealth >= u.MaxHealth);
            loop.TransitionToPhase(GamePhase.BattleIntro);
            // Only units that were full before the transition are topped up. For example, a unit
            // at 100/100 whose maximum rises to 120 is set to 120, while a unit at 80/100 stays at
            // 80.
            fullHealth?.ForEach(u => u.SetCurrentHealthDirect(u.MaxHealth));

            if (PlayerFormationManager.Instance != null)
            {
                PlayerFormationManager.Instance.PrepareFormation();
            }

            // Each flag is set either right away, when there is nothing to wait for, or later by a
            // completion callback. The loop below polls both flags.
            bool enemyInvasionComplete = false;
            bool playerFormationComplete = false;

            // Lobby mode takes its opponent from matchmaking, and Honor or Ranked take it from the
            // ghost army's current opponent. The ghost army is spawned here, before the player
            // formation starts, and the invasion itself is started further down.
            if (loop.IsLobbyMode)
            {
                PlayerData humanOpponent = MatchmakingSystem.Instance?.GetHumanOpponent();

                if (humanOpponent == null)
                {
                    enemyInvasionComplete = true;
                }
                else if (GhostArmyManager.Instance != null)
                {
                    GhostArmyManager.Instance.SpawnGhostArmy(humanOpponent);
                }
                else
                {
                    enemyInvasionComplete = true;
                }
            }
            else if (loop.IsHonorOrRanked)
            {
                PlayerData honorOpponent = GhostArmyManager.Instance?.CurrentOpponent;
                
                if (honorOpponent == null)
                {
                    enemyInvasionComplete = true;
                }
                else if (GhostArmyManager.Instance != null)
                {
                    GhostArmyManager.Instance.SpawnGhostArmy(honorOpponent);
                }
                else
                {
                    enemyInvasionComplete = true;
                }
            }
            else
            {
                enemyInvasionComplete = true;
            }
            
            if (PlayerFormationManager.Instance != null)
            {
                // The lambda captures the local flag, so the callback can end the wait loop even
                // though it runs later, from another component's code.
                PlayerFormationManager.Instance.StartFormationSequence(() => { playerFormationComplete = true; });
            }
            else
            {
                playerFormationComplete = true;
            }

            // If no opponent was found earlier, the flag is already true, and the invasion
            // callback setting it again changes nothing.
            if (loop.IsLobbyMode || loop.IsHonorOrRanked)
            {
                if (GhostArmyManager.Instance != null)
                {
                    GhostArmyManager.Instance.StartInvasionSequence(() => { enemyInvasionComplete = true; });
                }
                else
                {
                    enemyInvasionComplete = true;
                }
            }
            else
            {
                enemyInvasionComplete = true;
            }

            // Time is summed from Time.deltaTime, which is scaled time. If neither callback ever
            // fires, the intro carries on after about 15 seconds of scaled time instead of
            // hanging.
            float timeout = 15f;
            float elapsed = 0f;
            
            while ((!playerFormationComplete || !enemyInvasionComplete) && elapsed < timeout)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }

            // The versus banner needs both the UI and the advisor manager; without either one the
            // sequence goes straight to the synergy step.
            if (AdvisorVersusUI.Instance != null && AdvisorManager.Instance != null)
            {
                AdvisorSO playerAdvisor = AdvisorManager.Instance.CurrentAdvisor;
                // "Oponente" stays as the name only when no ranked name, profile name or advisor
                // name replaces it below.
                string enemyName = "Oponente";
                Sprite enemyPortrait = null;
                float opponentDamageBonus = 1f;
                bool isGenericEnemy = true;

                bool isRanked = loop.IsRankedMode;
                // In Ranked, the name comes from RankedMatchManager and is replaced by the ghost
                // profile's name only when that profile has an icon and a non-empty name. A boss
                // wave raises the bonus passed to the banner from 1 to 1.3.
                if (isRanked && RankedMatchManager.Instance != null)
                {
                    enemyName = RankedMatchManager.Instance.CurrentOpponentName;
                    PlayerData data = GhostArmyManager.Instance?.CurrentOpponent;
                    
                    if (data != null && data.ProfileIcon != null)
                    {
                        enemyName = string.IsNullOrEmpty(data.PlayerName) ? enemyName : data.PlayerName;
                        enemyPortrait = data.ProfileIcon;
                        isGenericEnemy = false;
                        
                        if (HonorEventSystem.Instance != null && HonorEventSystem.Instance.IsBossWave(loop.CurrentWave))
                        {
                            opponentDamageBonus = 1.3f;
                        }
                    }
                    else
                    {
                        isGenericEnemy = true;
                    }
                }
                else if (loop.IsHonorMode && GhostArmyManager.Instance != null && GhostArmyManager.Instance.CurrentOpponent != null)
                {
                    PlayerData data = GhostArmyManager.Instance.CurrentOpponent;
                    
                    if (data.ProfileIcon != null)
                    {
                        enemyName = data.PlayerName;
                        enemyPortrait = data.ProfileIcon;
                        isGenericEnemy = false;
                        
                        if (HonorEventSystem.Instance != null && HonorEventSystem.Instance.IsBossWave(loop.CurrentWave))
                        {
                            opponentDamageBonus = 1.3f;
                        }
                    }
                }

                // Generic enemies borrow an advisor's portrait. Honor and Ranked first try the
                // ghost opponent's ActiveAdvisor, and otherwise two random advisors are drawn.
                if (isGenericEnemy)
                {
                    AdvisorSO advisorForTarget = null;

                    if (loop.IsHonorMode || loop.IsRankedMode)
                    {
                        if (GhostArmyManager.Instance != null && GhostArmyManager.Instance.CurrentOpponent != null)
                        {
                            advisorForTarget = GhostArmyManager.Instance.CurrentOpponent.ActiveAdvisor;
                        }
                    }

                    if (advisorForTarget == null)
                    {
                        var advisorPool = AdvisorManager.Instance.GetRandomAdvisors(2, false);
                        if (advisorPool.Count > 0)
                        {
                            // The pick avoids the player's own advisor when it can. With pool [A,
                            // B] and player advisor A it picks B, but with pool [A] it picks A
                            // anyway.
                            advisorForTarget = advisorPool[0] != playerAdvisor || advisorPool.Count == 1 
                                ? advisorPool[0] 
                                : advisorPool[1];
                        }
                    }

                    if (advisorForTarget != null)
                    {
                        // Ranked keeps the ghost player's name beside the advisor portrait, while
                        // other modes show the advisor's localized name.
                        if (isRanked && GhostArmyManager.Instance != null && GhostArmyManager.Instance.CurrentOpponent != null)
                        {
                            enemyName = GhostArmyManager.Instance.CurrentOpponent.PlayerName;
                        }
                        else
                        {
                            enemyName = advisorForTarget.LocalizedName;
                        }
                        enemyPortrait = advisorForTarget.Portrait;
                    }
                }
                
                // This flag is worked out separately from opponentDamageBonus. It holds for any
                // boss wave in Honor or Ranked, even when no opponent profile was found.
                bool isBossWave = HonorEventSystem.Instance != null && loop.IsHonorOrRanked && HonorEventSystem.Instance.IsBossWave(loop.CurrentWave);
                AdvisorVersusUI.BannerUnitData[] playerUnits = null;
                AdvisorVersusUI.BannerUnitData[] enemyUnits = null;

                if (BattleManager.Instance != null)
                {
                    List<UnitEntity> allUnits = BattleManager.Instance.GetAllUnits();
                    List<UnitEntity> playerSide = new List<UnitEntity>();
                    List<UnitEntity> enemySide = new List<UnitEntity>();

                    // Only living units that have Stats count. They are split by team, sorted by
                    // CurrentStage from highest to lowest, and at most the first two per side are
                    // used.
                    foreach (UnitEntity unit in allUnits)
                    {
                        if (unit != null && unit.Stats != null && !unit.IsDead)
                        {
                            if (unit.Team == Team.Player)
                            {
                                playerSide.Add(unit);
                            }
                            else if (unit.Team == Team.Enemy)
                            {
                                enemySide.Add(unit);
                            }
                        }
                    }

                    playerSide.Sort((a, b) => b.CurrentStage.CompareTo(a.CurrentStage));
                    enemySide.Sort((a, b) => b.CurrentStage.CompareTo(a.CurrentStage));

                    var playerBanner = new List<AdvisorVersusUI.BannerUnitData>();
                    for (int index = 0; index < playerSide.Count && index < 2; index++)
                    {
                        // A unit in the top two that has no sprite is skipped, not replaced. For
                        // example, sorted stages [3 without sprite, 2, 1] give a banner holding
                        // only the stage-2 unit.
                        if (playerSide[index].Stats.UnitSprite != null)
                        {
                            playerBanner.Add(new AdvisorVersusUI.BannerUnitData
                            {
                                Sprite = playerSide[index].Stats.UnitSprite,
                                IsShiny = playerSide[index].IsShiny,
                                Stats = playerSide[index].Stats
                            });
                        }
                    }
                    playerUnits = playerBanner.ToArray();

                    var enemyBanner = new List<AdvisorVersusUI.BannerUnitData>();
                    for (int index = 0; index < enemySide.Count && index < 2; index++)
                    {
                        if (enemySide[index].Stats.UnitSprite != null)
                        {
                            enemyBanner.Add(new AdvisorVersusUI.BannerUnitData
                            {
                                Sprite = enemySide[index].Stats.UnitSprite,
                                IsShiny = enemySide[index].IsShiny,
                                Stats = enemySide[index].Stats
                            });
                        }
                    }
                    enemyUnits = enemyBanner.ToArray();
                }
                
                // Ranked uses the online display name, or the ui_online_player localized text when
                // that name is empty. Lobby mode uses the human player's name, and any other mode
                // passes null.
                string playerDisplayName = null;
                if (isRanked)
                {
                    playerDisplayName = string.IsNullOrEmpty(OnlineServiceLocator.PlayerDisplayName) 
                        ? "ui_online_player".Loc() 
                        : OnlineServiceLocator.PlayerDisplayName;
                }
                else if (loop.IsLobbyMode)
                {
                    if (LobbyManager.Instance?.HumanPlayer != null)
                    {
                        playerDisplayName = LobbyManager.Instance.HumanPlayer.PlayerName;
                    }
                }

                // Yielding on the nested coroutine holds the intro until the whole banner
                // animation has finished.
                yield return StartCoroutine(AdvisorVersusUI.Instance.PlayVersusSequence(
                    playerAdvisor, 
                    enemyName, 
                    enemyPortrait,
                    opponentDamageBonus,
                    isBossWave,
                    playerUnits,
                    enemyUnits,
                    playerDisplayName)
                );
            }

            // The animator's sequence is awaited in full. The panel fallback is started without
            // waiting on it and is given a fixed 0.5 seconds instead.
            if (SynergyBuffAnimator.Instance != null)
            {
                yield return StartCoroutine(SynergyBuffAnimator.Instance.PlayBuffSequence());
            }
            else
            {
                TeamSynergyPanel synergyPanel = FindFirstObjectByType<TeamSynergyPanel>();
                if (synergyPanel != null)
                {
                    synergyPanel.PlayBuffApplicationSequence();
                    yield return new WaitForSeconds(0.5f);
                }
            }

            // The event panel is awaited for its own animation duration, then the event buff
            // sequence runs, and then a further 1.5 seconds pass before moving on.
            if (PreWaveEventSystem.Instance != null && PreWaveEventSystem.Instance.HasActiveEvent)
            {
                WuXingEventSO currentEvent = PreWaveEventSystem.Instance.CurrentEvent;
                
                if (HUDManager.Instance != null)
                {
                    HUDManager.Instance.ShowEventPanel(currentEvent);
                    yield return new WaitForSeconds(HUDManager.Instance.GetEventPanelAnimationDuration());
                }
                
                if (EventBuffAnimator.Instance != null)
                {
                    yield return StartCoroutine(EventBuffAnimator.Instance.PlayEventBuffSequence(currentEvent));
                }
                
                yield return new WaitForSeconds(1.5f);
            }

            // SkipBattleIntro removes only this final pausable wait; the formation, banner,
            // synergy and event steps above still run.
            if (!loop.SkipBattleIntro)
            {
                yield return StartCoroutine(loop.WaitPausable(loop.IntroDuration));
            }

            // The phase becomes Combat before the combat-started event is raised, so listeners
            // already see the Combat phase when they handle it.
            loop.TransitionToPhase(GamePhase.Combat);
            
            BattleEventBus.Instance?.TriggerCombatStarted();
        }
    }
}
