/*
 * Creates a starter mod folder for a cosmetic advisor portrait. GenerateAdvisorTemplate runs the
 * mod name and the author through Slug to get the folder name and mod id. It then builds a
 * ModManifest that targets the advisor asset's name and writes manifest.json plus a placeholder
 * PNG under Sprites/Tamers. An existing folder is left untouched, and exceptions while writing are
 * logged and reported as false.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Forge.Core.Data;

namespace Forge.Core.Infrastructure.Modding
{
    /// <summary>
    /// Gera a pasta de um mod novo (manifest.json + sprite modelo) em persistentDataPath/Mods,
    /// onde o LocalFolderModProvider o encontra.
    /// </summary>
    public static class ModTemplateGenerator
    {
        // PNG 1x1 transparente: o criador substitui pelo seu próprio sprite.
        private static readonly byte[] PlaceholderPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        /// <summary>
        /// Cria o template de um mod cosmético que troca o retrato do tamer. Retorna false se a pasta já existir.
        /// </summary>
        public static bool GenerateAdvisorTemplate(AdvisorSO advisor, string modName, string author)
        {
            // A missing advisor or a blank mod name returns false before anything touches the
            // disk. The author may be empty or null.
            if (advisor == null || string.IsNullOrWhiteSpace(modName)) return false;

            // The folder under Mods is named by the mod slug alone, so two authors using the same
            // mod name collide and the second call returns false.
            string slug = Slug(modName);
            // Example: author "Team X" and name "Café Mod" give com.team_x.caf_mod, because "é "
            // is one run outside a-z and 0-9 and becomes a single underscore. A null author gives
            // com.mod.caf_mod.
            string modId = $"com.{Slug(author)}.{slug}";
            string modDir = Path.Combine(Application.persistentDataPath, "Mods", slug);

            try
            {
                if (Directory.Exists(modDir))
                {
                    Debug.LogWarning($"[ModTemplateGenerator] A pasta '{modDir}' já existe. Escolha outro nome.");
                    return false;
                }

                // TargetIds and the PNG file name both use the advisor asset's name, so the
                // manifest target and the sprite file match.
                var manifest = new ModManifest
                {
                    Id = modId,
                    Name = modName,
                    Description = $"Retrato personalizado para {advisor.name}.",
                    Author = author,
                    Version = "1.0.0",
                    TargetGameVersion = Application.version,
                    DeclaredType = ModType.Cosmetic,
                    Dependencies = new Dependency[0],
                    TargetIds = new[] { advisor.name },
                    BannerImagePath = "",
                    PackageChecksum = ""
                };

                // CreateDirectory also creates modDir and the Sprites folder along the way.
                string spriteDir = Path.Combine(modDir, "Sprites", "Tamers");
                Directory.CreateDirectory(spriteDir);
                // JsonUtility with prettyPrint true writes indented JSON.
                File.WriteAllText(Path.Combine(modDir, "manifest.json"), JsonUtility.ToJson(manifest, true));
                File.WriteAllBytes(Path.Combine(spriteDir, advisor.name + ".png"), PlaceholderPng);

                Debug.Log($"<color=cyan>[ModTemplateGenerator]</color> Template '{modId}' criado em {modDir}");
                return true;
            }
            catch (Exception e)
            {
                // Failures while creating the folders or writing either file are logged here and
                // reported as false.
                Debug.LogError($"[ModTemplateGenerator] Falha ao gerar template: {e.Message}");
                return false;
            }
        }

        private static string Slug(string text)
        {
            // Lowercases the text, collapses each run of characters outside a-z and 0-9 into one
            // underscore, then trims underscores from both ends: "My Cool Mod!" becomes
            // my_cool_mod.
            string s = Regex.Replace((text ?? "").ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
            // Null text, or text with no letters or digits, falls back to mod.
            return string.IsNullOrEmpty(s) ? "mod" : s;
        }
    }
}
