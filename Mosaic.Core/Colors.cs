namespace Mosaic.Core;

/// <summary>A colour as 8-bit sRGB channels.</summary>
public readonly record struct Rgb24(byte R, byte G, byte B)
{
    /// <summary>The colour in CIE L*a*b* (D65).</summary>
    public Lab ToLab() => Lab.FromRgb(this);

    /// <summary>Adds each channel of a run of RGBA pixels to its sum.</summary>
    internal static void Sum(ReadOnlySpan<byte> rgba, ref long r, ref long g, ref long b)
    {
        for (var i = 0; i < rgba.Length; i += 4)
        {
            r += rgba[i];
            g += rgba[i + 1];
            b += rgba[i + 2];
        }
    }

    /// <summary>The mean colour of <paramref name="count"/> pixels from their channel sums, rounded.</summary>
    internal static Rgb24 Mean(long r, long g, long b, long count)
        => new((byte)((r + count / 2) / count), (byte)((g + count / 2) / count), (byte)((b + count / 2) / count));
}

/// <summary>A colour in CIE L*a*b* under the D65 white point.</summary>
public readonly record struct Lab(double L, double A, double B)
{
    private const double Xn = 0.95047, Yn = 1.0, Zn = 1.08883;

    /// <summary>Converts an sRGB colour.</summary>
    public static Lab FromRgb(Rgb24 colour)
    {
        double r = Linear(colour.R), g = Linear(colour.G), b = Linear(colour.B);
        var x = (0.4124564 * r + 0.3575761 * g + 0.1804375 * b) / Xn;
        var y = (0.2126729 * r + 0.7151522 * g + 0.0721750 * b) / Yn;
        var z = (0.0193339 * r + 0.1191920 * g + 0.9503041 * b) / Zn;
        double fx = F(x), fy = F(y), fz = F(z);
        return new Lab(116 * fy - 16, 500 * (fx - fy), 200 * (fy - fz));
    }

    /// <summary>The distance to another colour by the CIE76 formula (plain Euclidean distance in L*a*b*).</summary>
    public double DeltaE(Lab other)
    {
        double l = L - other.L, a = A - other.A, b = B - other.B;
        return Math.Sqrt(l * l + a * a + b * b);
    }

    private static double Linear(byte channel)
    {
        var c = channel / 255.0;
        return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    private static double F(double t) => t > 216.0 / 24389 ? Math.Cbrt(t) : (24389.0 / 27 * t + 16) / 116;
}
