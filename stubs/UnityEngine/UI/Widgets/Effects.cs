// Stand-in for Unity's Shadow and Outline (UnityEngine.UI): plain holders of their settings; they only draw, so ModifyMesh leaves the mesh as it is.
namespace UnityEngine.UI
{
    [AddComponentMenu("UI/Effects/Shadow", 80)]
    public class Shadow : BaseMeshEffect
    {
        [SerializeField] Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] Vector2 m_EffectDistance = new Vector2(1f, -1f);

        protected Shadow() { }

        public Color effectColor { get => m_EffectColor; set { m_EffectColor = value; if (graphic != null) graphic.SetVerticesDirty(); } }
        public Vector2 effectDistance
        {
            get => m_EffectDistance;
            set
            {
                // Unity limits the distance to ±600 on each axis.
                m_EffectDistance = new Vector2(Mathf.Clamp(value.x, -600f, 600f), Mathf.Clamp(value.y, -600f, 600f));
                if (graphic != null) graphic.SetVerticesDirty();
            }
        }

        public override void ModifyMesh(VertexHelper vh) { }
    }

    [AddComponentMenu("UI/Effects/Outline", 81)]
    public class Outline : Shadow
    {
        /// <summary>
        /// Unity's Outline draws four shadow copies; here ModifyMesh stays empty.
        /// </summary>
        protected Outline() { }
    }
}
