using System;
using Forge.Core.Enums;

namespace Forge.Core.Data
{
    /// <summary>
    /// Pontos elementais Wu Xing (五行) de uma criatura: Madeira, Fogo, Terra, Metal e Água.
    ///
    /// - Somados a cada absorção (UnitEvolutionData.AbsorbPoints) e comparados com os
    ///   requisitos das receitas (EvolutionRecipeSO.Requirements) para decidir a evolução.
    /// - Gravados com JsonUtility (UnitStatsSO, CardDefSO, PlayerUnitData, snapshots): os
    ///   cinco valores são campos públicos serializados.
    /// - Só os cinco elementos do ciclo contam; None, Neutral e Physical valem sempre 0.
    /// </summary>
    [Serializable]
    public struct ElementalPoints : IEquatable<ElementalPoints>
    {
        // Ordem do ciclo de geração (生): Madeira → Fogo → Terra → Metal → Água
        public int Wood;
        public int Fire;
        public int Earth;
        public int Metal;
        public int Water;

        /// <summary>Cria os pontos na ordem do ciclo de geração (Madeira, Fogo, Terra, Metal, Água).</summary>
        public ElementalPoints(int wood, int fire, int earth, int metal, int water)
        {
            Wood = wood;
            Fire = fire;
            Earth = earth;
            Metal = metal;
            Water = water;
        }

        // ========================================
        // CONSULTAS
        // ========================================

        /// <summary>Nenhum ponto em nenhum elemento.</summary>
        public static ElementalPoints Zero => new ElementalPoints();

        /// <summary>Soma dos pontos dos cinco elementos.</summary>
        public int Total => Wood + Fire + Earth + Metal + Water;

        /// <summary>True quando não há nenhum ponto acumulado.</summary>
        public bool IsEmpty => Wood <= 0 && Fire <= 0 && Earth <= 0 && Metal <= 0 && Water <= 0;

        /// <summary>Quantos elementos diferentes têm pelo menos 1 ponto (especificidade de uma receita).</summary>
        public int UniqueElementCount
        {
            get
            {
                int count = 0;
                if (Wood > 0) count++;
                if (Fire > 0) count++;
                if (Earth > 0) count++;
                if (Metal > 0) count++;
                if (Water > 0) count++;
                return count;
            }
        }

        /// <summary>
        /// Elemento com mais pontos. Empate: o primeiro na ordem do ciclo (Madeira, Fogo, Terra, Metal, Água).
        /// Sem pontos: ElementType.None.
        /// </summary>
        public ElementType GetDominant()
        {
            ElementType dominant = ElementType.None;
            int best = 0;

            if (Wood > best) { best = Wood; dominant = ElementType.Wood; }
            if (Fire > best) { best = Fire; dominant = ElementType.Fire; }
            if (Earth > best) { best = Earth; dominant = ElementType.Earth; }
            if (Metal > best) { best = Metal; dominant = ElementType.Metal; }
            if (Water > best) { best = Water; dominant = ElementType.Water; }

            return dominant;
        }

        /// <summary>Pontos de um elemento. None, Neutral e Physical: 0.</summary>
        public int GetElement(ElementType element)
        {
            switch (element)
            {
                case ElementType.Wood: return Wood;
                case ElementType.Fire: return Fire;
                case ElementType.Earth: return Earth;
                case ElementType.Metal: return Metal;
                case ElementType.Water: return Water;
                default: return 0;
            }
        }

        /// <summary>Define os pontos de um elemento (nunca abaixo de 0). None, Neutral e Physical: ignorado.</summary>
        public void SetElement(ElementType element, int value)
        {
            value = Math.Max(0, value);
            switch (element)
            {
                case ElementType.Wood: Wood = value; break;
                case ElementType.Fire: Fire = value; break;
                case ElementType.Earth: Earth = value; break;
                case ElementType.Metal: Metal = value; break;
                case ElementType.Water: Water = value; break;
            }
        }

