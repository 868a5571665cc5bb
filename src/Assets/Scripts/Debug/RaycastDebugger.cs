/*
 * Logs every UI raycast hit under the pointer on each left-click press, using the current
 * EventSystem and legacy mouse input.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;

public class RaycastDebugger : MonoBehaviour
{
    void Update()
    {
        if (Input.GetMouseButtonDown(0))
        {
            PointerEventData ped = new PointerEventData(EventSystem.current);
            ped.position = Input.mousePosition;
            List<RaycastResult> results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(ped, results);
            Debug.Log($"<color=orange>=== CLICK DETECTADO: {results.Count} hits ===</color>");
            foreach (var r in results)
            {
                // Root objects have no parent, so the null-conditional leaves the parent name
                // empty in the log.
                Debug.Log($"Hit: {r.gameObject.name} (Parent: {r.gameObject.transform.parent?.name})");
            }
        }
    }
}
