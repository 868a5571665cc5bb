/*
 * Keeps reusable VFXPrefabController instances in queues keyed by definition ID plus prefab name,
 * so effects are recycled instead of instantiated and destroyed each time. Get dequeues a pooled
 * instance when one exists and otherwise instantiates a new one under the pool root. Return stops,
 * hides and requeues an instance. Every created controller is also recorded, so ClearAll can reach
 * instances that are still out of the pool. The manager is a lazily found-or-created singleton.
 */
using UnityEngine;
using System.Collections.Generic;
using Forge.Core.Enums;

namespace Forge.Core.VFX
{
    /// <summary>
    /// Gerencia o pool de instâncias de VFX para evitar lag por Instantiate/Destroy direto.
    /// </summary>
    public class VFXPoolManager : MonoBehaviour
    {
        /// <summary>
        /// Idle instances per key. A key is the definition ID, an underscore and the prefab name;
        /// for example, "Hit" with prefab "Spark" gives "Hit_Spark".
        /// </summary>
        private Dictionary<string, Queue<VFXPrefabController>> _pool = new Dictionary<string, Queue<VFXPrefabController>>();
        private HashSet<VFXPrefabController> _activeControllers = new HashSet<VFXPrefabController>();
        /// <summary>
        /// Every instance ever created here, never pruned. ClearAll uses it to reach controllers
        /// that are not in the active set and not back under the pool root.
        /// </summary>
        private HashSet<VFXPrefabController> _allInstantiatedControllers = new HashSet<VFXPrefabController>();

