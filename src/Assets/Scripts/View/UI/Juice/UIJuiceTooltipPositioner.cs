using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// Calcula posição do tooltip relativa ao trigger e área visível da tela.
    /// Implementa lógica de clamping e flip para evitar overflow fora da tela.
    /// </summary>
    public class UIJuiceTooltipPositioner
    {
        /// <summary>
        /// Resultado do cálculo de posicionamento.
        /// </summary>
        public struct PositionResult
        {
            /// <summary>
            /// Posição final do tooltip (em coordenadas de tela).
            /// </summary>
            public Vector2 Position;

            /// <summary>
            /// Pivot do tooltip para esta posição.
            /// </summary>
            public Vector2 Pivot;

            /// <summary>
            /// Anchor/direção usada efetivamente.
            /// </summary>
            public TooltipAnchor UsedAnchor;

            /// <summary>
            /// Se houve mudança de posição por falta de espaço.
            /// </summary>
            public bool WasClamped;
        }

        /// <summary>
        /// Modo de posicionamento para calcular
        /// </summary>
        public enum PositionMode
        {
            Mouse,
            AboveTrigger,
            BelowTrigger,
            AutoVertical,
            LeftOfTrigger,
            RightOfTrigger,
            AutoHorizontal,
            SmartAuto
        }

        private readonly RectTransform _tooltipRect;
        private readonly RectTransform _canvasRect;
        private readonly Camera _uiCamera;
        private readonly UIJuiceTooltipConfig _config;

        public UIJuiceTooltipPositioner(
            RectTransform tooltipRect,
            RectTransform canvasRect,
            Camera uiCamera,
            UIJuiceTooltipConfig config)
        {
            _tooltipRect = tooltipRect;
            _canvasRect = canvasRect;
            _uiCamera = uiCamera;
            _config = config;
        }

        /// <summary>
        /// Calcula a posição do tooltip baseado no trigger.
        /// </summary>
        public PositionResult CalculatePosition(
            RectTransform triggerRect,
            PositionMode mode,
            Vector2 offset,
            float screenMargin = 10f)
        {
            // Returns a centred pivot at the origin, and WasClamped keeps its default of false.
            // triggerRect must be non-null even for Mouse mode, which otherwise ignores it.
            if (triggerRect == null || _tooltipRect == null || _canvasRect == null)
            {
                return new PositionResult
                {
                    Position = Vector2.zero,
                    Pivot = new Vector2(0.5f, 0.5f),
                    UsedAnchor = TooltipAnchor.Center
                };
            }

            // Obter bounds do trigger em coordenadas de tela
            var triggerBounds = GetScreenBounds(triggerRect);
            // The size is measured once here and shared by every direction tried below.
            var tooltipSize = GetTooltipScreenSize();

            // Calcular posição baseado no modo
            PositionResult result;
            switch (mode)
            {
                case PositionMode.AboveTrigger:
                    result = CalculateAbove(triggerBounds, tooltipSize, offset, screenMargin);
                    break;

                case PositionMode.BelowTrigger:
                    result = CalculateBelow(triggerBounds, tooltipSize, offset, screenMargin);
                    break;

                case PositionMode.AutoVertical:
                    result = CalculateAutoVertical(triggerBounds, tooltipSize, offset, screenMargin);
                    break;

                case PositionMode.LeftOfTrigger:
                    result = CalculateLeft(triggerBounds, tooltipSize, offset, screenMargin);
                    break;

                case PositionMode.RightOfTrigger:
                    result = CalculateRight(triggerBounds, tooltipSize, offset, screenMargin);
                    break;

                case PositionMode.AutoHorizontal:
                    result = CalculateAutoHorizontal(triggerBounds, tooltipSize, offset, screenMargin);
                    break;

                case PositionMode.SmartAuto:
                    result = CalculateSmartAuto(triggerBounds, tooltipSize, offset, screenMargin);
                    break;

                // Unknown mode values fall back to following the mouse.
                case PositionMode.Mouse:
                default:
                    result = CalculateMousePosition(offset, screenMargin);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Converte posição de tela para posição no canvas.
        /// </summary>
        public Vector2 ScreenToCanvasPosition(Vector2 screenPosition)
        {
            if (_canvasRect == null) return screenPosition;

            Vector2 localPoint;
            // The camera must be null for Overlay canvases and set for camera-rendered ones, or
            // the local point is wrong.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _canvasRect,
                screenPosition,
                _uiCamera,
                out localPoint
            );
            return localPoint;
        }

        /// <summary>
        /// Aplica o resultado do posicionamento ao tooltip.
        /// </summary>
        public void ApplyPosition(PositionResult result)
        {
            if (_tooltipRect == null) return;

            _tooltipRect.pivot = result.Pivot;
            // The canvas-local point goes straight into anchoredPosition. It lands as intended
            // only when the tooltip's anchors sit at the canvas rect's pivot.
            _tooltipRect.anchoredPosition = ScreenToCanvasPosition(result.Position);
        }

        #region Position Calculations

        /// <summary>
        /// Calcula posição acima do trigger.
        /// </summary>
        private PositionResult CalculateAbove(Rect triggerBounds, Vector2 tooltipSize, Vector2 offset, float margin)
        {
            float x = triggerBounds.center.x;
            // offset.y is added above and subtracted below, so a positive value is always a gap
            // away from the trigger.
            float y = triggerBounds.yMax + offset.y;
            
            var position = new Vector2(x, y);
            // A bottom pivot places the tooltip's lower edge on the trigger's top edge plus the
            // offset.
            var pivot = new Vector2(0.5f, 0f); // Pivot na base do tooltip
            
            // Clamping horizontal
            position = ClampHorizontal(position, tooltipSize, margin, pivot);

            bool wasClamped = false;
            
            // Verificar se cabe acima
            if (y + tooltipSize.y > Screen.height - margin)
            {
                wasClamped = true;
                // O flip para baixo é tratado pelo AutoVertical
            }

            return new PositionResult
            {
                Position = position,
                Pivot = pivot,
                UsedAnchor = TooltipAnchor.Above,
                WasClamped = wasClamped
            };
        }

        /// <summary>
        /// Calcula posição abaixo do trigger.
        /// </summary>
        private PositionResult CalculateBelow(Rect triggerBounds, Vector2 tooltipSize, Vector2 offset, float margin)
        {
            float x = triggerBounds.center.x;
            float y = triggerBounds.yMin - offset.y;
            
            var position = new Vector2(x, y);
            // A top pivot places the tooltip's upper edge on the trigger's bottom edge minus the
            // offset.
            var pivot = new Vector2(0.5f, 1f); // Pivot no topo do tooltip
            
            // Clamping horizontal
            position = ClampHorizontal(position, tooltipSize, margin, pivot);

            bool wasClamped = false;
            
            // Verificar se cabe abaixo
            if (y - tooltipSize.y < margin)
            {
                wasClamped = true;
            }

            return new PositionResult
            {
                Position = position,
                Pivot = pivot,
                UsedAnchor = TooltipAnchor.Below,
                WasClamped = wasClamped
            };
        }

        /// <summary>
        /// Calcula automaticamente acima ou abaixo baseado no espaço disponível.
        /// </summary>
        private PositionResult CalculateAutoVertical(Rect triggerBounds, Vector2 tooltipSize, Vector2 offset, float margin)
        {
            // Verificar espaço disponível
            float spaceAbove = Screen.height - triggerBounds.yMax - margin;
            float spaceBelow = triggerBounds.yMin - margin;

            // Preferir acima se couber, senão abaixo
            if (spaceAbove >= tooltipSize.y || spaceAbove >= spaceBelow)
            {
                var result = CalculateAbove(triggerBounds, tooltipSize, offset, margin);
                
                // Se foi clampado, verificar se abaixo é melhor
                if (result.WasClamped && spaceBelow >= tooltipSize.y)
                {
                    return CalculateBelow(triggerBounds, tooltipSize, offset, margin);
                }
                
                return result;
            }

            return CalculateBelow(triggerBounds, tooltipSize, offset, margin);
        }

        /// <summary>
        /// Calcula posição à esquerda do trigger.
        /// </summary>
        private PositionResult CalculateLeft(Rect triggerBounds, Vector2 tooltipSize, Vector2 offset, float margin)
        {
            // offset.x is subtracted on the left and added on the right, so a positive value is
            // always a gap away from the trigger.
            float x = triggerBounds.xMin - offset.x;
            float y = triggerBounds.center.y;
            
            var position = new Vector2(x, y);
            var pivot = new Vector2(1f, 0.5f); // Pivot à direita
            
            // Clamping vertical
            position = ClampVertical(position, tooltipSize, margin, pivot);

            // x is the pre-clamp value, and ClampVertical only changes y, so it still reflects the
            // final horizontal placement.
            bool wasClamped = (x - tooltipSize.x < margin);

            return new PositionResult
            {
                Position = position,
                Pivot = pivot,
                UsedAnchor = TooltipAnchor.Left,
                WasClamped = wasClamped
            };
        }

        /// <summary>
        /// Calcula posição à direita do trigger.
        /// </summary>
        private PositionResult CalculateRight(Rect triggerBounds, Vector2 tooltipSize, Vector2 offset, float margin)
        {
            float x = triggerBounds.xMax + offset.x;
            float y = triggerBounds.center.y;
            
            var position = new Vector2(x, y);
            var pivot = new Vector2(0f, 0.5f); // Pivot à esquerda
            
            // Clamping vertical
            position = ClampVertical(position, tooltipSize, margin, pivot);

            bool wasClamped = (x + tooltipSize.x > Screen.width - margin);

            return new PositionResult
            {
                Position = position,
                Pivot = pivot,
                UsedAnchor = TooltipAnchor.Right,
                WasClamped = wasClamped
            };
        }

        /// <summary>
        /// Calcula automaticamente esquerda ou direita baseado no espaço disponível.
        /// </summary>
        private PositionResult CalculateAutoHorizontal(Rect triggerBounds, Vector2 tooltipSize, Vector2 offset, float margin)
        {
            // Verificar espaço disponível
            float spaceLeft = triggerBounds.xMin - margin;
            float spaceRight = Screen.width - triggerBounds.xMax - margin;

            // Preferir direita se couber, senão esquerda
            if (spaceRight >= tooltipSize.x || spaceRight >= spaceLeft)
            {
                var result = CalculateRight(triggerBounds, tooltipSize, offset, margin);
                
                // Se foi clampado, verificar se esquerda é melhor
                if (result.WasClamped && spaceLeft >= tooltipSize.x)
                {
                    return CalculateLeft(triggerBounds, tooltipSize, offset, margin);
                }
                
                return result;
            }

            return CalculateLeft(triggerBounds, tooltipSize, offset, margin);
        }

        /// <summary>
        /// Calcula posição inteligente que maximiza espaço disponível.
        /// </summary>
        private PositionResult CalculateSmartAuto(Rect triggerBounds, Vector2 tooltipSize, Vector2 offset, float margin)
        {
            // Calcular espaço em cada direção
            float spaceAbove = Screen.height - triggerBounds.yMax - margin;
            float spaceBelow = triggerBounds.yMin - margin;
            float spaceLeft = triggerBounds.xMin - margin;
            float spaceRight = Screen.width - triggerBounds.xMax - margin;

            // Verificar se tooltip cabe em cada direção
            bool fitsAbove = spaceAbove >= tooltipSize.y;
            bool fitsBelow = spaceBelow >= tooltipSize.y;
            bool fitsLeft = spaceLeft >= tooltipSize.x;
            bool fitsRight = spaceRight >= tooltipSize.x;

            // Calcular score para cada direção (maior espaço = melhor; vertical ganha bônus se cabe, horizontal perde se não cabe)
            float scoreAbove = fitsAbove ? spaceAbove + 100f : spaceAbove;
            float scoreBelow = fitsBelow ? spaceBelow + 100f : spaceBelow;
            float scoreLeft = fitsLeft ? spaceLeft : spaceLeft - 50f;
            float scoreRight = fitsRight ? spaceRight : spaceRight - 50f;

            // Escolher melhor direção
            float maxScore = Mathf.Max(scoreAbove, scoreBelow, scoreLeft, scoreRight);

            // Exact float comparison works here because maxScore is always one of the four scores.
            // On a tie the order Above, Below, Right, Left decides.
            if (maxScore == scoreAbove)
            {
                return CalculateAbove(triggerBounds, tooltipSize, offset, margin);
            }
            if (maxScore == scoreBelow)
            {
                return CalculateBelow(triggerBounds, tooltipSize, offset, margin);
            }
            if (maxScore == scoreRight)
            {
                return CalculateRight(triggerBounds, tooltipSize, offset, margin);
            }
            
            return CalculateLeft(triggerBounds, tooltipSize, offset, margin);
        }

        /// <summary>
        /// Calcula posição baseado na posição do mouse.
        /// </summary>
        private PositionResult CalculateMousePosition(Vector2 offset, float margin)
        {
            Vector2 mousePos = Input.mousePosition;
            Vector2 position = mousePos + offset;
            // A top-left pivot makes the tooltip hang below and to the right of the cursor.
            Vector2 pivot = new Vector2(0f, 1f); // Pivot no canto superior esquerdo (Default)

            Vector2 tooltipSize = GetTooltipScreenSize();

            // Clamping para não sair da tela
            position = ClampToScreen(position, tooltipSize, margin, ref pivot);

            return new PositionResult
            {
                Position = position,
                Pivot = pivot,
                UsedAnchor = TooltipAnchor.Mouse,
                WasClamped = false
            };
        }

        #endregion

        #region Clamping

        private Vector2 ClampHorizontal(Vector2 position, Vector2 tooltipSize, float margin, Vector2 pivot)
        {
            // The half-width maths treats position.x as the tooltip's centre, which matches the
            // 0.5 pivot x used by Above and Below. If the tooltip is wider than the screen minus
            // both margins, the right clamp runs last and wins. For example, with width 800,
            // margin 10 and tooltip width 200, x stays within 110 to 690.
            float halfWidth = tooltipSize.x * 0.5f;
            
            // Clamp left
            if (position.x - halfWidth < margin)
            {
                position.x = margin + halfWidth;
            }
            
            // Clamp right
            if (position.x + halfWidth > Screen.width - margin)
            {
                position.x = Screen.width - margin - halfWidth;
            }

            return position;
        }

        private Vector2 ClampVertical(Vector2 position, Vector2 tooltipSize, float margin, Vector2 pivot)
        {
            // The half-height maths treats position.y as the tooltip's centre, matching the 0.5
            // pivot y used by Left and Right. The top clamp runs last, so it wins when the tooltip
            // is taller than the usable height.
            float halfHeight = tooltipSize.y * 0.5f;
            
            // Clamp bottom
            if (position.y - halfHeight < margin)
            {
                position.y = margin + halfHeight;
            }
            
            // Clamp top
            if (position.y + halfHeight > Screen.height - margin)
            {
                position.y = Screen.height - margin - halfHeight;
            }

            return position;
        }

        private Vector2 ClampToScreen(Vector2 position, Vector2 tooltipSize, float margin, ref Vector2 pivot)
        {
            // Clamp para caber na tela, ajustando pivot se necessário
            
            // Check right edge
            if (position.x + tooltipSize.x > Screen.width - margin)
            {
                position.x = Screen.width - margin - tooltipSize.x;
            }

            // Check left edge
            if (position.x < margin)
            {
                position.x = margin;
            }

            // Check bottom edge - se não cabe embaixo, mostrar acima
            if (position.y - tooltipSize.y < margin)
            {
                // Raising the point by 20 and switching the pivot to the bottom makes the tooltip
                // grow upward from just above the cursor instead of hanging below it. For example,
                // with margin 10, a tooltip 120 high and position.y 90, 90 - 120 < 10, so y
                // becomes 110 and the box spans 110 to 230.
                position.y = position.y + 20f; // +20 para offset do cursor
                pivot.y = 0f;
            }

            // Check top edge
            if (position.y > Screen.height - margin)
            {
                position.y = Screen.height - margin;
            }

            return position;
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Obtém bounds do RectTransform em coordenadas de tela.
        /// </summary>
        private Rect GetScreenBounds(RectTransform rectTransform)
        {
            // GetWorldCorners returns a trigger's four corners. Taking the min and max of each
            // axis gives an axis-aligned box even when the trigger is rotated.
            var corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);

            // Converter de world para screen
            if (_uiCamera != null)
            {
                for (int i = 0; i < 4; i++)
                {
                    corners[i] = _uiCamera.WorldToScreenPoint(corners[i]);
                }
            }

            float minX = Mathf.Min(corners[0].x, corners[1].x, corners[2].x, corners[3].x);
            float maxX = Mathf.Max(corners[0].x, corners[1].x, corners[2].x, corners[3].x);
            float minY = Mathf.Min(corners[0].y, corners[1].y, corners[2].y, corners[3].y);
            float maxY = Mathf.Max(corners[0].y, corners[1].y, corners[2].y, corners[3].y);

            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Obtém tamanho do tooltip em pixels de tela.
        /// </summary>
        private Vector2 GetTooltipScreenSize()
        {
            if (_tooltipRect == null) return Vector2.zero;

            // Forçar rebuild do layout para medir tamanho após texto adicionado
            LayoutRebuilder.ForceRebuildLayoutImmediate(_tooltipRect);

            // Local rect size is multiplied by lossyScale to match the space of the trigger
            // bounds. For example, a 200x80 rect at scale 1.5 measures 300x120.
            return _tooltipRect.rect.size * (Vector2)_tooltipRect.lossyScale;
        }

        #endregion
    }
}
