/*
 * Shows a confirmation modal with a message, a RESET button and a cancel button; RESET runs the
 * action handed to Create and then closes the popup. Create is the only way to build one, since
 * the constructor is private.
 */
using System;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal sealed class ResetPopup : SuccessActionPopup
{
    private readonly string _title;
    private readonly string _message;

    private ResetPopup(Action onSuccess, string title, string message) : base(onSuccess)
    {
        // The title is uppercased once here rather than on every draw.
        _title   = title.ToUpperInvariant();
        _message = message;
    }

    public static ResetPopup Create(Action action, string title, string message) => new(action, title, message);

    protected override void OnDrawUi()
    {
        float2 size = ScreenReference.UvToPixels(DEFAULT_SIZE_UV) * GameSettings.GetInterfaceScale();
        // The requested height is only the titlebar plus footer. When this call returns false,
        // neither the body nor the buttons are drawn.
        if (!BeginConsoleModalSized(WindowId, _title, new(size.X, ConsoleStyle.TitlebarHeight + ConsoleStyle.FooterHeight), true))
        {
            return;
        }

        ConsoleStyle.BeginBody();
        ConsoleStyle.PushWidgetStyle();

        CenteredWrappedText(_message);
        EndConsoleBody();
        DrawConsoleButtonRow<Popup>(this, Buttons);

        EndConsoleModal();
    }

    /// <summary>
    /// This button array is static and shared by every instance, so the RESET handler casts the
    /// popup back to ResetPopup to reach its OnSuccess.
    /// </summary>
    private static readonly PopupButton<Popup>[] Buttons =
    [
        CreateButton<Popup>("RESET", static popup =>
        {
            (popup as ResetPopup)?.OnSuccess();
            // The popup is deactivated even when the cast fails and no action runs.
            popup.Active = false;
        }),
        PopupButtonCancel,
    ];
}
