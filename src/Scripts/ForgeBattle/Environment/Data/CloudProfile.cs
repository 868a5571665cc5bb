/*
 * Holds tunable settings for generated clouds: layout mode and spacing, placement heights and
 * radii, billboard counts and scales, a four-tone palette with a rim color, toon lighting,
 * procedural noise, drift and bobbing animation, wrap distance and edge dithering. It contains no
 * logic. The Range attributes only bound inspector sliders and do not clamp values set from code.
 */
using UnityEngine;

namespace ForgeBattle.Environment
{
    [CreateAssetMenu(menuName = "ForgeBattle/Environment/Cloud Profile", fileName = "CloudProfile_Default")]
    public class CloudProfile : ScriptableObject
    {
        [Header("Modo de Geração")]
        [Tooltip("SeaOfCloudsGrid = Preenche todo o fundo com um chão/mar contínuo de nuvens sem buracos. RandomClusters = Grupos isolados.")]
        public CloudLayoutMode LayoutMode;

        [Tooltip("Espaçamento entre nuvens no modo Mar de Nuvens (Grid). Menor = mais denso/sem buracos.")]
        [Range(10f, 80f)] public float GridSpacing = 35f;

        [Header("Posicionamento")]
        [Tooltip("Altura base das nuvens no eixo Y mundial. Pode ser negativo para descer as nuvens abaixo do chão.")]
        [Range(-100f, 100f)] public float CloudBaseHeight = 15f;
        [Tooltip("Variação aleatória de altura dentro de cada cluster.")]
        public float CloudHeightVariation = 3f;
        [Tooltip("Número de clusters gerados (usado apenas no modo RandomClusters).")]
        public int NumberOfClusters = 12;
        [Tooltip("Raio total da área onde nuvens são geradas.")]
        public float SpawnAreaRadius = 80f;
        [Tooltip("Raio de cada cluster individualmente.")]
        public float ClusterRadius = 12f;

        [Tooltip("Billboards por cluster (cada billboard = uma 'bolha' de nuvem).")]
        [Range(3, 12)] public int BillboardsPerCluster = 6;

        [Header("Escala")]
        [Tooltip("Escala mínima de uma billboard individual.")]
        public float ScaleMin = 8f;
        [Tooltip("Escala máxima de uma billboard individual.")]
        public float ScaleMax = 18f;

        [Header("Cores")]
        [ColorUsage(false, true)] public Color ColorLight = new Color(1f, 0.88f, 0.35f, 1f);
        [ColorUsage(false, true)] public Color ColorMid = new Color(0.98f, 0.48f, 0.20f, 1f);
        [ColorUsage(false, true)] public Color ColorShadow = new Color(0.88f, 0.30f, 0.55f, 1f);
        [ColorUsage(false, true)] public Color ColorDeepShadow = new Color(0.42f, 0.18f, 0.48f, 1f);
        [ColorUsage(false, true)] public Color RimLightColor = new Color(1f, 0.78f, 0.25f, 1f);

        [Header("Iluminação")]
        [Range(2, 8)]
        [Tooltip("Bandas de toon shading. 2 = muito pixel art, 8 = quase suave.")]
        public int PosterizeSteps = 5;
        [Range(0f, 2f)] public float RimStrength = 0.9f;
        [Range(0.5f, 5f)] public float RimPower = 1.8f;
        [Range(0f, 1f)] public float AmbientStrength = 0.35f;
        [Range(0f, 1f)]
        [Tooltip("Quão escura fica a base das nuvens (auto-shadowing fake).")]
        public float ShadowStrength = 0.5f;

        [Header("Ruído Procedural")]
        [Range(1f, 8f)] public float NoiseScale = 3.5f;
        [Range(1, 6)] public int NoiseOctaves = 5;
        [Range(1f, 20f)] public float DetailNoiseScale = 9f;
        [Range(0f, 1f)] public float DetailStrength = 0.28f;
        [Range(0f, 1f)]
        [Tooltip("Quanto da tela é coberta por nuvem (shape coverage).")]
        public float CloudCoverage = 0.55f;
        [Range(0.1f, 5f)] public float AlphaContrast = 2.2f;
        [Range(0.1f, 1f)] public float AlphaEdge = 0.72f;

        [Header("Animação")]
        public Vector2 ScrollSpeed = new Vector2(0.015f, 0.006f);
        /// <summary>
        /// The default is not unit length (about 1.02), and nothing here normalizes it.
        /// </summary>
        public Vector3 DriftDirection = new Vector3(1f, 0f, 0.2f);
        [Range(0f, 2f)] public float DriftSpeed = 0.4f;
        [Range(0f, 0.5f)] public float BobAmount = 0.12f;
        [Range(0f, 2f)] public float BobSpeed = 0.45f;

        [Tooltip("Distância a partir da qual a nuvem é respawnada no lado oposto (wrap).")]
        public float BoundaryDistance = 130f;

        [Header("Dithering de Borda")]
        [Range(0f, 1f)]
        [Tooltip("0 = borda totalmente suave, 1 = borda totalmente dithered.")]
        public float DitherStrength = 0.25f;

        [Range(1f, 8f)]
        [Tooltip("Tamanho do pixel do dithering. Maior = mais pixel art.")]
        public float PixelSize = 2f;
    }
}
