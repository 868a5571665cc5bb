/*
 * Places a tooltip above a world-space unit on a canvas, flipping it below the unit when it would
 * pass the top edge. UpdatePosition projects the unit's raised point to screen space and then to
 * canvas-local space. CalculatePosition picks the pivot and offset and clamps the result inside
 * the canvas margin. The result is written to the tooltip's world position, and the flip state is
 * kept for callers to read.
 */
using UnityEngine;

namespace Forge.View.UI.Tooltip
{
    public class TooltipPositioner
    {
        private readonly RectTransform _tooltipRect;
        private readonly RectTransform _canvasRect;
        private readonly Camera _camera;
        private readonly TooltipConfigSO _config;
        
        /// <summary>
        /// Canvas-local position from the last successful update; it keeps its old value when the
        /// point is behind the camera.
        /// </summary>
        private Vector2 _currentPosition;
        private bool _isFlippedDown;
        
        public bool IsFlippedDown => _isFlippedDown;
        public Vector2 CurrentPosition => _currentPosition;

        public TooltipPositioner(
            RectTransform tooltipRect, 
            RectTransform canvasRect, 
            Camera camera, 
            TooltipConfigSO config)
        {
            _tooltipRect = tooltipRect;
            _canvasRect = canvasRect;
            _camera = camera;
            _config = config;
        }

        /// <summary>
        /// unitHeight lifts the anchor above the unit's pivot; the default 2 aims at a point two
        /// world units higher.
        /// </summary>
        public void UpdatePosition(Vector3 worldPosition, float unitHeight = 2f)
        {
            if (_camera == null || _tooltipRect == null || _canvasRect == null) return;

            Vector3 anchorWorldPos = worldPosition + (Vector3.up * unitHeight);
            Vector3 screenPos = _camera.WorldToScreenPoint(anchorWorldPos);
            
            // A negative z means the point is behind the camera; the tooltip is deactivated and
            // nothing in this class reactivates it.
            if (screenPos.z < 0)
            {
                _tooltipRect.gameObject.SetActive(false);
                return;
            }
            
            Vector2 localAnchorPoint;
            // Passing a null camera is the form Unity uses for Screen Space Overlay canvases.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _canvasRect,
                screenPos,
                null,
                out localAnchorPoint
            );
            
            // The pivot is assigned inside CalculatePosition before this position is applied, so
            // the point lands on the chosen edge.
            Vector2 position = CalculatePosition(localAnchorPoint);
            _tooltipRect.position = _canvasRect.TransformPoint(position);
            _currentPosition = position;
        }

        private Vector2 CalculatePosition(Vector2 anchorPoint)
        {
            // Scale compensation between tooltip and canvas
            float canvasScaleX = _canvasRect.lossyScale.x != 0 ? _tooltipRect.lossyScale.x / _canvasRect.lossyScale.x : 1f;
            float canvasScaleY = _canvasRect.lossyScale.y != 0 ? _tooltipRect.lossyScale.y / _canvasRect.lossyScale.y : 1f;
            
            // The tooltip's rect size is converted into canvas units by the ratio of lossy scales,
            // falling back to 1 if the canvas scale is zero.
            float tooltipWidth = _tooltipRect.rect.width * canvasScaleX;
            float tooltipHeight = _tooltipRect.rect.height * canvasScaleY;
            
            float margin = _config.ScreenMargin;
            
            // The limits are symmetric around the canvas origin, so local coordinates are treated
            // as centred on the canvas.
            float halfCanvasWidth = _canvasRect.rect.width / 2f;
            float halfCanvasHeight = _canvasRect.rect.height / 2f;
            
            Vector2 position = anchorPoint;
            // Bottom-centre pivot: by default the tooltip sits above the point, centred
            // horizontally.
            Vector2 pivot = new Vector2(0.5f, 0f);
            _isFlippedDown = false;
            
            // Calculate target position (Above unit by default)
            float verticalOffset = _config.VerticalOffset;
            
            // "Smart Offset": Reduce spacing if close to top to fit better
            // Forces a reduction of up to 15 pixels or 40% of the offset
            float adjustedFlipOffset = Mathf.Min(verticalOffset * 0.4f, 15f);
            
            float targetY = anchorPoint.y + verticalOffset;
            float topEdge = targetY + tooltipHeight;
            // Example: canvas height 1080 and margin 20 give maxY 520; anchor y 300 plus offset 50
            // is 350, and a tooltip 200 tall reaches 550, which exceeds 520 and causes a flip.
            float maxY = halfCanvasHeight - margin;
            
            // CHECK TOP COLLISION FIRST (Strict Policy: Prefer Top)
            if (topEdge > maxY)
            {
                // Flip to bottom
                _isFlippedDown = true;
                // Top-edge pivot hangs the tooltip downward; in the example it sits at 300 − 15 =
                // 285.
                pivot.y = 1f;
                // Move down slightly so it's not touching the unit (reduced gap)
                position.y = anchorPoint.y - adjustedFlipOffset;
            }
            else
            {
                // Fits at top
                position.y = targetY;
            }
            
            // Horizontal clamp
            position.x = ClampHorizontal(position.x, tooltipWidth, pivot.x, halfCanvasWidth, margin);
            
            // Vertical clamp (safety only)
            position.y = ClampVertical(position.y, tooltipHeight, pivot.y, halfCanvasHeight, margin);
            
            // The pivot is written to the RectTransform so the returned position refers to the
            // same edge the clamps assumed.
            _tooltipRect.pivot = pivot;
            return position;
        }

        /// <summary>
        /// The limits are shifted by the portion of the width on each side of the pivot; a width of
        /// 280 with pivot 0.5 on a 1920-wide canvas with margin 20 gives −800 to 800.
        /// </summary>
        private float ClampHorizontal(float x, float width, float pivotX, float halfCanvas, float margin)
        {
            float leftOffset = width * pivotX;
            float rightOffset = width * (1f - pivotX);
            
            float minX = -halfCanvas + margin + leftOffset;
            float maxX = halfCanvas - margin - rightOffset;
            
            return Mathf.Clamp(x, minX, maxX);
        }

        /// <summary>
        /// With pivot 1 and height 200 on a 1080-high canvas, the lowest Y is −540 + 20 + 200 =
        /// −320 and the highest is 520.
        /// </summary>
        private float ClampVertical(float y, float height, float pivotY, float halfCanvas, float margin)
        {
            float bottomOffset = height * pivotY;
            float topOffset = height * (1f - pivotY);
            
            float minY = -halfCanvas + margin + bottomOffset;
            float maxY = halfCanvas - margin - topOffset;
            
            return Mathf.Clamp(y, minY, maxY);
        }
    }
}