        private static VFXPoolManager _instance;
        public static VFXPoolManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Reuses a manager already in the scene. Otherwise a new GameObject is
                    // created, so this getter does not return null.
                    _instance = FindFirstObjectByType<VFXPoolManager>();
                    if (_instance == null)
                    {
                        GameObject go = new GameObject("[VFX] VFXPoolManager");
                        _instance = go.AddComponent<VFXPoolManager>();
                    }
                }
                return _instance;
            }
        }

        [SerializeField] private VFXLibrary _library;
        [SerializeField] private Transform _poolRoot;

        private void Awake()
        {
            // A second manager destroys its own GameObject, keeping the first one as the instance.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;

            if (_library == null)
            {
                // The library is loaded from Resources only when none was assigned in the
                // inspector.
                _library = Resources.Load<VFXLibrary>("Config/VFXLibrary");
            }

            if (_poolRoot == null)
            {
                GameObject root = new GameObject("VFXPool_Bundle");
                _poolRoot = root.transform;
                _poolRoot.SetParent(transform);
            }
        }

        /// <summary>
        /// Pega um VFXPrefabController usando a melhor variante para o estágio de evolução do caster.
        /// </summary>
        public VFXPrefabController Get(VFXDefinition definition, Forge.Core.Abilities.AbilityContext context)
        {
            if (definition == null) return null;
            
            EvolutionStage stage = EvolutionStage.Baby;
            float artPower = 0f;
            if (context.Caster != null)
            {
                stage = context.Caster.CurrentStage;
            }

            // Without a caster the Baby stage is used. Art power 0 and both flags false are
            // passed, so in this call only the stage can change the prefab chosen. If no prefab
            // comes back, no instance is returned.
            GameObject prefabToUse = definition.GetBestPrefab(artPower, false, false, stage);
            if (prefabToUse == null) return null;

            string key = definition.DefinitionId + "_" + prefabToUse.name;
            if (_pool.TryGetValue(key, out var queue) && queue.Count > 0)
            {
                VFXPrefabController controller = queue.Dequeue();
                // A dequeued entry whose object was destroyed is dropped, and a new instance is
                // created below instead; the other queued entries stay in place.
                if (controller != null)
                {
                    _activeControllers.Add(controller);
                    // StopImmediate runs before reactivation, so a reused instance starts from a
                    // stopped state.
                    controller.StopImmediate();
                    controller.gameObject.SetActive(true);
                    return controller;
                }
            }

            VFXPrefabController created = CreateNewVariant(definition, prefabToUse, key);
            _activeControllers.Add(created);
            return created;
        }

        public VFXPrefabController Get(VFXDefinition definition)
        {
            if (definition == null) return null;

            // This overload uses MainPrefab, the same prefab PreWarm fills the pool with.
            GameObject prefabToUse = definition.MainPrefab;
            if (prefabToUse == null) return null;

            string key = definition.DefinitionId + "_" + prefabToUse.name;
            if (_pool.TryGetValue(key, out var queue) && queue.Count > 0)
            {
                VFXPrefabController controller = queue.Dequeue();
                if (controller != null)
                {
                    _activeControllers.Add(controller);
                    controller.StopImmediate();
                    controller.gameObject.SetActive(true);
                    return controller;
                }
            }

            VFXPrefabController created = CreateNewVariant(definition, prefabToUse, key);
            _activeControllers.Add(created);
            return created;
        }

        public VFXPrefabController Get(ElementType element, VFXCategory category)
        {
            // Returns null when no library was assigned or found in Resources, or when the library
            // has no definition for the element and category or for its neutral fallback.
            if (_library == null) return null;

            var definition = _library.Get(element, category);
            if (definition == null) return null;

            return Get(definition);
        }

        public void Return(VFXPrefabController controller)
        {
            if (controller == null) return;

            controller.StopImmediate();
            controller.transform.SetParent(_poolRoot);
            controller.transform.localPosition = Vector3.zero;
            controller.gameObject.SetActive(false);
            // Dropping the completion callback keeps the next user of this instance from firing
            // the previous caller's callback.
            controller.OnVFXComplete = null;

            _activeControllers.Remove(controller);

            string key = controller.DefinitionId;
            // An instance without a key is hidden and parked under the pool root but never queued,
            // so Get will not reuse it.
            if (string.IsNullOrEmpty(key)) return;
            
            if (!_pool.ContainsKey(key))
            {
                _pool[key] = new Queue<VFXPrefabController>();
            }

            _pool[key].Enqueue(controller);
        }

        public void ClearAll()
        {
            // Iterates a copy because Return removes items from the active set, and changing a
            // HashSet during foreach throws.
            var activeCopy = new List<VFXPrefabController>(_activeControllers);
            foreach (var controller in activeCopy)
            {
                if (controller != null) Return(controller);
            }
            _activeControllers.Clear();

            // Garante que instâncias "criadas" mas sem parent ou presas também sejam retornadas
            foreach (var controller in _allInstantiatedControllers)
            {
                if (controller != null && controller.transform.parent != _poolRoot)
                    Return(controller);
            }
        }

        /// <summary>
        /// Pré-aquece o pool para uma definição, gerando instâncias adormecidas.
        /// </summary>
        public void PreWarm(VFXDefinition definition, int count)
        {
            // Each iteration creates an instance from MainPrefab and returns it at once, leaving
            // count inactive instances queued. A null definition or prefab, or a count of 0 or
            // less, adds nothing.
            for (int i = 0; i < count; i++)
            {
                var controller = CreateNew(definition);
                if (controller != null) Return(controller);
            }
        }

        private VFXPrefabController CreateNewVariant(VFXDefinition definition, GameObject prefabToUse, string key)
        {
            GameObject go = Object.Instantiate(prefabToUse, _poolRoot);
            go.name = key;
            go.SetActive(true);

            VFXPrefabController controller = go.GetComponent<VFXPrefabController>();
            // Prefabs lacking a controller get one added and auto-populated, so every pooled
            // object has a controller.
            if (controller == null)
            {
                controller = go.AddComponent<VFXPrefabController>();
                controller.AutoPopulate();
            }

            // DefinitionId stores the full pool key, which Return uses to pick the queue.
            controller.DefinitionId = key;
            controller.Definition = definition;

            _allInstantiatedControllers.Add(controller);
            return controller;
        }

        private VFXPrefabController CreateNew(VFXDefinition definition)
        {
            if (definition == null || definition.MainPrefab == null) return null;
            string key = definition.DefinitionId + "_" + definition.MainPrefab.name;
            return CreateNewVariant(definition, definition.MainPrefab, key);
        }
    }
}
