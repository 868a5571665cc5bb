using System;
using UnityEngine;

namespace Forge.View.UI.Menus
{
    /// <summary>
    /// Define as sub-abas dentro de uma aba principal.
    /// </summary>
    public class SubTabDefinition
    {
        public string LocKey;
        public Action OnOpen;
        public GameObject ContentContainer;
    }
}
