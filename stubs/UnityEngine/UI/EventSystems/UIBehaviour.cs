// Stand-in for Unity's UIBehaviour (UnityEngine.EventSystems): the MonoBehaviour base of the UI components, with Unity's protected virtual messages.
namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Unity's UIBehaviour also has IsDestroyed(), which this stub leaves out.
    /// </summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected UIBehaviour() { }

        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnValidate() { }
        protected virtual void Reset() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        protected virtual void OnBeforeTransformParentChanged() { }
        protected virtual void OnTransformParentChanged() { }
        protected virtual void OnDidApplyAnimationProperties() { }
        protected virtual void OnCanvasGroupChanged() { }
        protected virtual void OnCanvasHierarchyChanged() { }

        /// <summary>True when the GameObject and the component are active.</summary>
        public virtual bool IsActive() => isActiveAndEnabled;

        internal void SendCanvasGroupChanged() => OnCanvasGroupChanged();
    }
}
