using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Forge.Core.Infrastructure.Modding
{
    /// <summary>
    /// Utilitários de segurança e integridade dos mods.
    /// </summary>
    public static class ModUtils
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>
        /// True se o caminho relativo, resolvido a partir da raiz do mod, continua dentro dela (bloqueia Path Traversal).
        /// </summary>
        public static bool IsSafeRelativePath(string modRoot, string relativePath)
        {
            if (string.IsNullOrEmpty(modRoot) || string.IsNullOrEmpty(relativePath) || Path.IsPathRooted(relativePath)) return false;
            string root = Path.GetFullPath(modRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, relativePath));
            return full.StartsWith(root, StringComparison.Ordinal);
        }

        /// <summary>
        /// True se os bytes começam com a assinatura PNG.
        /// </summary>
        public static bool IsValidPNG(byte[] data)
        {
            if (data == null || data.Length < PngSignature.Length) return false;
            for (int i = 0; i < PngSignature.Length; i++)
                if (data[i] != PngSignature[i]) return false;
            return true;
        }

        /// <summary>
        /// Hash SHA-256 (hex) das peças em ordem; identifica o estado de mods ativos.
        /// </summary>
        public static string CombineHashes(params string[] pieces)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", pieces)));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
