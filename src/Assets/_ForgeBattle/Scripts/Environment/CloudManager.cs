using UnityEngine;

namespace ForgeBattle.Environment
{
    /// <summary>
    /// Orquestrador global das nuvens volumétricas 3D do jogo.
    /// Controla o perfil ativo, spawn de clusters, drift e binda propriedades na SRP.
    /// </summary>
    [RequireComponent(typeof(CloudClusterSpawner))]
    [AddComponentMenu("ForgeBattle/Environment/Cloud Manager")]
    [ExecuteAlways]
    public class CloudManager : MonoBehaviour
    {
        [Header("Configuração")]
        [Tooltip("Perfil ativo de nuvens. Pode ser trocado em runtime.")]
        public CloudProfile ActiveProfile;

        private CloudClusterSpawner _spawner;
        private CloudProfile _lastProfile;

        /// <summary>
        /// With ExecuteAlways this also runs in the editor, so clouds are spawned outside play mode
        /// too.
        /// </summary>
        private void OnEnable()
        {
            _spawner = GetComponent<CloudClusterSpawner>();
            if (ActiveProfile != null)
            {
                ApplyProfileToShader(ActiveProfile);
                _spawner.Spawn(ActiveProfile);
                _lastProfile = ActiveProfile;
            }
        }

        private void Update()
        {
            // This is a reference comparison. Swapping the profile asset triggers an update, but
            // editing fields of the same asset does not. Only the editor preview branch below
            // reapplies those edits.
            if (ActiveProfile != _lastProfile && ActiveProfile != null)
            {
                ApplyProfileToShader(ActiveProfile);
                // If no profile existed at OnEnable, nothing was spawned yet, so the first
                // assignment spawns instead of updating.
                if (_lastProfile == null) _spawner.Spawn(ActiveProfile);
                else _spawner.UpdateActiveClouds(ActiveProfile);
                _lastProfile = ActiveProfile;
            }
            else if (Application.isEditor && !Application.isPlaying && ActiveProfile != null)
            {
                // Atualiza preview em tempo real no editor
                ApplyProfileToShader(ActiveProfile);
            }
        }

        /// <summary>
        /// Jogua todas as propriedades do perfil para propriedades Globais na SRP do Unity,
        /// instantaneamente refletindo no shader de todas as nuvens sem necessidade de blocos cbuffer.
        /// </summary>
        private void ApplyProfileToShader(CloudProfile p)
        {
            // These names must match the global property names the cloud shader reads. Otherwise
            // the value is silently ignored.
            Shader.SetGlobalColor("_CloudColorLight", p.ColorLight);
            Shader.SetGlobalColor("_CloudColorMid", p.ColorMid);
            Shader.SetGlobalColor("_CloudColorShadow", p.ColorShadow);
            Shader.SetGlobalColor("_CloudColorDeepShadow", p.ColorDeepShadow);
            Shader.SetGlobalColor("_CloudRimColor", p.RimLightColor);

            Shader.SetGlobalInt("_CloudPosterizeSteps", p.PosterizeSteps);
            Shader.SetGlobalFloat("_CloudRimStrength", p.RimStrength);
            Shader.SetGlobalFloat("_CloudRimPower", p.RimPower);
            Shader.SetGlobalFloat("_CloudAmbientStrength", p.AmbientStrength);
            Shader.SetGlobalFloat("_CloudShadowStrength", p.ShadowStrength);

            Shader.SetGlobalFloat("_CloudNoiseScale", p.NoiseScale);
            Shader.SetGlobalInt("_CloudNoiseOctaves", p.NoiseOctaves);
            Shader.SetGlobalFloat("_CloudDetailNoiseScale", p.DetailNoiseScale);
            Shader.SetGlobalFloat("_CloudDetailStrength", p.DetailStrength);

            Shader.SetGlobalFloat("_CloudCoverage", p.CloudCoverage);
            Shader.SetGlobalFloat("_CloudAlphaContrast", p.AlphaContrast);
            Shader.SetGlobalFloat("_CloudAlphaEdge", p.AlphaEdge);

            Shader.SetGlobalVector("_CloudScrollSpeed", p.ScrollSpeed);

            Shader.SetGlobalFloat("_CloudDitherStrength", p.DitherStrength);
            Shader.SetGlobalFloat("_CloudPixelSize", p.PixelSize);
        }

        /// <summary>
        /// Recarrega os aglomerados (útil via context menu no Inspector).
        /// </summary>
        [ContextMenu("Respawn Clouds")]
        public void RespawnClouds()
        {
            // _spawner is only set in OnEnable.
            if (_spawner != null && ActiveProfile != null)
            {
                _spawner.Spawn(ActiveProfile);
            }
        }

        /// <summary>
        /// Troca o perfil ativo via código (API pública para outros sistemas da engine).
        /// </summary>
        public void SetProfile(CloudProfile newProfile)
        {
            // _lastProfile is not updated here, so the next Update sees a change and applies the
            // profile again. If _lastProfile was null, that Update spawns.
            ActiveProfile = newProfile;
            ApplyProfileToShader(newProfile);
            _spawner.UpdateActiveClouds(newProfile);
        }
    }
}
