/*
 * Holds Inspector references for one recipe row: a silhouette and name for the evolution, up to
 * two element icons with their requirement texts, and a highlight object. It has no behavior of
 * its own.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Forge.View.UI.Tooltip
{
    public class RecipeVisualRow : MonoBehaviour
    {
        [Tooltip("Silhueta da evolução")]
        public Image Silhouette;
        
        [Tooltip("Nome da evolução")]
        public TextMeshProUGUI UnitNameText;

        [Tooltip("Primeiro elemento exigido")]
        public Image ElementIcon1;
        public TextMeshProUGUI ElementReq1;

        /// <summary>
        /// The second icon and text pair is meant for mixed recipes that need two elements.
        /// </summary>
        [Tooltip("Segundo elemento exigido (para receitas mistas)")]
        public Image ElementIcon2;
        public TextMeshProUGUI ElementReq2;
        
        [Tooltip("Fundo especial ou estrelinha para a receita mais próxima")]
        public GameObject BestRecipeHighlight;
    }
}
