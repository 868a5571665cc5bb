/*
 * Drives a cinematic camera that, when toggled by key, takes this transform over from the
 * CameraStateController and plays a list of authored shots. Each frame HandleInputs processes the
 * mode, next-shot and HUD keys. StartShot resets the shot timer and captures either a framing
 * center or a random living unit. UpdateCinematicCamera then drifts a focus point, places the
 * camera behind it at the shot's pitch, yaw and distance, and smooth-damps position, rotation and
 * field of view toward that pose. The damped state and velocities persist across shots, so
 * switching glides from the current pose instead of cutting.
 */
using System.Collections.Generic;
using Forge.Core.Logic;
using Forge.View.UI.Core;
using UnityEngine;

namespace Forge.View.CameraSystems
{
    /// <summary>
    /// Data structure holding cinematic shot production parameters.
    /// </summary>
    [System.Serializable]
    public class CinematicShot
    {
        public string Name;
        /// <summary>
        /// Selects the drift applied to the focus point in UpdateCinematicCamera; UnitFocus follows
        /// a unit instead.
        /// </summary>
        public CinematicShotType Type;

        [Range(-180f, 180f)]
        public float Yaw; // Horizontal pan rotation

        /// <summary>
        /// Added to the shot center before drift. It is ignored by UnitFocus shots, whose focus
        /// point is replaced outright.
        /// </summary>
        public Vector3 StartOffset; // Initial starting position offset from the center/subject

        [Range(0f, 90f)]
        public float Pitch = 20f;

        /// <summary>
        /// World units between the focus point and the camera along the shot's viewing direction.
        /// </summary>
        public float Distance = 15f;
        public float FieldOfView = 60f;
        /// <summary>
        /// Drift rate in world units per second of shot time; unused by UnitFocus.
        /// </summary>
        public float MovementSpeed = 1f;
    }

    [RequireComponent(typeof(CameraStateController))]
    public class CameraCinematicMode : MonoBehaviour
    {
        [Header("Global Settings")]
        public bool IsCinematicModeEnabled;

        public KeyCode ToggleModeKey = KeyCode.F8;
        public KeyCode NextShotKey = KeyCode.F9;
        public KeyCode ToggleHUDKey = KeyCode.F10;

        /// <summary>
        /// Smooth time passed to every SmoothDamp call; larger values make shot transitions slower
        /// and softer.
        /// </summary>
        public float TransitionDampTime = 2.0f;

        /// <summary>
        /// Filled with six defaults in Awake when left null or empty in the inspector.
        /// </summary>
        [Header("Shots Cinematográficos (Edite como quiser)")]
        public List<CinematicShot> Shots;

        private int _currentShotIndex = 0;
        private CameraStateController _stateController;
        private Camera _cam;

        // Smooth damp velocities
        private Vector3 _currentPos;
        private Quaternion _currentRot;
        private float _currentFOV;

        /// <summary>
        /// SmoothDamp velocity state. These are never reset between shots, so momentum from one
        /// transition carries into the next.
        /// </summary>
        private Vector3 _posVelocity;
        private float _fovVelocity;
        private float _pitchVelocity;
        private float _yawVelocity;

        // Active subject tracking
        private Transform _focusedUnit;
        /// <summary>
        /// Captured once per shot, so drifting shots move from a fixed point even while the units
        /// keep moving.
        /// </summary>
        private Vector3 _shotCenter;
        /// <summary>
        /// Seconds since the current shot started; drift distance grows linearly with it.
        /// </summary>
        private float _shotTimer;

        private bool _isHUDVisible = true;

        private void Awake()
        {
            _stateController = GetComponent<CameraStateController>();
            // Prefers a camera on this object or its children, falling back to Camera.main.
            _cam = GetComponentInChildren<Camera>();
            if (!_cam) _cam = Camera.main;
            InitializeDefaultShots();
        }

