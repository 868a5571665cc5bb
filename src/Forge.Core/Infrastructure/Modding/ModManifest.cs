/*
 * Holds a mod package's descriptive data as one serializable struct of public fields, each shown
 * with an Inspector tooltip, plus the enum for the kind of mod it declares itself to be.
 */
using System;
using UnityEngine;

namespace Forge.Core.Infrastructure.Modding
{
    /// <summary>
    /// A ModType field left unset reads as Cosmetic, the first member, whose value is zero.
    /// </summary>
    public enum ModType
    {
        Cosmetic,
        DataLogic
    }

    /// <summary>
    /// Being a struct, a manifest is copied on assignment, so changing a copy leaves the source
    /// manifest unchanged.
    /// </summary>
    [Serializable]
    public struct ModManifest
    {
        [Tooltip("Identificador único e reverso (ex: com.usuario.meumod)")]
        public string Id;
        
        [Tooltip("Nome de exibição do Mod")]
        public string Name;
        
        [Tooltip("Descrição curta do Mod")]
        public string Description;
        
        [Tooltip("Autor(es) do Mod")]
        public string Author;
        
        [Tooltip("Versão semântica do mod (ex: 1.0.0)")]
        public string Version;
        
        [Tooltip("Versão do ForgeBattle requerida para este mod rodar. Usado para avisos de compatibilidade.")]
        public string TargetGameVersion;
        
        [Tooltip("Tipo declarado do Mod. O sistema valida essa premissa.")]
        public ModType DeclaredType;
        
        [Tooltip("Lista de mods necessários para que este funcione.")]
        public Dependency[] Dependencies;
        
        [Tooltip("IDs de instâncias do jogo que esse mod altera (ex: Advisor_Estrategista). Usado pelo SDK.")]
        public string[] TargetIds;

        [Tooltip("Caminho relativo para a imagem do banner dentro do mod (ex: banner.png)")]
        public string BannerImagePath;

        [Tooltip("Checksum do pacote, gerado automaticamente no momento da exportação pelo SDK.")]
        public string PackageChecksum;
    }
}
