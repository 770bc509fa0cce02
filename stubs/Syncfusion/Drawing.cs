// Stands in for Syncfusion's library (Syncfusion.Drawing): the colour, font style and rectangle
// types the callers pass to and read from the document and PDF stand-ins.
namespace Syncfusion.Drawing;

/// <summary>An RGB colour; the default (alpha 0) is "not set", which the writers leave out.</summary>
public readonly record struct Color(byte A, byte R, byte G, byte B)
{
    public static Color FromArgb(int r, int g, int b) => new(255, (byte)r, (byte)g, (byte)b);
    public static Color White => FromArgb(255, 255, 255);
    public static Color Yellow => FromArgb(255, 255, 0);

    internal bool IsEmpty => A == 0;
    internal string Hex => $"{R:X2}{G:X2}{B:X2}";

    /// <summary>"RRGGBB" or "#RRGGBB"; anything else (auto, empty) is no colour.</summary>
    internal static Color Parse(string? hex)
    {
        hex = hex?.TrimStart('#');
        return hex is { Length: 6 } && int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var v)
            ? FromArgb(v >> 16 & 255, v >> 8 & 255, v & 255) : default;
    }
}

[Flags]
public enum FontStyle { Regular = 0, Bold = 1, Italic = 2 }

/// <summary>A rectangle in points.</summary>
public readonly record struct RectangleF(float X, float Y, float Width, float Height);
