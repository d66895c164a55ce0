using System.Text;
using QRCoder;

namespace HomeStream.Qr;

/// <summary>Error correction: how much of the code may be covered or damaged.</summary>
public enum QrEcc { Low, Medium, Quartile, High }

/// <summary>A QR code: QRCoder encodes it; this draws its modules for a terminal or a page.</summary>
public sealed class QrCode
{
    private readonly List<System.Collections.BitArray> _modules;

    private QrCode(List<System.Collections.BitArray> modules) => _modules = modules;

    public static QrCode EncodeText(string text, QrEcc ecc)
    {
        using var generator = new QRCodeGenerator();
        var level = ecc switch { QrEcc.Low => QRCodeGenerator.ECCLevel.L, QrEcc.Medium => QRCodeGenerator.ECCLevel.M, QrEcc.Quartile => QRCodeGenerator.ECCLevel.Q, _ => QRCodeGenerator.ECCLevel.H };
        using var data = generator.CreateQrCode(text, level);
        // QRCoder adds a quiet zone of four modules; the renderings below add their own border.
        var quiet = 4;
        var size = data.ModuleMatrix.Count - 2 * quiet;
        var modules = data.ModuleMatrix.Skip(quiet).Take(size).Select(row =>
        {
            var bits = new System.Collections.BitArray(size);
            for (var x = 0; x < size; x++) bits[x] = row[x + quiet];
            return bits;
        }).ToList();
        return new QrCode(modules);
    }

    private int Size => _modules.Count;

    private bool Dark(int x, int y) => x >= 0 && y >= 0 && x < Size && y < Size && _modules[y][x];

    /// <summary>Two rows of modules per line with half-block characters, light on dark as terminals show them.</summary>
    public string ToTerminal(int border)
    {
        var sb = new StringBuilder();
        for (var y = -border; y < Size + border; y += 2)
        {
            for (var x = -border; x < Size + border; x++)
            {
                // A dark module prints as a space, so the code reads right on a dark terminal.
                bool top = !Dark(x, y), bottom = !Dark(x, y + 1);
                sb.Append(top && bottom ? '█' : top ? '▀' : bottom ? '▄' : ' ');
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>An SVG with one path of unit squares.</summary>
    public string ToSvg(int border)
    {
        var full = Size + 2 * border;
        var path = new StringBuilder();
        for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
                if (_modules[y][x]) path.Append($"M{x + border},{y + border}h1v1h-1z");
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {full} {full}\" shape-rendering=\"crispEdges\"><rect width=\"{full}\" height=\"{full}\" fill=\"#fff\"/><path d=\"{path}\" fill=\"#000\"/></svg>";
    }
}
