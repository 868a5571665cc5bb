/*
 * Shows a short, capped list of kill messages during combat. Activate subscribes to the death and
 * damage events of every unit that BattleManager lists as alive. Damage events record each
 * victim's latest attacker, and a death turns that record, or BattleManager's last-attacker
 * lookup, into a coloured rich-text line. Each line is a pooled CombatKillFeedEntry that animates
 * itself and calls back to be released. A queue keeps the visible entries in arrival order so the
 * oldest can be trimmed, and Deactivate and OnDestroy remove the handlers through the stored
 * delegates.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Pool;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Localization;

namespace Forge.View.UI.Combat
{
    /// <summary>
    /// Logging entries inside the feed container.
    /// Uses an ObjectPool to optimize instantiation and destruction of entry gameObjects.
    /// </summary>
    public class CombatKillFeed : MonoBehaviour
    {
        /// <summary>
        /// Upper bound on visible entries. SpawnEntry releases the oldest entries until the count
        /// is below this before adding a new one, so with 4 on screen a fifth kill pushes out the
        /// first.
        /// </summary>
        [SerializeField] private int _maxEntries = 4;
        [Header("═══ LAYOUT ═══")]
        [SerializeField] private Transform _feedContainer;
        [SerializeField] private CombatKillFeedEntry _entryPrefab;

        /// <summary>
        /// Seconds an entry stays fully visible between its slide-in and its fade-out; the value is
        /// passed straight to the entry's animation.
        /// </summary>
        [SerializeField] private float _entryLifetime = 3.5f;
        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _slideInDuration = 0.2f;
        [SerializeField] private float _fadeOutDuration = 0.4f;
        /// <summary>
        /// Horizontal offset, in UI units, from which an entry slides in toward its resting
        /// position.
        /// </summary>
        [SerializeField] private float _slideDistance = 60f;

        [Header("═══ COLORS (RICH TEXT) ═══")]
        [SerializeField] private Color _playerColor = new Color(0.35f, 0.85f, 0.45f);   // Vibrant green
        [SerializeField] private Color _enemyColor = new Color(0.9f, 0.35f, 0.35f);     // Red
        [SerializeField] private Color _lastStandingColor = new Color(1f, 0.85f, 0.2f); // Gold
        /// <summary>
        /// Alpha applied to the entry background, replacing the alpha of whichever colour is
        /// chosen.
        /// </summary>
        [SerializeField] private float _bgAlpha = 0.8f;

        [Header("═══ ICONS ═══")]
        [SerializeField] private Sprite _fallbackIcon;

        /// <summary>
        /// Gates HandleUnitDeath, so deaths reported after Deactivate produce no entries.
        /// </summary>
        private bool _isActive;

        /// <summary>
        /// Entries currently on screen, oldest at the head. Trimming, clearing and expiry remove
        /// entries from here.
        /// </summary>
        private readonly System.Collections.Generic.Queue<CombatKillFeedEntry> _activeEntriesQueue = 
            new System.Collections.Generic.Queue<CombatKillFeedEntry>();

        // Maps dead unit → last known attacker (from TakeDamage events)
        private readonly System.Collections.Generic.Dictionary<UnitEntity, UnitEntity> _lastAttackers
            = new System.Collections.Generic.Dictionary<UnitEntity, UnitEntity>();

        /// <summary>
        /// Keeps the exact delegate instances handed to each unit, because removing a handler with
        /// -= needs those same instances; a fresh lambda would not match.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<UnitEntity, SubHandle> _subscriptions
            = new System.Collections.Generic.Dictionary<UnitEntity, SubHandle>();

        private ObjectPool<CombatKillFeedEntry> _entryPool;

        private struct SubHandle
        {
            public System.Action DeathAction;
            public System.Action<float, UnityEngine.GameObject, bool> DamageAction;
        }

        private void Awake()
        {
            InitializePool();
        }

        private void InitializePool()
        {
            // Entries are created under the feed container, and inactive entries above the pool's
            // limit of 10 are destroyed rather than kept. collectionCheck is off, so
            // ReleaseEntry's active check is what prevents a second release of the same entry.
            _entryPool = new ObjectPool<CombatKillFeedEntry>(
                createFunc: () => Instantiate(_entryPrefab, _feedContainer),
                actionOnGet: (entry) => {
                    entry.gameObject.SetActive(true);
                    // Moves the reused entry to the end of the container's children, so the newest
                    // entry is laid out last.
                    entry.transform.SetAsLastSibling();
                },
                actionOnRelease: (entry) => {
                    // Stopping the coroutine first means an entry released early, by trimming or
                    // clearing, never runs its completion callback later.
                    entry.StopAnimation();
                    entry.gameObject.SetActive(false);
                },
                actionOnDestroy: (entry) => {
                    Destroy(entry.gameObject);
                },
                collectionCheck: false,
                defaultCapacity: _maxEntries,
                maxSize: 10
            );
        }

        private void OnDestroy()
        {
            UnsubscribeAll();
            ClearAllEntries();
        }

        public void Activate()
        {
            _isActive = true;
            gameObject.SetActive(true);
            // Clears entries left over from a previous activation before new deaths arrive.
            ClearAllEntries();
            SubscribeToAllUnits();
        }

        public void Deactivate()
        {
            _isActive = false;
            UnsubscribeAll();
        }

        private void SubscribeToAllUnits()
        {
            // Starting from an empty table avoids doubled handlers when Activate runs again.
            UnsubscribeAll();
            if (BattleManager.Instance == null) return;

            foreach (var unit in BattleManager.Instance.GetAllUnits())
            {
                // Only units alive at this moment are subscribed; this code subscribes no units
                // that appear later.
                if (unit == null || unit.IsDead) continue;
                SubscribeToUnit(unit);
            }
        }

        private void SubscribeToUnit(UnitEntity unit)
        {
            // A unit already in the table keeps its existing handlers, so none are added twice.
            if (_subscriptions.ContainsKey(unit)) return;

            UnitEntity capturedUnit = unit;

            System.Action deathAction = () => HandleUnitDeath(capturedUnit);

            System.Action<float, GameObject, bool> damageAction = (dmg, attackerObj, isEff) =>
            {
                // Track attacker for this victim so we can show it on death.
                var attacker = attackerObj?.GetComponentInParent<UnitEntity>();
                if (attacker != null)
                {
                    // Overwritten on each hit, so only the most recent attacker of each victim is
                    // remembered. Hits whose source has no UnitEntity on itself or a parent leave
                    // the record unchanged.
                    _lastAttackers[capturedUnit] = attacker;
                }
            };

            unit.OnDeath += deathAction;
            unit.OnTakeDamage += damageAction;

            _subscriptions[unit] = new SubHandle
            {
                DeathAction = deathAction,
                DamageAction = damageAction
            };
        }

        private void UnsubscribeAll()
        {
            foreach (var pair in _subscriptions)
            {
                if (pair.Key != null)
                {
                    pair.Key.OnDeath -= pair.Value.DeathAction;
                    pair.Key.OnTakeDamage -= pair.Value.DamageAction;
                }
            }
            _subscriptions.Clear();
            // Attacker history is dropped together with the subscriptions so it does not carry
            // into the next activation.
            _lastAttackers.Clear();
        }

        private void HandleUnitDeath(UnitEntity deadUnit)
        {
            if (!_isActive || deadUnit == null) return;

            // Try to find who killed this unit
            UnitEntity killer = null;
            _lastAttackers.TryGetValue(deadUnit, out killer);

            // If no tracked attacker, search BattleManager's last-attack history as fallback
            if (killer == null || killer == deadUnit)
            {
                // Consulted when no attacker was tracked or the tracked attacker is the victim
                // itself. A null answer keeps the earlier value.
                UnitEntity recentAttacker = BattleManager.Instance?.GetLastAttacker(deadUnit);
                if (recentAttacker != null)
                {
                    killer = recentAttacker;
                }
            }

            // If killer is itself (self-damage / DOT), skip
            if (killer == deadUnit)
            {
                // A unit credited with its own death is shown with the no-killer message instead.
                killer = null;
            }

            // Units without stats appear under a placeholder name.
            string deadName = deadUnit.Stats?.UnitName ?? (LocString)"???";
            Team deadTeam = deadUnit.Team;
            // The victim colour is the enemy colour for Team.Enemy and the player colour for any
            // other team. The same choice is the default background.
            string deadColorHex = ColorUtility.ToHtmlStringRGB(deadTeam == Team.Enemy ? _enemyColor : _playerColor);
            Color bgColor = deadTeam == Team.Enemy ? _enemyColor : _playerColor;

            string message;

            if (killer != null && killer.Stats != null)
            {
                string killerName = killer.Stats.UnitName;
                // The killer colour is chosen the other way round: the player colour only for
                // Team.Player, and the enemy colour otherwise.
                string killerColorHex = ColorUtility.ToHtmlStringRGB(killer.Team == Team.Player ? _playerColor : _enemyColor);
                // Builds the killer name, a grey '>' separator, then the victim name, each wrapped
                // in a TextMeshPro color tag with a six-digit hex colour.
                message = $"<color=#{killerColorHex}>{killerName}</color> <color=#808080>></color> <color=#{deadColorHex}>{deadName}</color>";
            }
            else
            {
                // Death without known killer (e.g. passive, damage-over-time, environment)
                message = $"<color=#{deadColorHex}>{deadName}</color> {"combat_text_eliminated".Loc()}";
            }

            // Check if this is the last unit on its team → LAST STANDING
            if (BattleManager.Instance != null)
            {
                int aliveCount = BattleManager.Instance.GetAliveUnitCount(deadTeam);
                // When BattleManager reports exactly one unit still alive on the victim's team,
                // the background switches to the last-standing colour; the message text stays the
                // same.
                if (aliveCount == 1)
                {
                    bgColor = _lastStandingColor;
                }
            }

            SpawnEntry(message, killer, deadUnit, bgColor);
        }

        private void SpawnEntry(string message, UnitEntity killer, UnitEntity victim, Color bgColor)
        {
            // Without a prefab or a container nothing can be shown, so the death is dropped.
            if (_entryPrefab == null || _feedContainer == null) return;

            // Trim overflow immediately and dynamically
            while (_activeEntriesQueue.Count >= _maxEntries)
            {
                // Trimming happens before Get so the visible count never exceeds _maxEntries.
                // Trimmed entries are released without their fade-out.
                RemoveOldestImmediate();
            }

            CombatKillFeedEntry entry = _entryPool.Get();
            entry.Setup(message, killer, victim, bgColor, _bgAlpha, _fallbackIcon);

            // Enqueued right after Get, so queue order matches spawn order, which trimming relies
            // on.
            _activeEntriesQueue.Enqueue(entry);

            entry.PlayAnimation(_slideDistance, _slideInDuration, _entryLifetime, _fadeOutDuration, () =>
            {
                // Runs when the entry's animation finishes its fade-out.
                ReleaseEntry(entry);
            });
        }

        private void ReleaseEntry(CombatKillFeedEntry entry)
        {
            // An inactive entry has already gone back to the pool, so a second release is skipped.
            if (entry == null || !entry.gameObject.activeInHierarchy) return;

            // Fast path for the usual case, where the expiring entry is the oldest one.
            if (_activeEntriesQueue.Count > 0 && _activeEntriesQueue.Peek() == entry)
            {
                _activeEntriesQueue.Dequeue();
            }
            else if (_activeEntriesQueue.Contains(entry))
            {
                // Otherwise the queue is rebuilt without the entry, keeping the remaining entries
                // in their original order.
                var tempQueue = new System.Collections.Generic.Queue<CombatKillFeedEntry>();
                while (_activeEntriesQueue.Count > 0)
                {
                    var item = _activeEntriesQueue.Dequeue();
                    if (item != entry) tempQueue.Enqueue(item);
                }
                foreach (var item in tempQueue) _activeEntriesQueue.Enqueue(item);
            }

            _entryPool.Release(entry);
        }

        private void RemoveOldestImmediate()
        {
            if (_activeEntriesQueue.Count == 0) return;

            CombatKillFeedEntry oldest = _activeEntriesQueue.Dequeue();
            // Release stops the entry's animation, so its completion callback will not try to
            // release it a second time.
            _entryPool.Release(oldest);
        }

        private void ClearAllEntries()
        {
            // Each released entry is deactivated and returned to the pool, leaving the queue
            // empty.
            while (_activeEntriesQueue.Count > 0)
            {
                CombatKillFeedEntry entry = _activeEntriesQueue.Dequeue();
                _entryPool.Release(entry);
            }
        }
    }
}
