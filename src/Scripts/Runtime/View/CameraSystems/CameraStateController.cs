/*
 * Moves a camera rig between preset views described by CameraViewProfile assets, either orbiting a
 * fixed transform or following the average position of living battle units. The public transition
 * calls only swap the goal profile and the focus mode. LateUpdate then eases pitch, yaw, distance,
 * field of view and focus point toward that profile every frame and rebuilds the rig's rotation
 * and position from them. SnapToSettings, and the setup profile in Awake, skip the easing by
 * copying the values straight in. Each frame the focus point and a cutout radius are also
 * published as global shader values for foliage transparency.
 */
using UnityEngine;
using Forge.Core.Logic; // Acesso ao BattleManager e UnitEntity

namespace Forge.View.CameraSystems {

    [CreateAssetMenu(fileName = "CameraProfile_", menuName = "Forge/Camera/View Profile")]
    public class CameraViewProfile : ScriptableObject {
        [Header("═══ ORBITAL SETTINGS ═══")]
        [Tooltip("Ângulo de inclinação vertical (pitch)")]
        [Range(0, 90)] public float Pitch = 45f;
        
        [Tooltip("Ângulo de rotação horizontal (yaw)")]
        [Range(-180, 180)] public float Yaw;
        
        [Tooltip("Distância da câmera ao alvo")]
        [Range(1f, 50f)] public float Distance = 15f;

        [Header("═══ LENS SETTINGS ═══")]
        [Tooltip("Campo de visão da câmera")]
        [Range(30f, 90f)] public float FieldOfView = 60f;

        [Header("═══ OFFSET ═══")]
        [Tooltip("Offset adicional da posição do alvo")]
        public Vector3 TargetOffset = Vector3.zero;
    }

    public class CameraStateController : MonoBehaviour {
        /// <summary>
        /// Whichever controller runs Awake last becomes Instance.
        /// </summary>
        public static CameraStateController Instance { get; private set; }

        [Header("Configuration Profiles (Configure aqui)")]
        public CameraViewProfile SetupProfile;  // Visão inicial (Montar Time)
        public CameraViewProfile IntroProfile;  // Ao selecionar fase no mapa
        public CameraViewProfile CombatProfile; // Durante a batalha (Dinâmico)

        [Header("Foliage Transparency (Juice)")]
        [SerializeField] private float _foliageCutoutRadius = 5f; // Raio do buraco na folhagem

        [Header("Smoothness Settings")]
        [SerializeField] private float _moveSpeed = 3f; // Velocidade de seguir (Posição)
        [SerializeField] private float _rotateSpeed = 2f; // Velocidade de rotação
        [SerializeField] private float _zoomSpeed = 2f; // Velocidade de zoom

        // Internal State
        private Camera _cam;
        /// <summary>
        /// Current eased values read by ApplyTransform; they only ever move toward _targetProfile.
        /// </summary>
        private float _curPitch, _curYaw, _curDist, _curFOV;
        private Vector3 _curTargetPos;
        
        private CameraViewProfile _targetProfile;
        private Transform _staticTarget; // Se for um alvo fixo (ex: Mapa)
        private bool _isDynamicTracking; // Se estiver seguindo a batalha
        
        private Vector3 _combatCenterVelocity = Vector3.zero; 

        private void Awake() {
            Instance = this;
            _cam = GetComponentInChildren<Camera>();
            if (!_cam) _cam = Camera.main;

            // Define o centro inicial do foco
            Shader.SetGlobalVector("_CombatCenter", transform.position);
            // Radii at or below 0.1 fall back to 5, so a zeroed inspector value still leaves a
            // cutout.
            float radius = _foliageCutoutRadius > 0.1f ? _foliageCutoutRadius : 5f; 
            Shader.SetGlobalFloat("_CombatCenterRadius", radius);

            // Without a setup profile, _targetProfile stays null and LateUpdate only publishes
            // shader values until a transition call arrives.
            if (SetupProfile != null) ApplyImmediate(SetupProfile, transform.position);
        }

