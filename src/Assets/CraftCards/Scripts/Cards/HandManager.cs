using System.Collections.Generic;
using UnityEngine;

namespace CraftCards
{
    /// <summary>
    /// Organiza as cartas registradas num leque (fan) curvo: calcula, a cada frame, a posição e a rotação alvo
    /// de cada carta (CardInteraction.TargetHandPosition/TargetHandRotation) e a ordem de desenho.
    /// As cartas deslizam sozinhas até o alvo; a carta sob o ponteiro sobe e endireita.
    /// Usado pela mão do jogador, pela loja, pelos Conselheiros, Relíquias e Oráculo.
    /// </summary>
    [DisallowMultipleComponent]
    public class HandManager : MonoBehaviour
    {
        [Header("═══ LEQUE ═══")]
        [Tooltip("Distância horizontal entre cartas vizinhas (unidades locais).")]
        [SerializeField] private float _cardSpacing = 150f;
        [Tooltip("Largura máxima do leque; com muitas cartas o espaçamento encolhe para caber.")]
        [SerializeField] private float _maxHandWidth = 900f;
        [Tooltip("Inclinação por carta (graus).")]
        [SerializeField] private float _anglePerCard = 5f;
        [Tooltip("Abertura total máxima do leque (graus).")]
        [SerializeField] private float _maxFanAngle = 24f;
        [Tooltip("Quanto as cartas das pontas descem em relação ao centro (curvatura).")]
        [SerializeField] private float _curveHeight = 30f;

        [Header("═══ HOVER ═══")]
        [Tooltip("Quanto a carta sob o ponteiro sobe.")]
        [SerializeField] private float _hoverLift = 40f;
        [SerializeField] private bool _straightenOnHover = true;

        [Header("═══ ORDENAÇÃO ═══")]
        [Tooltip("Sorting order da primeira carta (cartas com Canvas próprio).")]
        [SerializeField] private int _baseSortingOrder = 10;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = false;

        private readonly List<CardInteraction> _cards = new List<CardInteraction>();

        /// <summary>True se alguma carta desta mão está sendo arrastada.</summary>
        public bool IsAnyCardDragging
        {
            get
            {
                for (int i = 0; i < _cards.Count; i++)
                {
                    if (_cards[i] != null && _cards[i].IsDragging) return true;
                }
                return false;
            }
        }

        #region Registro

        /// <summary>
        /// Adiciona a carta ao leque. Se ela ainda não é filha desta mão, é reparentada aqui
        /// (as cartas instanciadas sem pai entram no centro da mão e deslizam até o lugar).
        /// </summary>
        public void RegisterCard(CardInteraction card)
        {
            if (card == null) return;

            if (!_cards.Contains(card))
            {
                if (card.transform.parent != transform)
                {
                    card.transform.SetParent(transform, false);
                }
                _cards.Add(card);
                card.AttachToHand(this);
                Log($"Carta registrada: {card.name} (Total: {_cards.Count})");
            }

            UpdateLayout();
        }

        /// <summary>
        /// Tira a carta do leque sem destruí-la (quem chama decide o destino dela).
        /// </summary>
        public void RemoveCard(CardInteraction card)
        {
            if (card == null) return;
            if (_cards.Remove(card))
            {
                card.DetachFromHand(this);
                Log($"Carta removida: {card.name} (Restantes: {_cards.Count})");
                UpdateLayout();
            }
        }

        /// <summary>
        /// Remove e destrói todas as cartas registradas.
        /// </summary>
        public void ClearHand()
        {
            if (_cards.Count == 0) return;

            var snapshot = _cards.ToArray();
            _cards.Clear();
            foreach (var card in snapshot)
            {
                if (card == null) continue;
                card.DetachFromHand(this);
                // Desativa já: o Destroy só acontece no fim do frame e as cartas novas entram no mesmo frame
                card.gameObject.SetActive(false);
                Destroy(card.gameObject);
            }
            Log($"Mão limpa ({snapshot.Length} cartas)");
        }

        /// <summary>Chamado pela carta ao ser destruída sem passar por RemoveCard.</summary>
        internal void NotifyCardDestroyed(CardInteraction card)
        {
            _cards.Remove(card);
        }

        /// <summary>Devolve às cartas a ordem de desenho do leque (a carta arrastada vai para o topo).</summary>
        internal void RestoreSiblingOrder()
        {
            int index = 0;
            for (int i = 0; i < _cards.Count; i++)
            {
                CardInteraction card = _cards[i];
                if (card == null || card.transform.parent != transform) continue;
                card.transform.SetSiblingIndex(index++);
            }
        }

        #endregion

        #region Layout

        private void LateUpdate()
        {
            UpdateLayout();
        }

        /// <summary>
        /// Recalcula a posição/rotação alvo de cada carta (em espaço do mundo, a partir do espaço local da mão,
        /// para acompanhar a mão quando ela se move — ex: HandVisibilityController).
        /// </summary>
        private void UpdateLayout()
        {
            _cards.RemoveAll(c => c == null);
            int count = _cards.Count;
            if (count == 0) return;

            float spacing = count > 1 ? Mathf.Min(_cardSpacing, _maxHandWidth / (count - 1)) : 0f;
            float totalAngle = Mathf.Min(_maxFanAngle, _anglePerCard * (count - 1));
            float center = (count - 1) * 0.5f;

            for (int i = 0; i < count; i++)
            {
                CardInteraction card = _cards[i];
                float offset = i - center;
                float normalized = center > 0f ? offset / center : 0f; // -1 (esquerda) .. 1 (direita)

                float x = offset * spacing;
                float y = -_curveHeight * normalized * normalized;
                float angle = -normalized * totalAngle * 0.5f;

                if (card.IsHovering && !card.IsDragging)
                {
                    y += _hoverLift;
                    if (_straightenOnHover) angle = 0f;
                }

                card.TargetHandPosition = transform.TransformPoint(new Vector3(x, y, 0f));
                card.TargetHandRotation = transform.rotation * Quaternion.Euler(0f, 0f, angle);
                card.SetBaseSortingOrder(_baseSortingOrder + i);
            }
        }

        #endregion

        private void Log(string msg)
        {
            if (_showDebugLogs)
                Debug.Log($"<color=#7E57C2>[HandManager]</color> {msg}");
        }
    }
}