        /// <summary>
        /// True se estes pontos cobrem os requisitos: cada elemento tem pelo menos o valor exigido
        /// (os pontos a mais não atrapalham). Usado por EvolutionRecipeSO.AreSatisfiedBy.
        /// </summary>
        public bool Satisfies(ElementalPoints requirements)
        {
            return Wood >= requirements.Wood
                && Fire >= requirements.Fire
                && Earth >= requirements.Earth
                && Metal >= requirements.Metal
                && Water >= requirements.Water;
        }

        // ========================================
        // CONSTRUTORES ESTÁTICOS
        // ========================================

        /// <summary>Pontos de um único elemento. Elementos fora do ciclo ou quantidade ≤ 0: Zero.</summary>
        public static ElementalPoints Single(ElementType element, int amount)
        {
            var points = new ElementalPoints();
            points.SetElement(element, amount);
            return points;
        }

        /// <summary>
        /// Garante o piso de cada elemento (ex.: os pontos iniciais da nova forma após evoluir),
        /// preservando o excedente: por elemento, o maior dos dois.
        /// </summary>
        public static ElementalPoints EnforceFloor(ElementalPoints current, ElementalPoints floor)
        {
            return new ElementalPoints(
                Math.Max(current.Wood, floor.Wood),
                Math.Max(current.Fire, floor.Fire),
                Math.Max(current.Earth, floor.Earth),
                Math.Max(current.Metal, floor.Metal),
                Math.Max(current.Water, floor.Water));
        }

        /// <summary>
        /// Desloca todos os pontos um passo no ciclo de geração (生 Sheng):
        /// os pontos de Madeira viram Fogo, Fogo → Terra, Terra → Metal, Metal → Água, Água → Madeira.
        /// Usado nas cartas Sheng (MegaConstituentSnapshot.FromCard).
        /// </summary>
        public ElementalPoints ShiftWuXing()
        {
            var shifted = new ElementalPoints();
            shifted.SetElement(ElementType.Wood.GetGeneratedElement(), Wood);
            shifted.SetElement(ElementType.Fire.GetGeneratedElement(), Fire);
            shifted.SetElement(ElementType.Earth.GetGeneratedElement(), Earth);
            shifted.SetElement(ElementType.Metal.GetGeneratedElement(), Metal);
            shifted.SetElement(ElementType.Water.GetGeneratedElement(), Water);
            return shifted;
        }

        // ========================================
        // OPERADORES
        // ========================================

        public static ElementalPoints operator +(ElementalPoints a, ElementalPoints b)
        {
            return new ElementalPoints(
                a.Wood + b.Wood,
                a.Fire + b.Fire,
                a.Earth + b.Earth,
                a.Metal + b.Metal,
                a.Water + b.Water);
        }

        /// <summary>Subtrai por elemento; nenhum elemento fica negativo (ex.: penalidade de morte).</summary>
        public static ElementalPoints operator -(ElementalPoints a, ElementalPoints b)
        {
            return new ElementalPoints(
                Math.Max(0, a.Wood - b.Wood),
                Math.Max(0, a.Fire - b.Fire),
                Math.Max(0, a.Earth - b.Earth),
                Math.Max(0, a.Metal - b.Metal),
                Math.Max(0, a.Water - b.Water));
        }

        public static bool operator ==(ElementalPoints a, ElementalPoints b) => a.Equals(b);
        public static bool operator !=(ElementalPoints a, ElementalPoints b) => !a.Equals(b);

        public bool Equals(ElementalPoints other)
        {
            return Wood == other.Wood
                && Fire == other.Fire
                && Earth == other.Earth
                && Metal == other.Metal
                && Water == other.Water;
        }

        public override bool Equals(object obj) => obj is ElementalPoints other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Wood, Fire, Earth, Metal, Water);

        /// <summary>Texto curto para logs (UnitEvolutionData.GetDebugString).</summary>
        public override string ToString()
        {
            return $"Wood {Wood} | Fire {Fire} | Earth {Earth} | Metal {Metal} | Water {Water}";
        }
    }
}
