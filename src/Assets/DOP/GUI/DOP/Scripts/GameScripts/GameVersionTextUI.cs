/*
 * Shows the application version and an optional release-stage label on the TextMeshPro text
 * component on the same object. Awake caches that component and calls UpdateVersionText, which
 * gets the stage word from GetStageString and formats it with the version. The text is written
 * only in Awake, so later changes to the fields show up only after the component wakes again.
 * ExecuteAlways lets Awake run in the editor as well as in play mode.
 */
using UnityEngine;
using TMPro;

namespace Forge.View.UI.Core
{
    [RequireComponent(typeof(TextMeshProUGUI))]
    [ExecuteAlways]
    public class GameVersionTextUI : MonoBehaviour
    {
        public enum ReleaseStage
        {
            None,
            Alpha,
            Beta,
            Demo,
            EarlyAccess,
            Release
        }

        [Header("Version Settings")]
        [Tooltip("Etapa atual de lançamento do jogo.")]
        [SerializeField] private ReleaseStage _releaseStage = ReleaseStage.Demo;
        
        [Tooltip("Formato do texto. {0} = Versão (PlayerSettings), {1} = Etapa (Alpha, Beta, etc)")]
        [SerializeField] private string _format = "v{0} - {1}";

        private TextMeshProUGUI _textComponent;

        private void Awake()
        {
            _textComponent = GetComponent<TextMeshProUGUI>();
            UpdateVersionText();
        }

        private void UpdateVersionText()
        {
            if (_textComponent == null) return;

            string version = Application.version;
            string stageStr = GetStageString();

            // With stage None the custom format is skipped entirely, and the label is just the
            // version with a v in front.
            if (_releaseStage == ReleaseStage.None)
            {
                _textComponent.text = $"v{version}";
            }
            else
            {
                // For example, version 1.2 with the default format and stage Demo gives "v1.2 -
                // DEMO". A format that uses {2} or higher throws a FormatException.
                _textComponent.text = string.Format(_format, version, stageStr);
            }
        }

        private string GetStageString()
        {
            switch (_releaseStage)
            {
                case ReleaseStage.Alpha: return "ALPHA";
                case ReleaseStage.Beta: return "BETA";
                case ReleaseStage.Demo: return "DEMO";
                case ReleaseStage.EarlyAccess: return "EARLY ACCESS";
                case ReleaseStage.Release: return "RELEASE";
                default: return "";
            }
        }
    }
}
