using System.IO;
using System.Reflection;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Solvalia.Valheim;

// All our own text, every supported language: translations embedded in the assembly, registered with Jotunn's localization.
internal static class CyronorLocalization
{
    internal static readonly string[] Languages =
    {
        "English", "French", "German", "Italian", "Spanish", "Japanese", "Korean", "Russian", "Chinese_Trad", "Polish",
    };

    private const string ResourcePrefix = "Solvalia.Translations.";

    internal static void Register(BepInEx.Logging.ManualLogSource logger)
    {
        var localization = LocalizationManager.Instance.GetLocalization();
        var assembly = typeof(CyronorLocalization).Assembly;
        foreach (var language in Languages)
        {
            // For example, Solvalia.Translations.German.json.
            using var stream = assembly.GetManifestResourceStream(ResourcePrefix + language + ".json");
            // A missing language is logged and skipped, and the other languages still register.
            if (stream == null)
            {
                logger.LogWarning("Embedded " + language + " translation is missing.");
                continue;
            }

            using var reader = new StreamReader(stream, Encoding.UTF8);
            localization.AddJsonFile(language, reader.ReadToEnd());
        }
    }

    /// <summary>
    /// Empty until the game's localization exists.
    /// </summary>
    internal static string Language => Localization.instance == null ? string.Empty : Localization.instance.GetSelectedLanguage();

    // Resolves a $key through the current language, and falls back to the token itself when nothing is loaded.
    internal static string L(string text) => Localization.instance == null ? text : Localization.instance.Localize(text);

    /// <summary>
    /// The token is translated first and then filled. A translation with more placeholders than
    /// args makes string.Format throw.
    /// </summary>
    internal static string Format(string token, params object[] args) => string.Format(L(token), args);
}
