/*
 * Does the host's part for the plugin: creates it on a GameObject and calls its Awake as the chain
 * loader and the engine do, then does what the game does with the French slot selected, printing
 * each result.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

static class Example
{
    /// <summary>
    /// The plugin's Awake is private, so it is called through reflection, as the host would call
    /// it.
    /// </summary>
    static void Main()
    {
        // chain loader + engine
        var host = new GameObject("BepInEx_Manager");
        var plugin = host.AddComponent<CysaLix.Inscryption.Plugin>();
        typeof(CysaLix.Inscryption.Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

        // the game
        Localization.CurrentLanguage = Language.French;
        // Shows that the French slot's name in the language menu is replaced once the plugin has
        // loaded.
        Console.WriteLine("menu French slot: " + LocalizedLanguageNames.NAMES[(int)Language.French]);
        string intro = Localization.Translate("Welcome to Leshy's cabin, traveller.");
        Console.WriteLine("Translate: " + intro);
        Console.WriteLine("TranslateWithID: " + Localization.TranslateWithID("DRAW_CARDS", "Draw {0} cards"));

        var gameFont = Font.CreateDynamicFontFromOSFont("GameFont", 32);
        var label = new GameObject("Intro", typeof(RectTransform)).AddComponent<Text>();
        label.font = gameFont; label.fontSize = 30; label.horizontalOverflow = HorizontalWrapMode.Wrap;
        // At a width of 200 the label wraps the translated line. Widening it to 400 and calling
        // Rebuild wraps it again at the new width.
        label.rectTransform.sizeDelta = new Vector2(200, 60);
        label.text = intro;
        Console.WriteLine("UI.Text (" + label.font.name + ", size " + label.fontSize + "):\n" + label.text);
        label.rectTransform.sizeDelta = new Vector2(400, 60);
        label.Rebuild(CanvasUpdate.PreRender);
        Console.WriteLine("UI.Text at width 400:\n" + label.text);

        // The TextMesh needs a MeshRenderer on the same object; the font printed is the one the
        // plugin has set.
        var tm = new GameObject("Sign").AddComponent<TextMesh>();
        tm.gameObject.AddComponent<MeshRenderer>();
        tm.text = Localization.Translate("New Game");
        Console.WriteLine("TextMesh (" + tm.font.name + "): " + tm.text);

        var video = new GameObject("Footage", typeof(RectTransform));
        video.AddComponent<DiskCardGame.FootageController>();
        // A subtitle placed under a FootageController is shown larger and in bold. Its TMP font
        // gets a fallback asset, and the first entry is printed.
        var sub = new GameObject("Subtitle", typeof(RectTransform));
        sub.transform.SetParent(video.transform);
        var tmp = sub.AddComponent<TextMeshProUGUI>();
        tmp.font = TMP_FontAsset.CreateFontAsset(gameFont); tmp.fontSize = 20;
        var seq = sub.AddComponent<DiskCardGame.SequentialText>();
        seq.textMesh = tmp;
        tmp.text = intro;
        Console.WriteLine("TMP_Text (rtl " + tmp.isRightToLeftText + ", size " + tmp.fontSize + ", " + tmp.fontStyle + ", fallback "
            + tmp.font.fallbackFontAssetTable[0].name + "): " + tmp.text);

        // PixelText and SequentialText read the text back in shaped logical order, not in the
        // reversed visual order that the components hold.
        var pixel = label.gameObject.AddComponent<GBC.PixelText>();
        pixel.mainText = label;
        Console.WriteLine("PixelText.Text reads back: " + pixel.Text);
        Console.WriteLine("SequentialText.GetText reads back: " + seq.GetText());
    }
}
