/*
 * Draws a radar chart as one UI mesh, which Unity's graphic system rebuilds by calling
 * OnPopulateMesh. The mesh is built in a fixed order: grid fills and ring lines, the optional
 * gradient border, the spokes, the filled data polygon, its outline quads and then the dots, so
 * later shapes sit over earlier ones. Every shape uses the same angle rule, where axis i sits at
 * 90° minus i times 360/n, so axis 0 points straight up and the rest follow clockwise. SetStats
 * clamps and stores new values, schedules a mesh rebuild and places the label RectTransforms on
 * those same angles.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Components {
    /// <summary>
    /// Custom Radar/Spider Chart drawn directly via Unity UI Mesh API.
    /// Attach to a panel containing a CanvasRenderer.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public class UIRadarChart : MaskableGraphic {
        /// <summary>
        /// Each entry sets how far out one axis reaches, as a fraction of radius, and the array
        /// length sets the axis count. With fewer than three entries the chart draws nothing.
        /// </summary>
        [Header("Radar Data")]
        [Range(0f, 1f)]
        public float[] values = new float[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f };
        
        /// <summary>
        /// Distance in local units from the pivot to the outer grid ring, to a value of 1 and to
        /// the border. Labels sit at radius plus labelOffset.
        /// </summary>
        [Header("Radar Settings")]
        public float radius = 85f;
        public Color polygonColor = new Color(1f, 0.6f, 0.1f, 0.75f); // Face fill color
        public Color polygonOutlineColor = new Color(1f, 0.9f, 0.2f, 1f); // Vertex lines color
        /// <summary>
        /// Full width of each outline quad; DrawLine offsets half of it to each side of the edge.
        /// </summary>
        public float outlineThickness = 2.5f;
        [Header("Vertex Dots")]
        public bool drawDots;
        public float dotRadius = 5f;
        public Color dotColor = new Color(1f, 0.9f, 0.5f, 1f);
        
        [Header("Background Grid")]
        public int gridLevels = 3;
        public Color gridColor = new Color(0.15f, 0.1f, 0.1f, 0.4f); // Inner shade
        public Color gridLineColor = new Color(1f, 1f, 1f, 0.15f);   // Web spokes & circles
        
        [Header("Outer Border Gradient")]
        public bool drawOuterBorder = true;
        public float outerBorderThickness = 6f;
        /// <summary>
        /// Each border corner's color is blended between these two by the corner's height, from the
        /// bottom color at -radius to the top color at +radius.
        /// </summary>
        public Color borderTopColor = new Color(0.9f, 0.3f, 0.1f, 1f);    // Gradient top (Reddish/Orange)
        public Color borderBottomColor = new Color(1f, 0.85f, 0.1f, 1f);  // Gradient bottom (Yellow/Gold)

        [Header("Labels")]
        [Tooltip("Arraste os Textos (RectTransforms) aqui para posicioná-los nas pontas automaticamente.")]
        public RectTransform[] labelRects;
        public float labelOffset = 20f; // Extra radius for labels outside the chart

        protected override void OnPopulateMesh(VertexHelper vh) {
            // The whole mesh is rebuilt on every call, so nothing from a previous build remains.
            vh.Clear();
            
            if (values == null || values.Length < 3) return;
            
            int n = values.Length;
            // With five values this gives 72° between axes.
            float angleStep = 360f / n;

            // 1. Draw background grid levels (concentric polygons and web lines)
            for (int l = 1; l <= gridLevels; l++) {
                // The float cast avoids integer division, which would make every inner ring zero.
                float currentRadius = radius * ((float)l / gridLevels);
                // Inner areas lie under several stacked fills, so a translucent gridColor comes
                // out darker toward the center.
                DrawPolygon(vh, currentRadius, gridColor, false);
                
                // Skip inner outline on the very edge if outer border gradient is enabled
                if (l < gridLevels || !drawOuterBorder) {
                    DrawPolygonOutline(vh, currentRadius, gridLineColor, 1f, n);
                }
            }
            
            // Draw Outer Border Gradient polygon overlay
            if (drawOuterBorder) {
                for (int i = 0; i < n; i++) {
                    // For i = 0 this is 90° (straight up); with n = 5, i = 1 gives 18°, so axes
                    // run clockwise.
                    float angle1 = (-angleStep * i) + 90f;
                    // The modulo joins the last corner back to the first.
                    float angle2 = (-angleStep * ((i + 1) % n)) + 90f;
                    Vector2 p1 = GetPoint(angle1, radius);
                    Vector2 p2 = GetPoint(angle2, radius);
                    
                    // Colors based on vertical position (Y ranging from -radius to radius)
                    float f1 = Mathf.InverseLerp(-radius, radius, p1.y);
                    // Height maps to 0..1, so the top corner (y = 85 with the default radius)
                    // gives 1 and takes borderTopColor.
                    float f2 = Mathf.InverseLerp(-radius, radius, p2.y);
                    
                    Color c1 = Color.Lerp(borderBottomColor, borderTopColor, f1);
                    Color c2 = Color.Lerp(borderBottomColor, borderTopColor, f2);
                    
                    // Each edge is a separate quad, so corners are not mitred and adjacent quads
                    // simply overlap.
                    DrawGradientLine(vh, p1, p2, c1, c2, outerBorderThickness);
                }
            }

            // Draw radial web spoke lines from center to corners
            for (int i = 0; i < n; i++) {
                float angle = (-angleStep * i) + 90f;
                Vector2 edge = GetPoint(angle, radius);
                // Spokes are added after the border, so they are drawn over it.
                DrawLine(vh, Vector2.zero, edge, gridLineColor, 1f);
            }

            // 2. Build the data polygon's vertices
            int centerVertIndex = vh.currentVertCount;
            UIVertex centerVertex = UIVertex.simpleVert;
            centerVertex.color = polygonColor;
            centerVertex.position = Vector2.zero;
            vh.AddVert(centerVertex);

            for (int i = 0; i < n; i++) {
                float angle = (-angleStep * i) + 90f;
                // For example, a value of 0.5 with radius 85 puts the vertex 42.5 units out.
                float dist = values[i] * radius;
                Vector2 pos = GetPoint(angle, dist);

                UIVertex v = UIVertex.simpleVert;
                v.color = polygonColor;
                v.position = pos;
                vh.AddVert(v);
            }

            // Create the faces (Triangle Fan) connecting center to vertices
            for (int i = 0; i < n; i++) {
                int nextIdx = (i + 1) % n;
                // After the center vertex, vertex i is stored at offset i+1. The last triangle
                // wraps from vertex n back to vertex 1.
                vh.AddTriangle(centerVertIndex, centerVertIndex + i + 1, centerVertIndex + nextIdx + 1);
            }

            // 3. Draw thick outlines around the data values (using screen-space angled Quads)
            Vector2[] dataPoints = new Vector2[n];
            for (int i = 0; i < n; i++) {
                float angle = (-angleStep * i) + 90f;
                float dist = values[i] * radius;
                dataPoints[i] = GetPoint(angle, dist);
            }

            for (int i = 0; i < n; i++) {
                int nextIdx = (i + 1) % n;
                DrawLine(vh, dataPoints[i], dataPoints[nextIdx], polygonOutlineColor, outlineThickness);
            }

            // 4. Draw bright decoration dots on data points
            if (drawDots) {
                for (int i = 0; i < n; i++) {
                    DrawDot(vh, dataPoints[i], dotRadius, dotColor);
                }
            }
        }

        /// <summary>
        /// Converts polar to local Cartesian with y up, so 90° gives (0, dist).
        /// </summary>
        private Vector2 GetPoint(float angleDeg, float dist) {
            float rad = angleDeg * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(rad) * dist, Mathf.Sin(rad) * dist);
        }

        /// <summary>
        /// Fills a regular polygon as a triangle fan around the pivot. The corner count comes from
        /// values.Length, so the grid always matches the axis count.
        /// </summary>
        private void DrawPolygon(VertexHelper vh, float currentRadius, Color color, bool outline) {
            int n = values.Length;
            float angleStep = 360f / n;
            int centerVertIndex = vh.currentVertCount;

            UIVertex centerVertex = UIVertex.simpleVert;
            centerVertex.color = color;
            centerVertex.position = Vector2.zero;
            vh.AddVert(centerVertex);

            for (int i = 0; i < n; i++) {
                float angle = (-angleStep * i) + 90f;
                Vector2 pos = GetPoint(angle, currentRadius);
                UIVertex v = UIVertex.simpleVert;
                v.color = color;
                v.position = pos;
                vh.AddVert(v);
            }

            for (int i = 0; i < n; i++) {
                int nextIdx = (i + 1) % n;
                vh.AddTriangle(centerVertIndex, centerVertIndex + i + 1, centerVertIndex + nextIdx + 1);
            }
        }

        private void DrawPolygonOutline(VertexHelper vh, float currentRadius, Color color, float thickness, int numPoints) {
            float angleStep = 360f / numPoints;
            Vector2[] points = new Vector2[numPoints];
            for (int i = 0; i < numPoints; i++) {
                float angle = (-angleStep * i) + 90f;
                points[i] = GetPoint(angle, currentRadius);
            }
            for (int i = 0; i < numPoints; i++) {
                int nextIdx = (i + 1) % numPoints;
                DrawLine(vh, points[i], points[nextIdx], color, thickness);
            }
        }

        /// <summary>
        /// Builds a quad around the segment. The perpendicular is the direction rotated 90° and
        /// scaled to half the thickness. If start equals end, the direction is zero and the quad
        /// has no area, as with two adjacent zero values.
        /// </summary>
        private void DrawLine(VertexHelper vh, Vector2 start, Vector2 end, Color color, float thickness) {
            int startIdx = vh.currentVertCount;
            Vector2 dir = (end - start).normalized;
            Vector2 perp = new Vector2(-dir.y, dir.x) * (thickness * 0.5f);

            UIVertex v1 = UIVertex.simpleVert; v1.color = color; v1.position = start - perp;
            UIVertex v2 = UIVertex.simpleVert; v2.color = color; v2.position = start + perp;
            UIVertex v3 = UIVertex.simpleVert; v3.color = color; v3.position = end + perp;
            UIVertex v4 = UIVertex.simpleVert; v4.color = color; v4.position = end - perp;

            vh.AddVert(v1); vh.AddVert(v2); vh.AddVert(v3); vh.AddVert(v4);
            // The two triangles v1-v2-v3 and v1-v3-v4 together cover the quad.
            vh.AddTriangle(startIdx, startIdx + 1, startIdx + 2);
            vh.AddTriangle(startIdx, startIdx + 2, startIdx + 3);
        }

        /// <summary>
        /// Same quad as DrawLine, but the start and end corners get different colors, which are
        /// interpolated along the length.
        /// </summary>
        private void DrawGradientLine(VertexHelper vh, Vector2 start, Vector2 end, Color colorStart, Color colorEnd, float thickness) {
            int startIdx = vh.currentVertCount;
            Vector2 dir = (end - start).normalized;
            Vector2 perp = new Vector2(-dir.y, dir.x) * (thickness * 0.5f);

            UIVertex v1 = UIVertex.simpleVert; v1.color = colorStart; v1.position = start - perp;
            UIVertex v2 = UIVertex.simpleVert; v2.color = colorStart; v2.position = start + perp;
            UIVertex v3 = UIVertex.simpleVert; v3.color = colorEnd;   v3.position = end + perp;
            UIVertex v4 = UIVertex.simpleVert; v4.color = colorEnd;   v4.position = end - perp;

            vh.AddVert(v1); vh.AddVert(v2); vh.AddVert(v3); vh.AddVert(v4);
            vh.AddTriangle(startIdx, startIdx + 1, startIdx + 2);
            vh.AddTriangle(startIdx, startIdx + 2, startIdx + 3);
        }

        /// <summary>
        /// Approximates a circle with a segments-sided fan (8 by default). Its first edge vertex is
        /// at 0°, to the right of center.
        /// </summary>
        private void DrawDot(VertexHelper vh, Vector2 center, float radius, Color color, int segments = 8) {
            int centerIdx = vh.currentVertCount;
            float angleStep = 360f / segments;

            UIVertex vCenter = UIVertex.simpleVert;
            vCenter.color = color;
            vCenter.position = center;
            vh.AddVert(vCenter);

            for (int i = 0; i < segments; i++) {
                float angle = i * angleStep;
                Vector2 pos = center + GetPoint(angle, radius);
                UIVertex vEdge = UIVertex.simpleVert;
                vEdge.color = color;
                vEdge.position = pos;
                vh.AddVert(vEdge);
            }

            for (int i = 0; i < segments; i++) {
                int nextIdx = (i + 1) % segments;
                vh.AddTriangle(centerIdx, centerIdx + i + 1, centerIdx + nextIdx + 1);
            }
        }

        /// <summary>
        /// Public API to update the chart data values and auto-reposition labels.
        /// </summary>
        public void SetStats(float[] newValues) {
            // A new array is allocated only when the length changes; otherwise the existing array
            // is overwritten in place.
            if (values == null || newValues.Length != values.Length) {
                values = new float[newValues.Length];
            }
            for (int i = 0; i < newValues.Length; i++) {
                // Out-of-range inputs are clamped, so 1.4 becomes 1 and -0.2 becomes 0.
                values[i] = Mathf.Clamp01(newValues[i]);
            }
            // Marks the mesh for rebuilding rather than redrawing at once; OnPopulateMesh runs on
            // the next graphic update.
            SetVerticesDirty();
            // Labels move at once, without waiting for the mesh rebuild.
            UpdateLabels();
        }

        /// <summary>
        /// Repositions the label RectTransforms to match the exact polygon spoke angles.
        /// </summary>
        public void UpdateLabels() {
            if (labelRects == null || labelRects.Length == 0 || values == null || values.Length == 0) return;

            int n = values.Length;
            float angleStep = 360f / n;

            // Only as many labels are placed as both arrays allow.
            for (int i = 0; i < Mathf.Min(n, labelRects.Length); i++) {
                if (labelRects[i] != null) {
                    float angle = (-angleStep * i) + 90f;
                    // With the defaults, labels sit 105 units out. anchoredPosition is measured
                    // from the label's anchors, so a label lines up with its spoke when those
                    // anchors sit at the chart's pivot.
                    Vector2 pos = GetPoint(angle, radius + labelOffset);
                    labelRects[i].anchoredPosition = pos;
                }
            }
        }
    }
}