        private void LateUpdate() {
            // Atualiza o foco da folhagem — reflete o TargetOffset vivo do perfil
            Shader.SetGlobalVector("_CombatCenter", _curTargetPos);
            
            float radius = _foliageCutoutRadius > 0.1f ? _foliageCutoutRadius : 5f;
            Shader.SetGlobalFloat("_CombatCenterRadius", radius);

            if (_targetProfile == null) return;

            float dt = Time.deltaTime;

            // 1. Calcula o Alvo de Posição
            Vector3 desiredTargetPos = CalculateDesiredTargetPosition();

            // 2. Interpolação Suave
            _curPitch    = Mathf.Lerp(_curPitch, _targetProfile.Pitch, dt * _rotateSpeed);
            // Each value covers dt times speed of its remaining gap per frame, about 3.3 percent
            // at 60 fps with speed 2. Lerp clamps that fraction at 1, so a very long frame snaps
            // straight to the goal. LerpAngle takes the short way round, so yaw going from 170 to
            // -170 crosses 180.
            _curYaw      = Mathf.LerpAngle(_curYaw, _targetProfile.Yaw, dt * _rotateSpeed);
            _curDist     = Mathf.Lerp(_curDist, _targetProfile.Distance, dt * _zoomSpeed);
            _curFOV      = Mathf.Lerp(_curFOV, _targetProfile.FieldOfView, dt * _zoomSpeed);
            _curTargetPos = Vector3.Lerp(_curTargetPos, desiredTargetPos + _targetProfile.TargetOffset, dt * _moveSpeed);

            ApplyTransform();
        }

        // --- API PÚBLICA ---

        public void TransitionToStatic(Transform target, CameraViewProfile profile) {
            // Only the goal changes here; the current values keep easing from wherever they are.
            _staticTarget = target;
            _targetProfile = profile;
            _isDynamicTracking = false;
        }

        public void TransitionToDynamicCombat(CameraViewProfile profile) {
            _staticTarget = null;
            _targetProfile = profile;
            _isDynamicTracking = true;
        }

        public void SnapToSettings(Transform target, CameraViewProfile profile) {
            TransitionToStatic(target, profile);
            // Copying the profile in immediately means the next LateUpdate starts with no gap to
            // ease.
            ApplyImmediate(profile, target.position);
        }

        // --- INTERNAL LOGIC ---

        private void ApplyTransform() {
            Quaternion rot = Quaternion.Euler(_curPitch, _curYaw, 0);
            // With pitch 45, yaw 0 and distance 15, the forward vector is about (0, -0.71, 0.71),
            // so the rig sits about 10.6 above and 10.6 behind the focus point, looking down at
            // it.
            Vector3 pos = _curTargetPos - (rot * Vector3.forward * _curDist);
            transform.rotation = rot;
            transform.position = pos;
            if (_cam) _cam.fieldOfView = _curFOV;
        }

        private void ApplyImmediate(CameraViewProfile p, Vector3 targetPos) {
            _curPitch = p.Pitch; _curYaw = p.Yaw; _curDist = p.Distance; _curFOV = p.FieldOfView;
            _curTargetPos = targetPos + p.TargetOffset;
            _targetProfile = p; ApplyTransform();
        }

        private Vector3 CalculateDesiredTargetPosition() {
            if (_isDynamicTracking) {
                // Se for modo batalha, foca no centro do exército
                if (BattleManager.Instance != null) {
                    return GetCenterOfUnits();
                }
                // With no BattleManager, the camera eases toward the world origin.
                return Vector3.zero; // Fallback
            }
            if (_staticTarget != null) return _staticTarget.position;
            return _curTargetPos - _targetProfile.TargetOffset;
        }

        // Calcula o centróide de todas as unidades vivas e ativas
        private Vector3 GetCenterOfUnits() {
            var units = BattleManager.Instance.GetAllUnits();
            Vector3 sum = Vector3.zero;
            int count = 0;

            foreach (var u in units) {
                if (u != null && !u.IsDead && u.gameObject.activeSelf) {
                    sum += u.transform.position;
                    count++;
                }
            }
            // Units at (0,0,0) and (4,0,2) give (2,0,1). Dead, inactive or null units are skipped,
            // and having none yields the origin.
            return count > 0 ? sum / count : Vector3.zero;
        }
    }
}
