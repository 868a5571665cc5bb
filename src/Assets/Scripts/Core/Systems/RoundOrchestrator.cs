/*
 * Drives each round of a match from its start to its resolution across lobby, ranked, Honor,
 * spectator and plain endless modes, reading and changing shared state through singleton managers,
 * chiefly GameLoopManager's current wave and phase. StartRoundSequence opens a round: it ends
 * lobby matches that have one or fewer players alive, prepares the opponent through
 * PrepareOpponent, then moves to the oracle, shopping or setup phase. StartResolutionSequence runs
 * after combat, waits the resolution delay, and hands off to a mode-specific result coroutine.
 * That coroutine plays the resolution UI, applies damage and rewards, clears the board, and then
 * ends the game, opens relic selection, or increments the wave and calls StartRoundSequence again,
 * closing the loop.
 */
using System.Collections;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Systems.Lobby;
using Forge.Core.Systems.AI;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.Online;
using Forge.Core.Logic;
using Forge.Core.Logic.Handlers;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.GameState;
using Forge.View.UI.GameState;
using Forge.View.UI.Lobby;
using Forge.Core.Systems.Combat.Formation;

namespace Forge.Core.Systems
{
    /// <summary>
    /// The class holds no fields, and every call reads the singletons afresh.
    /// GameLoopManager.Instance is dereferenced without a null check throughout, so it must exist
    /// before any of these methods run.
    /// </summary>
    public class RoundOrchestrator : MonoBehaviour
    {
        /// <summary>
        /// Returns a running coroutine only in spectator mode. Every other path does its work
        /// synchronously and returns null, so callers cannot yield on it in those cases.
        /// </summary>
        public Coroutine StartRoundSequence()
        {
            GameLoopManager loop = GameLoopManager.Instance;
            int currentWave = loop.CurrentWave;

            if (loop.IsLobbyMode && LobbyManager.Instance != null)
            {
                // A lobby round only starts while the match is active and at least two players are
                // alive. Otherwise the match ends here, before the wave event, opponent
                // preparation or any phase change.
                if (!LobbyManager.Instance.IsMatchActive || LobbyManager.Instance.AlivePlayerCount <= 1)
                {
                    loop.TransitionToPhase(GamePhase.GameOver);
                    loop.InvokeMatchEnded();
                    return null;
                }

                LobbyManager.Instance.StartRound(currentWave);
                
                // Dispara o evento imediatamente para que a HealthBar resete para os valores novos do PlayerData
                loop.InvokeWaveChanged(currentWave);

                if (AIPlayerController.Instance != null)
                {
                    // AI turns run for the same wave before pairings are generated, and both
                    // happen before PrepareOpponent asks matchmaking for the human's opponent.
                    AIPlayerController.Instance.ExecuteAllAITurns(currentWave);
                }

                MatchmakingSystem.Instance?.GeneratePairings();
            }
            else
            {
                // Outside lobby mode only the wave event fires; there is no lobby round setup.
                loop.InvokeWaveChanged(currentWave);
            }

            // The opponent is prepared before the spectator and oracle checks, so those rounds
            // still get an opponent spawned.
            PrepareOpponent();

            if (loop.IsSpectating)
            {
                // Spectators skip oracle events, bond increments and the shop or setup phases, and
                // go straight to the intro-then-combat coroutine.
                return StartCoroutine(SpectatorRoundSequence());
            }

            // ORÁCULO: Intercepta apenas em modos Honor ou Ranked
            if ((loop.IsHonorOrRanked) && HonorEventSystem.Instance == null)
            {
                // A missing event system is only logged. The else-if below is then skipped, and
                // the round continues without oracle, bond or death-penalty handling.
                Debug.LogError("<color=red>[RoundOrchestrator]</color> HonorEventSystem.Instance é NULL! O sistema de eventos não está na cena.");
            }
            else if ((loop.IsHonorOrRanked) && HonorEventSystem.Instance.IsOracleWave(currentWave))
            {
                // An oracle wave returns here, so this method does no bond increments and no shop
                // or setup transition for this round.
                loop.TransitionToPhase(GamePhase.OracleEvent);
                return null;
            }

            // BOND SYSTEM: Increments bond levels for bench units based on Battles Survived as ally
            if (loop.IsHonorOrRanked && HonorEventSystem.Instance != null && HonorEventSystem.Instance.IsDeathPenaltyEnabled)
            {
                int maxBondLevel = HonorEventSystem.Instance.RunConfig.MaxBondLevel;
                int currentRoundNumber = currentWave;

                // Find all unlocked slots with active units
                if (SlotManager.Instance != null)
                {
                    // Each occupied unlocked slot holding a Player-team unit with evolution data
                    // gets one IncrementBond call per round start, passed the current wave and the
                    // run's MaxBondLevel. Empty slots, non-player units and units without
                    // evolution data are skipped.
                    foreach (var slot in SlotManager.Instance.GetUnlockedSlots())
                    {
                        if (slot != null && slot.IsOccupied && slot.Occupant != null)
                        {
                            var unit = slot.Occupant.UnitEntity;
                            if (unit != null && unit.Team == Team.Player && unit.EvolutionData != null)
                            {
                                unit.EvolutionData.IncrementBond(currentRoundNumber, maxBondLevel);
                            }
                        }
                    }
                }
            }

            // Death penalties are processed here only in the no-shop branch, after the Setup
            // transition; the shop branch leaves them alone.
            if (loop.EnableShopPhase)
                loop.TransitionToPhase(GamePhase.Shopping);
            else
            {
                loop.TransitionToPhase(GamePhase.Setup);
                
                // Process pending death penalties immediately in modes without shop (e.g. Honor)
                if ((loop.IsHonorOrRanked) && HonorEventSystem.Instance != null && HonorEventSystem.Instance.IsDeathPenaltyEnabled)
                {
                    DeathPenaltyHandler.ProcessPendingDeathPenalties();
                }
            }
            return null;
        }

