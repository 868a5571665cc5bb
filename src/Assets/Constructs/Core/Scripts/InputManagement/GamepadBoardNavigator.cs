/*
 * Drives gamepad control of the bench board: a reticle moves between unlocked slots, and face
 * buttons pick up, drop, merge, sell or return units, or place a card chosen in the hand. A
 * three-way mode (inspecting, carrying a unit or non-unit object, placing a pending card) decides
 * what each button does. Most state changes end in EvaluateReticleAndHUD, which recolours the
 * reticle and rewrites the action-bar prompts for the slot under it. Update polls input only while
 * the navigator is active and no confirmation dialog is open. Merge confirmations finish their
 * work later, in OnConfirm and OnCancel callbacks.
 */
using UnityEngine;
using Forge.Core.Systems.Bench;
using Forge.Core.Interaction;
using Forge.Core.Systems.Confirmation;
using Forge.Core.Logic;
using Forge.Core.Audio;
using Forge.View.UI;
using Forge.View.UI.Shop;
using Forge.View.UI.Juice;

namespace Forge.Core.InputManagement
{
    public class GamepadBoardNavigator : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake, and cleared in OnDestroy only by that same instance.
        /// </summary>
        public static GamepadBoardNavigator Instance { get; private set; }

        public bool IsActive => _isActive;
        public BoardNavMode Mode => _mode;
        public BenchSlot CurrentSlot => _currentSlot;
        public GamepadReticleVisual Reticle => _reticle;

        [Header("═══ NAVIGATION SETTINGS ═══")]
        [SerializeField] private float _navRepeatDelay = 0.18f;

        [Header("═══ VISUALS & AUDIO ═══")]
        [SerializeField] private GamepadReticleVisual _reticlePrefab;
        [SerializeField] private AudioCueSO _moveReticleSound;
        [SerializeField] private AudioCueSO _pickupSound;
        [SerializeField] private AudioCueSO _dropSound;
        [SerializeField] private AudioCueSO _errorSound;

        /// <summary>
        /// Gates both Update and EvaluateReticleAndHUD. Activate and EnterCardPlacement set it.
        /// Deactivate clears it, and so does Activate when no slot is unlocked.
        /// </summary>
        private bool _isActive;
        private BoardNavMode _mode = BoardNavMode.Inspecting;

        private BenchSlot _currentSlot;
        private GamepadReticleVisual _reticle;
        /// <summary>
        /// Unscaled timestamp of the last slot move, compared against _navRepeatDelay to throttle
        /// repeats.
        /// </summary>
        private float _lastNavTime;

        /// <summary>
        /// The object lifted by the A button. Navigation moves its preview along with the reticle,
        /// and a drop, cancel, sell, return or Deactivate clears the reference.
        /// </summary>
        private UnitInteractionController _carriedUnit;
        private NonUnitInteractionController _carriedNonUnit;
        /// <summary>
        /// Card handed over from the hand by EnterCardPlacement. It waits here for a target slot
        /// while the mode is PlacingCard.
        /// </summary>
        private ShopCardAdapter _pendingCard;

