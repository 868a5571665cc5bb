using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Logic;

namespace Forge.Core.Systems.Combat.Formation
{
    /// <summary>
    /// Solver avançado de formação tática RTS-style (Mobile).
    /// Impede clusterização (URF) empilhando colunas alternadas, ocupando o campo todo 
    /// e respeitando recuo tático dentro da arena.
    /// </summary>
    public static class FormationSolver
    {
        public const float DEFAULT_HORIZONTAL_SPACING = 2.8f;
        public const float DEFAULT_PLAYER_HORIZONTAL_SPACING = 2.8f;
        public const float DEFAULT_ENEMY_HORIZONTAL_SPACING = 2.8f;
        public const float DEFAULT_FRONTLINE_DISTANCE = 1.0f;
        public const float DEFAULT_MIDLINE_DISTANCE = 2.2f;
        public const float DEFAULT_BACKLINE_DISTANCE = 3.4f;
        public const float DEFAULT_ASSASSIN_LATERAL_OFFSET = 2.4f;
        
        public const float DEFAULT_PLAYER_Z_OFFSET = -1.4f;
        public const float DEFAULT_ENEMY_Z_OFFSET = -0.5f;
        public const float DEFAULT_PLAYER_X_OFFSET = -2.5f;
        public const float DEFAULT_ENEMY_X_OFFSET = 2.5f;
        public const float DEFAULT_ARENA_CENTER_X = 8.5f;
        
        public const float DEFAULT_CURVE_DEPTH = 0.25f;
        public const float DEFAULT_STAGGER_AMOUNT = 0.15f;
        public const float DEFAULT_RANDOM_NOISE = 0.10f;

        /// <summary> Profundidade máxima de recuo para caber na arena (não empurra fora da arena). </summary>
        public const float MAX_FORMATION_DEPTH = 4.2f;