        private void InitializeDefaultShots()
        {
            if (Shots != null && Shots.Count > 0) return;

            // One default per shot type, so cycling with the next-shot key shows every kind of
            // movement.
            Shots = new List<CinematicShot>
            {
                new CinematicShot
                {
                    Name = "Dolly In (Aproximando)",
                    Type = CinematicShotType.DollyIn,
                    Pitch = 15f,
                    Yaw = 0f,
                    Distance = 22f,
                    FieldOfView = 50f,
                    StartOffset = new Vector3(0, 0, -5),
                    MovementSpeed = 1.2f
                },
                new CinematicShot
                {
                    Name = "Tracking Right (Deslizando Direita)",
                    Type = CinematicShotType.TrackingLateralRight,
                    Pitch = 20f,
                    Yaw = 15f,
                    Distance = 18f,
                    FieldOfView = 60f,
                    StartOffset = new Vector3(-8, 0, -2),
                    MovementSpeed = 1.5f
                },
                new CinematicShot
                {
                    Name = "Hero Unit (Foco de Baixo)",
                    Type = CinematicShotType.UnitFocus,
                    Pitch = 12f,
                    Yaw = -10f,
                    Distance = 7f,
                    FieldOfView = 45f
                },
                new CinematicShot
                {
                    Name = "Aerial Pan (Visão Aérea Lenta)",
                    Type = CinematicShotType.AerialPan,
                    Pitch = 50f,
                    Yaw = 5f,
                    Distance = 28f,
                    FieldOfView = 60f,
                    StartOffset = new Vector3(-5, 0, -8),
                    MovementSpeed = 1.0f
                },
                new CinematicShot
                {
                    Name = "Dolly Out (Afastando)",
                    Type = CinematicShotType.DollyOut,
                    Pitch = 25f,
                    Yaw = -5f,
                    Distance = 12f,
                    FieldOfView = 65f,
                    StartOffset = new Vector3(0, 0, 5),
                    MovementSpeed = 1.0f
                },
                new CinematicShot
                {
                    Name = "Tracking Left (Deslizando Esquerda)",
                    Type = CinematicShotType.TrackingLateralLeft,
                    Pitch = 18f,
                    Yaw = -15f,
                    Distance = 19f,
                    FieldOfView = 60f,
                    StartOffset = new Vector3(8, 0, -2),
                    MovementSpeed = 1.5f
                }
            };
        }

        private void Update()
        {
            // Inputs run first so that a toggle or shot change shows up in the same frame's camera
            // update.
            HandleInputs();

            if (IsCinematicModeEnabled)
            {
                UpdateCinematicCamera();
            }
        }

        private void HandleInputs()
        {
            if (Input.GetKeyDown(ToggleModeKey))
            {
                IsCinematicModeEnabled = !IsCinematicModeEnabled;

                if (_stateController != null)
                {
                    // Disabling the state controller stops its updates from also writing this
                    // transform while cinematic mode owns it.
                    _stateController.enabled = !IsCinematicModeEnabled;
                }

                if (IsCinematicModeEnabled)
                {
                    // Seeding the damped state from the live pose makes the first transition start
                    // where the camera already is, with no jump.
                    _currentPos = transform.position;
                    _currentRot = transform.rotation;
                    if (_cam) _currentFOV = _cam.fieldOfView;

                    // Resumes at the last used shot rather than the first.
                    StartShot(_currentShotIndex);
                }
            }

            if (IsCinematicModeEnabled && Input.GetKeyDown(NextShotKey))
            {
                // Wraps around: with six shots, index 5 advances to 0.
                _currentShotIndex = (_currentShotIndex + 1) % Shots.Count;
                StartShot(_currentShotIndex);
            }

            // HUD toggling works whether or not cinematic mode is on.
            if (Input.GetKeyDown(ToggleHUDKey))
            {
                _isHUDVisible = !_isHUDVisible;
                if (HUDManager.Instance != null)
                {
                    HUDManager.Instance.ToggleCinematicHUD(_isHUDVisible);
                }
            }
        }

        private void StartShot(int index)
        {
            if (Shots.Count == 0) return;

            CinematicShot shot = Shots[index];
            _shotTimer = 0f;
            _focusedUnit = null;

            // If focusing on a unit, find an active combatant to follow
            if (shot.Type == CinematicShotType.UnitFocus && BattleManager.Instance != null)
            {
                List<UnitEntity> units = BattleManager.Instance.GetAllUnits();
                var activeUnits = new List<Transform>();
                foreach (var u in units)
                {
                    // Only non-null, living, active units are candidates. Random.Range with ints
                    // excludes the upper bound, so the picked index is always valid.
                    if (u != null && !u.IsDead && u.gameObject.activeSelf)
                    {
                        activeUnits.Add(u.transform);
                    }
                }

                if (activeUnits.Count > 0)
                {
                    _focusedUnit = activeUnits[Random.Range(0, activeUnits.Count)];
                }
            }

            // UnitFocus shots take their focus from the unit each frame, so their center stays
            // zero. Other shots frame the average unit position at this moment.
            if (BattleManager.Instance != null && shot.Type != CinematicShotType.UnitFocus)
            {
                _shotCenter = GetCenterOfUnits();
            }
            else
            {
                _shotCenter = Vector3.zero;
            }
        }

