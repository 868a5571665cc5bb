using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ForgeBattle.Core.Domains.Guide.Data;

namespace ForgeBattle.View.UI.Guide
{
    /// <summary>
    /// Responsável por renderizar dinamicamente um array de seções de ajuda
    /// instanciando GuideSectionCards prefabricados dentro de um container de scroll.
    /// </summary>
    public class GuideContentRenderer : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private GuideSectionCard _sectionCardPrefab;
        [SerializeField] private Transform _contentContainer;
        
        [Header("Animation Settings")]
        [SerializeField] private float _delayBetweenCards = 0.05f;

        private Coroutine _renderCoroutine;
        private List<GuideSectionCard> _activeCards = new List<GuideSectionCard>();

        /// <summary>
        /// Renderiza as seções descritas em um GuideEntrySO com efeito de cascata.
        /// </summary>
        public void Render(GuideEntrySO entry)
        {
            Clear();
            
            if (entry == null || entry.Sections == null)
                return;

            _renderCoroutine = StartCoroutine(RenderRoutine(entry.Sections));
        }

        private IEnumerator RenderRoutine(GuideSection[] sections)
        {
            foreach (var section in sections)
            {
                var card = Instantiate(_sectionCardPrefab, _contentContainer);
                card.transform.localScale = Vector3.one;
                card.Setup(section);
                _activeCards.Add(card);
                
                yield return new WaitForSeconds(_delayBetweenCards);
            }
        }

        /// <summary>
        /// Destrói todos os cards gerados e interrompe coroutines pendentes.
        /// </summary>
        public void Clear()
        {
            if (_renderCoroutine != null)
            {
                StopCoroutine(_renderCoroutine);
                _renderCoroutine = null;
            }

            foreach (var card in _activeCards)
            {
                if (card != null)
                    Destroy(card.gameObject);
            }
            _activeCards.Clear();
        }
    }
}
