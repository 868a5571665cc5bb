using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ForgeBattle.Core.Domains.Guide.Data;

namespace ForgeBattle.View.UI.Guide
{
    /// <summary>
    /// Componente visual de um card de seção dentro do Guia de Ajuda.
    /// </summary>
    public class GuideSectionCard : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private TextMeshProUGUI _titleText;
        [SerializeField] private TextMeshProUGUI _bodyText;
        [SerializeField] private Image _image;
        [SerializeField] private GameObject _imageContainer; // Can wrap image if needed

        /// <summary>
        /// Inicializa o card com os dados da seção via LocalizedString e Sprite.
        /// </summary>
        public void Setup(GuideSection section)
        {
            if (_titleText != null)
            {
                _titleText.gameObject.SetActive(section.Title.HasKey);
                _titleText.text = (string)section.Title;
            }

            if (_bodyText != null)
            {
                _bodyText.gameObject.SetActive(section.Body.HasKey);
                _bodyText.text = (string)section.Body;
            }

            if (_image != null && _imageContainer != null)
            {
                if (section.Image != null)
                {
                    _image.sprite = section.Image;
                    _imageContainer.SetActive(true);
                }
                else
                {
                    _imageContainer.SetActive(false);
                }
            }
        }
    }
}