        private void UpdateCinematicCamera()
        {
            if (Shots.Count == 0) return;

            CinematicShot shot = Shots[_currentShotIndex];
            // Example for the default dolly-in: at speed 1.2, after 5 seconds the focus has moved
            // 6 units along world +Z. Drift axes are world-relative, not camera-relative.
            _shotTimer += Time.deltaTime;

            // 1. Calculate Focus Center
            Vector3 focusPos = _shotCenter + shot.StartOffset;

            // Apply linear drift/movement based on shot type
            switch (shot.Type)
            {
                case CinematicShotType.DollyIn:
                    focusPos += Vector3.forward * (shot.MovementSpeed * _shotTimer);
                    break;

                case CinematicShotType.DollyOut:
                    focusPos += Vector3.back * (shot.MovementSpeed * _shotTimer);
                    break;

                case CinematicShotType.TrackingLateralRight:
                    focusPos += Vector3.right * (shot.MovementSpeed * _shotTimer);
                    break;

                case CinematicShotType.TrackingLateralLeft:
                    focusPos += Vector3.left * (shot.MovementSpeed * _shotTimer);
                    break;

                case CinematicShotType.AerialPan:
                    // The diagonal normalizes to about (0.894, 0, 0.447), so pan speed equals
                    // MovementSpeed even though it moves on two axes.
                    focusPos += new Vector3(1f, 0f, 0.5f).normalized * (shot.MovementSpeed * _shotTimer);
                    break;

                case CinematicShotType.UnitFocus:
                    if (_focusedUnit != null)
                    {
                        focusPos = _focusedUnit.position;
                    }
                    else
                    {
                        // With no unit picked, the focus follows the live average of units each
                        // frame, or the origin when none remain.
                        focusPos = GetCenterOfUnits();
                    }
                    break;
            }

            // 2. Compute Target Camera Position & Rotation
            Quaternion targetQuat = Quaternion.Euler(shot.Pitch, shot.Yaw, 0f);
            // The camera sits Distance back along the shot's forward, so once settled its rotation
            // aims straight at the focus. Example: pitch 15, yaw 0 and distance 22 give a forward
            // of about (0, -0.259, 0.966), placing the camera about 5.69 above and 21.25 behind
            // the focus.
            Vector3 targetPos = focusPos - (targetQuat * Vector3.forward * shot.Distance);

            // 3. Smooth Damping Position Transition
            _currentPos = Vector3.SmoothDamp(_currentPos, targetPos, ref _posVelocity, TransitionDampTime);

            // Smooth Damping Rotation Transition using Euler interpolation
            float targetPitch = shot.Pitch;
            float targetYaw = shot.Yaw;

            // eulerAngles reports 0 to 360, so pitch is remapped below the horizon (350 becomes
            // -10) before damping. SmoothDampAngle takes the shorter way around for yaw.
            float currentPitch = _currentRot.eulerAngles.x;
            if (currentPitch > 180f) currentPitch -= 360f;
            float currentYaw = _currentRot.eulerAngles.y;

            currentPitch = Mathf.SmoothDampAngle(currentPitch, targetPitch, ref _pitchVelocity, TransitionDampTime);
            currentYaw = Mathf.SmoothDampAngle(currentYaw, targetYaw, ref _yawVelocity, TransitionDampTime);

            // Roll is always rebuilt as zero, dropping any roll the camera had when the mode
            // started.
            _currentRot = Quaternion.Euler(currentPitch, currentYaw, 0f);

            // 4. Smooth Damping Field of View Transition
            if (_cam)
            {
                _currentFOV = Mathf.SmoothDamp(_currentFOV, shot.FieldOfView, ref _fovVelocity, TransitionDampTime);
                _cam.fieldOfView = _currentFOV;
            }

            // Apply transform updates
            transform.position = _currentPos;
            transform.rotation = _currentRot;

            // Publishes the drifted focus point as a global shader vector every frame, for any
            // shader that reads it.
            Shader.SetGlobalVector("_CombatCenter", focusPos);
        }

        /// <summary>
        /// Averages the positions of living active units; two units at (0,0,0) and (4,0,2) give
        /// (2,0,1). Returns the origin when there is no battle manager or no such unit.
        /// </summary>
        private Vector3 GetCenterOfUnits()
        {
            if (BattleManager.Instance == null) return Vector3.zero;

            List<UnitEntity> units = BattleManager.Instance.GetAllUnits();
            Vector3 centerSum = Vector3.zero;
            int count = 0;

            foreach (var u in units)
            {
                if (u != null && !u.IsDead && u.gameObject.activeSelf)
                {
                    centerSum += u.transform.position;
                    count++;
                }
            }

            if (count == 0) return Vector3.zero;
            return centerSum / count;
        }
    }
}
