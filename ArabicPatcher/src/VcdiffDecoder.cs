/*
 * Decodes a VCDIFF delta (RFC 3284) against a source file into a new file, as xdelta3 writes it
 * with no secondary compression: the default code table, the near/same address cache, windows
 * whose source segment lies in the source file (VCD_SOURCE) or in the target written so far
 * (VCD_TARGET), xdelta3's application header and its Adler-32 window checksum. Anything it cannot
 * decode throws rather than writing a wrong file.
 */
using System;
using System.IO;

namespace ArabicPatcher
{
    public static class VcdiffDecoder
    {
        const int NOOP = 0, ADD = 1, RUN = 2, COPY = 3;
        const int NearSize = 4, SameSize = 3;

        // جدول التعليمات الافتراضي: النوع والحجم والنمط لكل من التعليمتين
        static readonly byte[] Type1 = new byte[256], Size1 = new byte[256], Mode1 = new byte[256],
                               Type2 = new byte[256], Size2 = new byte[256], Mode2 = new byte[256];

        static VcdiffDecoder()
        {
            int i = 0;
            Type1[i++] = RUN;                                   // 0: RUN 0
            for (int s = 0; s <= 17; s++) { Type1[i] = ADD; Size1[i++] = (byte)s; }       // 1..18
            for (int m = 0; m <= 8; m++)                                                   // 19..162
            {
                Type1[i] = COPY; Mode1[i++] = (byte)m;
                for (int s = 4; s <= 18; s++) { Type1[i] = COPY; Size1[i] = (byte)s; Mode1[i++] = (byte)m; }
            }
            for (int m = 0; m <= 5; m++)                                                   // 163..234
                for (int a = 1; a <= 4; a++)
                    for (int c = 4; c <= 6; c++)
                    { Type1[i] = ADD; Size1[i] = (byte)a; Type2[i] = COPY; Size2[i] = (byte)c; Mode2[i++] = (byte)m; }
            for (int m = 6; m <= 8; m++)                                                   // 235..246
                for (int a = 1; a <= 4; a++)
                { Type1[i] = ADD; Size1[i] = (byte)a; Type2[i] = COPY; Size2[i] = 4; Mode2[i++] = (byte)m; }
            for (int m = 0; m <= 8; m++)                                                   // 247..255
            { Type1[i] = COPY; Size1[i] = 4; Mode1[i] = (byte)m; Type2[i] = ADD; Size2[i++] = 1; }
        }

        public static void Apply(string source, Stream delta, string dest, long size, Action<long, long> progress)
        {
            if (ReadByte(delta) != 0xD6 || ReadByte(delta) != 0xC3 || ReadByte(delta) != 0xC4 || ReadByte(delta) != 0)
                throw new InvalidDataException("VCDIFF: bad magic");
            int hdr = ReadByte(delta);
            if ((hdr & 0x01) != 0) throw new InvalidDataException("VCDIFF: secondary compression is not supported");
            if ((hdr & 0x02) != 0) throw new InvalidDataException("VCDIFF: custom code tables are not supported");
            if ((hdr & 0x04) != 0) Read(delta, ReadInt(delta));   // xdelta3 application header

            using (var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16))
            using (var outp = new FileStream(dest, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 16))
            {
                long written = 0;
                int win;
                while ((win = delta.ReadByte()) >= 0)
                {
                    if ((win & ~0x07) != 0) throw new InvalidDataException("VCDIFF: bad window indicator");
                    byte[] seg = new byte[0];
                    if ((win & 0x03) == 0x03) throw new InvalidDataException("VCDIFF: window has both source and target segments");
                    if ((win & 0x03) != 0)
                    {
                        long segLen = ReadInt(delta), segPos = ReadInt(delta);
                        Stream from = (win & 0x01) != 0 ? (Stream)src : outp;
                        long limit = (win & 0x01) != 0 ? src.Length : written;
                        if (segPos + segLen > limit) throw new InvalidDataException("VCDIFF: source segment out of range");
                        seg = new byte[segLen];
                        from.Position = segPos;
                        ReadFull(from, seg, 0, seg.Length);
                        outp.Position = written;
                    }
                    ReadInt(delta);                            // length of the delta encoding
                    long tlen = ReadInt(delta);
                    if (ReadByte(delta) != 0) throw new InvalidDataException("VCDIFF: compressed sections are not supported");
                    long dataLen = ReadInt(delta), instLen = ReadInt(delta), addrLen = ReadInt(delta);
                    uint sum = 0;
                    if ((win & 0x04) != 0)
                        for (int k = 0; k < 4; k++) sum = (sum << 8) | (uint)ReadByte(delta);
                    byte[] data = Read(delta, dataLen), inst = Read(delta, instLen), addr = Read(delta, addrLen);

                    byte[] target = DecodeWindow(seg, tlen, data, inst, addr);
                    if ((win & 0x04) != 0 && Adler32(target) != sum) throw new InvalidDataException("VCDIFF: window checksum mismatch");
                    outp.Write(target, 0, target.Length);
                    written += target.Length;
                    if (progress != null) progress(written, size);
                }
            }
        }

