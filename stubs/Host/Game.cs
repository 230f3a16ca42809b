/*
 * Stand-in for the game's own types that the plugin finds by name: its localization with the
 * language enum, the language menu's names, the font switcher, the sequential text and pixel text
 * readers and the footage controller. With no translation tables of its own, the game's text is
 * its English.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public enum Language { English, French, Italian, German }

public static class Localization
{
    public static Language CurrentLanguage { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string Translate(string englishString) { return englishString; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string TranslateWithID(string id, string englishString) { return englishString; }
}

public static class LocalizedLanguageNames
{
    public static string[] NAMES = { "English", "Français", "Italiano", "Deutsch" };
    public static string[] SET_LANGUAGE_BUTTON_TEXT = { "Restart in English", "Redémarrer en français", "Riavvia in italiano", "Neu starten auf Deutsch" };
}

// puts the font of the current language on the node's text
public class LocalizeFont : MonoBehaviour
{
    public Font languageFont;

    public virtual void ChangeFontForLanguage()
    {
        var t = GetComponent<UnityEngine.UI.Text>();
        if (t != null && languageFont != null) t.font = languageFont;
    }
}

namespace DiskCardGame
{
    public class SequentialText : MonoBehaviour
    {
        public TMPro.TMP_Text textMesh;

        public virtual string GetText() { return textMesh.text; }
    }

    public class FootageController : MonoBehaviour { }
}

namespace GBC
{
    public class PixelText : MonoBehaviour
    {
        public UnityEngine.UI.Text mainText;

        public virtual string Text { get { return mainText.text; } }
    }
}
