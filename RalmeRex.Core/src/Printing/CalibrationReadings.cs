namespace RalmeRex.Core.Printing;

/// <summary>Four readings taken from a printed calibration page, one per edge.</summary>
/// <remarks>Millimetres, so the caller can type readings straight off a ruler.</remarks>
public sealed record CalibrationReadings(double LeftMm, double RightMm, double TopMm, double BottomMm);
