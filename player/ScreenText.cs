// The player's "screen" command: the texts and buttons of the visible UI, by object path.
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace Forge.Player
{
    public static class ScreenText
    {
        static readonly Regex Tags = new Regex("<[^>]+>");

        public static string Describe()
        {
            var sb = new StringBuilder();
            foreach (var root in Engine.RootGameObjects())
                foreach (var t in root.GetComponentsInChildren<Transform>())
                {
                    var go = t.gameObject;
                    if (Hidden(t)) continue;
                    var text = go.GetComponent<TMPro.TMP_Text>();
                    if (text != null && text.enabled && !string.IsNullOrWhiteSpace(text.text))
                        sb.AppendLine($"{Engine.PathOf(go)}: {Tags.Replace(text.text, "").Trim()}");
                    if (go.GetComponent<Selectable>() is Selectable s && s.enabled)
                        sb.AppendLine($"[{s.GetType().Name}{State(s)}{(s.IsInteractable() ? "" : ", disabled")}{(UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject == go ? ", selected" : "")}] {Engine.PathOf(go)}");
                }
            foreach (var line in Engine.GuiText) sb.AppendLine("(OnGUI) " + Tags.Replace(line, "").Trim());
            return sb.ToString();
        }

        /// <summary>The value a toggle or a slider shows.</summary>
        static string State(Selectable s) => s is Toggle t ? (t.isOn ? ", on" : ", off") : s is Slider sl ? ", " + sl.value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";

        /// <summary>Faded out by a CanvasGroup (alpha 0), as a screen that is shown and hidden by fading.</summary>
        static bool Hidden(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.alpha <= 0.01f) return true;
            }
            return false;
        }
    }
}
