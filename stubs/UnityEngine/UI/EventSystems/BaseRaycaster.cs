// Stand-in for Unity's BaseRaycaster (UnityEngine.EventSystems): every enabled raycaster takes part in EventSystem.RaycastAll.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
        public virtual int renderOrderPriority => int.MinValue;

        /// <summary>The raycaster highest up this one's hierarchy (results of one root compare by depth).</summary>
        public BaseRaycaster rootRaycaster
        {
            // Walked afresh on each get, whereas Unity caches the root raycaster and clears that
            // cache when the transform's parent changes.
            get
            {
                BaseRaycaster root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var r = t.GetComponent<BaseRaycaster>();
                    if (r != null) root = r;
                }
                return root;
            }
        }

        public override string ToString() => "Name: " + gameObject + "\n" + "eventCamera: " + eventCamera + "\n" + "sortOrderPriority: " + sortOrderPriority + "\n" + "renderOrderPriority: " + renderOrderPriority;

        protected override void OnEnable() { base.OnEnable(); RaycasterManager.Add(this); }
        protected override void OnDisable() { RaycasterManager.Remove(this); base.OnDisable(); }
    }

    static class RaycasterManager
    {
        static readonly List<BaseRaycaster> Raycasters = new List<BaseRaycaster>();
        public static void Add(BaseRaycaster r) { if (!Raycasters.Contains(r)) Raycasters.Add(r); }
        public static void Remove(BaseRaycaster r) => Raycasters.Remove(r);
        /// <summary>
        /// Drops destroyed raycasters before returning the list, which Unity's manager does not do.
        /// </summary>
        public static List<BaseRaycaster> GetRaycasters() { Raycasters.RemoveAll(r => r == null); return Raycasters; }
    }
}
