namespace Buddies.Core.Traits;

/// <summary>An HSL colour as structured data (hue in degrees, saturation and lightness in percent,
/// alpha 0..1), with the CSS string it was written as.</summary>
public struct HslColor
{
    public double h, s, l, a;
    public string css;
}