        /// <summary>
        /// Spawns the opponent army for the current mode. In lobby mode with no human opponent from
        /// matchmaking, nothing is spawned. In ranked mode with no RankedMatchManager, the Honor
        /// branch is tried instead.
        /// </summary>
        public void PrepareOpponent()
        {
            // LOBBY MODE: Opponent is retired from lobby
            if (GameLoopManager.Instance.IsLobbyMode)
            {
                var retiredOpponent = MatchmakingSystem.Instance?.GetHumanOpponent();
                if (retiredOpponent != null)
                {
                    GhostArmyManager.Instance?.SpawnGhostArmy(retiredOpponent);
                    return;
                }
            }
            else if (GameLoopManager.Instance.IsRankedMode && RankedMatchManager.Instance != null)
            {
                RankedMatchManager.Instance.PrepareRankedOpponent();
                return;
            }
            else if (GameLoopManager.Instance.IsHonorMode)
            {
                // HONOR MODE (Endless): Generate procedural AI opponent
                if (HonorSystem.Instance?.AIGenerator != null)
                {
                    // The seed comes from the current run, or is 0 when no save or run is loaded.
                    // It is passed together with the current wave to the generator.
                    int seed = (SaveManager.Instance != null && SaveManager.Instance.CurrentRun != null) ? SaveManager.Instance.CurrentRun.RunSeed : 0;
                    PlayerData generatedOpponent = HonorSystem.Instance.AIGenerator.GenerateOpponent(
                        GameLoopManager.Instance.CurrentWave,
                        seed);
                    GhostArmyManager.Instance?.SpawnGhostArmy(generatedOpponent);
                }
                else
                {
                    Debug.LogError("<color=red>[RoundOrchestrator]</color> HonorSystem AIGenerator nao esta configurado!");
                }
            }
        }

        /// <summary>
        /// Holds the intro phase for one second of scaled time, then switches to combat.
        /// </summary>
        private IEnumerator SpectatorRoundSequence()
        {
            GameLoopManager.Instance.TransitionToPhase(GamePhase.BattleIntro);
            yield return new WaitForSeconds(1.0f);
            GameLoopManager.Instance.TransitionToPhase(GamePhase.Combat);
        }

        /// <summary>
        /// Returns the coroutine so a caller can yield on the whole resolution, including any wait
        /// for the mode-specific UI.
        /// </summary>
        public Coroutine StartResolutionSequence(bool playerWon, int playerUnitsAtStart)
        {
            return StartCoroutine(ResolutionSequence(playerWon, playerUnitsAtStart));
        }

