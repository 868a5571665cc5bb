/*
 * Places hat sprites as child UI Images over a unit's UI Image so that they line up with the
 * unit's head socket. ApplyCosmetics first destroys earlier children whose names start with
 * UICosmetic_. It then collects cosmetics, either from a comma-separated id override or from the
 * CosmeticManager singleton's equipped list. For each hat, it anchors a new child at the unit
 * sprite's pivot and converts world-unit offsets to UI units through pixels per unit and the ratio
 * of the image rect to the sprite rect. The name prefix is what lets the next call find and remove
 * these children.
 */
using UnityEngine;
using UnityEngine.UI;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Data.Cosmetics;
using Forge.Core.Systems;
using Forge.Core.Systems.Cosmetics;

namespace Forge.View.UI.Cosmetics
{
    [RequireComponent(typeof(Image))]
    public class UICosmeticRenderer : MonoBehaviour
    {
        private Image _unitImage;

        private void Awake()
        {
            _unitImage = GetComponent<Image>();
        }

        public void ApplyCosmetics(UnitStatsSO stats, EvolutionStage stage, bool flipX = false, string overrideCosmeticIds = null)
        {
            // Fetches the Image again when Awake has not run yet, for example when this is called
            // on an inactive object.
            if (_unitImage == null) _unitImage = GetComponent<Image>();

            // Clear previous cosmetic children
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                Transform child = transform.GetChild(i);
                if (child.name.StartsWith("UICosmetic_"))
                {
                    // Destroy is deferred until the end of the frame, so the old children still
                    // sit under this transform while the new ones are added during the same call.
                    Destroy(child.gameObject);
                }
            }

            // Clearing runs before this check, so passing null stats still removes any hats
            // already shown.
            if (stats == null) return;

            CosmeticManager manager = CosmeticManager.Instance;
            if (manager == null) return;

            // Get cosmetic IDs to apply
            System.Collections.Generic.List<CosmeticSO> cosmeticsToApply = new System.Collections.Generic.List<CosmeticSO>();
            
            if (!string.IsNullOrEmpty(overrideCosmeticIds))
            {
                string[] ids = overrideCosmeticIds.Split(',');
                foreach (var id in ids)
                {
                    // Trimming lets "a, b" match ids with no spaces. Ids that the manager does not
                    // resolve are left out.
                    var cosmetic = manager.GetCosmeticById(id.Trim());
                    if (cosmetic != null) cosmeticsToApply.Add(cosmetic);
                }
            }
            else
            {
                cosmeticsToApply = manager.GetAllEquippedCosmetics();
            }

            // Only cosmetics of type Hat that have a sprite get a child object. Other types are
            // passed over here.
            foreach (var cosmetic in cosmeticsToApply)
            {
                // Type 0 = Hat
                if (cosmetic.Type == CosmeticType.Hat && cosmetic.CosmeticSprite != null)
                {
                    GameObject cosmeticObj = new GameObject("UICosmetic_" + cosmetic.CosmeticId);
                    cosmeticObj.transform.SetParent(this.transform, false);
                    
                    Image cosmeticImage = cosmeticObj.AddComponent<Image>();
                    cosmeticImage.sprite = cosmetic.CosmeticSprite;
                    cosmeticImage.raycastTarget = false;

                    // Position calculation
                    float pixelsPerUnit = stats.UnitSprite != null ? stats.UnitSprite.pixelsPerUnit : 100f;
                    // The per-stage settings supply an extra offset and the scale multiplier used
                    // further down.
                    var settings = cosmetic.GetSettingsForStage(stage);

                    float finalOffsetX = stats.HeadSocketOffset.x + settings.Offset.x;
                    // Negating the whole horizontal offset mirrors the hat about the unit sprite's
                    // pivot to match a flipped unit.
                    if (flipX) finalOffsetX = -finalOffsetX;
                    
                    // Offsets are in sprite world units. For example, a socket y of 0.5 plus a
                    // stage y of 0.1, at 100 pixels per unit and an aspect scale of 2, puts the
                    // hat 120 UI units above the anchor.
                    float finalOffsetY = stats.HeadSocketOffset.y + settings.Offset.y;

                    var rectTransform = cosmeticObj.GetComponent<RectTransform>();
                    
                    // 1. Anchor to the pivot ratio of the unit sprite exactly
                    Vector2 unitPivot = new Vector2(0.5f, 0.5f);
                    if (stats.UnitSprite != null)
                    {
                        // Normalising the pivot turns pixels into a 0–1 ratio. For example, a
                        // pivot of (32, 8) in a 64×64 rect gives the anchor (0.5, 0.125).
                        unitPivot = new Vector2(
                            stats.UnitSprite.pivot.x / stats.UnitSprite.rect.width,
                            stats.UnitSprite.pivot.y / stats.UnitSprite.rect.height
                        );
                    }
                    rectTransform.anchorMin = unitPivot;
                    rectTransform.anchorMax = unitPivot;

                    // 2. Pivot center corresponding to the cosmetic sprite itself
                    Vector2 cosmeticPivot = new Vector2(0.5f, 0.5f);
                    if (cosmetic.CosmeticSprite != null)
                    {
                        cosmeticPivot = new Vector2(
                            cosmetic.CosmeticSprite.pivot.x / cosmetic.CosmeticSprite.rect.width,
                            cosmetic.CosmeticSprite.pivot.y / cosmetic.CosmeticSprite.rect.height
                        );
                    }
                    rectTransform.pivot = cosmeticPivot;

                    // 3. Calculate UI scale (compensating for Image preserveAspect scaling inside the parent UI Image)
                    float aspectScaleX = 1f, aspectScaleY = 1f;
                    if (_unitImage.rectTransform != null && stats.UnitSprite != null)
                    {
                        // This is the number of UI units per sprite pixel. For example, a 200×300
                        // rect showing a 100×100 sprite gives 2 and 3.
                        aspectScaleX = _unitImage.rectTransform.rect.width / stats.UnitSprite.rect.width;
                        aspectScaleY = _unitImage.rectTransform.rect.height / stats.UnitSprite.rect.height;
                        
                        if (_unitImage.preserveAspect)
                        {
                            // With preserveAspect, the unit is drawn at the smaller fit, so both
                            // axes use the minimum. In the example above, both factors become 2.
                            aspectScaleY = aspectScaleX = Mathf.Min(aspectScaleX, aspectScaleY);
                        }
                    }

                    // Apply calculated UI offset adjusted by aspect scaling
                    rectTransform.anchoredPosition = new Vector2(
                        finalOffsetX * pixelsPerUnit * aspectScaleX,
                        finalOffsetY * pixelsPerUnit * aspectScaleY
                    );

                    // SetNativeSize sizes the rect to the hat sprite's pixel dimensions. The scale
                    // on the next line then brings it to the same pixel ratio as the unit, using
                    // the X factor for both axes.
                    cosmeticImage.SetNativeSize();
                    rectTransform.localScale = Vector3.one * settings.ScaleMultiplier * aspectScaleX;

                    if (flipX)
                    {
                        // A negative x scale mirrors the hat image about its own pivot, while the
                        // position was mirrored separately through the offset.
                        rectTransform.localScale = new Vector3(-rectTransform.localScale.x, rectTransform.localScale.y, rectTransform.localScale.z);
                    }
                }
            }
        }
    }
}
