/*
 * Builds the evolution tree panel for one creature. It gathers the creature's ancestors and
 * descendants from the database recipes, lays them out one column per evolution stage, and spawns
 * a node per species, marked unlocked by profile discovery or by the unlockAll flag. While open,
 * the panel hides the Bestiary content and restores it on close. A node click closes the panel and
 * hands the chosen species back to the GlossaryUI given to the last ShowTree, so clicks only reach
 * the Bestiary after ShowTree has stored it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Forge.Core.Data;
using Forge.Core.Systems;

namespace Forge.View.UI.Glossary
{
    /// <summary>
    /// Árvore de Evolução do Grimório Vivo, aberta pelo Bestiário (GlossaryUI).
    /// Mostra a linhagem da criatura escolhida pelas receitas do CreatureDatabaseSO: de quem ela evolui
    /// e em quem pode evoluir, uma coluna por estágio. Espécies não descobertas no perfil ficam em silhueta
    /// (EvolutionTreeNodeUI). Clicar num nó fecha a árvore e mostra a criatura no Bestiário.
    /// Zoom e arraste ficam com o EvolutionTreePanController.
    /// </summary>
    public class EvolutionTreeUI : MonoBehaviour
    {
        [Header("═══ DATA ═══")]
        [SerializeField] private CreatureDatabaseSO _database;

        [Header("═══ TREE ═══")]
        [SerializeField] private EvolutionTreePanController _panController;
        [SerializeField] private RectTransform _nodesContainer;
        [SerializeField] private EvolutionTreeNodeUI _nodePrefab;
        [SerializeField] private TextMeshProUGUI _titleText;
        [SerializeField] private Button _btnClose;

        [Header("═══ LAYOUT ═══")]
        [SerializeField] private float _columnSpacing = 260f;
        [SerializeField] private float _rowSpacing = 200f;
        /// <summary>
        /// Extra pop-in delay per node already spawned, so nodes appear one after another in
        /// creation order.
        /// </summary>
        [SerializeField] private float _nodeStagger = 0.05f;

        /// <summary>
        /// The GlossaryUI from the last ShowTree, kept so closing can restore its content and a
        /// node click can select in it.
        /// </summary>
        private GlossaryUI _glossary;
        private readonly List<EvolutionTreeNodeUI> _nodes = new List<EvolutionTreeNodeUI>();

        private void Awake()
        {
            if (_btnClose != null) _btnClose.onClick.AddListener(ClosePanelImmediate);
        }

        /// <summary>Abre a árvore da criatura selecionada, escondendo o conteúdo do Bestiário.</summary>
        public void ShowTree(UnitStatsSO selected, GlossaryUI glossary, bool unlockAll)
        {
            if (selected == null) return;

            // Old nodes go first so reopening for another creature doesn't stack two trees.
            ClearNodes();
            _glossary = glossary;
            gameObject.SetActive(true);
            if (_glossary != null) _glossary.ToggleMainContent(false);
            if (_titleText != null) _titleText.text = selected.UnitName;

            var discovered = SaveManager.Instance?.CurrentProfile?.DiscoveredUnits;
            // Bounds start at the origin rather than at the first node, so they always include
            // (0,0).
            Vector2 min = Vector2.zero, max = Vector2.zero;

            // Columns count only stages present in the lineage: stages 1 and 3 with no stage 2
            // land in columns 0 and 1.
            int column = 0;
            foreach (var stage in CollectLineage(selected).GroupBy(u => u.EvolutionStage).OrderBy(g => g.Key))
            {
                var units = stage.OrderBy(u => u.UnitName.Value).ToList();
                for (int row = 0; row < units.Count; row++)
                {
                    var stats = units[row];
                    var node = Instantiate(_nodePrefab, _nodesContainer);
                    // Rows are centred on y = 0: with three units and 200 spacing, rows 0, 1, 2
                    // sit at y = 200, 0, -200.
                    var position = new Vector2(column * _columnSpacing, ((units.Count - 1) * 0.5f - row) * _rowSpacing);
                    node.RectTransform.anchoredPosition = position;
                    min = new Vector2(Mathf.Min(min.x, position.x), Mathf.Min(min.y, position.y));
                    max = new Vector2(Mathf.Max(max.x, position.x), Mathf.Max(max.y, position.y));

                    // Without a loaded profile, only unlockAll can unlock a node.
                    bool isUnlocked = unlockAll || (discovered != null && discovered.Contains(stats.SpeciesId));
                    node.Setup(stats, isUnlocked, stats == selected, OnNodeClicked);
                    // The delay grows with the running node count across all columns, so the fifth
                    // node waits 4 × 0.05 = 0.2.
                    node.PopIn(_nodes.Count * _nodeStagger);
                    _nodes.Add(node);
                }
                column++;
            }

            if (_panController != null)
            {
                _panController.SetContentBounds(min, max);
                _panController.ResetView(0f);
            }
        }

        /// <summary>Fecha a árvore na hora e devolve o conteúdo do Bestiário.</summary>
        public void ClosePanelImmediate()
        {
            ClearNodes();
            gameObject.SetActive(false);
            if (_glossary != null) _glossary.ToggleMainContent(true);
            _glossary = null;
        }

        private void OnNodeClicked(UnitStatsSO stats)
        {
            // Copied first because ClosePanelImmediate clears _glossary.
            var glossary = _glossary;
            ClosePanelImmediate();
            if (glossary != null) glossary.SelectUnitFromTree(stats);
        }

        /// <summary>Ancestrais (receitas que resultam na espécie) e descendentes (receitas que ela pode usar).</summary>
        private List<UnitStatsSO> CollectLineage(UnitStatsSO selected)
        {
            var lineage = new List<UnitStatsSO> { selected };
            // With no database or recipe list, the tree shows only the selected creature, with no
            // ancestors or descendants.
            if (_database == null || _database.AllRecipes == null) return lineage;

            // Breadth-first walk upward: each recipe that produces the current species adds its
            // origin species as parents, and the lineage check stops repeats and cycles.
            var ancestors = new Queue<UnitStatsSO>(new[] { selected });
            while (ancestors.Count > 0)
            {
                var unit = ancestors.Dequeue();
                foreach (var recipe in _database.AllRecipes)
                {
                    if (recipe == null || recipe.ResultSpeciesId != unit.SpeciesId || recipe.SpeciesOrigin == null) continue;
                    foreach (var origin in recipe.SpeciesOrigin)
                    {
                        var parent = _database.GetBySpeciesId(origin);
                        if (parent != null && !lineage.Contains(parent)) { lineage.Add(parent); ancestors.Enqueue(parent); }
                    }
                }
            }

            // A second walk goes downward from the selected creature only, so siblings and a
            // descendant's other parents are never added.
            var descendants = new Queue<UnitStatsSO>(new[] { selected });
            while (descendants.Count > 0)
            {
                var unit = descendants.Dequeue();
                foreach (var recipe in _database.GetRecipesForSpecies(unit.SpeciesId, unit.EvolutionStage))
                {
                    // Prefers the stats referenced by the recipe and falls back to a lookup by
                    // result species id.
                    var child = recipe.ResultStats != null ? recipe.ResultStats : _database.GetBySpeciesId(recipe.ResultSpeciesId);
                    if (child != null && !lineage.Contains(child)) { lineage.Add(child); descendants.Enqueue(child); }
                }
            }

            return lineage;
        }

        private void ClearNodes()
        {
            // Destroy takes effect at the end of the frame, but the list is cleared at once so the
            // next tree starts its node count and stagger from zero.
            foreach (var node in _nodes)
            {
                if (node != null) Destroy(node.gameObject);
            }
            _nodes.Clear();
        }
    }
}
