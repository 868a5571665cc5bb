// Stand-in for Unity's legacy InputField (UnityEngine.UI): only looked up by the game; a plain holder of its text.
namespace UnityEngine.UI
{
    [AddComponentMenu("UI/Legacy/Input Field", 103)]
    public class InputField : Selectable
    {
        [SerializeField] protected string m_Text = "";

        protected InputField() { }

        public string text { get => m_Text; set => m_Text = value ?? ""; }
    }
}