        /// <summary>
        /// A duplicate destroys its entire GameObject, not just this component, and returns before
        /// any reticle is looked up or created.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            EnsureReticle();
        }

        private void OnDestroy()
        {
            // The identity check keeps a destroyed duplicate from wiping the live instance's
            // registration.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            if (!_isActive) return;
            // All board input stops while a prompt is open. The carried unit and _currentSlot
            // therefore stay fixed until the prompt's OnConfirm or OnCancel callback runs.
            if (ActionConfirmationService.Instance != null && ActionConfirmationService.Instance.IsConfirming) return;

            // Navigation runs before actions in the same frame, so a button pressed together with
            // a move acts on the newly selected slot.
            HandleNavigationInput();
            HandleActions();
        }

        /// <summary>
        /// Reuses any GamepadReticleVisual already in the scene. Otherwise it builds a bare
        /// GameObject at runtime and adds the component to it.
        /// </summary>
        private void EnsureReticle()
        {
            if (_reticle == null)
            {
                _reticle = FindFirstObjectByType<GamepadReticleVisual>();
            }

            if (_reticle == null)
            {
                GameObject obj = new GameObject("GamepadReticle_Runtime");
                _reticle = obj.AddComponent<GamepadReticleVisual>();
            }
        }

        /// <summary>
        /// Starts board navigation and picks a slot in this order: the given defaultSlot if it is
        /// unlocked, else the previous _currentSlot if it is still unlocked, else the first
        /// unlocked slot. With no SlotManager or no unlocked slots, the navigator stays inactive
        /// and the reticle is hidden.
        /// </summary>
        public void Activate(BenchSlot defaultSlot = null)
        {
            // A missing SlotManager gives null here and is treated the same as an empty slot list.
            var slots = SlotManager.Instance?.GetUnlockedSlots();
            if (slots == null || slots.Count == 0)
            {
                _isActive = false;
                _reticle?.SetVisible(false);
                return;
            }

            _isActive = true;
            EnsureReticle();

            if (defaultSlot != null && slots.Contains(defaultSlot))
            {
                _currentSlot = defaultSlot;
            }
            else if (_currentSlot == null || !slots.Contains(_currentSlot))
            {
                _currentSlot = slots[0];
            }

            // Activation passes immediate: true, while card placement and stick moves pass false.
            _reticle?.AttachToSlot(_currentSlot, ReticleState.Neutral, immediate: true);
            EvaluateReticleAndHUD();
        }

        /// <summary>
        /// Any carried unit or object is released through CancelGamepadMove before its reference is
        /// dropped. A pending card is simply forgotten, and the mode always returns to Inspecting.
        /// </summary>
        public void Deactivate()
        {
            _isActive = false;

            if (_carriedUnit != null)
            {
                _carriedUnit.CancelGamepadMove();
                _carriedUnit = null;
            }
            if (_carriedNonUnit != null)
            {
                _carriedNonUnit.CancelGamepadMove();
                _carriedNonUnit = null;
            }
            if (_pendingCard != null)
            {
                _pendingCard = null;
            }

            _mode = BoardNavMode.Inspecting;
            _reticle?.SetVisible(false);
        }

        /// <summary>
        /// Switches to PlacingCard and turns the navigator on even if it was inactive. The current
        /// slot is kept if it is still unlocked, otherwise the first unlocked slot is used. With no
        /// unlocked slots, _currentSlot keeps its old value; if that is null, EvaluateReticleAndHUD
        /// returns without doing anything.
        /// </summary>
        public void EnterCardPlacement(ShopCardAdapter card)
        {
            if (card == null) return;

            _pendingCard = card;
            _mode = BoardNavMode.PlacingCard;
            _isActive = true;
            EnsureReticle();

            var slots = SlotManager.Instance?.GetUnlockedSlots();
            if (slots != null && slots.Count > 0)
            {
                if (_currentSlot == null || !slots.Contains(_currentSlot))
                {
                    _currentSlot = slots[0];
                }
            }

            _reticle?.AttachToSlot(_currentSlot, ReticleState.Neutral, immediate: false);
            EvaluateReticleAndHUD();
        }

        private void HandleNavigationInput()
        {
            if (InputReader.Instance == null) return;

            Vector2 nav = InputReader.Instance.GetNavigate(); // Stick ou D-Pad

            // 1. Navegar para mão se estiver apontando para baixo (Down) no modo de inspeção
            if (_mode == BoardNavMode.Inspecting && nav.y < -0.65f)
            {
                // The downward push must go below -0.65 on y. It jumps to the first hand card
                // without waiting for the repeat delay. With an empty hand, the push falls through
                // to ordinary slot navigation below.
                var hand = PlayerHandController.Instance?.CardsInHand;
                if (hand != null && hand.Count > 0)
                {
                    GamepadGameplayCoordinator.Instance?.SwitchToHand(0);
                    return;
                }
            }

            // 2. Navegação entre slots com debounce
            if (nav.sqrMagnitude > 0.35f && Time.unscaledTime - _lastNavTime >= _navRepeatDelay)
            {
                // A move needs a stick magnitude above about 0.59 (0.35 squared) and at least
                // _navRepeatDelay of unscaled time since the last move. Unscaled time keeps this
                // working when Time.timeScale is 0.
                _lastNavTime = Time.unscaledTime;
                // With a unit-length direction, each dot product below equals the cosine of the
                // angle to a candidate slot.
                NavigateTowardsDirection(nav.normalized);
            }
        }

        /// <summary>
        /// Chooses the unlocked slot that best matches the stick direction on the ground plane,
        /// using world x and z and ignoring height. A candidate must lie within about 66 degrees of
        /// the direction (dot above 0.40). Candidates are ranked by distance divided by dot
        /// squared, so alignment outweighs nearness. Example: a slot 2 units straight ahead scores
        /// 2 / 1 = 2, which beats a slot 1.5 units away at dot 0.6 (1.5 / 0.36 ≈ 4.2).
        /// </summary>
        private void NavigateTowardsDirection(Vector2 dir)
        {
            var slots = SlotManager.Instance?.GetUnlockedSlots();
            // With one unlocked slot or none there is nowhere to move, and a missing current slot
            // gives no origin to measure from.
            if (slots == null || slots.Count <= 1 || _currentSlot == null) return;

            BenchSlot bestSlot = null;
            float bestScore = float.MaxValue;

            Vector3 p0 = _currentSlot.transform.position;
            Vector2 currentPos = new Vector2(p0.x, p0.z);

            foreach (var slot in slots)
            {
                if (slot == null || slot == _currentSlot) continue;

                Vector3 p1 = slot.transform.position;
                Vector2 targetPos = new Vector2(p1.x, p1.z);
                Vector2 toTarget = targetPos - currentPos;

                float distance = toTarget.magnitude;
                // Slots sitting on almost the same spot are skipped, which also avoids dividing by
                // a near-zero distance below.
                if (distance < 0.05f) continue;

                Vector2 targetDir = toTarget / distance;
                float dot = Vector2.Dot(dir, targetDir);

                if (dot > 0.40f)
                {
                    float score = distance / (dot * dot);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestSlot = slot;
                    }
                }
            }

            // Se o stick tem componente horizontal e não acertou nada (borda do board), faz o loop natural
            // para o slot da direita/esquerda na ordem nativa, como fallback linear
            if (bestSlot == null && Mathf.Abs(dir.x) > 0.45f)
            {
                // If the current slot is no longer in the unlocked list, IndexOf gives -1 and the
                // wrap fallback is skipped.
                int currentIndex = slots.IndexOf(_currentSlot);
                if (currentIndex >= 0)
                {
                    int step = dir.x > 0 ? 1 : -1;
                    // Adding slots.Count before the modulo keeps the index non-negative. With 5
                    // slots, index 0 pushed left gives (0 - 1 + 5) % 5 = 4, and index 4 pushed
                    // right gives (4 + 1 + 5) % 5 = 0.
                    int nextIndex = (currentIndex + step + slots.Count) % slots.Count;
                    bestSlot = slots[nextIndex];
                }
            }

            if (bestSlot != null && bestSlot != _currentSlot)
            {
                _currentSlot = bestSlot;
                
                if (_moveReticleSound != null)
                {
                    AudioManager.Instance?.PlayUI(_moveReticleSound);
                }
                
                _reticle?.AttachToSlot(_currentSlot, ReticleState.Neutral, immediate: false);

                // Se estiver carregando unidade/objeto, atualizar o visual simulado movendo-o
                if (_carriedUnit != null)
                {
                    // The carried object follows the reticle by world position only. It is placed
                    // into a slot later, in ResolveDropCarriedUnit, when A is pressed.
                    _carriedUnit.UpdateGamepadPosition(_currentSlot.transform.position);
                }
                else if (_carriedNonUnit != null)
                {
                    _carriedNonUnit.UpdateGamepadPosition(_currentSlot.transform.position);
                }

                // Needed after every move because the reticle state and the prompts depend on what
                // the new slot holds.
                EvaluateReticleAndHUD();
            }
        }

        /// <summary>
        /// Buttons are checked in a fixed priority (A, B, X or the sell binding, then Y), and at
        /// most one action runs per frame. Without a current slot, no action runs at all.
        /// </summary>
        private void HandleActions()
        {
            if (InputReader.Instance == null || _currentSlot == null) return;

            // Botão A (Select / Action South)
            if (InputReader.Instance.IsSelectPressed())
            {
                ExecutePrimaryAction();
                return;
            }

            // Botão B (Action East / Cancel)
            if (InputReader.Instance.IsSecondaryPressed())
            {
                ExecuteCancelAction();
                return;
            }

            // Botão X (Action West / Sell)
            if (InputReader.Instance.IsActionWestPressed() || InputReader.Instance.IsSellPressed())
            {
                ExecuteSellAction();
                return;
            }

            // Botão Y (Action North / Return to Hand)
            if (InputReader.Instance.IsTooltipPressed())
            {
                ExecuteReturnToHandAction();
                return;
            }
        }

        /// <summary>
        /// In Inspecting, A lifts the slot's unit, or its non-unit object if there is no unit, and
        /// switches to MovingUnit. On an empty slot, A opens the hand at its first card when the
        /// hand holds cards. In MovingUnit and PlacingCard, the press resolves the drop or
        /// placement on the current slot.
        /// </summary>
        private void ExecutePrimaryAction()
        {
            switch (_mode)
            {
                case BoardNavMode.Inspecting:
                    // Pegar unidade ou objeto não-unit do slot
                    if (_currentSlot.Occupant != null)
                    {
                        _carriedUnit = _currentSlot.Occupant;
                        _carriedUnit.PickupForGamepad();
                        _mode = BoardNavMode.MovingUnit;
                        
                        if (_pickupSound != null)
                        {
                            AudioManager.Instance?.PlaySFX(_pickupSound, _currentSlot.transform.position);
                        }
                        EvaluateReticleAndHUD();
                    }
                    else if (_currentSlot.NonUnitOccupant != null)
                    {
                        _carriedNonUnit = _currentSlot.NonUnitOccupant;
                        _carriedNonUnit.PickupForGamepad();
                        _mode = BoardNavMode.MovingUnit;
                        
                        if (_pickupSound != null)
                        {
                            AudioManager.Instance?.PlaySFX(_pickupSound, _currentSlot.transform.position);
                        }
                        EvaluateReticleAndHUD();
                    }
                    // Slot vazio? Abrir a mão de cartas!
                    else
                    {
                        var hand = PlayerHandController.Instance?.CardsInHand;
                        if (hand != null && hand.Count > 0)
                        {
                            GamepadGameplayCoordinator.Instance?.SwitchToHand(0);
                        }
                    }
                    break;

                case BoardNavMode.MovingUnit:
                    ResolveDropCarriedUnit();
                    break;

                case BoardNavMode.PlacingCard:
                    ResolvePlacePendingCard();
                    break;
            }
        }

        /// <summary>
        /// Resolves the drop for whichever object is carried, checking the unit before the non-unit
        /// object. A unit dropped onto a different unit first tries a merge with BenchManager, at
        /// that slot's position. With no possible merge, no merge target, or no BenchManager, it
        /// falls through to the ordinary DropOnSlotGamepad path. Success returns to Inspecting with
        /// a pulse. Failure shakes the reticle, plays the error sound and keeps the object carried,
        /// so another slot can be tried.
        /// </summary>
        private void ResolveDropCarriedUnit()
        {
            if (_carriedUnit != null)
            {
                // Checar se o slot tem outra unidade (Fusão ou Swap Mútuo)
                if (_currentSlot.Occupant != null && _currentSlot.Occupant != _carriedUnit)
                {
                    var mergeResult = BenchManager.Instance?.ValidateMerge(_carriedUnit, _currentSlot.transform.position);
                    // A missing BenchManager makes the null-conditional call yield an empty
                    // Nullable, so HasValue covers that case before CanMerge is read.
                    if (mergeResult.HasValue && mergeResult.Value.CanMerge)
                    {
                        var targetUnit = BenchManager.Instance.DetectMergeTarget(_carriedUnit, _currentSlot.transform.position);
                        if (targetUnit != null)
                        {
                            // Held in a local so that the confirmation callbacks, which run later,
                            // act on this unit rather than on whatever _carriedUnit holds by then.
                            var unitToMerge = _carriedUnit;

                            // Disparar confirmação de Fusão se estiver habilitada
                            if (ActionConfirmationService.Instance != null && ActionConfirmationService.Instance.ShouldConfirm(ActionConfirmationType.UnitMerge))
                            {
                                // Dialog names fall back to the GameObject name when a unit has no
                                // Stats.
                                string primaryName = unitToMerge.UnitEntity.Stats != null ? unitToMerge.UnitEntity.Stats.UnitName.Value : unitToMerge.name;
                                string targetName = targetUnit.Stats != null ? targetUnit.Stats.UnitName.Value : targetUnit.name;

                                var request = new ActionConfirmationRequest
                                {
                                    Type = ActionConfirmationType.UnitMerge,
                                    TitleLocKey = "ui_confirm_merge_title",
                                    DescriptionLocKey = "ui_confirm_merge_desc",
                                    DescriptionArgs = new object[] { primaryName, targetName },
                                    OnConfirm = () =>
                                    {
                                        unitToMerge.ExecuteMergeGamepad(targetUnit);
                                        _carriedUnit = null;
                                        _mode = BoardNavMode.Inspecting;
                                        _reticle?.PlayActionPulse();
                                        EvaluateReticleAndHUD();
                                    },
                                    OnCancel = () =>
                                    {
                                        // Declining the merge still tries a normal drop on
                                        // _currentSlot, as read when the callback runs. If that
                                        // drop fails, the move is cancelled instead, and
                                        // _carriedUnit is cleared in both cases.
                                        if (!unitToMerge.DropOnSlotGamepad(_currentSlot, out _))
                                        {
                                            unitToMerge.CancelGamepadMove();
                                        }
                                        _carriedUnit = null;
                                        _mode = BoardNavMode.Inspecting;
                                        _reticle?.PlayActionPulse();
                                        EvaluateReticleAndHUD();
                                    }
                                };
                                request.SetPrimaryUnit(unitToMerge.UnitEntity);
                                request.SetSecondaryUnit(targetUnit);

                                ActionConfirmationService.Instance.RequestConfirmation(request);
                                // Returns with the unit still in _carriedUnit and the mode still
                                // MovingUnit. Update stays paused until the service invokes one of
                                // the two callbacks.
                                return;
                            }
                            else
                            {
                                // Executar Merge de Unidade direto
                                unitToMerge.ExecuteMergeGamepad(targetUnit);
                                _carriedUnit = null;
                                _mode = BoardNavMode.Inspecting;
                                _reticle?.PlayActionPulse();
                                EvaluateReticleAndHUD();
                                return;
                            }
                        }
                    }
                }

                // Tentar soltar normalmente na lógica padrão de slots
                if (_carriedUnit.DropOnSlotGamepad(_currentSlot, out _))
                {
                    _carriedUnit = null;
                    _mode = BoardNavMode.Inspecting;
                    _reticle?.PlayActionPulse();
                    EvaluateReticleAndHUD();
                }
                else
                {
                    _reticle?.PlayInvalidShake();
                    if (_errorSound != null)
                    {
                        AudioManager.Instance?.PlayUI(_errorSound);
                    }
                }
            }
            else if (_carriedNonUnit != null)
            {
                // Non-unit objects have no merge step: the drop either succeeds or leaves the
                // object carried.
                if (_carriedNonUnit.DropOnSlotGamepad(_currentSlot))
                {
                    _carriedNonUnit = null;
                    _mode = BoardNavMode.Inspecting;
                    _reticle?.PlayActionPulse();
                    EvaluateReticleAndHUD();
                }
                else
                {
                    _reticle?.PlayInvalidShake();
                    if (_errorSound != null)
                    {
                        AudioManager.Instance?.PlayUI(_errorSound);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the pending card to the current slot, choosing by card kind in this order. A
        /// card with UnitStats goes to an empty slot or merges into the unit there. A consumable
        /// needs a unit on the slot. Any other non-unit card needs a slot with neither occupant. A
        /// card matching none of these changes nothing and gives no feedback. Success clears the
        /// card and returns to Inspecting; failure shakes and plays the error sound while staying
        /// in PlacingCard.
        /// </summary>
        private void ResolvePlacePendingCard()
        {
            if (_pendingCard == null) return;

            var controller = PlayerHandController.Instance;
            if (controller == null) return;

            // Verifica se é carta de unidade ou consumível/não-unidade
            if (_pendingCard.UnitStats != null)
            {
                if (_currentSlot.Occupant == null)
                {
                    // Tenta soltar unidade na mesa
                    if (controller.TryPlaceUnitCardOnSlot(_pendingCard, _currentSlot))
                    {
                        _pendingCard = null;
                        _mode = BoardNavMode.Inspecting;
                        _reticle?.PlayActionPulse();
                        EvaluateReticleAndHUD();
                    }
                    else
                    {
                        _reticle?.PlayInvalidShake();
                        if (_errorSound != null)
                        {
                            AudioManager.Instance?.PlayUI(_errorSound);
                        }
                    }
                }
                else
                {
                    // Verifica Fusão Card+Unit
                    var targetUnit = _currentSlot.Occupant.UnitEntity;
                    // An occupied slot accepts a unit card only when EvolutionSystem reports that
                    // the card can merge into that unit. An occupant without a UnitEntity counts
                    // as not mergeable.
                    if (targetUnit != null && Forge.Core.Systems.Evolution.EvolutionSystem.ValidateCardMerge(targetUnit, _pendingCard.UnitStats).CanMerge)
                    {
                        var cardToMerge = _pendingCard;

                        if (ActionConfirmationService.Instance != null && ActionConfirmationService.Instance.ShouldConfirm(ActionConfirmationType.CardMerge))
                        {
                            var request = new ActionConfirmationRequest
                            {
                                Type = ActionConfirmationType.CardMerge,
                                TitleLocKey = "ui_confirm_card_merge_title",
                                DescriptionLocKey = "ui_confirm_card_merge_desc",
                                DescriptionArgs = new object[] { cardToMerge.UnitStats.UnitName.Value, targetUnit.Stats.UnitName.Value },
                                OnConfirm = () =>
                                {
                                    PlayerHandController.Instance.TryMergeCardOnUnit(cardToMerge, targetUnit);
                                    _pendingCard = null;
                                    _mode = BoardNavMode.Inspecting;
                                    _reticle?.PlayActionPulse();
                                    EvaluateReticleAndHUD();
                                },
                                OnCancel = () =>
                                {
                                    // Declining keeps the card pending and the mode PlacingCard,
                                    // so another slot can be chosen.
                                    EvaluateReticleAndHUD();
                                }
                            };
                            // The card is not on the board yet, so the dialog's first side is
                            // built from the card's stats and variant flags instead of from a unit
                            // entity.
                            request.SetPrimaryVariant(cardToMerge.UnitStats, cardToMerge.IsShiny, cardToMerge.IsSheng, cardToMerge.ShengElement, cardToMerge.UnitStats != null && cardToMerge.UnitStats.IsBoss, cardToMerge.UnitStats?.UnitSprite);
                            request.SetSecondaryUnit(targetUnit);

                            ActionConfirmationService.Instance.RequestConfirmation(request);
                        }
                        else
                        {
                            controller.TryMergeCardOnUnit(cardToMerge, targetUnit);
                            _pendingCard = null;
                            _mode = BoardNavMode.Inspecting;
                            _reticle?.PlayActionPulse();
                            EvaluateReticleAndHUD();
                        }
                    }
                    else
                    {
                        _reticle?.PlayInvalidShake();
                        if (_errorSound != null)
                        {
                            AudioManager.Instance?.PlayUI(_errorSound);
                        }
                    }
                }
            }
            else if (_pendingCard.CardDef != null && _pendingCard.CardDef.IsConsumable)
            {
                // Consumables look only at Occupant. A slot holding just a non-unit object falls
                // to the shake below.
                if (_currentSlot.Occupant != null)
                {
                    if (controller.TryApplyConsumableOnUnit(_pendingCard, _currentSlot.Occupant.UnitEntity))
                    {
                        _pendingCard = null;
                        _mode = BoardNavMode.Inspecting;
                        _reticle?.PlayActionPulse();
                        EvaluateReticleAndHUD();
                    }
                    else
                    {
                        _reticle?.PlayInvalidShake();
                        if (_errorSound != null)
                        {
                            AudioManager.Instance?.PlayUI(_errorSound);
                        }
                    }
                }
                else
                {
                    _reticle?.PlayInvalidShake();
                    if (_errorSound != null)
                    {
                        AudioManager.Instance?.PlayUI(_errorSound);
                    }
                }
            }
            else if (_pendingCard.CardDef != null && !_pendingCard.CardDef.IsUnit)
            {
                // Buildings need a fully empty slot, with neither a unit nor a non-unit object on
                // it.
                if (_currentSlot.Occupant == null && _currentSlot.NonUnitOccupant == null)
                {
                    if (controller.TryPlaceBuildingOnSlot(_pendingCard, _currentSlot))
                    {
                        _pendingCard = null;
                        _mode = BoardNavMode.Inspecting;
                        _reticle?.PlayActionPulse();
                        EvaluateReticleAndHUD();
                    }
                    else
                    {
                        _reticle?.PlayInvalidShake();
                        if (_errorSound != null)
                        {
                            AudioManager.Instance?.PlayUI(_errorSound);
                        }
                    }
                }
                else
                {
                    _reticle?.PlayInvalidShake();
                    if (_errorSound != null)
                    {
                        AudioManager.Instance?.PlayUI(_errorSound);
                    }
                }
            }
        }

        /// <summary>
        /// B cancels according to the mode. A carried object is released through CancelGamepadMove.
        /// A pending card is dropped and focus goes back to the hand without checking how many
        /// cards it holds. Plain inspection goes to the hand only when it has cards. The
        /// PlacingCard branch does not refresh the reticle or the prompts itself.
        /// </summary>
        private void ExecuteCancelAction()
        {
            switch (_mode)
            {
                case BoardNavMode.MovingUnit:
                    if (_carriedUnit != null)
                    {
                        _carriedUnit.CancelGamepadMove();
                        _carriedUnit = null;
                    }
                    if (_carriedNonUnit != null)
                    {
                        _carriedNonUnit.CancelGamepadMove();
                        _carriedNonUnit = null;
                    }
                    _mode = BoardNavMode.Inspecting;
                    EvaluateReticleAndHUD();
                    break;

                case BoardNavMode.PlacingCard:
                    _pendingCard = null;
                    _mode = BoardNavMode.Inspecting;
                    // Voltar para mão de cartas
                    GamepadGameplayCoordinator.Instance?.SwitchToHand(0);
                    break;

                case BoardNavMode.Inspecting:
                    // Voltar para mão de cartas a partir da mesa
                    var hand = PlayerHandController.Instance?.CardsInHand;
                    if (hand != null && hand.Count > 0)
                    {
                        GamepadGameplayCoordinator.Instance?.SwitchToHand(0);
                    }
                    break;
            }
        }

        /// <summary>
        /// X sells the carried object. In Inspecting with nothing carried, it sells the slot's
        /// occupant instead, checking the unit before the non-unit object. The carried reference
        /// and the mode are cleared before the sell call is made. In PlacingCard with nothing
        /// carried, the press does nothing.
        /// </summary>
        private void ExecuteSellAction()
        {
            if (SellZone.Instance == null) return;

            if (_carriedUnit != null)
            {
                var unitToSell = _carriedUnit;
                _carriedUnit = null;
                _mode = BoardNavMode.Inspecting;
                SellZone.Instance.TrySellUnit(unitToSell);
                EvaluateReticleAndHUD();
            }
            else if (_carriedNonUnit != null)
            {
                var nonUnitToSell = _carriedNonUnit;
                _carriedNonUnit = null;
                _mode = BoardNavMode.Inspecting;
                SellZone.Instance.TrySellNonUnit(nonUnitToSell);
                EvaluateReticleAndHUD();
            }
            else if (_mode == BoardNavMode.Inspecting)
            {
                if (_currentSlot.Occupant != null)
                {
                    SellZone.Instance.TrySellUnit(_currentSlot.Occupant);
                    EvaluateReticleAndHUD();
                }
                else if (_currentSlot.NonUnitOccupant != null)
                {
                    SellZone.Instance.TrySellNonUnit(_currentSlot.NonUnitOccupant);
                    EvaluateReticleAndHUD();
                }
            }
        }

        /// <summary>
        /// Y sends a unit back to the hand: the carried unit, or in Inspecting the slot's unit.
        /// Carried non-unit objects and non-unit occupants are ignored. A failed return shakes the
        /// reticle without the error sound, and a carried unit that fails to return stays carried.
        /// </summary>
        private void ExecuteReturnToHandAction()
        {
            if (ReturnToHandZone.Instance == null) return;

            if (_carriedUnit != null)
            {
                var unitToReturn = _carriedUnit;
                if (ReturnToHandZone.Instance.TryReturnUnit(unitToReturn))
                {
                    _carriedUnit = null;
                    _mode = BoardNavMode.Inspecting;
                    EvaluateReticleAndHUD();
                }
                else
                {
                    _reticle?.PlayInvalidShake();
                }
            }
            else if (_mode == BoardNavMode.Inspecting && _currentSlot.Occupant != null)
            {
                if (ReturnToHandZone.Instance.TryReturnUnit(_currentSlot.Occupant))
                {
                    EvaluateReticleAndHUD();
                }
                else
                {
                    _reticle?.PlayInvalidShake();
                }
            }
        }

        /// <summary>
        /// Derives one ReticleState and one rich-text prompt line from the mode and the current
        /// slot, mirroring the checks the action methods make, then passes both to the reticle and
        /// the action bar. A call made while inactive or without a slot returns without touching
        /// either.
        /// </summary>
        public void EvaluateReticleAndHUD()
        {
            if (!_isActive || _currentSlot == null) return;

            // Defaults that stand when no branch below sets anything, for example MovingUnit with
            // nothing carried or PlacingCard with no pending card: a Neutral reticle and an empty
            // prompt line.
            ReticleState state = ReticleState.Neutral;
            string prompts = "";

            switch (_mode)
            {
                case BoardNavMode.Inspecting:
                    if (_currentSlot.Occupant != null)
                    {
                        state = ReticleState.Neutral;
                        // For units, the sell price shown comes from UnitValueCalculator; for
                        // non-unit objects it comes from the object's own SellValue.
                        int sellValue = Forge.Core.Data.UnitValueCalculator.CalculateSellValue(_currentSlot.Occupant.UnitEntity);
                        prompts = $"<color=#00E5FF>[A]</color> Mover Unidade  " +
                                  $"<color=#FFB300>[X]</color> Vender (+{sellValue}G)  " +
                                  $"<color=#BD00FF>[Y]</color> Retornar à Mão  " +
                                  $"<color=#00E5FF>[▼]</color> Cartas  " +
                                  $"<color=#FFFFFF>[Start]</color> Iniciar Batalha";
                    }
                    else if (_currentSlot.NonUnitOccupant != null)
                    {
                        state = ReticleState.Neutral;
                        int sellValue = _currentSlot.NonUnitOccupant.SellValue;
                        prompts = $"<color=#00E5FF>[A]</color> Mover Objeto  " +
                                  $"<color=#FFB300>[X]</color> Vender (+{sellValue}G)  " +
                                  $"<color=#00E5FF>[▼]</color> Cartas  " +
                                  $"<color=#FFFFFF>[Start]</color> Iniciar Batalha";
                    }
                    else
                    {
                        state = ReticleState.Neutral;
                        prompts = "<color=#00E5FF>[D-Pad/Stick]</color> Navegar Slots  " +
                                  "<color=#00E5FF>[▼]</color> Cartas na Mão  " +
                                  "<color=#FFFFFF>[Start]</color> Iniciar Batalha";
                    }
                    break;

                case BoardNavMode.MovingUnit:
                    if (_carriedUnit != null)
                    {
                        if (_currentSlot.Occupant == null)
                        {
                            state = ReticleState.ValidDrop;
                            prompts = "<color=#00FF88>[A]</color> Soltar Aqui  " +
                                      "<color=#FF4444>[B]</color> Cancelar  " +
                                      "<color=#FFB300>[X]</color> Vender  " +
                                      "<color=#BD00FF>[Y]</color> Retornar";
                        }
                        else if (_currentSlot.Occupant == _carriedUnit)
                        {
                            // The carried unit is still the slot's Occupant here. The merge check
                            // in ResolveDropCarriedUnit skips this case, so A goes straight to
                            // DropOnSlotGamepad on the same slot.
                            state = ReticleState.Neutral;
                            prompts = "<color=#00E5FF>[A]</color> Manter no Slot  <color=#FF4444>[B]</color> Cancelar";
                        }
                        else
                        {
                            // Only ValidateMerge is consulted here. The actual drop also needs
                            // DetectMergeTarget to return a unit, and falls back to a normal drop
                            // when it returns none.
                            var mergeRes = BenchManager.Instance?.ValidateMerge(_carriedUnit, _currentSlot.transform.position);
                            if (mergeRes.HasValue && mergeRes.Value.CanMerge)
                            {
                                state = ReticleState.ValidMerge;
                                prompts = "<color=#BD00FF>[A]</color> Fusão (Merge)  <color=#FF4444>[B]</color> Cancelar";
                            }
                            else
                            {
                                // Any occupied slot that cannot merge is shown as a swap. Whether
                                // the swap happens is decided by DropOnSlotGamepad when A is
                                // pressed.
                                state = ReticleState.SwapUnit;
                                prompts = "<color=#FFB300>[A]</color> Trocar de Lugar (Swap)  <color=#FF4444>[B]</color> Cancelar";
                            }
                        }
                    }
                    else if (_carriedNonUnit != null)
                    {
                        if (_currentSlot.Occupant == null && _currentSlot.NonUnitOccupant == null)
                        {
                            state = ReticleState.ValidDrop;
                            prompts = "<color=#00FF88>[A]</color> Soltar Aqui  <color=#FF4444>[B]</color> Cancelar  <color=#FFB300>[X]</color> Vender";
                        }
                        else
                        {
                            state = ReticleState.Invalid;
                            prompts = "Slot Ocupado  <color=#FF4444>[B]</color> Cancelar";
                        }
                    }
                    break;

                case BoardNavMode.PlacingCard:
                    if (_pendingCard != null)
                    {
                        if (_pendingCard.UnitStats != null)
                        {
                            if (_currentSlot.Occupant == null)
                            {
                                state = ReticleState.ValidDrop;
                                prompts = "<color=#00FF88>[A]</color> Posicionar Unidade  <color=#FF4444>[B]</color> Cancelar";
                            }
                            else
                            {
                                var targetUnit = _currentSlot.Occupant.UnitEntity;
                                if (targetUnit != null && Forge.Core.Systems.Evolution.EvolutionSystem.ValidateCardMerge(targetUnit, _pendingCard.UnitStats).CanMerge)
                                {
                                    state = ReticleState.ValidMerge;
                                    prompts = "<color=#BD00FF>[A]</color> Fusão (Card + Unidade)  <color=#FF4444>[B]</color> Cancelar";
                                }
                                else
                                {
                                    state = ReticleState.Invalid;
                                    prompts = "Slot Ocupado (Não pode fundir)  <color=#FF4444>[B]</color> Cancelar";
                                }
                            }
                        }
                        else if (_pendingCard.CardDef != null && _pendingCard.CardDef.IsConsumable)
                        {
                            if (_currentSlot.Occupant != null)
                            {
                                state = ReticleState.Consumable;
                                prompts = "<color=#3399FF>[A]</color> Aplicar Encantamento  <color=#FF4444>[B]</color> Cancelar";
                            }
                            else
                            {
                                state = ReticleState.Invalid;
                                prompts = "Selecione uma Unidade  <color=#FF4444>[B]</color> Cancelar";
                            }
                        }
                        else if (_pendingCard.CardDef != null && !_pendingCard.CardDef.IsUnit)
                        {
                            if (_currentSlot.Occupant == null && _currentSlot.NonUnitOccupant == null)
                            {
                                state = ReticleState.ValidDrop;
                                prompts = "<color=#00FF88>[A]</color> Construir no Slot  <color=#FF4444>[B]</color> Cancelar";
                            }
                            else
                            {
                                state = ReticleState.Invalid;
                                prompts = "Slot Ocupado  <color=#FF4444>[B]</color> Cancelar";
                            }
                        }
                    }
                    break;
            }

            _reticle?.SetState(state);
            GamepadActionBarUI.Instance?.SetPrompts(prompts);
        }
    }
}
