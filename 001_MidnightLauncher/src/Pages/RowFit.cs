using System;
using Avalonia;
using Avalonia.Controls;

namespace MidnightLauncher.Pages;

/// <summary>Подбирает высоту ряда так, чтобы в доступную высоту влезало целое число рядов (около 60, не ниже 52);
/// о перемене больше четверти пикселя сообщает <see cref="PitchChanged"/>.</summary>
public sealed class RowFit : Decorator
{
    public double Pitch { get; private set; } = 56; // высота ряда по умолчанию
    public event Action<double>? PitchChanged;

    protected override Size MeasureOverride(Size available)
    {
        if (!double.IsInfinity(available.Height) && available.Height > 40)
        {
            const double want = 60, floor = 52; // желаемая высота ряда и её нижний предел
            double height = available.Height;
            // Start with as many rows as needed for rows no taller than 60. At 500 high:
            // ceil(500/60) = 9 rows, pitch about 55.6.
            int rows = Math.Max(1, (int)Math.Ceiling(height / want));
            double pitch = height / rows;
            // If that made rows shorter than 52, use fewer rows instead. At 100 high: 2 rows of 50
            // fall below 52, so it is 1 row, capped at 60.
            if (pitch < floor)
            {
                rows = Math.Max(1, (int)Math.Floor(height / floor));
                pitch = Math.Min(want, height / rows);
            }
            // Changes of a quarter pixel or less are ignored, so tiny re-measures do not raise the
            // event again.
            if (Math.Abs(pitch - Pitch) > 0.25)
            {
                Pitch = pitch;
                PitchChanged?.Invoke(pitch);
            }
        }
        return base.MeasureOverride(available);
    }
}
