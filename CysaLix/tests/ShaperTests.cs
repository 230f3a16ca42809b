/*
 * Tests ArabicShaper. It picks a presentation form for each letter from how it joins its
 * neighbours, fuses lam and alef, and drops marks. It mirrors brackets only in Arabic context and
 * can leave rich-text tags alone. It also works out visual order and direction classes. S builds
 * the expected strings from UTF-16 code units, so the expected forms can be written as numbers.
 */
using System.Collections.Generic;
using CysaLix.Core;
using Xunit;

public class ShaperTests
{
    static string S(params int[] cs) { var a = new char[cs.Length]; for (int i = 0; i < cs.Length; i++) a[i] = (char)cs[i]; return new string(a); }

    [Fact]
    public void Shape_PicksFormsByJoining()
    {
        Assert.Equal(S(0xFE91, 0xFEF4, 0xFE96), ArabicShaper.Shape("بيت"));
        Assert.Equal(S(0xFEA9, 0xFE8D, 0xFEAD), ArabicShaper.Shape("دار"));     // letters that join only backwards
        Assert.Equal(S(0xFE8F), ArabicShaper.Shape("بَ"));                       // marks are dropped
        // Input with no Arabic returns the very same string instance.
        Assert.Same("abc", ArabicShaper.Shape("abc"));
    }

    [Fact]
    public void Shape_FusesLamAlef()
    {
        Assert.Equal(S(0xFEFB), ArabicShaper.Shape("لا"));
        Assert.Equal(S(0xFEB3, 0xFEFC), ArabicShaper.Shape("سلا"));
        Assert.Equal(S(0xFEF7), ArabicShaper.Shape("لأ"));
    }

    [Fact]
    public void Shape_LeavesRichTextTags_AndMirrorsBracketsInArabic()
    {
        // With the second argument true, the tags are copied unchanged and the letters inside them
        // are shaped.
        Assert.Equal(S(0xFE8F) + "<b>" + S(0xFE8F) + "</b>", ArabicShaper.Shape("ب<b>ب</b>", true));
        Assert.Equal(")" + S(0xFE8F) + "(", ArabicShaper.Shape("(ب)"));
        // Brackets in Latin context are not mirrored.
        Assert.Equal("a (b) c " + S(0xFE8F), ArabicShaper.Shape("a (b) c ب"));
    }

    [Fact]
    public void VisualOrder_ReversesArabic_AndKeepsNumberRuns()
    {
        // Each entry is the source index shown at that visual position. The Arabic letter (3)
        // comes first, then the space (2), then "ab" in its own order (0, 1).
        Assert.Equal(new[] { 3, 2, 0, 1 }, ArabicShaper.VisualOrder(new List<char>("ab ج")));
        // The number run "12.5%" (indices 2 to 6) stays in order, while the space and the letter
        // move after it.
        Assert.Equal(new[] { 2, 3, 4, 5, 6, 1, 0 }, ArabicShaper.VisualOrder(new List<char>("ج 12.5%")));
        // Periods between Arabic letters are reversed with them, so the whole string is flipped.
        Assert.Equal(new[] { 4, 3, 2, 1, 0 }, ArabicShaper.VisualOrder(new List<char>("ج. .ب")));
        Assert.Equal(new[] { 2, 3, 4, 1, 0 }, ArabicShaper.VisualOrder(new List<char>("ج ٣٫٥")));        // Arabic decimal separator
        Assert.Equal(new[] { 2, 3, 4, 5, 1, 0 }, ArabicShaper.VisualOrder(new List<char>("ج ۱۲٫۵")));   // extended (Persian) digits
    }

    [Fact]
    public void Classify_AndTheArabicTests()
    {
        // An Arabic-Indic digit counts as left-to-right and the Arabic comma as neutral.
        Assert.Equal(Dir.L, ArabicShaper.Classify('٣'));
        Assert.Equal(Dir.N, ArabicShaper.Classify('،'));
        Assert.Equal(Dir.R, ArabicShaper.Classify('ب'));
        Assert.Equal(Dir.L, ArabicShaper.Classify('é'));
        Assert.Equal(Dir.N, ArabicShaper.Classify(' '));
        Assert.True(ArabicShaper.HasArabic("x ب"));
        Assert.False(ArabicShaper.HasArabic("abc"));
        Assert.False(ArabicShaper.HasPresentationForms("ب"));
        // A base Arabic letter is not a presentation form, but the same letter after Shape is.
        Assert.True(ArabicShaper.HasPresentationForms(ArabicShaper.Shape("ب")));
    }
}
