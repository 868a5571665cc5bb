/*
 * Holds serializable per-stage mannequin references: the unit and hat images and hat rect, plus a
 * current unit hidden from the Inspector.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Data.Cosmetics;
using TMPro;
using Forge.Core.Localization;

namespace Forge.View.UI.Cosmetics
{
    [Serializable]
    public class MannequinSetup
    {
        public EvolutionStage TargetStage;
        public Image UnitImage;
        public Image HatImage;
        public RectTransform HatRect;

        [HideInInspector] public UnitStatsSO CurrentUnit;
    }

}
