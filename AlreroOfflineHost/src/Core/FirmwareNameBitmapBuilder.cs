using System.Buffers.Binary;
using SkiaSharp;

namespace Alrero.Offline.Host.Core;

/// <summary>
/// Draws the firmware name for the programmer's display, which has no fonts of its own, so names in
/// any script show as they were typed.
/// </summary>
public static class FirmwareNameBitmapBuilder
{
    public const int PixelHeight = 16;

    /// <summary>
    /// One line at PixelHeight pixels, 1 bit per pixel with ink = 1: a little-endian u16 width and
    /// u16 height, then the rows top to bottom, each row whole bytes with the leftmost pixel in the
    /// high bit. An empty name gives an empty array.
    /// </summary>
    public static byte[] Build(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (name.Length == 0) return [];

        var primary = SKTypeface.Default;
        using var measure = new SKFont(primary, PixelHeight);
        // Each character is drawn with the default typeface when it has the glyph, else with the
        // font the system offers for that character.
        var runs = new List<(SKTypeface Typeface, string Text)>();
        foreach (var rune in name.EnumerateRunes())
        {
            var typeface = measure.ContainsGlyph(rune.Value)
                ? primary
                : SKFontManager.Default.MatchCharacter(rune.Value) ?? primary;
            if (runs.Count > 0 && runs[^1].Typeface == typeface)
                runs[^1] = (typeface, runs[^1].Text + rune.ToString());
            else
                runs.Add((typeface, rune.ToString()));
        }

        // The size is chosen so that the default typeface's ascent and descent fill the height.
        var metrics = measure.Metrics;
        var size = PixelHeight * PixelHeight / Math.Max(1f, metrics.Descent - metrics.Ascent);
        var baseline = -metrics.Ascent * size / PixelHeight;
        var fonts = runs.Select(run => new SKFont(run.Typeface, size) { Edging = SKFontEdging.Alias }).ToList();
        try
        {
            var width = Math.Max(1, (int)Math.Ceiling(runs.Select((run, index) => fonts[index].MeasureText(run.Text)).Sum()));
            using var bitmap = new SKBitmap(new SKImageInfo(width, PixelHeight, SKColorType.Alpha8, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(bitmap))
            using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = false })
            {
                canvas.Clear(SKColors.Transparent);
                var x = 0f;
                for (var index = 0; index < runs.Count; index++)
                {
                    canvas.DrawText(runs[index].Text, x, baseline, SKTextAlign.Left, fonts[index], paint);
                    x += fonts[index].MeasureText(runs[index].Text);
                }
            }

            var rowBytes = (width + 7) / 8;
            var output = new byte[4 + rowBytes * PixelHeight];
            BinaryPrimitives.WriteUInt16LittleEndian(output, checked((ushort)width));
            BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(2), PixelHeight);
            var pixels = bitmap.GetPixelSpan();
            for (var y = 0; y < PixelHeight; y++)
            {
                for (var column = 0; column < width; column++)
                {
                    if (pixels[y * bitmap.RowBytes + column] >= 0x80)
                        output[4 + y * rowBytes + column / 8] |= (byte)(0x80 >> (column % 8));
                }
            }
            return output;
        }
        finally
        {
            foreach (var font in fonts) font.Dispose();
        }
    }
}
