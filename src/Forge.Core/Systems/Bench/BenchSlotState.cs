/*
 * Tracks one bench slot's occupant unit and a timed reservation held by any Unity object, and
 * raises events when either changes. TryOccupy checks the cooldown and the reservation before it
 * places a unit, and it hands back any unit it displaces. Setting an occupant stamps the cooldown
 * clock and drops the reservation. Validity checks use Unity's overloaded null, so destroyed units
 * count as absent.
 */
using System;
using UnityEngine;
using Forge.Core.Interaction;

namespace Forge.Core.Systems.Bench
{
    /// <summary>
    /// Pure data container for BenchSlot state.
    /// Separates data from logic for testability.
    /// </summary>
    [Serializable]
    public class BenchSlotState
    {
        [SerializeField] private int _slotId;
        private UnitInteractionController _occupant;
        private UnityEngine.Object _reservationOwner;
        private float _lastOccupationTime;
        private float _reservationExpireTime;

        public event Action<UnitInteractionController> OnOccupantChanged;
        public event Action<bool> OnReservationChanged;

        public int SlotId => _slotId;
        public UnitInteractionController Occupant => _occupant;
        public bool IsOccupied => _occupant != null && _occupant.gameObject != null;
        /// <summary>
        /// An expired reservation still keeps its owner field until it is released or cleared; only
        /// this time check ends it.
        /// </summary>
        public bool IsReserved => _reservationOwner != null && Time.time < _reservationExpireTime;
        public UnityEngine.Object ReservationOwner => _reservationOwner;

        public BenchSlotState(int slotId)
        {
            _slotId = slotId;
        }

        public void SetSlotId(int id) => _slotId = id;

        /// <summary>
        /// While a live reservation exists, a null requester is refused, because the stored owner
        /// is never null in that case.
        /// </summary>
        public bool IsAvailable(UnityEngine.Object requester = null)
        {
            if (IsOccupied) return false;
            if (!IsReserved) return true;
            return _reservationOwner == requester;
        }

        /// <summary>
        /// Ignores occupancy, so an occupied slot still passes when no other owner holds a live
        /// reservation.
        /// </summary>
        public bool IsAvailableForSwap(UnityEngine.Object requester = null)
        {
            if (!IsReserved) return true;
            return _reservationOwner == requester;
        }

        public bool IsInCooldown(float cooldownDuration)
        {
            return Time.time - _lastOccupationTime < cooldownDuration;
        }

        /// <summary>
        /// Checks run in the order null, cooldown, foreign reservation; a unit can pass its own
        /// reservation because the occupant and the reservation owner are compared as Unity
        /// objects.
        /// </summary>
        public bool TryOccupy(UnitInteractionController unit, float cooldown, out UnitInteractionController displaced)
        {
            displaced = null;
            if (unit == null) return false;
            if (IsInCooldown(cooldown)) return false;
            if (IsReserved && _reservationOwner != unit) return false;

            if (!IsOccupied)
            {
                SetOccupant(unit);
                return true;
            }

            // Returns early, so offering the current occupant again neither resets the cooldown
            // clock nor raises an event.
            if (_occupant == unit) return true; // Already has it

            displaced = _occupant;
            SetOccupant(unit);
            return true;
        }

        public void SetOccupant(UnitInteractionController unit)
        {
            var old = _occupant;
            _occupant = unit;
            _lastOccupationTime = Time.time;
            // Clears the reservation without raising OnReservationChanged.
            ClearReservation();

            if (old != unit)
            {
                OnOccupantChanged?.Invoke(unit);
            }
        }

        /// <summary>
        /// A mismatched expected unit returns null and leaves the slot unchanged; a release never
        /// touches the cooldown clock or the reservation.
        /// </summary>
        public UnitInteractionController ReleaseOccupant(UnitInteractionController expected = null)
        {
            if (expected != null && _occupant != expected) return null;

            var old = _occupant;
            _occupant = null;

            if (old != null)
            {
                OnOccupantChanged?.Invoke(null);
            }

            return old;
        }

        /// <summary>
        /// Verifica se o occupant ainda é válido (não foi destruído).
        /// Se foi destruído, limpa automaticamente a referência.
        /// </summary>
        public void ValidateOccupant()
        {
            // ReferenceEquals tells a field that was never set apart from one whose object Unity
            // has destroyed, so the event fires only for the destroyed case.
            if (!ReferenceEquals(_occupant, null) && (_occupant == null || _occupant.gameObject == null))
            {
                _occupant = null;
                OnOccupantChanged?.Invoke(null);
            }
        }

        public bool TryReserve(UnityEngine.Object owner, float timeout)
        {
            if (owner == null) return false;
            // Because IsAvailable can only pass when IsAvailableForSwap passes too, an occupied
            // slot can be reserved, and the same owner reserving again pushes the expiry later.
            if (!IsAvailable(owner) && !IsAvailableForSwap(owner)) return false;

            _reservationOwner = owner;
            _reservationExpireTime = Time.time + timeout;
            OnReservationChanged?.Invoke(true);
            return true;
        }

        public void ReleaseReservation(UnityEngine.Object owner = null)
        {
            if (_reservationOwner == null) return;
            // A null owner releases any reservation; an expired one still raises the event because
            // its owner field was never cleared.
            if (owner != null && _reservationOwner != owner) return;

            _reservationOwner = null;
            _reservationExpireTime = 0f;
            OnReservationChanged?.Invoke(false);
        }

        public void ClearReservation()
        {
            _reservationOwner = null;
            _reservationExpireTime = 0f;
        }
    }
}
