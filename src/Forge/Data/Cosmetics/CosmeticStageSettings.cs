using System;
using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Data.Cosmetics
{
    /// <summary>
    /// Posição e escala de um cosmético num estágio evolutivo (CosmeticSO.StageSettings).
    /// Offset soma-se ao HeadSocketOffset da unidade (unidades de mundo; a UI converte para pixels).
    /// </summary>
    [Serializable]
    public class CosmeticStageSettings
    {
        public EvolutionStage Stage = EvolutionStage.Baby;
        public Vector2 Offset = new Vector2(0f, 1.5f);
        public float ScaleMultiplier = 1f;
    }
}
