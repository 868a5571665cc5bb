/*
 * Static helpers that show, hide and query a panel, using its UIJuicePanel component when there is
 * one and otherwise a CanvasGroup fade or plain SetActive. IsPanelVisible reads visibility from
 * whichever of these the show and hide calls drive.
 */
using UnityEngine;
using DG.Tweening;
using Forge.View.UI.Juice;

namespace Forge.View.UI.Core
{
    public static class HUDJuiceHelper
    {
        public static void ShowPanel(GameObject panel, bool immediate = false)
        {
            if (panel == null) return;

            var juicePanel = panel.GetComponent<UIJuicePanel>();
            if (juicePanel != null)
            {
                // External control is set before the object is activated and opened.
                juicePanel.SetExternalControl(true);
                panel.SetActive(true);
                if (immediate) juicePanel.OpenImmediate();
                else juicePanel.Open();
            }
            else
            {
                panel.SetActive(true);
                var cg = panel.GetComponent<CanvasGroup>();
                if (cg != null)
                {
                    // Killing tweens cancels a pending hide fade, whose OnComplete would otherwise
                    // deactivate the panel after this show.
                    cg.DOKill();
                    if (immediate)
                    {
                        cg.alpha = 1f;
                        cg.blocksRaycasts = true;
                        cg.interactable = true;
                    }
                    else
                    {
                        cg.DOFade(1f, 0.25f);
                        // Input is enabled at once, so the panel takes clicks during its fade-in.
                        cg.blocksRaycasts = true;
                        cg.interactable = true;
                    }
                }
            }
        }

        /// <summary>
        /// With deactivate false the panel stays active but hidden. The immediate UIJuicePanel path
        /// calls only CloseImmediate, so deactivate is not applied there.
        /// </summary>
        public static void HidePanel(GameObject panel, bool immediate = false, bool deactivate = true)
        {
            if (panel == null) return;

            var juicePanel = panel.GetComponent<UIJuicePanel>();
            if (juicePanel != null)
            {
                if (immediate)
                {
                    juicePanel.CloseImmediate();
                }
                else
                {
                    juicePanel.Close(() => 
                    {
                        // The IsOpen check keeps a panel that was reopened during the close
                        // animation from being switched off.
                        if (deactivate && !juicePanel.IsOpen) 
                            panel.SetActive(false);
                    });
                }
            }
            else
            {
                var cg = panel.GetComponent<CanvasGroup>();
                if (cg != null && !immediate)
                {
                    // Input is blocked before fading, so clicks are ignored during the fade-out.
                    cg.blocksRaycasts = false;
                    cg.interactable = false;
                    cg.DOKill();
                    cg.DOFade(0f, 0.2f).OnComplete(() =>
                    {
                        if (deactivate)
                            panel.SetActive(false);
                    });
                }
                else if (cg != null)
                {
                    cg.alpha = 0f;
                    cg.blocksRaycasts = false;
                    if (deactivate)
                        panel.SetActive(false);
                }
                else
                {
                    if (deactivate)
                        panel.SetActive(false);
                }
            }
        }

        /// <summary>
        /// A CanvasGroup panel counts as visible above alpha 0.5, e.g. 0.6 midway through a fade;
        /// activeSelf ignores whether parents are active.
        /// </summary>
        public static bool IsPanelVisible(GameObject panel)
        {
            if (panel == null) return false;
            
            var juicePanel = panel.GetComponent<UIJuicePanel>();
            if (juicePanel != null)
            {
                return juicePanel.IsOpen;
            }

            var cg = panel.GetComponent<CanvasGroup>();
            if (cg != null)
            {
                return cg.alpha > 0.5f && panel.activeSelf;
            }

            return panel.activeSelf;
        }
    }
}
