namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The reading of a planned burn's craft-pointing check.
/// </summary>
internal readonly record struct PointingCheck(
	PointingWarning Warning,
	double StallEdgeRadians = 0.0,
	double BurnSeconds = 0.0,
	double MinimumSeconds = 0.0 )
{
	/// <summary>
	/// No problem and nothing to say.
	/// </summary>
	public static readonly PointingCheck None = new( PointingWarning.None );

	/// <summary>
	/// The one-line caution.
	/// </summary>
	public string Caution => BurnTurnRules.Caution( this );

	/// <summary>
	/// The mouseover card.
	/// </summary>
	public string Card => BurnTurnRules.Card( this );
}
