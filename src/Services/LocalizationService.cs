/*
 * Switches the application's string resources between language dictionaries and reads localized
 * strings with a fallback. ApplyLanguage swaps the merged dictionary whose source path contains
 * the localization prefix. GetString and Format look up keys in application resources, going
 * through the UI dispatcher when called from another thread.
 */
using System;
using System.Linq;
using System.Windows;

namespace ObdeNix.AIBridge.Services;

public static class LocalizationService
{
    private const string LocalizationPathPrefix = "/Resources/Localization/Strings.";

    /// <summary>
    /// An existing localization dictionary is replaced at its own index, so its order among the
    /// merged dictionaries is kept. If none exists, the new one is inserted at the front.
    /// </summary>
    public static void ApplyLanguage(string languageCode)
    {
        string code = NormalizeLanguageCode(languageCode);
        var mergedDictionaries = Application.Current.Resources.MergedDictionaries;

        ResourceDictionary? currentDictionary = mergedDictionaries
            .FirstOrDefault(dictionary => dictionary.Source != null &&
                dictionary.Source.OriginalString.Contains(LocalizationPathPrefix, StringComparison.OrdinalIgnoreCase));

        ResourceDictionary localizationDictionary = new ResourceDictionary
        {
            Source = new Uri(LocalizationPathPrefix + code + ".xaml", UriKind.Relative)
        };

        if (currentDictionary == null)
        {
            mergedDictionaries.Insert(0, localizationDictionary);
        }
        else
        {
            int index = mergedDictionaries.IndexOf(currentDictionary);
            mergedDictionaries[index] = localizationDictionary;
        }
    }

    /// <summary>
    /// Returns the fallback when there is no application, when shutdown has begun, or when the
    /// resource is missing or blank. Calls made off the UI thread block on Dispatcher.Invoke.
    /// </summary>
    public static string GetString(string key, string fallback)
    {
        Application? application = Application.Current;
        if (application == null || application.Dispatcher.HasShutdownStarted || application.Dispatcher.HasShutdownFinished)
        {
            return fallback;
        }

        object? value = application.Dispatcher.CheckAccess()
            ? application.TryFindResource(key)
            : application.Dispatcher.Invoke(() => application.TryFindResource(key));

        string? text = value?.ToString();
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    /// <summary>
    /// The placeholders are filled using the current culture, in either the translated template or
    /// the fallback.
    /// </summary>
    public static string Format(string key, string fallback, params object[] args)
    {
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, GetString(key, fallback), args);
    }

    /// <summary>
    /// Matching ignores case, so "JP" gives "ja". Null or any unlisted code, such as "fr", gives
    /// "en".
    /// </summary>
    private static string NormalizeLanguageCode(string languageCode)
    {
        return languageCode?.ToLowerInvariant() switch
        {
            "vi" => "vi",
            "ja" or "jp" => "ja",
            _ => "en"
        };
    }
}
