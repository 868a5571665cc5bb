/*
 * Turns an object each frame to face the main camera in one of three modes, then applies an Euler
 * offset and either copies or eases toward the result. LateUpdate finds the camera.
 * CalculateTargetRotation writes the shared target rotation field, and ApplyRotation moves the
 * transform toward it. ExecuteAlways makes this run in the editor too.
 */
using UnityEngine;

namespace Forge.View.Utils
{
    [ExecuteAlways]
    public class Billboard : MonoBehaviour
    {
        public enum BillboardMode
        {
            FullRotation,
            VerticalOnly,
            LookAtCamera
        }

        [Header("Mode")]
        [SerializeField] private BillboardMode _mode;

        [Header("Smoothing")]
        [SerializeField] private bool _useSmoothing;
        [SerializeField] private float _smoothSpeed = 15f;

        [Header("Offset")]
        [SerializeField] private Vector3 _rotationOffset = Vector3.zero;

        private Camera _cam;
        private Quaternion _targetRotation;

        private void Start()
        {
            _cam = Camera.main;
        }

        private void LateUpdate()
        {
            // Camera.main can be null at Start or replaced later, so the lookup is retried every
            // frame, and rotation is left untouched until a camera exists.
            if (_cam == null)
            {
                _cam = Camera.main;
                if (_cam == null) return;
            }

            CalculateTargetRotation();
            ApplyRotation();
        }

        private void CalculateTargetRotation()
        {
            switch (_mode)
            {
                case BillboardMode.FullRotation:
                    _targetRotation = _cam.transform.rotation;
                    break;

                case BillboardMode.VerticalOnly:
                    // The camera position is flattened to the object's height, so the direction is
                    // horizontal and the object only yaws, staying upright.
                    Vector3 targetPosition = new Vector3(_cam.transform.position.x, transform.position.y, _cam.transform.position.z);
                    Vector3 direction = transform.position - targetPosition;
                    if (direction != Vector3.zero)
                    {
                        _targetRotation = Quaternion.LookRotation(direction);
                    }
                    break;

                case BillboardMode.LookAtCamera:
                    Vector3 dirToCam = _cam.transform.position - transform.position;
                    if (dirToCam != Vector3.zero)
                    {
                        // Negating the direction to the camera points the forward axis away from
                        // it, the same facing VerticalOnly produces.
                        _targetRotation = Quaternion.LookRotation(-dirToCam);
                    }
                    break;
            }

            _targetRotation *= Quaternion.Euler(_rotationOffset);
        }

        private void ApplyRotation()
        {
            if (_useSmoothing)
            {
                // The Slerp factor is per frame. At 60 fps with speed 15 it is 0.25, covering a
                // quarter of the remaining angle each frame; Slerp clamps it at 1.
                transform.rotation = Quaternion.Slerp(transform.rotation, _targetRotation, Time.deltaTime * _smoothSpeed);
            }
            else
            {
                transform.rotation = _targetRotation;
            }
        }
    }
}