        private IEnumerator ResolutionSequence(bool playerWon, int playerUnitsAtStart)
        {
            GameLoopManager loop = GameLoopManager.Instance;
            loop.TransitionToPhase(GamePhase.Resolution);

            // Delay inicial para o resultado respirar
            float delay = loop.FastResolution ? loop.ResolutionDelay * 0.4f : loop.ResolutionDelay;
            // With FastResolution the delay is cut to 40%, so a 2.5 s ResolutionDelay becomes 1.0
            // s. WaitPausable runs as a nested coroutine, and this sequence resumes only after it
            // finishes.
            yield return StartCoroutine(loop.WaitPausable(delay));

            int playerUnitsRemaining = BattleManager.Instance?.GetPlayerUnitCount() ?? 0;
            // A win counts as perfect only when the player's unit count after the delay equals the
            // count at combat start, e.g. 6 of 6. With no BattleManager the count is 0. Only the
            // endless path uses this value.
            bool wasPerfect = playerWon && playerUnitsRemaining == playerUnitsAtStart;

            // The mode checks run in this order, so lobby takes precedence over ranked and ranked
            // over Honor. Anything else is treated as endless.
            if (loop.IsLobbyMode)
            {
                yield return StartCoroutine(ProcessLobbyResult(playerWon));
            }
            else if (loop.IsRankedMode)
            {
                yield return StartCoroutine(ProcessRankedResult(playerWon));
            }
            else if (loop.IsHonorMode)
            {
                yield return StartCoroutine(ProcessHonorResult(playerWon));
            }
            else
            {
                ProcessEndlessResult(playerWon, wasPerfect);
            }
        }

