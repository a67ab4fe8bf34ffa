using CommunityToolkit.Mvvm.ComponentModel;

namespace Mosaic.App.Model;

/// <summary>The ends of a slider, which widen to take in a value loaded from a project.</summary>
public sealed partial class SliderRange(double minimum, double maximum) : ObservableObject
{
    [ObservableProperty] private double _minimum = minimum;
    [ObservableProperty] private double _maximum = maximum;

    /// <summary>Widens the range just enough to hold <paramref name="value"/>.</summary>
    public void Include(double value)
    {
        if (value < Minimum) Minimum = value;
        if (value > Maximum) Maximum = value;
    }
}
