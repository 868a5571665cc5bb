using System;
using UnityEngine;

namespace Forge.Core.Infrastructure.Modding
{
    /// <summary>
    /// Dependência declarada no ModManifest: o mod só é ativado se este ModId também estiver ativo.
    /// </summary>
    [Serializable]
    public struct Dependency
    {
        [Tooltip("Id do mod necessário (ex: com.usuario.basemod)")]
        public string ModId;
    }
}