        private IEnumerator ProcessLobbyResult(bool playerWon)
        {
            GameLoopManager loop = GameLoopManager.Instance;
            int currentWave = loop.CurrentWave;

            // Without a damage calculator, a bare result is built that carries only the passed win
            // flag. Damage then falls back to 1 for the losing side.
            var battleResult = BattleDamageCalculator.Instance?.GetCombatResult( currentWave) ?? new CombatResult { PlayerWon = playerWon };

            var humanPlayer = LobbyManager.Instance?.HumanPlayer;
            var opponent = GhostArmyManager.Instance?.CurrentOpponent;
            
            bool isDraw = battleResult.IsDraw;
            
            // The survivors shown are those of the winning side.
            int survivingUnits = playerWon ? battleResult.PlayerSurvivors : battleResult.EnemySurvivors;
            int damage = 0;
            
            // Damage is computed only for a non-draw, and only when the losing side is not already
            // eliminated; otherwise it stays 0.
            if (!isDraw)
            {
                if (playerWon && opponent != null && !opponent.IsEliminated)
                {
                    damage = BattleDamageCalculator.Instance?.CalculateDamage(battleResult.PlayerSurvivors, currentWave) ?? 1;
                }
                else if (!playerWon && humanPlayer != null && !humanPlayer.IsEliminated)
                {
                    damage = BattleDamageCalculator.Instance?.CalculateDamage(battleResult.EnemySurvivors, currentWave) ?? 1;
                }
            }

            // These HP values only feed the animation. The actual health change is applied later
            // through LobbyManager, after the resolution screen completes. A missing player shows
            // 0 of 1 HP.
            int playerOldHp = humanPlayer?.CurrentHealth ?? 0;
            int playerMaxHp = humanPlayer?.MaxHealth ?? 1;
            int enemyOldHp = opponent?.CurrentHealth ?? 0;
            int enemyMaxHp = opponent?.MaxHealth ?? 1;

            int playerNewHp = playerOldHp;
            int enemyNewHp = enemyOldHp;

            if (!isDraw)
            {
                // Health is clamped at zero, so 5 HP taking 8 damage shows 0, not -3.
                if (battleResult.PlayerWon)
                    enemyNewHp = Mathf.Max(0, enemyOldHp - damage); // If I won, the Enemy lost HP
                else
                    playerNewHp = Mathf.Max(0, playerOldHp - damage); // If I lost, the Player lost HP
            }

            // Trigger Visual Animations
            if (View.UI.Lobby.BattleResolutionUI.Instance != null)
            {
                bool resolutionComplete = false;
                // The UI coroutine is awaited first. The loop below then polls each frame until
                // the completion callback sets the flag, which covers a callback that fires after
                // the coroutine itself has ended.
                yield return StartCoroutine(View.UI.Lobby.BattleResolutionUI.Instance.PlayResolutionSequence(
                    battleResult.PlayerWon,
                    isDraw,
                    survivingUnits,
                    damage,
                    humanPlayer?.PlayerName ?? "Player",
                    opponent?.PlayerName ?? "Oponente",
                    () => resolutionComplete = true,
                    
                    playerOldHp,
                    playerNewHp,
                    playerMaxHp,
                    enemyOldHp,
                    enemyNewHp,
                    enemyMaxHp
                ));
                
                while (!resolutionComplete)
                {
                    yield return null; // Wait for player to click "Continue"
                }
            }
            else
            {
                // Without the lobby resolution UI, a one-second pause takes the place of the
                // animation.
                yield return new WaitForSeconds(1.0f); // Fallback
            }

            if (!isDraw)
            {
                if (battleResult.PlayerWon)
                {
                    // ProcessCombatResult is called with the winner first, the loser second and
                    // the winner's survivors third. The wave's victory reward is granted even when
                    // the opponent was already eliminated and no combat result is processed.
                    if (humanPlayer != null && opponent != null && !opponent.IsEliminated)
                        LobbyManager.Instance?.ProcessCombatResult(humanPlayer, opponent, battleResult.PlayerSurvivors);
                    LobbyManager.Instance?.ProcessHumanVictoryReward(currentWave);
                }
                else
                {
                    if (humanPlayer != null && opponent != null && !humanPlayer.IsEliminated)
                        LobbyManager.Instance?.ProcessCombatResult(opponent, humanPlayer, battleResult.EnemySurvivors);
                }
            }
            else
            {
                // A draw applies neither damage nor reward here; only ProcessDraw runs.
                if (humanPlayer != null && opponent != null)
                    LobbyManager.Instance?.ProcessDraw(humanPlayer, opponent);
            }

            if (loop.IsLobbyMode)
            {
                // CPU-versus-CPU combats are simulated after the human's result is applied and
                // before the board is reset.
                MatchmakingSystem.Instance?.SimulateCPUCombats();
            }

            // The board is reset and the ghost army and formation data are cleared before the
            // branches below, so a game over and the next round both start from a cleared board.
            UnitResetManager.Instance?.ResetAllPlayerUnits();
            GhostArmyManager.Instance?.ClearGhostArmy();
            PlayerFormationManager.Instance?.ClearFormationData();

            // An eliminated human ends the game even while other players remain. Standings are
            // shown only if both the tracker and the end screen exist, and the phase becomes
            // GameOver either way.
            if (humanPlayer != null && humanPlayer.IsEliminated)
            {
                var standings = EliminationTracker.Instance?.GenerateFinalStandings();
                if (standings != null && MatchEndScreen.Instance != null)
                {
                    int humanPlacement = 0;
                    if (standings.Placements != null)
                    {
                        for (int i = 0; i < standings.Placements.Count; i++)
                        {
                            if (standings.Placements[i].Player?.IsHuman == true)
                            {
                                humanPlacement = standings.Placements[i].Placement;
                                break;
                            }
                        }
                    }
                    MatchEndScreen.Instance.ShowResult(standings);
                }
                
                loop.TransitionToPhase(GamePhase.GameOver);
            }
            else if (LobbyManager.Instance?.AlivePlayerCount <= 1)
            {
                // This branch runs when at most one player is alive and fires the match-ended
                // event. If LobbyManager is missing, the lifted comparison with null is false, so
                // play continues to the next wave instead.
                loop.InvokeMatchEnded();
                var standings = EliminationTracker.Instance?.GenerateFinalStandings();
                if (standings != null && MatchEndScreen.Instance != null)
                {
                    MatchEndScreen.Instance.ShowResult(standings);
                }
                loop.TransitionToPhase(GamePhase.GameOver);
            }
            else
            {
                // The wave is incremented before the cleared event, but the event still carries
                // the wave just fought, because currentWave was read at the start.
                // StartRoundSequence then opens the next round directly, without being awaited.
                loop.IncrementWave();
                BattleEventBus.Instance?.TriggerWaveCleared(currentWave);
                StartRoundSequence();
            }
        }

        /// <summary>
        /// In endless mode, a win awards currency, fires the cleared event for the current wave
        /// before incrementing it, and starts the next round. Any loss ends the game, with no
        /// damage applied.
        /// </summary>
        private void ProcessEndlessResult(bool playerWon, bool wasPerfect)
        {
            GameLoopManager loop = GameLoopManager.Instance;
            if (playerWon)
            {
                CurrencyManager.Instance?.ProcessCombatResult(true);
                BattleEventBus.Instance?.TriggerWaveCleared(loop.CurrentWave);
                loop.IncrementWave();
                StartRoundSequence();
            }
            else
            {
                loop.TransitionToPhase(GamePhase.GameOver);
            }
        }

