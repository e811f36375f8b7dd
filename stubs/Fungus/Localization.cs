// Working replacement of Fungus's localization (no registry serves Fungus): a table of strings
// by language code and string id, which the host fills, and the language most recently set.
using System.Collections.Generic;

namespace Fungus {
    /// <summary>
    /// The story's strings in each language, by string id.
    /// </summary>
    public static class Localization {
        public static readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>> ();

        /// <summary>
        /// The string in the active language, or null where it has none.
        /// </summary>
        public static string GetLocalizedString (string stringId) {
            Dictionary<string, string> strings;
            string text;
            if (languages.TryGetValue (SetLanguage.mostRecentLanguage, out strings) && strings.TryGetValue (stringId, out text)) {
                return text;
            }
            return null;
        }
    }

    /// <summary>
    /// Sets the active language.
    /// </summary>
    public static class SetLanguage {
        public static string mostRecentLanguage = string.Empty;
    }
}
