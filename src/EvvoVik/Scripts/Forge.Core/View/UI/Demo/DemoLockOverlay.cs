/*
 * Builds a "DEMO" lock overlay at runtime as a child of a target transform, and removes it again.
 * ApplyTo first deletes any earlier overlay and then creates a RectTransform. It sizes that rect
 * in one of two ways: with its own world-space canvas, or by fitting an ancestor canvas. It then
 * stacks a dark background, an optional red banner, the auto-sized text and an optional lock icon.
 * The DemoLockOverlay component is added last and serves as the marker that RemoveFrom looks for.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Forge.View.UI.Demo
{
    public class DemoLockOverlay : MonoBehaviour
    {
        public static DemoLockOverlay ApplyTo(Transform target, Sprite lockIcon = null, Color? bgColor = null, bool useBanner = true)
        {
            if (target == null) return null;

            // Remove any existing overlay under the target
            RemoveFrom(target);

            GameObject overlayGO = new GameObject("DemoLockOverlay", typeof(RectTransform));
            RectTransform overlayRect = overlayGO.GetComponent<RectTransform>();
            overlayRect.SetParent(target, false);

            LayoutElement overlayLayout = overlayGO.AddComponent<LayoutElement>();
            // Keeps a LayoutGroup on the target from moving or resizing the overlay, so the
            // anchors set below decide its rect.
            overlayLayout.ignoreLayout = true;

            // GetComponentInParent also checks the overlay itself and every ancestor. Null here
            // means nothing above will render UI, so the overlay gets its own world-space canvas,
            // drawn at sorting order 30000.
            if (overlayGO.GetComponentInParent<Canvas>() == null)
            {
                Canvas canvas = overlayGO.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.WorldSpace;
                canvas.sortingOrder = 30000;
                CanvasScaler scaler = overlayGO.AddComponent<CanvasScaler>();
                scaler.dynamicPixelsPerUnit = 100f;

                RectTransform targetRect = target.GetComponent<RectTransform>();
                if (targetRect != null)
                {
                    overlayRect.sizeDelta = targetRect.sizeDelta;
                }
                else
                {
                    // Fallback with no RectTransform to copy: 300x420 units scaled by 0.01 gives a
                    // quad 3 by 4.2 world units in size.
                    overlayRect.sizeDelta = new Vector2(300f, 420f);
                    overlayRect.localScale = new Vector3(0.01f, 0.01f, 1f);
                }
            }
            else
            {
                // If target has RectTransform (e.g. CardItem), stretch to it
                if (target.GetComponent<RectTransform>() != null)
                {
                    overlayRect.anchorMin = Vector2.zero;
                    overlayRect.anchorMax = Vector2.one;
                    overlayRect.offsetMin = Vector2.zero;
                    overlayRect.offsetMax = Vector2.zero;
                }
                else
                {
                    overlayRect.anchorMin = new Vector2(0.5f, 0.5f);
                    overlayRect.anchorMax = new Vector2(0.5f, 0.5f);
                    // A target with no RectTransform cannot be stretched to, so the overlay is
                    // centred on it and given an explicit size.
                    overlayRect.anchoredPosition = Vector2.zero;
                    
                    // If it's a 3D object, try to find another RectTransform in parents to copy its dimensions
                    RectTransform parentRect = target.GetComponentInParent<RectTransform>();
                    // The search starts at the target, which has no RectTransform, so this finds
                    // the nearest ancestor that has one. Its size is copied only when its width is
                    // positive, since a stretched rect can have a zero or negative sizeDelta.
                    if (parentRect != null && parentRect.sizeDelta.x > 0)
                    {
                        overlayRect.sizeDelta = parentRect.sizeDelta;
                    }
                    else
                    {
                        overlayRect.sizeDelta = new Vector2(300f, 420f); // Default size
                    }
                }

                // Compensate for negative scale by inverting the overlay scale
                Vector3 absScale = Vector3.one;
                Transform parentT = target;
                // Multiplies local scales from the target up to, but not including, the first
                // transform that has a Canvas. The target's own scale counts because the overlay
                // is its child.
                while (parentT != null && parentT.GetComponent<Canvas>() == null)
                {
                    absScale.Scale(parentT.localScale); // Multiplies component-wise
                    parentT = parentT.parent;
                }
                // Only the sign is kept, to flip back a mirrored chain. Example: target (-2,1,1)
                // under unscaled parents gives (-1,1,1), so the text does not read backwards.
                // Magnitudes stay inherited, and Mathf.Sign(0) returns 1.
                overlayRect.localScale = new Vector3(Mathf.Sign(absScale.x), Mathf.Sign(absScale.y), Mathf.Sign(absScale.z));
            }

            Image bgImage = overlayGO.AddComponent<Image>();
            bgImage.color = bgColor ?? new Color(0.02f, 0.02f, 0.02f, 0.9f);
            // Raycast target on, so clicks inside the overlay hit it instead of the locked content
            // beneath.
            bgImage.raycastTarget = true;

            // BANNER GO
            RectTransform textParentRect = overlayRect;
            if (useBanner)
            {
                GameObject bannerGO = new GameObject("DemoBanner", typeof(RectTransform), typeof(Image));
                RectTransform bannerRect = bannerGO.GetComponent<RectTransform>();
                bannerRect.SetParent(overlayRect, false);

                // A full-width strip across the middle fifth of the overlay's height, from 40% to
                // 60%.
                bannerRect.anchorMin = new Vector2(0f, 0.4f);
                bannerRect.anchorMax = new Vector2(1f, 0.6f);
                bannerRect.offsetMin = Vector2.zero;
                bannerRect.offsetMax = Vector2.zero;

                Image bannerImage = bannerGO.GetComponent<Image>();
                bannerImage.color = new Color(0.8f, 0.15f, 0.15f, 0.95f);

                Shadow bannerShadow = bannerGO.AddComponent<Shadow>();
                bannerShadow.effectColor = new Color(0f, 0f, 0f, 0.5f);
                bannerShadow.effectDistance = new Vector2(0, -3);

                // Text goes inside the banner when there is one, and otherwise fills the whole
                // overlay.
                textParentRect = bannerRect;
            }

            // TEXT GO
            GameObject textGO = new GameObject("DemoText", typeof(RectTransform), typeof(TextMeshProUGUI));
            RectTransform textRect = textGO.GetComponent<RectTransform>();
            textRect.SetParent(textParentRect, false);

            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(5f, 5f);
            textRect.offsetMax = new Vector2(-5f, -5f);

            TextMeshProUGUI tmp = textGO.GetComponent<TextMeshProUGUI>();
            tmp.text = "DEMO";
            // White contrasts with the red banner; without a banner the text takes that same red
            // instead.
            tmp.color = useBanner ? Color.white : new Color(0.8f, 0.15f, 0.15f, 1f);
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.fontStyle = FontStyles.Bold;
            // Auto-sizing between 8 and 200 lets the same label fit any overlay size chosen above.
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 8f;
            tmp.fontSizeMax = 200f;

            Shadow textShadow = textGO.AddComponent<Shadow>();
            textShadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
            textShadow.effectDistance = new Vector2(2f, -2f);

            // OPTIONAL LOCK ICON GO
            if (lockIcon != null)
            {
                GameObject lockGO = new GameObject("LockIcon", typeof(RectTransform), typeof(Image));
                RectTransform lockRect = lockGO.GetComponent<RectTransform>();
                lockRect.SetParent(overlayRect, false);
                // Placed in the upper area, above the banner band, spanning the middle 30% of the
                // width.
                lockRect.anchorMin = new Vector2(0.35f, 0.65f);
                lockRect.anchorMax = new Vector2(0.65f, 0.9f);
                lockRect.offsetMin = Vector2.zero;
                lockRect.offsetMax = Vector2.zero;

                Image lockImg = lockGO.GetComponent<Image>();
                lockImg.sprite = lockIcon;
                lockImg.color = new Color(1f, 1f, 1f, 0.9f);
                lockImg.preserveAspect = true;
            }

            // Added last, after all children exist; this component is what RemoveFrom finds.
            return overlayGO.AddComponent<DemoLockOverlay>();
        }

        public static void RemoveFrom(Transform target)
        {
            if (target == null) return;
            DemoLockOverlay existing = target.GetComponentInChildren<DemoLockOverlay>();
            if (existing != null)
            {
                // Destroy cannot be used outside play mode, so the editor path destroys
                // immediately.
                if (Application.isPlaying)
                {
                    Destroy(existing.gameObject);
                }
                else
                {
                    DestroyImmediate(existing.gameObject);
                }
            }
        }
    }
}