        private IEnumerator ProcessRankedResult(bool playerWon)
        {
            GameLoopManager loop = GameLoopManager.Instance;
            int wave = loop.CurrentWave;

            CurrencyManager.Instance?.ProcessCombatResult(playerWon);

            // A win deals no damage. A loss takes HonorSystem's damage, or 0 when HonorSystem is
            // missing, and losses on boss or horde waves are reduced to 0 below.
            int damage = playerWon ? 0 : (HonorSystem.Instance?.CalculateDamage() ?? 0);

            if (HonorEventSystem.Instance != null && (HonorEventSystem.Instance.IsBossWave(wave) || HonorEventSystem.Instance.IsHordeWave(wave)) && !playerWon)
            {
                damage = 0;
            }

            // HonorSystem decides game over from this damage, and the stats record the same damage
            // value that the resolution UI shows.
            bool isGameOver = HonorSystem.Instance?.ProcessCombatResult(playerWon, damage) ?? false;
            HonorRunStats.Instance?.RecordWaveResult(wave, playerWon, damage);

            if (playerWon)
                HonorRunStats.Instance?.RecordRoundWon();
            else
                HonorRunStats.Instance?.RecordRoundLost();

            // Uses the same wait as the lobby path: await the UI coroutine, then poll until its
            // callback fires. Without the UI, the fallback is 1.5 s.
            bool resolutionComplete = false;
            if (View.UI.GameState.HonorResolutionUI.Instance != null)
            {
                yield return StartCoroutine(View.UI.GameState.HonorResolutionUI.Instance.PlayResolutionSequence(
                    playerWon,
                    damage,
                    () => resolutionComplete = true
                ));
                while (!resolutionComplete) yield return null;
            }
            else
            {
                yield return new WaitForSeconds(1.5f);
            }

            UnitResetManager.Instance?.ResetAllPlayerUnits();
            GhostArmyManager.Instance?.ClearGhostArmy();
            PlayerFormationManager.Instance?.ClearFormationData();

            // RankedMatchManager cuida de LP, desconexão, abandono e fim de partida
            // Retorna true se o match terminou (desconexão, abandono, eliminação)
            bool matchEnded = false;
            if (RankedMatchManager.Instance != null)
            {
                // With no RankedMatchManager, the match is treated as still running.
                matchEnded = RankedMatchManager.Instance.OnRoundResultProcessed(playerWon, wave);
            }

            // On a match end or game over, the coroutine stops here with no phase change, wave
            // increment or cleared event from this method.
            if (matchEnded || isGameOver) yield break;

            if (playerWon)
            {
                BattleEventBus.Instance?.TriggerWaveCleared(wave);
            }

            bool isBossWave = HonorEventSystem.Instance != null && HonorEventSystem.Instance.IsBossWave(wave);
            bool isHordeWave = HonorEventSystem.Instance != null && HonorEventSystem.Instance.IsHordeWave(wave);
            // Relic selection follows a won relic, boss or horde wave and leaves the wave
            // unincremented. Every other outcome, including a loss, advances the wave and starts a
            // new round.
            if ((HonorEventSystem.Instance != null && HonorEventSystem.Instance.ShouldOfferRelics(wave) && playerWon) ||
                ((isBossWave || isHordeWave) && playerWon))
            {
                loop.TransitionToPhase(GamePhase.RelicSelection);
            }
            else
            {
                loop.IncrementWave();
                StartRoundSequence();
            }
        }

