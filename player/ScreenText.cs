// The player's "screen" command: the texts and buttons of the active UI, by object path.
using System.Linq;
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
                    string text = go.GetComponent<TMPro.TMP_Text>()?.text ;
                    if (go.GetComponent<Graphic>() is Graphic g && !g.enabled) text = null;
                    if (!string.IsNullOrWhiteSpace(text)) sb.AppendLine($"{Engine.PathOf(go)}: {Tags.Replace(text, "").Trim()}");
                    if (go.GetComponent<Selectable>() is Selectable s && s.enabled)
                        sb.AppendLine($"[{s.GetType().Name}{(s.interactable ? "" : ", disabled")}] {Engine.PathOf(go)}");
                }
            return sb.ToString();
        }
    }
}
