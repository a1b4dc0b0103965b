/*
 * Turns a text into a fixed, signature-like PNG data URI. The CRC-32 of the text's UTF-8 bytes
 * sets the parameters of a wavy curve, and the curve is drawn into a set of pixel indices. Those
 * pixels become 8-bit gray+alpha scanlines, which are zlib-compressed and wrapped in IHDR, IDAT
 * and IEND chunks. Each chunk is checksummed with the same CRC-32 table, built once when the type
 * is initialized, so equal text yields the same image.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace ObvoTra;

/// <summary>Anonim çağrı imzası: giriş adından türeyen sabit "oyuk" çizimi — 260x70 PNG,
/// her adın imzası farklı ama hatırlanabilir; gerçek el yazısı değil, atıf damgası.</summary>
public static class GrImzaPng
{
    private static readonly uint[] Tablo = TabloOlustur();

    private static uint[] TabloOlustur()
    {
        uint[] t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            // Reflected CRC-32 polynomial, the checksum PNG chunks require.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }

    public static uint Crc32(byte[] veri)
    {
        uint crc = 0xFFFFFFFFu;
        foreach (byte b in veri) crc = Tablo[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    /// <summary>Addan üretilen sabit imza; veri URI'si döner.</summary>
    public static string Uret(string metin)
    {
        const int W = 260, H = 70;
        // dokuyan bir taban eğri: adın crc'sinden genlik/frekans/sapma çıkarılır
        var noktalar = new HashSet<int>();
        uint h = Crc32(Encoding.UTF8.GetBytes(metin));
        // For example, h % 9 = 3 gives amplitude 11, and h % 7 = 6 gives frequency 0.05.
        double genlik = 8 + (h % 9);               // 8..16
        double frekans = 0.035 + (h % 7) / 400.0;  // ~0.035..0.05
        double inceFrek = 0.11 + (h % 5) / 100.0;
        int? evvelki = null;
        for (int x = 14; x < W - 14; x++)
        {
            double yMerkez = 35 + genlik * Math.Sin(x * frekans * Math.PI)
                           + 9 * Math.Sin(x * inceFrek * Math.PI + (h % 3)) * (1.0 - x / (double)W);
            int y = (int)Math.Round(yMerkez, MidpointRounding.AwayFromZero);
            // The first column has no predecessor, so it spans only its own y.
            int onceki = evvelki ?? y;
            // Filling from the previous y to the current one keeps steep segments connected, and
            // starting one row higher makes each column at least two pixels tall.
            for (int yy = Math.Min(onceki, y) - 1; yy <= Math.Max(onceki, y); yy++)
                if (yy >= 0 && yy < H)
                {
                    noktalar.Add(yy * W + x);
                    // x stops at W-15, so x+1 never wraps into the next row.
                    noktalar.Add(yy * W + x + 1);
                }
            evvelki = y;
        }

        // gri+alfa ham: filtre 0 + her satır
        var raw = new MemoryStream();
        for (int y = 0; y < H; y++)
        {
            // Filter type 0 (None) must open every scanline.
            raw.WriteByte(0);
            for (int x = 0; x < W; x++)
            {
                bool boya = noktalar.Contains(y * W + x);
                raw.WriteByte(boya ? (byte)24 : (byte)0);   // gri
                raw.WriteByte(boya ? (byte)255 : (byte)0);  // A
            }
        }
        byte[] idat;
        using (var ms = new MemoryStream())
        {
            // leaveOpen keeps ms readable, and disposing zlib flushes the compressed tail before
            // ToArray.
            using (var zlib = new ZLibStream(ms, CompressionLevel.SmallestSize, true))
                zlib.Write(raw.ToArray());
            idat = ms.ToArray();
        }

        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        Yaz32(ihdr, 0, W); Yaz32(ihdr, 4, H);
        // Color type 4 is gray+alpha; compression, filter and interlace stay 0.
        ihdr[8] = 8; ihdr[9] = 4; // 8-bit gri+alfa
        Parca(png, "IHDR", ihdr);
        Parca(png, "IDAT", idat);
        Parca(png, "IEND", Array.Empty<byte>());
        return "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
    }

    private static void Yaz32(byte[] b, int i, long v)
    {
        // PNG integers are big-endian.
        b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16);
        b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v;
    }

    private static void Parca(Stream s, string tip, byte[] veri)
    {
        var len = new byte[4];
        Yaz32(len, 0, veri.Length);
        s.Write(len);
        byte[] tipBytes = Encoding.ASCII.GetBytes(tip);
        s.Write(tipBytes);
        s.Write(veri);
        var crcBaytlari = new byte[4];
        // The checksum covers the type and data but not the length.
        Yaz32(crcBaytlari, 0, Crc32(tipBytes.Concat(veri).ToArray()));
        s.Write(crcBaytlari);
    }
}