        private IEnumerator ProcessHonorResult(bool playerWon)
        {
            GameLoopManager loop = GameLoopManager.Instance;
            int currentWave = loop.CurrentWave;

            CurrencyManager.Instance?.ProcessCombatResult(playerWon);

            bool isGameOver = false;

            if (HonorSystem.Instance != null)
            {
                bool isBossOrHorde = false;
                // Boss and horde waves are recognised only when the AI generator, the event system
                // and the run config are all present. Otherwise a loss on those waves deals full
                // damage.
                if (HonorSystem.Instance.AIGenerator != null && HonorEventSystem.Instance != null && HonorEventSystem.Instance.RunConfig != null)
                {
                    isBossOrHorde = HonorEventSystem.Instance.IsBossWave(currentWave) || HonorEventSystem.Instance.IsHordeWave(currentWave);
                }

                int damage = playerWon ? 0 : HonorSystem.Instance.CalculateDamage();
                // Once the run has reached victory, boss or horde losses are no longer exempt from
                // damage, and a loss on the final wave no longer forces game over.
                bool victoryNoDemage = HonorRunStats.Instance != null && HonorRunStats.Instance.HasAchievedVictory;
                
                if (isBossOrHorde && !playerWon && !victoryNoDemage)
                {
                    damage = 0;
                }

                isGameOver = false;
                int resultWave = loop.CurrentWave; 
                // The final-wave check is skipped in ranked mode.
                bool isFinalWave = !loop.IsRankedMode && HonorEventSystem.Instance != null && HonorEventSystem.Instance.IsVictoryWave(resultWave);

                isGameOver = HonorSystem.Instance.ProcessCombatResult(playerWon, damage);
                
                HonorRunStats.Instance?.RecordWaveResult(resultWave, playerWon, damage);

                // Before victory, losing the final wave ends the run even when HonorSystem did not
                // report game over.
                if (!playerWon && isFinalWave && !victoryNoDemage) 
                {
                    isGameOver = true;
                }

                if (!playerWon)
                    HonorRunStats.Instance?.RecordRoundLost();
                else
                    HonorRunStats.Instance?.RecordRoundWon();

                // Visual resolution
                bool resolutionComplete = false;
                if (View.UI.GameState.HonorResolutionUI.Instance != null)
                {
                    yield return StartCoroutine(View.UI.GameState.HonorResolutionUI.Instance.PlayResolutionSequence(
                        playerWon,
                        damage,
                        () => resolutionComplete = true
                    ));
                    while (!resolutionComplete) yield return null;
                }
                else
                {
                    yield return new WaitForSeconds(1.5f); 
                }
                
                // Game over sets the phase, stops the timer and shows the defeat screen. No board
                // reset runs on this path.
                if (isGameOver)
                {
                    loop.TransitionToPhase(GamePhase.GameOver);
                    HonorRunStats.Instance?.StopTimer();
                    
                    // Trigger defeat UI directly
                    HonorMatchEndUI.Instance?.ShowDefeat();
                    
                    yield break;
                }
            }

            // CHECK VICTORY: Did we win a wave marked as IsVictoryWave?
            int checkWave = loop.CurrentWave;
            // This point is reached with no HonorSystem or when the run goes on. checkWave is
            // still the wave just fought, since nothing above increments it.
            bool isVictoryWave = HonorEventSystem.Instance != null && HonorEventSystem.Instance.IsVictoryWave(checkWave);
            bool alreadyVictory = HonorRunStats.Instance != null && HonorRunStats.Instance.HasAchievedVictory;

            // Victory is granted once per run. A win on a victory wave after HasAchievedVictory is
            // set takes the normal path below.
            if (isVictoryWave && playerWon && !alreadyVictory)
            {
                // VICTORY: First time winning the final wave
                HonorRunStats.Instance?.SetVictoryAchieved();

                SaveManager save = SaveManager.Instance;
                if (save != null && save.CurrentProfile != null && save.CurrentRun != null)
                {
                    int currentLevelIndex = save.CurrentRun.CurrentHonorLevelIndex;
                    
                    // Unlock the NEXT Honor Level (Global Profile)
                    if (currentLevelIndex + 1 >= save.CurrentProfile.UnlockedHonorLevels)
                    {
                        // The unlocked count only rises. At level index 1 with 2 levels unlocked,
                        // 2 >= 2, so the count becomes 3 and opens index 2; with 4 already
                        // unlocked, nothing changes.
                        save.CurrentProfile.UnlockedHonorLevels = currentLevelIndex + 2; 
                        save.SaveProfile();
                        Debug.Log($"<color=green>[RoundOrchestrator]</color> New Honor Level Unlocked! Total Unlocked: {save.CurrentProfile.UnlockedHonorLevels}");
                        BattleEventBus.Instance?.TriggerHonorLevelUnlocked(currentLevelIndex + 1);
                    }

                    // Unlock the NEXT Difficulty for the CURRENT Level
                    if (Forge.Core.Systems.GameState.HonorLevelManager.Instance != null && Forge.Core.Systems.GameState.HonorLevelManager.Instance.LevelDatabase != null)
                    {
                        var currentConfig = Forge.Core.Systems.GameState.HonorLevelManager.Instance.LevelDatabase.GetLevelSafe(currentLevelIndex);
                        if (currentConfig != null)
                        {
                            int currentDiff = save.CurrentRun.CurrentDifficultyIndex;
                            // The next difficulty of the current level is unlocked by the level's
                            // name.
                            save.UpdateLevelProgression(currentConfig.LevelName, currentDiff + 1);
                            Debug.Log($"<color=green>[RoundOrchestrator]</color> Unlocked difficulty {currentDiff + 1} for map {currentConfig.LevelName}");
                        }
                    }

                    BattleEventBus.Instance?.TriggerRunWon(save.CurrentRun.CurrentDifficultyIndex);
                }

                // The phase becomes GameOver first. The run continues only if the victory screen
                // exists and its continue callback runs ProceedToNextPhaseAfterWin; otherwise it
                // stays in GameOver, and the board is not reset on this path until that callback.
                loop.TransitionToPhase(GamePhase.GameOver);
                
                if (HonorMatchEndUI.Instance != null)
                {
                    // Show Victory screen, wait for player to click "Continue"
                    HonorMatchEndUI.Instance.ShowVictory(() => {
                        ProceedToNextPhaseAfterWin(loop, checkWave, playerWon);
                    });
                }
                yield break;
            }

            // Reset for next battle
            UnitResetManager.Instance?.ResetAllPlayerUnits();
            GhostArmyManager.Instance?.ClearGhostArmy();
            PlayerFormationManager.Instance?.ClearFormationData();

            // On this normal path the board was already cleared just above.
            ProceedToNextPhaseAfterWin(loop, checkWave, playerWon);
        }

