using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CysaLix.Core;
using CysaLix.Inscryption;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    // Harmony patches are global: the plugin is loaded once, as the chain loader and the engine do
    static readonly Font GameFont = Font.CreateDynamicFontFromOSFont("GameFont", 32);
    /// <summary>
    /// Lazy makes sure Awake runs only once for all instances of this class. Running it again would
    /// install the patches a second time.
    /// </summary>
    static readonly Lazy<Plugin> Loaded = new Lazy<Plugin>(() =>
    {
        var p = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(p, null);
        return p;
    });

    /// <summary>
    /// Every test starts from French, because one of the tests switches to German.
    /// </summary>
    public PluginTests() { var _ = Loaded.Value; Localization.CurrentLanguage = Language.French; }

    /// <summary>
    /// Reverses the UTF-16 characters. This is the order a shaped Arabic run should be stored in
    /// once the components hold visual order.
    /// </summary>
    static string Rev(string s) { var a = s.ToCharArray(); Array.Reverse(a); return new string(a); }
    /// <summary>
    /// Prep is a private static method, so it is called through reflection.
    /// </summary>
    static string Prep(string s) { return (string)typeof(Plugin).GetMethod("Prep", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { s }); }
    static Text UiText(int size, float width)
    {
        var t = new GameObject("Label", typeof(RectTransform)).AddComponent<Text>();
        t.font = GameFont; t.fontSize = size; t.horizontalOverflow = HorizontalWrapMode.Wrap;
        t.rectTransform.sizeDelta = new Vector2(width, 50);
        return t;
    }

    [Fact]
    public void Load_PatchesTheGameAndNamesArabicInTheFrenchSlot()
    {
        Assert.Equal(ArabicShaper.Shape("العربية"), LocalizedLanguageNames.NAMES[(int)Language.French]);
        Assert.Equal(ArabicShaper.Shape("إعادة التشغيل بالعربية"), LocalizedLanguageNames.SET_LANGUAGE_BUTTON_TEXT[1]);
        Assert.Equal("English", LocalizedLanguageNames.NAMES[0]);
    }

    [Fact]
    public void TranslateByText_OverridesThenTableThenEnglish()
    {
        Assert.Equal(ArabicShaper.Shape("الخيارات"), Localization.Translate("Options"));
        Assert.Equal(ArabicShaper.Shape("لعبة جديدة"), Localization.Translate("New Game"));
        // Doubled spaces and a different case still find the same row.
        Assert.Equal(ArabicShaper.Shape("لعبة جديدة"), Localization.Translate("NEW  GAME"));   // normalised; the first row wins
        Assert.Equal(ArabicShaper.Shape("متابعة"), Localization.Translate("Continue"));
        // The lowercase "continue" is not matched and comes back unchanged.
        Assert.Equal("continue", Localization.Translate("continue"));
        // Text with no translation comes back in English, with <br> turned into a newline.
        Assert.Equal("Not in\nthe table", Localization.Translate("Not in<br>the table"));
        string shaped = ArabicShaper.Shape("مرحبا");
        // Text that is already shaped comes back unchanged.
        Assert.Equal(shaped, Localization.Translate(shaped));
        Localization.CurrentLanguage = Language.German;
        Assert.Equal("New Game", Localization.Translate("New Game"));
    }

    [Fact]
    public void TranslateById_ArabicThenTableEnglishThenTheGame()
    {
        Assert.Equal(ArabicShaper.Shape("لعبة جديدة"), Localization.TranslateWithID("NEW_GAME", "x"));
        Assert.Equal(ArabicShaper.Shape("الخيارات"), Localization.TranslateWithID("OPTIONS", "x"));
        Assert.Equal("Are you sure you want to quit?", Localization.TranslateWithID("QUIT_CONFIRM", "x"));
        Assert.Equal("game text", Localization.TranslateWithID("NO_SUCH_ID", "game text"));
        Assert.Equal("اسحب [c:bR]{0}[c:] بطاقات".Length, Localization.TranslateWithID("DRAW_CARDS", "x").Length);
        // The translation keeps the colour codes and the {0} placeholder, and its length equals
        // that of the unshaped Arabic string.
        Assert.Contains("[c:bR]{0}[c:]", Localization.TranslateWithID("DRAW_CARDS", "x"));
    }

    [Fact]
    public void Prep_KeepsCodesAndShapesInsideLeshy()
    {
        Assert.Equal("Latin only [x]", Prep("Latin only [x]"));
        string got = Prep("قال [leshy:مرحبا] {0} <i>");
        // Arabic is shaped both outside and inside the leshy tag, while the tag, the placeholder
        // and the <i> tag stay as they were.
        Assert.Equal(ArabicShaper.Shape("قال") + " [leshy:" + ArabicShaper.Shape("مرحبا") + "] {0} <i>", got);
    }

    [Fact]
    public void UiText_ShowsArabicRightToLeft_InTheArabicFont()
    {
        var t = UiText(30, 0);
        t.text = "مرحبا Leshy 42 <b>بك</b>";
        Assert.Equal("Tahoma", t.font.name);
        Assert.Equal(29, t.fontSize);                       // 37 line at 30 of 32, over 1.2
        Assert.Equal(HorizontalWrapMode.Overflow, t.horizontalOverflow);
        // The two Arabic runs swap places and each is reversed. The Latin and number run stays in
        // reading order, and the <b> tags still wrap their run.
        Assert.Equal("<b>" + Rev(ArabicShaper.Shape("بك")) + "</b> Leshy 42 " + Rev(ArabicShaper.Shape("مرحبا")), t.text);

        // After the game sets its own font again, the Arabic font stays. Size 30 is again turned
        // into 29, but size 24 is kept as given.
        t.font = GameFont;                                   // the game puts its font back
        Assert.Equal("Tahoma", t.font.name);
        t.fontSize = 30;
        Assert.Equal(29, t.fontSize);
        t.fontSize = 24;
        Assert.Equal(24, t.fontSize);
        t.text = "مرحبا ۱۲٫۵";                                // a Persian number keeps its order
        // The Persian number keeps its internal order and moves before the reversed Arabic word.
        Assert.Equal("۱۲٫۵ " + Rev(ArabicShaper.Shape("مرحبا")), t.text);
    }

    [Fact]
    public void UiText_SizesFromTheOldLineHeight_OrBestFit_OrAScale()
    {
        var fit = UiText(30, 0);
        fit.resizeTextForBestFit = true; fit.resizeTextMaxSize = 20;
        fit.text = "مرحبا";
        // Best fit is switched off, and the size is taken from resizeTextMaxSize: 20 becomes 19.
        Assert.False(fit.resizeTextForBestFit);
        Assert.Equal(19, fit.fontSize);
        var noFont = UiText(40, 0);
        noFont.font = null;
        noFont.text = "مرحبا";
        // A label with no font still gets a new size: 40 becomes 26.
        Assert.Equal(26, noFont.fontSize);
    }

    [Fact]
    public void UiText_WrapsAtTheNodeWidth_AndRewrapsWhenItChanges()
    {
        var t = UiText(20, 100);                              // 10 chars a line at size 20
        t.text = "واحد اثنان ثلاثة";
        string[] rows = t.text.Split('\n');
        Assert.Equal(2, rows.Length);
        // At 10 characters a line, the first row holds the first two words, shaped and reversed.
        Assert.Equal(Rev(ArabicShaper.Shape("واحد اثنان")), rows[0]);
        t.rectTransform.sizeDelta = new Vector2(400, 50);
        // After the width changes, Rebuild wraps the text again, and the three words now fit on
        // one row.
        t.Rebuild(CanvasUpdate.PreRender);
        Assert.Equal(Rev(ArabicShaper.Shape("واحد اثنان ثلاثة")), t.text);
        var pixel = t.gameObject.AddComponent<GBC.PixelText>();
        pixel.mainText = t;
        // PixelText gives back the shaped text in logical order, with neither the reversal nor the
        // line breaks.
        Assert.Equal(ArabicShaper.Shape("واحد اثنان ثلاثة"), pixel.Text);
    }

    [Fact]
    public void TextMesh_ShapedVisualOrder_ArabicFontAndMaterial()
    {
        var tm = new GameObject("Sign").AddComponent<TextMesh>();
        var mr = tm.gameObject.AddComponent<MeshRenderer>();
        tm.text = "خروج";
        Assert.Equal(Rev(ArabicShaper.Shape("خروج")), tm.text);
        Assert.Equal("Tahoma", tm.font.name);
        // The renderer's shared material is switched to the Arabic font's material, so the text is
        // drawn with that font.
        Assert.Same(tm.font.material, mr.sharedMaterial);
        tm.font = GameFont;
        Assert.Equal("Tahoma", tm.font.name);
        tm.text = tm.text;                                    // our own output is not reversed twice
        Assert.Equal(Rev(ArabicShaper.Shape("خروج")), tm.text);
    }

    [Fact]
    public void Tmp_FlipsLtrRuns_SetsRtl_AutoSizesAndFallsBack()
    {
        var tmp = new GameObject("Hint", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        tmp.font = TMP_FontAsset.CreateFontAsset(GameFont); tmp.fontSize = 36; tmp.characterSpacing = 2;
        tmp.text = "اضغط Enter الآن";
        Assert.True(tmp.isRightToLeftText);
        // isRightToLeftText is set, and TextMeshPro then reverses the whole line. The Latin run is
        // therefore stored reversed, while the Arabic runs keep their logical order.
        Assert.Equal(ArabicShaper.Shape("اضغط") + " retnE " + ArabicShaper.Shape("الآن"), tmp.text);
        // Character spacing is set to zero, auto sizing is turned on with a minimum of 18, and the
        // Arabic font's SDF asset is added as the only fallback.
        Assert.Equal(0f, tmp.characterSpacing);
        Assert.True(tmp.enableAutoSizing);
        Assert.Equal(18f, tmp.fontSizeMin);
        Assert.Equal("Tahoma SDF", tmp.font.fallbackFontAssetTable.Single().name);
        var seq = tmp.gameObject.AddComponent<DiskCardGame.SequentialText>();
        seq.textMesh = tmp;
        // SequentialText reads the Latin run back in its normal order.
        Assert.Equal(ArabicShaper.Shape("اضغط") + " Enter " + ArabicShaper.Shape("الآن"), seq.GetText());
        tmp.SetText("Press Enter");
        // Text with no Arabic clears the right-to-left flag and is kept as given.
        Assert.False(tmp.isRightToLeftText);
        Assert.Equal("Press Enter", tmp.text);
    }

    [Fact]
    public void Tmp_UnderTheFootageController_IsALargerBoldSubtitle()
    {
        var video = new GameObject("Footage", typeof(RectTransform));
        video.AddComponent<DiskCardGame.FootageController>();
        var sub = new GameObject("Subtitle", typeof(RectTransform));
        sub.transform.SetParent(video.transform);
        var tmp = sub.AddComponent<TextMeshProUGUI>();
        tmp.font = TMP_FontAsset.CreateFontAsset(GameFont); tmp.fontSize = 20;
        tmp.text = ArabicShaper.Shape("مرحبا");
        // A subtitle under a FootageController goes from size 20 to 32, in bold and with word
        // wrapping.
        Assert.Equal(32f, tmp.fontSize);
        Assert.True((tmp.fontStyle & FontStyles.Bold) != 0);
        Assert.True(tmp.enableWordWrapping);
    }

    [Fact]
    public void FontFace_OfTheArabicFont_LoadsFromTheSystemFile()
    {
        string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts), file = Path.Combine(fonts, "tahoma.ttf");
        bool hadDir = Directory.Exists(fonts), hadFile = File.Exists(file);
        try
        {
            Directory.CreateDirectory(fonts);
            // A placeholder tahoma.ttf is written only if none exists, and the finally block
            // removes only what this test created.
            if (!hadFile) File.WriteAllText(file, "stand-in font file");
            var t = UiText(30, 0);
            t.text = "مرحبا";
            Assert.Equal(UnityEngine.TextCore.LowLevel.FontEngineError.Success, UnityEngine.TextCore.LowLevel.FontEngine.LoadFontFace(t.font));
            Assert.Equal(UnityEngine.TextCore.LowLevel.FontEngineError.Success, UnityEngine.TextCore.LowLevel.FontEngine.LoadFontFace(t.font, 40));
            // The face of the Arabic font loads from the system fonts file, with or without a
            // point size; the game's font fails to load.
            Assert.NotEqual(UnityEngine.TextCore.LowLevel.FontEngineError.Success, UnityEngine.TextCore.LowLevel.FontEngine.LoadFontFace(GameFont));
        }
        finally
        {
            if (!hadFile) File.Delete(file);
            if (!hadDir) Directory.Delete(fonts);
        }
    }

    [Fact]
    public void LocalizeFont_KeepsTheArabicFontOnArabicText()
    {
        var t = UiText(30, 0);
        var lf = t.gameObject.AddComponent<LocalizeFont>();
        lf.languageFont = GameFont;
        lf.ChangeFontForLanguage();
        // While the text has no Arabic, LocalizeFont applies its language font. Once the text is
        // Arabic, the Arabic font stays.
        Assert.Equal("GameFont", t.font.name);
        t.text = "مرحبا";
        lf.ChangeFontForLanguage();
        Assert.Equal("Tahoma", t.font.name);
    }
}