        static byte[] DecodeWindow(byte[] seg, long tlen, byte[] data, byte[] inst, byte[] addr)
        {
            if (tlen > int.MaxValue) throw new InvalidDataException("VCDIFF: window too large");
            var t = new byte[tlen];
            int tp = 0, dp = 0, ip = 0, ap = 0;
            var near = new long[NearSize]; var same = new long[SameSize * 256]; int nextNear = 0;
            while (ip < inst.Length)
            {
                int code = inst[ip++];
                for (int half = 0; half < 2; half++)
                {
                    int type = half == 0 ? Type1[code] : Type2[code];
                    if (type == NOOP) continue;
                    long n = half == 0 ? Size1[code] : Size2[code];
                    int mode = half == 0 ? Mode1[code] : Mode2[code];
                    if (n == 0) n = ReadInt(inst, ref ip);
                    if (tp + n > t.Length) throw new InvalidDataException("VCDIFF: instruction runs past the target window");
                    if (type == ADD)
                    {
                        if (dp + n > data.Length) throw new InvalidDataException("VCDIFF: data section too short");
                        Buffer.BlockCopy(data, dp, t, tp, (int)n); dp += (int)n; tp += (int)n;
                    }
                    else if (type == RUN)
                    {
                        if (dp >= data.Length) throw new InvalidDataException("VCDIFF: data section too short");
                        byte b = data[dp++];
                        for (long k = 0; k < n; k++) t[tp++] = b;
                    }
                    else
                    {
                        long here = seg.Length + tp, a;
                        if (mode == 0) a = ReadInt(addr, ref ap);
                        else if (mode == 1) a = here - ReadInt(addr, ref ap);
                        else if (mode < 2 + NearSize) a = near[mode - 2] + ReadInt(addr, ref ap);
                        else
                        {
                            if (ap >= addr.Length) throw new InvalidDataException("VCDIFF: address section too short");
                            a = same[(mode - 2 - NearSize) * 256 + addr[ap++]];
                        }
                        if (a < 0 || a >= here) throw new InvalidDataException("VCDIFF: bad copy address");
                        near[nextNear] = a; nextNear = (nextNear + 1) % NearSize;
                        same[a % (SameSize * 256)] = a;
                        // من المقطع المصدر، أو مما كُتب من الهدف نفسه (قد يتداخل)
                        for (long k = 0; k < n; k++, a++)
                        {
                            if (a < seg.Length) t[tp++] = seg[a];
                            else t[tp++] = t[a - seg.Length];
                        }
                    }
                }
            }
            if (tp != t.Length) throw new InvalidDataException("VCDIFF: window ends before its target is complete");
            return t;
        }

        static uint Adler32(byte[] b)
        {
            uint a = 1, s = 0;
            foreach (byte x in b) { a = (a + x) % 65521; s = (s + a) % 65521; }
            return (s << 16) | a;
        }

        static int ReadByte(Stream s)
        {
            int b = s.ReadByte();
            if (b < 0) throw new EndOfStreamException("VCDIFF: delta ends early");
            return b;
        }

        static long ReadInt(Stream s)
        {
            long v = 0;
            for (int k = 0; k < 10; k++)
            {
                int b = ReadByte(s);
                v = (v << 7) | (long)(b & 0x7F);
                if ((b & 0x80) == 0) return v;
            }
            throw new InvalidDataException("VCDIFF: integer too long");
        }

        static long ReadInt(byte[] b, ref int p)
        {
            long v = 0;
            for (int k = 0; k < 10; k++)
            {
                if (p >= b.Length) throw new InvalidDataException("VCDIFF: section too short");
                int x = b[p++];
                v = (v << 7) | (long)(x & 0x7F);
                if ((x & 0x80) == 0) return v;
            }
            throw new InvalidDataException("VCDIFF: integer too long");
        }

        static byte[] Read(Stream s, long n)
        {
            if (n > int.MaxValue) throw new InvalidDataException("VCDIFF: section too large");
            var b = new byte[n];
            ReadFull(s, b, 0, b.Length);
            return b;
        }

        static void ReadFull(Stream s, byte[] b, int off, int n)
        {
            while (n > 0)
            {
                int k = s.Read(b, off, n);
                if (k <= 0) throw new EndOfStreamException("VCDIFF: delta ends early");
                off += k; n -= k;
            }
        }
    }
}