        public static Vector3 GetFormationSlot(Transform anchor, int teamSide, CombatRole combatRole, int slotIndexWithinRole, int totalInRole, int totalTeamUnits, FormationConfigSO config)
        {
            // 1. Extrai valores das configs ou usa fallbacks
            Vector3 anchorPos = anchor != null ? anchor.position : Vector3.zero;
            Quaternion anchorRot = anchor != null ? anchor.rotation : Quaternion.identity;

            // Resolve o espaçamento apropriado por time (Player vs Enemy)
            float teamSpecificSpacing = teamSide < 0 ? DEFAULT_PLAYER_HORIZONTAL_SPACING : DEFAULT_ENEMY_HORIZONTAL_SPACING;
            if (config != null)
            {
                if (teamSide < 0 && config.PlayerHorizontalSpacing > 0f) teamSpecificSpacing = config.PlayerHorizontalSpacing;
                else if (teamSide >= 0 && config.EnemyHorizontalSpacing > 0f) teamSpecificSpacing = config.EnemyHorizontalSpacing;
                else teamSpecificSpacing = config.HorizontalSpacing;
            }

            float roleFrontDist = config != null ? config.FrontlineDistance : DEFAULT_FRONTLINE_DISTANCE;
            float midlineDist = config != null ? config.MidlineDistance : DEFAULT_MIDLINE_DISTANCE;
            float backlineDist = config != null ? config.BacklineDistance : DEFAULT_BACKLINE_DISTANCE;
            float assassinLateral = config != null ? config.AssassinLateralOffset : DEFAULT_ASSASSIN_LATERAL_OFFSET;

            float curveDepth = config != null ? config.CurveDepth : DEFAULT_CURVE_DEPTH;
            float staggerAmt = config != null ? config.StaggerAmount : DEFAULT_STAGGER_AMOUNT;
            float randomNoise = config != null ? config.RandomNoise : DEFAULT_RANDOM_NOISE;

            float playerZOff = config != null ? config.PlayerZOffset : DEFAULT_PLAYER_Z_OFFSET;
            float enemyZOff = config != null ? config.EnemyZOffset : DEFAULT_ENEMY_Z_OFFSET;
            float playerXOff = config != null ? config.PlayerXOffset : DEFAULT_PLAYER_X_OFFSET;
            float enemyXOff = config != null ? config.EnemyXOffset : DEFAULT_ENEMY_X_OFFSET;

            bool alignCenter = config != null ? config.AlignHorizontalCenter : true;
            float arenaCenterX = config != null ? config.ArenaCenterX : DEFAULT_ARENA_CENTER_X;

            // 2. Sanitiza índices
            int totalRoleSafe = Mathf.Max(1, totalInRole);
            int idxWithinRole = Mathf.Clamp(slotIndexWithinRole, 0, totalRoleSafe - 1);
            int totalUnits = Mathf.Max(1, totalTeamUnits);

            // 3. Compacta o leque horizontal se o total de unidades for pequeno (ex: 1 a 4 unidades),
            // centralizando-as no campo e impedindo que a primeira fique lá na ponta da direita sozinha.
            float compactedSpacing = teamSpecificSpacing * Mathf.Clamp(totalUnits / 4f, 0.75f, 1f);

            // 4. Lógica de colunas alternadas (quincunx 2D)
            const int TARGETS_PER_ROW = 4;
            int rowIndex = idxWithinRole / TARGETS_PER_ROW;
            int colIndex = idxWithinRole % TARGETS_PER_ROW;

            // Unidades na linha atual
            int unitsOnThisRow = Mathf.Min(TARGETS_PER_ROW, totalRoleSafe - rowIndex * TARGETS_PER_ROW);
            
            // Centraliza a linha
            float rowCenterOffset = (unitsOnThisRow - 1) * 0.5f;
            
            // Guarda a distância absoluta do centro para efeitos de curva (V-shape)
            float distFromRowCenter = Mathf.Abs(colIndex - rowCenterOffset);

            // Horizontal X computed with compacted spacing
            float xPosition = (colIndex - rowCenterOffset) * compactedSpacing;

            // 5. Profundidade Vertical Z
            float rawDepth = 0f;

            // Base de separação tática das linhas (RTS-style deployment):
            // Frontline tem recuo tático calculado pelo config; Midline e Backline mantêm separação 
            // de profundidade real para não grudarem mais (clusterização/URF). Backline compra posição
            // disparando por cima da Frontline até chegar bem na borda branca fina inferior (até Z = 4.2).
            float effFront = roleFrontDist;
            float effMid = Mathf.Max(midlineDist, effFront + 1.2f);
            float effBack = Mathf.Max(backlineDist, effMid + 1.2f);
            
            switch (combatRole)
            {
                case CombatRole.Frontline:
                    rawDepth = effFront;
                    break;
                case CombatRole.Midline:
                    rawDepth = effMid;
                    break;
                case CombatRole.Backline:
                    rawDepth = effBack;
                    break;
                case CombatRole.Assassin:
                    rawDepth = effMid; // Assassin fica na faixa Midline, avança e flanqueia
                    break;
                default:
                    rawDepth = effFront;
                    break;
            }

            float zDepth = rawDepth;

            // Lógica especial para o Assassin: distribui as unidades lateralmente (Esquerda, Direita e Flancos/Dashes)
            if (combatRole == CombatRole.Assassin)
            {
                // Reinicia leque horizontal compactado para não separar da equipe
                int sideIndex = idxWithinRole / 2; 
                float sideDir = teamSide >= 0 ? -1f : 1f;
                float dashInBack = (idxWithinRole % 2 == 0) ? sideDir : -sideDir;

                // Assassin usa offset lateral escalável para não separar demais da equipe (cliff no campo azul/vermelho)
                float assassinRatio = Mathf.Clamp01((totalUnits - 1) / 5f);
                float cappedAssassinOffset = Mathf.Clamp(assassinLateral, 1.8f, DEFAULT_ASSASSIN_LATERAL_OFFSET);
                float lateralOffs = Mathf.Lerp(1.6f, cappedAssassinOffset, assassinRatio) + sideIndex * 0.5f;

                xPosition = dashInBack * lateralOffs;
                // Assassin fica atrás, na segunda faixa de choque para flanqueamento tático (elite squad escalável)
                zDepth = effMid + sideIndex * 0.4f;
            }
            else
            {
                // Distribui verticalmente para não empilhar no mesmo Zisoladamente (evita clusterização wide-narrow)
                zDepth += rowIndex * 0.8f;

                // Distribui dentro da mesma linha física alterando sutilmente recuo/avanço
                if (rowIndex > 0)
                {
                    float parityOffset = (rowIndex % 2 == 1) ? 0.5f : -0.5f;
                    xPosition += parityOffset * (compactedSpacing * 0.5f);
                }

                // 5.1 Forçar separação visível de recuo tático quando houver apenas 1 unidade de um papel
                // mas existirem unidades de outros papéis no time (resolve o cluster de linhas no mobile)
                if (totalRoleSafe <= 1 && totalUnits > 1)
                {
                    float frontDir = teamSide >= 0 ? -1f : 1f;
                    if (combatRole == CombatRole.Midline)
                    {
                        float fallbackOffset = Mathf.Min(0.75f, compactedSpacing * 0.32f);
                        xPosition += frontDir * fallbackOffset;
                    }
                    else if (combatRole == CombatRole.Backline)
                    {
                        float fallbackOffset = Mathf.Min(0.75f, compactedSpacing * 0.32f);
                        xPosition -= frontDir * fallbackOffset;
                    }
                }

                // Backline avança um pouco as pontas patches para aproveitar as bordas das mesas do mapa
                if (combatRole == CombatRole.Backline)
                {
                    if (unitsOnThisRow > 1)
                    {
                        xPosition *= 1.12f; // Expande horizontalmente linhas com mais de uma unidade
                    }
                    zDepth -= distFromRowCenter * (curveDepth * 0.5f);
                }
                else
                {
                    // Frontline e Midline recuam nas pontas (Arco / V-Shape tático de respiro)
                    if (totalRoleSafe > 1)
                    {
                        zDepth += distFromRowCenter * curveDepth;
                    }
                }

                // 5.2 Adiciona o stagger alternado (zigue-zague) entre colunas adjacentes fora do centro da linha
                if (totalRoleSafe > 1 && distFromRowCenter > 0.01f)
                {
                    float staggerDir = (colIndex % 2 == 0) ? staggerAmt : -staggerAmt;
                    zDepth += staggerDir;
                }
            }

            // Aplica o clamp dinâmico no recuo para NUNCA ultrapassar a linha vermelha da cerca
            zDepth = Mathf.Clamp(zDepth, 0.8f, MAX_FORMATION_DEPTH);

            // 6. Inverte para o time oposto
            float teamDirMul = teamSide >= 0 ? 1f : -1f;
            float zBasePos = teamSide >= 0 ? enemyZOff : playerZOff;

            float zPosition = (zDepth * teamDirMul) + zBasePos;

            // 7. Ruído orgânico determinístico (não random por frame - usa seno / cosseno de coordenadas fixas)
            float phaseMul = teamSide >= 0 ? 1.57f : 0f;
            float noiseX = Mathf.Sin((idxWithinRole + 1) * 12.345f + (int)combatRole * 45.678f + phaseMul) * randomNoise;
            float noiseZ = Mathf.Cos((idxWithinRole + 1) * 89.123f + (int)combatRole * 23.456f + phaseMul) * (randomNoise * 0.5f);

            xPosition += noiseX;
            zPosition += noiseZ * teamDirMul;

            // 8. Offsets laterais do teritório de cada time na Arena Square, ajustados para não vazar a borda branca!
            // Player vai para a esquerda de quem assiste, e Enemy para a direita.
            // Ao centralizar ambos na mesma coordenada X central da arena, garantimos alinhamento horizontal perfeito!
            float teamOffsetX = teamSide >= 0 ? enemyXOff : playerXOff;
            xPosition += teamOffsetX;

            // 8.1 Compactação para 1v1 para manter as unidades juntas no meio de cada time
            // sem vazar para o território do inimigo em cima!
            if (totalUnits == 1)
            {
                float soloOffsetX = 0.6f;
                xPosition += (teamSide >= 0 ? soloOffsetX : -soloOffsetX);
            }

            // 8.2 Centralização rigorosa em um único eixo comum se AlignHorizontalCenter estiver ativo
            Vector3 finalAnchorPos = anchorPos;
            if (alignCenter)
            {
                finalAnchorPos.x = arenaCenterX;
            }

            // 9. Formação base calculada no espaço local do anchor
            Vector3 localFormationPos = new Vector3(xPosition, 0f, zPosition);

            // 10. Transforma para posição absoluta no mundo via anchor rotation
            Vector3 worldPos = finalAnchorPos + (anchorRot * localFormationPos);

            // 11. Clampagem final absoluta na Arena (Garante que rotações ou offsets do anchor nunca vazem!)
            if (ArenaBoundsManager.Instance != null && ArenaBoundsManager.Instance.HasBounds)
            {
                worldPos = ArenaBoundsManager.Instance.ClampPosition(worldPos);
            }
            else
            {
                // Fallback físico hardcoded se o manager de arena não carregou a tempo
                const float minX = 1.0f;
                const float maxX = 16.2f;
                const float minZ = -8.2f;
                const float maxZ = 4.5f;

                worldPos.x = Mathf.Clamp(worldPos.x, minX, maxX);
                worldPos.z = Mathf.Clamp(worldPos.z, minZ, maxZ);
            }

            return worldPos;
        }
    }
}