        /// <summary>
        /// Shared by the normal Honor path and the victory-screen callback. The reset here runs
        /// only once victory is achieved, which covers the victory path that skipped the earlier
        /// reset; after a victory it also repeats the reset on later normal waves.
        /// </summary>
        private void ProceedToNextPhaseAfterWin(GameLoopManager loop, int checkWave, bool playerWon)
        {
            if (HonorRunStats.Instance != null && HonorRunStats.Instance.HasAchievedVictory)
            {
                UnitResetManager.Instance?.ResetAllPlayerUnits();
                GhostArmyManager.Instance?.ClearGhostArmy();
                PlayerFormationManager.Instance?.ClearFormationData();
            }
            
            // Normal wave completion events (for relic rewards, etc.)
            if (playerWon)
            {
                BattleEventBus.Instance?.TriggerWaveCleared(checkWave);
            }

            bool isBossWave = HonorEventSystem.Instance != null && HonorEventSystem.Instance.IsBossWave(checkWave);
            bool isHordeWave = HonorEventSystem.Instance != null && HonorEventSystem.Instance.IsHordeWave(checkWave);
            if (isBossWave && playerWon)
            {
                SaveManager save = SaveManager.Instance;
                // The boss name defaults to one built from the wave number. It is replaced by the
                // current level's name when the level config is found.
                string bossName = $"honor_boss_{checkWave}";
                if (save != null && save.CurrentRun != null && Forge.Core.Systems.GameState.HonorLevelManager.Instance != null && Forge.Core.Systems.GameState.HonorLevelManager.Instance.LevelDatabase != null)
                {
                    var config = Forge.Core.Systems.GameState.HonorLevelManager.Instance.LevelDatabase.GetLevelSafe(save.CurrentRun.CurrentHonorLevelIndex);
                    if (config != null) bossName = config.LevelName;
                }
                BattleEventBus.Instance?.TriggerBossDefeated(bossName);
            }

            // A win on a relic, boss or horde wave opens relic selection. Otherwise the wave
            // advances and the next round starts, including after a loss that did not end the
            // game.
            if ((HonorEventSystem.Instance != null && HonorEventSystem.Instance.ShouldOfferRelics(checkWave) && playerWon) || 
                (isBossWave && playerWon) || 
                (isHordeWave && playerWon))
            {
                loop.TransitionToPhase(GamePhase.RelicSelection);
            }
            else
            {
                loop.IncrementWave();
                StartRoundSequence();
            }
        }
    }
}
