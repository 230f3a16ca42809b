using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ArabicPatcher;
using Xunit;

public class DecoderTests
{
    static readonly byte[] Magic = { 0xD6, 0xC3, 0xC4, 0 };

    // one window: indicator, segment, then the delta encoding with its three sections
    static byte[] Window(int ind, int[] seg, int tlen, byte[] data, byte[] inst, byte[] addr, uint? adler = null)
    {
        var enc = new List<byte> { (byte)tlen, 0, (byte)data.Length, (byte)inst.Length, (byte)addr.Length };
        if (adler != null) enc.AddRange(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler.Value });
        enc.AddRange(data); enc.AddRange(inst); enc.AddRange(addr);
        var w = new List<byte> { (byte)ind };
        if (seg != null) { w.Add((byte)seg[0]); w.Add((byte)seg[1]); }
        w.Add((byte)enc.Count); w.AddRange(enc);
        return w.ToArray();
    }

    static string Decode(string source, params byte[][] parts)
    {
        var ms = new MemoryStream();
        foreach (var p in parts) ms.Write(p, 0, p.Length);
        ms.Position = 0;
        string dir = Path.Combine(Path.GetTempPath(), "vcdiff-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllText(Path.Combine(dir, "src"), source);
            VcdiffDecoder.Apply(Path.Combine(dir, "src"), ms, Path.Combine(dir, "dst"), 0, null);
            return File.ReadAllText(Path.Combine(dir, "dst"));
        }
        finally { Directory.Delete(dir, true); }
    }

    // COPY size 4 in mode m is code 20 + 16m; code 0 is RUN with its size in the instructions
    static readonly byte[] SourceWindow = Window(0x01, new[] { 4, 0 }, 20, new[] { (byte)'X' },
        new byte[] { 20, 36, 0, 4, 68, 116 }, new byte[] { 0, 4, 0, 0 });

    [Fact]
    public void Decodes_SourceAndTargetWindows_WithTheAddressCaches()
    {
        // self, here, run, near[1], same[0]; then a window copying from the target written so far
        uint adler = 0x0DD80315;
        var target = Window(0x06, new[] { 4, 16 }, 8, new byte[0], new byte[] { 20, 36 }, new byte[] { 0, 4 }, adler);
        Assert.Equal("abcdabcdXXXXabcdabcdabcdabcd", Decode("abcd", Magic, new byte[] { 0 }, SourceWindow, target));
        // xdelta3's application header is skipped
        Assert.Equal("abcdabcdXXXXabcdabcd", Decode("abcd", Magic, new byte[] { 4, 2, (byte)'h', (byte)'i' }, SourceWindow));
    }

    [Fact]
    public void Fails_OnWhatItCannotDecode()
    {
        Assert.Throws<InvalidDataException>(() => Decode("abcd", new byte[] { 0xD6, 0xC3, 0xC4, 1, 0 }, SourceWindow));
        Assert.Throws<InvalidDataException>(() => Decode("abcd", Magic, new byte[] { 1, 0 }, SourceWindow));
        Assert.Throws<InvalidDataException>(() => Decode("abcd", Magic, new byte[] { 2 }, SourceWindow));
        var cut = new byte[SourceWindow.Length - 2];
        Array.Copy(SourceWindow, cut, cut.Length);
        Assert.Throws<EndOfStreamException>(() => Decode("abcd", Magic, new byte[] { 0 }, cut));
        // an ADD of two bytes with one byte of data, and a window whose checksum is wrong
        Assert.Throws<InvalidDataException>(() => Decode("abcd", Magic, new byte[] { 0 }, Window(0, null, 2, new[] { (byte)'a' }, new byte[] { 3 }, new byte[0])));
        Assert.Throws<InvalidDataException>(() => Decode("abcd", Magic, new byte[] { 0 }, Window(0x05, new[] { 4, 0 }, 4, new byte[0], new byte[] { 20 }, new byte[] { 0 }, 1)));
        // a source segment past the end of the source file
        Assert.Throws<InvalidDataException>(() => Decode("ab", Magic, new byte[] { 0 }, SourceWindow));
    }
}
