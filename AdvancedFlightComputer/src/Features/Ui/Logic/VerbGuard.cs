namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Holds a verb's button back when its text changes under the cursor, so a click meant for the old verb does
/// not land on the new one. Clicks are taken again once the verb has been on screen for
/// <see cref="ArmDelaySeconds"/>, or once the cursor has left it.
/// </summary>
internal sealed class VerbGuard
{
    public const double ArmDelaySeconds = 0.4;
    private string _verbs = "";
    private double _changedAt = double.NegativeInfinity;
    // Set while the cursor sat on the verb when its text changed.
    private bool _held;

    public void Update(string verbs, bool mouseOver, double now, bool moved = false)
    {
        if (verbs != _verbs)
        {
            _verbs = verbs;
            _changedAt = now;
            _held = mouseOver;     // held when the change happened under the cursor
        }
        else if (!mouseOver)       // the cursor left: nothing to hold
            _held = false;
        else if (moved && now - _changedAt < ArmDelaySeconds)
            _held = true;          // came back into a verb that has not been on screen that long
    }

    // the verb may light only while it is not held
    public bool MayLight => !_held;

    // clicks land only once the verb has been on screen longer than a click takes
    public bool TakesClicks(double now) => !_held || now - _changedAt >= ArmDelaySeconds;

    public void Reset()
    {
        _verbs = "";
        _changedAt = double.NegativeInfinity;
        _held = false;
    }
}
