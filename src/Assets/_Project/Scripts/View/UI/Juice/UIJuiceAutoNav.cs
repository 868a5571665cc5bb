using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Forge.Core.InputManagement;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// ============================================================================
    /// Juice Auto Nav - Auto Foco + Navegação Espacial 2D
    /// ============================================================================
    /// Coloque este componente no Painel (Content) de menus, pausas ou popups.
    /// - Focus Auto: Foca imediatamente o primeiro botão filho habilitado quando o painel
    ///   for ativado (OnEnable), evitando telas travadas sem seleção.
    /// - Spatial 2D Linking: Calcula, classifica e configura automaticamente a navegação
    ///   Up/Down/Left/Right entre todos os filhos usando ângulos e distância espacial 2D.
    /// ============================================================================
    /// </summary>
    [AddComponentMenu("UI/Juice/Juice Auto Nav")]
    public class UIJuiceAutoNav : MonoBehaviour
    {
        [Tooltip("Elemento prioritário inicial para receber o foco")]
        [SerializeField] private Selectable _firstFocusOverride;

        [Header("═══════════════════════════════════════")]
        [Header("         AUTO FOCUS")]
        [Header("═══════════════════════════════════════")]
        
        [Tooltip("Foca automaticamente no primeiro elemento quando o painel for ativado")]
        [SerializeField] private bool _focusOnEnable = true;

        [Header("═══════════════════════════════════════")]
        [Header("       SPATIAL 2D NAVIGATION")]
        [Header("═══════════════════════════════════════")]
        
        [Tooltip("Calcula e configura automaticamente a navegação espacial 2D entre os botões filhos")]
        [SerializeField] private bool _autoLinkSpatial2D = true;

        [Tooltip("Permite wrap-around vertical e horizontal")]
        [SerializeField] private bool _wrapAround = false;

        [Tooltip("Coleta recursivamente todos os Selectables")]
        [SerializeField] private bool _includeInactive = false;

        private readonly List<Selectable> _cachedSelectables = new List<Selectable>();
        private Selectable _lastSelectedElement;

        private void OnEnable()
        {
            RefreshNavigation();

            if (InputReader.Instance != null)
            {
                InputReader.Instance.OnDeviceChanged += OnDeviceChanged;
                InputReader.Instance.OnNavigate += OnNavigateInput;
            }

            if (_focusOnEnable)
            {
                FocusDefault();
            }
        }

        private void OnDisable()
        {
            if (InputReader.Instance != null)
            {
                InputReader.Instance.OnDeviceChanged -= OnDeviceChanged;
                InputReader.Instance.OnNavigate -= OnNavigateInput;
            }
        }

        /// <summary>
        /// Força a recoleta de Selectables filhos e reconfiguração espacial.
        /// Útil quando elementos são adicionados/removidos dinamicamente no pool.
        /// </summary>
        public void RefreshNavigation()
        {
            _cachedSelectables.Clear();
            var children = GetComponentsInChildren<Selectable>(_includeInactive);
            
            foreach (var sel in children)
            {
                // Ignora o próprio painel pai se ele for Selectable
                if (sel.transform != transform)
                {
                    _cachedSelectables.Add(sel);
                }
            }

            if (_autoLinkSpatial2D && _cachedSelectables.Count > 1)
            {
                BuildSpatial2DNavigation();
            }
        }

        /// <summary>
        /// Seleciona no EventSystem o elemento de foco padrão.
        /// </summary>
        public void FocusDefault()
        {
            // Safe guard: com InputReader presente, só dispara foco automático sob Gamepad
            if (InputReader.Instance != null && !InputReader.Instance.IsUsingGamepad)
            {
                return;
            }

            if (_firstFocusOverride != null && _firstFocusOverride.isActiveAndEnabled && _firstFocusOverride.interactable)
            {
                SetFocus(_firstFocusOverride);
                return;
            }

            // Fallback: Primeiro selecionável interativo da lista cacheada
            foreach (var sel in _cachedSelectables)
            {
                if (sel != null && sel.isActiveAndEnabled && sel.interactable)
                {
                    SetFocus(sel);
                    return;
                }
            }
        }

        #region Spatial 2D Linking Engine

        /// <summary>
        /// Motor de cálculo espacial 2D: conecta cada botão aos seus vizinhos
        /// mais próximos em cada direção (90 graus) com base na sua posição no mundo 2D/Screen.
        /// </summary>
        private void BuildSpatial2DNavigation()
        {
            int count = _cachedSelectables.Count;
            
            // Prepara array de posições no espaço
            Vector2[] positions = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                if (_cachedSelectables[i] != null)
                {
                    positions[i] = _cachedSelectables[i].transform.position;
                }
            }

            for (int i = 0; i < count; i++)
            {
                Selectable current = _cachedSelectables[i];
                if (current == null) continue;

                Vector2 origin = positions[i];

                // Inicializa candidatos (distância e objeto)
                Selectable upCandidate = null;
                Selectable downCandidate = null;
                Selectable leftCandidate = null;
                Selectable rightCandidate = null;

                float minUpDistSq = float.MaxValue;
                float minDownDistSq = float.MaxValue;
                float minLeftDistSq = float.MaxValue;
                float minRightDistSq = float.MaxValue;

                // Compara filtro espacial contra todos os outros elementos
                for (int j = 0; j < count; j++)
                {
                    if (i == j) continue;

                    Selectable other = _cachedSelectables[j];
                    if (other == null || !other.interactable || !other.isActiveAndEnabled) continue;

                    Vector2 target = positions[j];
                    Vector2 direction = target - origin;
                    
                    // Ângulo em graus no plano cartesiano 2D: 0 = Direita, 90 = Cima, -90 = Baixo
                    float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;

                    // Distância ao quadrado para evitar raízes quadradas pesadas
                    float distSq = direction.sqrMagnitude;

                    // Sorting de direções espaciais (quadrantes perfeitos de 90 graus)
                    if (angle >= -45f && angle <= 45f) // DIREITA
                    {
                        if (distSq < minRightDistSq)
                        {
                            minRightDistSq = distSq;
                            rightCandidate = other;
                        }
                    }
                    else if (angle > 45f && angle < 135f) // CIMA
                    {
                        if (distSq < minUpDistSq)
                        {
                            minUpDistSq = distSq;
                            upCandidate = other;
                        }
                    }
                    else if (angle >= 135f || angle <= -135f) // ESQUERDA
                    {
                        if (distSq < minLeftDistSq)
                        {
                            minLeftDistSq = distSq;
                            leftCandidate = other;
                        }
                    }
                    else if (angle > -135f && angle < -45f) // BAIXO
                    {
                        if (distSq < minDownDistSq)
                        {
                            minDownDistSq = distSq;
                            downCandidate = other;
                        }
                    }
                }

                // Configura a estrutura customizada do Unity UI Navigation
                Navigation nav = current.navigation;
                nav.mode = Navigation.Mode.Explicit;
                nav.selectOnUp = upCandidate;
                nav.selectOnDown = downCandidate;
                nav.selectOnLeft = leftCandidate;
                nav.selectOnRight = rightCandidate;
                current.navigation = nav;
            }
        }

        #endregion

        #region Input Events

        /// <summary>
        /// Resolve falhas caso o mouse mova para fora de um botão (hover transitório),
        /// deixando o EventSystem sem foco. Retorna ao último botão selecionado.
        /// </summary>
        private void OnNavigateInput(Vector2 navDirection)
        {
            EventSystem current = EventSystem.current;
            if (current == null) return;

            if (current.currentSelectedGameObject == null || !current.currentSelectedGameObject.activeInHierarchy)
            {
                if (_lastSelectedElement != null && _lastSelectedElement.isActiveAndEnabled && _lastSelectedElement.interactable)
                {
                    SetFocus(_lastSelectedElement);
                }
                else
                {
                    FocusDefault();
                }
            }
        }

        /// <summary>
        /// Assiste troca de dispositivos em tempo real (Keyboard -> Gamepad):
        /// se for pro controle e não houver nada focado, força seleção imediata.
        /// </summary>
        private void OnDeviceChanged(InputDeviceType deviceType)
        {
            if (deviceType == InputDeviceType.Gamepad)
            {
                EventSystem current = EventSystem.current;
                if (current != null && current.currentSelectedGameObject == null)
                {
                    FocusDefault();
                }
            }
        }

        private void SetFocus(Selectable target)
        {
            if (target == null) return;
            _lastSelectedElement = target;

            EventSystem current = EventSystem.current;
            if (current != null)
            {
                current.SetSelectedGameObject(target.gameObject);
            }
        }

        #endregion
    }
}
