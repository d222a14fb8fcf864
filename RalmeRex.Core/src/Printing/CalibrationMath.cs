namespace RalmeRex.Core.Printing;

/// <summary>The outcome of applying a calibration test to a printer's settings.</summary>
/// <param name="DeltaXmm">Horizontal shift applied, in millimetres (positive shifts content right).</param>
/// <param name="DeltaYmm">Vertical shift applied, in millimetres (positive shifts content down).</param>
/// <param name="Updated">The settings with the new offsets folded in, ready to save.</param>
/// <param name="Warning">Set when the test shows the content is a different size than the label,
/// which no offset can fix.</param>
public sealed record CalibrationResult(
    double DeltaXmm,
    double DeltaYmm,
    PrinterSettings Updated,
    string? Warning);

/// <summary>
/// The arithmetic behind the agent's calibration test: how far a label position is off, and what
/// offset corrects it.
/// </summary>
/// <remarks>
/// The readings are how far the content is cut at each edge, in millimetres. A fixed 0.25 mm
/// margin is taken off each reading before use. Everything here is plain arithmetic, kept pure so
/// it can be tested without a printer.
/// </remarks>
public static class CalibrationMath
{
    /// <summary>The size of the black marks the test prints, in millimetres.</summary>
    public const double BlockMm = 0.5;

    /// <summary>
    /// Folds the readings from a test print into a printer's offsets.
    /// </summary>
    /// <param name="current">The settings before calibration.</param>
    /// <param name="r">The overshoot at each edge, in millimetres; <c>0</c> means not cut.</param>
    /// <returns>The shift to apply and the settings with it added.</returns>
    /// <remarks>
    /// When both opposite edges are cut, the shift is half the difference of the two readings;
    /// when only one is cut, that side carries the whole shift.
    /// </remarks>
    public static CalibrationResult Apply(PrinterSettings current, CalibrationReadings r)
    {
        // A reading at or below zero means the edge was not cut; positive readings lose the 0.25
        // mm margin and never go negative, so a 0.2 mm reading counts as uncut.
        double Cut(double reading) => reading <= 0 ? 0 : Math.Max(0, reading - 0.25);

        // With both sides cut the content is too big, so only half the difference centres it; with
        // one side cut the other term is zero and the full reading becomes the shift. Example:
        // left 1.25, right 0 gives 1.0 after the margin, so the shift is 1.0.
        double Shift(double lowSide, double highSide) =>
            lowSide > 0 && highSide > 0 ? (lowSide - highSide) / 2 : lowSide - highSide;

        var left = Cut(r.LeftMm);
        var right = Cut(r.RightMm);
        var top = Cut(r.TopMm);
        var bottom = Cut(r.BottomMm);

        // Rounded to hundredths so the stored offsets stay tidy after repeated calibrations.
        var dx = Math.Round(Shift(left, right), 2);
        var dy = Math.Round(Shift(top, bottom), 2);

        string? warning = null;
        // The side check wins; if both axes are oversized only the width warning is reported,
        // though both shifts still apply.
        if (left > 0 && right > 0)
        {
            warning = "Both side edges are cut: the content is wider than the label. "
                + "Check the label size selected for this printer (or the roll width).";
        }
        else if (top > 0 && bottom > 0)
        {
            warning = "Both end edges are cut: the content is taller than the label. "
                + "Check the label length and the printer's gap calibration.";
        }

        // A missing offset counts as zero, and the sum is rounded again so a run of calibrations
        // does not build up floating-point noise.
        var updated = current with
        {
            OffsetXmm = Math.Round((current.OffsetXmm ?? 0) + dx, 2),
            OffsetYmm = Math.Round((current.OffsetYmm ?? 0) + dy, 2),
        };

        return new CalibrationResult(dx, dy, updated, warning);
    }
}
