/*
 * Keeps an ordered list of Selectables and moves EventSystem focus through it one step at a time,
 * from direction input or from explicit focus calls. The list is filled in the Inspector, by
 * collecting child Selectables, or by the runtime add, remove and replace methods. When
 * auto-linking is on, each change rewrites Unity's explicit navigation links so that native
 * navigation follows the same order. Directional input is handled only after a Focus call has
 * activated the group. Each move first re-reads the EventSystem's current selection so that it
 * starts from the element that really has focus.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Forge.View.UI.Juice
{
    [AddComponentMenu("UI/Juice/Juice Nav Group")]
    public class UIJuiceNavGroup : MonoBehaviour
    {
        /// <summary>
        /// Both is treated like Horizontal when linking Unity navigation, but HandleNavigate takes
        /// whichever input component is larger.
        /// </summary>
        public enum NavigationAxis { Horizontal, Vertical, Both }

        [Header("═══ NAVIGATION ═══")]
        [Tooltip("Eixo de navegação principal deste grupo")]
        [SerializeField] private NavigationAxis _axis;
        [Tooltip("Permite wrap-around (último → primeiro)")]
        [SerializeField] private bool _wrapAround = true;
        [Tooltip("Configura automaticamente a propriedade Navigation do Unity UI nos elementos")]
        [SerializeField] private bool _autoLinkUnityNavigation = true;
        [Tooltip("Coleta automaticamente todos os Selectables filhos ao ativar")]
        [SerializeField] private bool _autoCollect = false;

        [Header("═══ ELEMENTS ═══")]
        [Tooltip("Elementos navegáveis deste grupo (ordem de navegação)")]
        [SerializeField] private List<Selectable> _selectables = new List<Selectable>();

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = false;

        /// <summary>
        /// -1 means no element is focused; SetFocus sets this only after the index and target pass
        /// its checks.
        /// </summary>
        private int _focusedIndex = -1;
        /// <summary>
        /// Set by the Focus methods and cleared by Deactivate; while false, HandleNavigate ignores
        /// all input.
        /// </summary>
        private bool _isActive = false;

        public bool IsActive => _isActive;
        public int FocusedIndex => _focusedIndex;
        public int Count => _selectables.Count;
        /// <summary>
        /// Returns null whenever the index is -1 or has fallen outside the list, so callers need no
        /// bounds check.
        /// </summary>
        public Selectable FocusedSelectable => _focusedIndex >= 0 && _focusedIndex < _selectables.Count ? _selectables[_focusedIndex] : null;

        private void Awake()
        {
            if (_autoCollect)
                CollectSelectables();
        }

        private void OnEnable()
        {
            // CollectSelectables already relinks navigation when auto-linking is on, so returning
            // here skips only a second, identical link pass.
            if (_autoCollect)
            {
               CollectSelectables();

                return;
            }
            
            if (_autoLinkUnityNavigation)
                LinkUnityNavigation();
        }


        public void FocusFirst()
        {
            _isActive = true;
            // Walks forward from index 0 to the first element that is active, enabled and
            // interactable.
            int idx = FindFirstValidIndex(0, 1);
            SetFocus(idx);
        }

        public void FocusLast()
        {
            _isActive = true;
            int idx = FindFirstValidIndex(_selectables.Count - 1, -1);
            SetFocus(idx);
        }

        public void FocusAt(int index)
        {
            _isActive = true;
            // With an empty list the clamp yields 0 or -1, and SetFocus rejects both. This path
            // does not check interactable, so it can focus a non-interactable element.
            index = Mathf.Clamp(index, 0, _selectables.Count - 1);
            SetFocus(index);
        }

        public void Deactivate()
        {
            _isActive = false;
            _focusedIndex = -1;

            // Tenta limpar seleção no EventSystem, mas COM SEGURANÇA
            EventSystem es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != null)
            {
                // Clears the selection only when it belongs to this group, so focus held by
                // another group is left alone.
                foreach (var s in _selectables)
                {
                    if (s != null && es.currentSelectedGameObject == s.gameObject)
                    {
                        es.SetSelectedGameObject(null);
                        break;
                    }
                }
            }
        }

        public bool HandleNavigate(Vector2 direction)
        {
            if (!_isActive || _selectables.Count == 0) return false;

            // Mapeia direção do input para passo no grupo
            float stepDir = _axis == NavigationAxis.Vertical ? direction.y : direction.x;
            if (_axis == NavigationAxis.Both)
                stepDir = Mathf.Abs(direction.x) >= Mathf.Abs(direction.y) ? direction.x : direction.y;

            // Half-deflection deadzone: stick noise or a small diagonal drift below 0.5 does not
            // move focus, and false is returned.
            if (Mathf.Abs(stepDir) < 0.5f) return false;

            int step = stepDir > 0 ? 1 : -1;

            // Em UI vertical, "cima" é geralmente -1 no array (primeiro → último)
            if (_axis == NavigationAxis.Vertical) step = -step;

            MoveToNext(step);
            return true;
        }

        /// <summary>Substitui a lista de selectables (útil para rebuild dinâmico)</summary>
        public void SetSelectables(List<Selectable> selectables)
        {
            // A null argument becomes an empty list. Focus is reset because the old index may
            // point at a different element in the new list.
            _selectables = selectables ?? new List<Selectable>();
            _focusedIndex = -1;
            if (_autoLinkUnityNavigation)
                LinkUnityNavigation();
        }

        /// <summary>Adiciona um selectable em runtime</summary>
        public void AddSelectable(Selectable selectable)
        {
            // Duplicates and nulls are ignored, so each Selectable appears at most once when added
            // this way.
            if (selectable != null && !_selectables.Contains(selectable))
            {
                _selectables.Add(selectable);
                if (_autoLinkUnityNavigation)
                    LinkUnityNavigation();
            }
        }

        /// <summary>Remove um selectable</summary>
        public void RemoveSelectable(Selectable selectable)
        {
            int idx = _selectables.IndexOf(selectable);
            if (idx < 0) return;

            _selectables.RemoveAt(idx);

            // Keeps the index in range after a removal at the tail. If the list becomes empty,
            // this gives -1.
            if (_focusedIndex >= _selectables.Count)
                _focusedIndex = _selectables.Count - 1;

            if (_autoLinkUnityNavigation)
                LinkUnityNavigation();

        }

        /// <summary>Limpa a lista</summary>
        public void Clear()
        {
            _selectables.Clear();
            _focusedIndex = -1;
        }

        // ═══════════════════════════════════════
        // INTERNAL
        // ═══════════════════════════════════════

        private void CollectSelectables()
        {
            _selectables.Clear();
            // Passing false skips inactive children, so only elements that are currently active
            // are collected.
            var found = GetComponentsInChildren<Selectable>(false);
            foreach (var s in found)
            {
                // Exclui o próprio GameObject do grupo se ele for um Selectable
                if (s.transform != this.transform)
                    _selectables.Add(s);
            }

            if (_autoLinkUnityNavigation)
                LinkUnityNavigation();

            Log($"AutoCollect: {_selectables.Count} selectables found.");
        }

        private void LinkUnityNavigation()
        {
            if (_selectables.Count == 0) return;

            for (int i = 0; i < _selectables.Count; i++)
            {
                var s = _selectables[i];
                if (s == null) continue;

                // Navigation is a struct, so the copy is edited and written back to the element
                // below; editing s.navigation in place would have no effect.
                Navigation nav = s.navigation;
                nav.mode = Navigation.Mode.Explicit;

                // With wrap on and Count 3, index 0 links back to 2 and index 2 links forward to
                // 0. With wrap off, the ends get null neighbours.
                int prev = i > 0 ? i - 1 : (_wrapAround ? _selectables.Count - 1 : -1);
                int next = i < _selectables.Count - 1 ? i + 1 : (_wrapAround ? 0 : -1);

                Selectable pSel = prev >= 0 ? _selectables[prev] : null;
                Selectable nSel = next >= 0 ? _selectables[next] : null;

                if (_axis == NavigationAxis.Vertical)
                {
                    nav.selectOnUp = pSel;
                    nav.selectOnDown = nSel;
                }
                else
                {
                    nav.selectOnLeft = pSel;
                    nav.selectOnRight = nSel;
                }

                s.navigation = nav;
            }
        }

        private void MoveToNext(int step)
        {
            if (_selectables.Count == 0) return;

            // ── Sincroniza com o foco REAL do Unity ──────────────────────────
            // Quando o Unity navega nativamente (EventSystem.SetSelectedGameObject
            // diretamente, fora do nosso FocusAt), o índice interno (_focusedIndex)
            // pode ficar stale. Sem isso, dois MoveToNext consecutivos calculam
            // o próximo índice a partir do valor congelado, resultando em oscilação
            // entre dois cards.
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null && eventSystem.currentSelectedGameObject != null)
            {
                int realIdx = _selectables.FindIndex(s =>
                    s != null && s.gameObject == eventSystem.currentSelectedGameObject);
                if (realIdx >= 0)
                    _focusedIndex = realIdx;
            }
            // ────────────────────────────────────────────────────────────────

            int baseIdx = _focusedIndex;
            int targetIdx;
            if (baseIdx < 0)
            {
                // With no current focus, the first move enters at the start for a forward step and
                // at the end for a backward step.
                targetIdx = step > 0 ? 0 : _selectables.Count - 1;
            }
            else
            {
                targetIdx = baseIdx + step;
            }

            // Normaliza wrap-around
            if (_wrapAround)
                targetIdx = (targetIdx % _selectables.Count + _selectables.Count) % _selectables.Count;
            else
                targetIdx = Mathf.Clamp(targetIdx, 0, _selectables.Count - 1);

            // Tenta até encontrar um válido (pula inativos/desabilitados)
            int attempts = _selectables.Count;
            while (attempts-- > 0)
            {
                var s = _selectables[targetIdx];
                if (s != null && s.isActiveAndEnabled && s.interactable)
                {
                    SetFocus(targetIdx);
                    return;
                }

                // Avança na mesma direção
                targetIdx += step;
                if (_wrapAround)
                    targetIdx = (targetIdx % _selectables.Count + _selectables.Count) % _selectables.Count;
                else
                    targetIdx = Mathf.Clamp(targetIdx, 0, _selectables.Count - 1);
            }
        }

        private void SetFocus(int index)
        {
            if (index < 0 || index >= _selectables.Count)
            {
                Log($"SetFocus: índice inválido ({index}). Count={_selectables.Count}");
                return;
            }

            var target = _selectables[index];
            // Only null and inactive targets are rejected here; the interactable check is left to
            // callers such as MoveToNext and FindFirstValidIndex.
            if (target == null || !target.isActiveAndEnabled)
            {
                Log($"SetFocus: target inválido no índice {index}");
                return;
            }

            // The index is stored before the EventSystem is updated, so the group tracks focus
            // even when no EventSystem exists.
            _focusedIndex = index;

            EventSystem es = EventSystem.current;
            if (es != null)
            {
                es.SetSelectedGameObject(target.gameObject);
            }

            Log($"Foco em [{index}] {target.name}");
        }

        private int FindFirstValidIndex(int start, int step)
        {
            if (_selectables.Count == 0) return -1;
            // Clamping the start lets FocusLast pass Count - 1 directly. An out-of-range start is
            // pulled to the nearest end.
            start = Mathf.Clamp(start, 0, _selectables.Count - 1);

            int idx = start;
            int attempts = _selectables.Count;
            while (attempts-- > 0)
            {
                var s = _selectables[idx];
                if (s != null && s.isActiveAndEnabled && s.interactable)
                    return idx;

                idx += step;
                // This clamps instead of wrapping, so the scan stops at the list end instead of
                // returning to the front.
                idx = Mathf.Clamp(idx, 0, _selectables.Count - 1);

                if (idx == start) break; // Volta ao início — nada válido
            }

            // When no valid element is found, the start index is returned anyway, and SetFocus
            // then decides whether to accept it.
            return start; // Fallback
        }

        private void Log(string msg)
        {
            // Messages are emitted only when the debug toggle is on and are tagged with this
            // GameObject's name.
            if (_showDebugLogs)
                Debug.Log($"[UIJuiceNavGroup:{name}] {msg}");
        }
    }
}
