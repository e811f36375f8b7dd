using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Codes of the localization table for each system language the game is played in.
/// </summary>
public static class UnityLocalization {
    public static readonly Dictionary<SystemLanguage, string> UnityLanguageCodes = new Dictionary<SystemLanguage, string> {
        {SystemLanguage.English, "en"},
        {SystemLanguage.Chinese, "zh"}
    };
}
