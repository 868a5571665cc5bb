/*
 * Checks a proposed player name and reports why it fails, through an error string passed out with
 * the result. It runs three checks in order: empty or blank names, then a 3 to 12 character ASCII
 * letter-or-digit pattern, then a scan against a fixed word set. On success the error string is
 * empty. The class keeps no state beyond the static regex and word set.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Forge.Core.Systems.Player
{
    public static class LocalProfanityFilter
    {
        private static readonly Regex ValidNameRegex = new Regex(@"^[a-zA-Z0-9]{3,12}$", RegexOptions.Compiled);
        
        // Lista básica (pode ser expandida)
        private static readonly HashSet<string> BlockedWords = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            // Sistemas e nomes reservados
            "admin", "mod", "system", "forge", "dev", "evrinex",
            // Palavrões em inglês
            "fuck", "shit", "bitch", "asshole", "cunt", "dick", "fag", "faggot", "nigger", "nigga", "slut", "whore",
            // Palavrões em português
            "porra", "caralho", "buceta", "fode", "puta", "viado", "cu", "mierda", "puto", "pendejo"
        };

        public static bool IsValidName(string name, out string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                errorMessage = "ui_ranked_register_error_empty";
                return false;
            }

            // The pattern allows only ASCII letters and digits, so spaces, underscores and
            // accented letters are rejected here before any word check runs.
            if (!ValidNameRegex.IsMatch(name))
            {
                errorMessage = "ui_ranked_register_error_invalid";
                return false;
            }

            string lowerName = name.ToLowerInvariant();
            string lettersOnly = Regex.Replace(lowerName, "[0-9]", "");
            foreach (var word in BlockedWords)
            {
                // Words of three letters or fewer must equal the whole name with its digits
                // removed, so "mod7" is blocked but "model" is not. Longer words block the name
                // wherever they appear, so "Admin99" fails because it contains "admin".
                if (word.Length <= 3 ? lettersOnly == word : lowerName.Contains(word))
                {
                    errorMessage = "ui_ranked_register_error_profanity";
                    return false;
                }
            }

            errorMessage = string.Empty;
            return true;
        }
    }
}
