/*
 * One colour as three bytes: red, green, blue. The Logic layer names its colours in it, and the
 * canvas turns it into its drawable colour.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>An opaque colour, one byte per channel.</summary>
internal readonly record struct Rgb8(byte R, byte G, byte B);
