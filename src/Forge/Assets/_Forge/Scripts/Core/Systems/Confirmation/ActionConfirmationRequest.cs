using System;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Logic;

namespace Forge.Core.Systems.Confirmation
{
    /// <summary>
    /// Pedido de confirmação entregue ao ActionConfirmationService: textos (chaves de localização),
    /// callbacks e a prévia das criaturas envolvidas (ícone e variante) que o ActionConfirmationDialogUI exibe.
    /// </summary>
    public class ActionConfirmationRequest
    {
        public ActionConfirmationType Type;

        // ── Textos ──
        public string TitleLocKey;
        public string DescriptionLocKey;
        public object[] DescriptionArgs;
        public string ConfirmBtnLocKey;
        public string CancelBtnLocKey;
        public bool ShowDontAskAgain = true;

        // ── Callbacks ──
        public Action OnConfirm;
        public Action OnCancel;

        // ── Prévia: criatura principal ──
        public UnitStatsSO PrimaryStats;
        public Sprite PrimaryIcon;
        public bool PrimaryIsShiny;
        public bool PrimaryIsSheng;
        public ElementType PrimaryShengElement;
        public bool PrimaryIsBoss;

        // ── Prévia: criatura alvo ──
        public UnitStatsSO SecondaryStats;
        public Sprite SecondaryIcon;
        public bool SecondaryIsShiny;
        public bool SecondaryIsSheng;
        public ElementType SecondaryShengElement;
        public bool SecondaryIsBoss;

        /// <summary>Preenche a prévia principal a partir de uma unidade no tabuleiro.</summary>
        public void SetPrimaryUnit(UnitEntity unit)
        {
            if (unit == null) return;
            SetPrimaryVariant(unit.Stats, unit.IsShiny, unit.IsSheng, unit.ShengElement, unit.IsBossRuntime, unit.Stats?.UnitSprite);
        }

        /// <summary>Preenche a prévia do alvo a partir de uma unidade no tabuleiro.</summary>
        public void SetSecondaryUnit(UnitEntity unit)
        {
            if (unit == null) return;
            SecondaryStats = unit.Stats;
            SecondaryIcon = unit.Stats?.UnitSprite;
            SecondaryIsShiny = unit.IsShiny;
            SecondaryIsSheng = unit.IsSheng;
            SecondaryShengElement = unit.ShengElement;
            SecondaryIsBoss = unit.IsBossRuntime;
        }

        /// <summary>Preenche a prévia principal com uma variante explícita (ex: carta da mão).</summary>
        public void SetPrimaryVariant(UnitStatsSO stats, bool isShiny, bool isSheng, ElementType shengElement, bool isBoss, Sprite icon)
        {
            PrimaryStats = stats;
            PrimaryIcon = icon;
            PrimaryIsShiny = isShiny;
            PrimaryIsSheng = isSheng;
            PrimaryShengElement = shengElement;
            PrimaryIsBoss = isBoss;
        }
    }
}
