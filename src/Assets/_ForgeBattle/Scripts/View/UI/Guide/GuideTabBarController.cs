using System;
using System.Collections.Generic;
using UnityEngine;
using ForgeBattle.Core.Domains.Guide.Data;

namespace ForgeBattle.View.UI.Guide
{
    /// <summary>
    /// Controlador orquestrador da barra de abas. Gerencia instanciação, seleção mutuamente
    /// exclusiva e destruição dos botões de aba.
    /// </summary>
    public class GuideTabBarController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private GuideTabButton _tabButtonPrefab;
        [SerializeField] private Transform _tabContainer;

        private List<GuideTabButton> _activeTabs = new List<GuideTabButton>();
        private GuideTabButton _currentActiveTab;

        /// <summary>
        /// Evento disparado quando o jogador clica em uma nova aba.
        /// </summary>
        public event Action<GuideEntrySO> OnTabSelected;

        /// <summary>
        /// Constrói e posiciona os botões para os manuais da lista fornecida na ordem correta.
        /// </summary>
        public void BuildTabs(List<GuideEntrySO> entries)
        {
            ClearTabs();

            foreach (var entry in entries)
            {
                var tabButton = Instantiate(_tabButtonPrefab, _tabContainer);
                tabButton.transform.localScale = Vector3.one;
                tabButton.Setup(entry);
                tabButton.OnTabClicked += HandleTabClicked;
                _activeTabs.Add(tabButton);
            }
        }

        private void HandleTabClicked(GuideEntrySO entry)
        {
            OnTabSelected?.Invoke(entry);
        }

        /// <summary>
        /// Atualiza visualmente o botão ativo e desativa os demais.
        /// </summary>
        public void SetActiveTab(GuideEntrySO activeEntry)
        {
            foreach (var tab in _activeTabs)
            {
                tab.SetActive(tab.Entry == activeEntry);
            }
        }

        /// <summary>
        /// Destrói todos os botões da instância e cancela os observadores de clique.
        /// </summary>
        public void ClearTabs()
        {
            foreach (var tab in _activeTabs)
            {
                if (tab != null)
                {
                    tab.OnTabClicked -= HandleTabClicked;
                    Destroy(tab.gameObject);
                }
            }
            _activeTabs.Clear();
            _currentActiveTab = null;
        }
    }
}
