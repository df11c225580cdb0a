/*
 * Adds a belly-flop balance window to the vehicle editor by hanging a Harmony postfix on the
 * editor's UI drawing. On every draw, the postfix tracks which editor instance is active, reopens
 * the window and drops the cached results when that instance changes, and draws the window if it
 * is open. Draw refreshes the cached header numbers and rows through Recompute before printing
 * them. It then offers buttons that set the belly side and the speed row. All state is static and
 * shared by the postfix, Draw and Reset, so Reset returns every cache marker to the starting
 * values declared here.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using AdvancedFlightComputer.Core;
using Brutal.ImGuiApi;
using Brutal.Logging;
using Brutal.Numerics;
using HarmonyLib;
using KSA;
using KSA.Aero;

namespace AdvancedFlightComputer.Features.Guidance
{
    /// <summary>
    /// The vehicle being built, shown the way the flight telemetry and the Plan
    /// window show their numbers: belly flop balance as a function of speed and
    /// angle of attack.
    /// </summary>
    internal static partial class EditorBalanceWindow
    {
        private const string WindowId = "afc-editor-balance";

        /// <summary>
        /// Cleared only by the window's close button. It becomes true again when a different editor
        /// instance appears or Reset runs.
        /// </summary>
        private static bool _open = true;
        private static VehicleEditor _editor;
        /// <summary>
        /// Index into Sides and SideNames; the default 1 selects +Z, the craft belly.
        /// </summary>
        private static int _side = 1;
        /// <summary>
        /// Index into MachRows; the default 0 selects Mach 5.
        /// </summary>
        private static int _machRow;
        /// <summary>
        /// These cache markers start at NaN, negative infinity or -1, and Reset restores exactly
        /// these values.
        /// </summary>
        private static double _computedMass = double.NaN;
        private static Aerodynamics _computedFor;
        private static AeroMesh _computedMesh;
        private static double _computedAt = double.NegativeInfinity;
        private static double _lastMassCheckAt = double.NegativeInfinity;
        private static int _computedSide = -1;
        private static int _computedMach = -1;
        private static readonly List<Row> _rows = new();
        private static string _note = "";
        private static double _lengthM;
        private static double _noseX;
        private static double _comX;
        private static double _dryComX;
        private static double _massKg;
        private static double _dryMassKg;

        /// <summary>
        /// Angles of attack in degrees, measured from nose-first flight.
        /// </summary>
        private static readonly double[] AnglesDeg = { 30, 40, 50, 60, 70, 80, 90 };
        private static readonly double[] MachRows = { 5, 1.5 };

        /// <summary>
        /// Unit belly directions whose order must match SideNames, because one index chosen in Draw
        /// selects both.
        /// </summary>
        private static readonly Vector3[] Sides =
        {
            new(0, 0, -1), new(0, 0, 1), new(0, -1, 0), new(0, 1, 0),
        };

        private static readonly string[] SideNames = { "-Z", "+Z (craft belly)", "-Y", "+Y" };

        /// <summary>
        /// CpFromComM is positive towards the nose, as the window's legend states.
        /// </summary>
        private readonly record struct Row(double AlphaDeg, double Cm, double CpFromComM, double CdS, double LiftToDrag);

        /// <summary>Adds the diagnostic window to the vehicle editor. Logs when the
        /// editor's window cannot be found, and Guidance carries on without it.</summary>
        internal static void ApplyPatches(Harmony harmony)
        {
            // This is null when reflection did not find the editor's draw method. In that case no
            // patch is attempted and guidance runs on without the window.
            var target = GameReflection.VehicleEditor_OnDrawUi;
            if (target is null)
            {
                DefaultCategory.Log.Warning("[AFC] VehicleEditor.OnDrawUi was not found; the editor balance window is disabled while Guidance continues.");
                return;
            }
            // A failed patch is only logged, so it never stops the rest of the mod from loading.
            try { harmony.Patch(target, postfix: new HarmonyMethod(typeof(EditorBalanceWindow), nameof(Postfix))); }
            catch (Exception ex) { DefaultCategory.Log.Warning($"[AFC] Could not patch VehicleEditor.OnDrawUi; the editor balance window is disabled: {ex}"); }
        }

        /// <summary>The window comes back when a vehicle is opened or created.</summary>
        internal static void Reset()
        {
            _open = true;
            _editor = null;
            _computedFor = null;
            _computedMesh = null;
            _computedMass = double.NaN;
            _computedAt = double.NegativeInfinity;
            _lastMassCheckAt = double.NegativeInfinity;
            _computedSide = -1;
            _computedMach = -1;
            _rows.Clear();
            _note = "";
        }

        private static void Postfix(VehicleEditor __instance)
        {
            try
            {
                // Compared by identity, so any new editor instance, even one for the same craft,
                // reopens a closed window and forces the numbers to be computed afresh.
                if (!ReferenceEquals(_editor, __instance))
                {
                    _editor = __instance;
                    _open = true;
                    _computedFor = null;   // leaving a vehicle recomputes the next one
                    _computedMesh = null;
                    _lastMassCheckAt = double.NegativeInfinity;
                }
                if (_open) Draw(__instance);
            }
            catch (Exception ex)
            {
                // Keyed by exception type, so an error repeating on every frame is logged once per
                // type instead of flooding the log.
                LogHelper.WarnOnce("afc-editor-balance:" + ex.GetType().Name,
                    $"[AFC] Editor balance window failed: {ex}");
            }
        }

        private static void Draw(VehicleEditor editor)
        {
            var scale = ImGuiHelper.InterfaceScale;
            ConsoleStyle.EnsureInitialized();
            var open = true;
            var visible = ConsoleStyle.BeginWindow(
                    WindowId.AsSpan(), "BELLY-FLOP BALANCE".AsSpan(), "AFC".AsSpan(), ref open,
                    new float2(470f * scale, 330f * scale), ImGuiWindowFlags.NoScrollbar, ImGuiCond.FirstUseEver, false);
            // The close button clears the local flag, which is copied to _open. The window then
            // stays hidden until the editor changes or Reset runs.
            if (!open)
            {
                _open = false;
            }
            // A collapsed window has no body, so nothing is recomputed or drawn.
            if (!visible) return;

            try
            {
                // EditingSpace may be absent, and then null is passed instead of a parts list.
                Recompute(editor.EditingSpace?.Parts);
                var layout = ConsoleStyle.CurrentLayout;
                const float inset = 8f;
                var start = new float2(layout.BodyPos.X + inset * scale, layout.BodyPos.Y + inset * scale);
                ImGui.SetCursorScreenPos(ref start);
                ImGui.BeginGroup();
                // A non-empty note replaces every readout and button.
                if (_note.Length > 0)
                {
                    ImGui.Text(_note);
                }
                else
                {
                    // Subtracting the x of the CoM from the x of the nose gives the distance back
                    // from the nose; for example, a nose at 20 and a CoM at 12 print 8.00 m.
                    // Kilograms divided by 1000 print as tonnes.
                    ImGui.Text(FormattableString.Invariant(
                        $"Length {_lengthM:F1} m. CoM {_noseX - _comX:F2} m from the nose as filled ({_massKg / 1000.0:F1} t), {_noseX - _dryComX:F2} m dry ({_dryMassKg / 1000.0:F1} t)."));
                    ImGui.Text("Belly side:");
                    for (var s = 0; s < Sides.Length; s++)
                    {
                        ImGui.SameLine();
                        var label = s == _side ? $"[{SideNames[s]}]" : SideNames[s];
                        // The text after "##" keeps the button ID fixed while the visible label
                        // gains or loses its selection brackets.
                        if (ImGui.SmallButton($"{label}##afc-bal-side{s}")) _side = s;
                    }
                    ImGui.Text("Speed:");
                    for (var i = 0; i < MachRows.Length; i++)
                    {
                        ImGui.SameLine();
                        var text = FormattableString.Invariant($"Mach {MachRows[i]:0.#}");
                        var label = i == _machRow ? $"[{text}]" : text;
                        if (ImGui.SmallButton($"{label}##afc-bal-mach{i}")) _machRow = i;
                    }
                    ImGui.Separator();
                    ImGui.Text("AoA   C_m      CP from CoM     L/D   to trim, move the CoM");
                    foreach (var row in _rows)
                    {
                        // An offset under 0.05 m either way counts as trimmed. For example, -0.30
                        // prints "0.30 m towards the tail".
                        var verdict = Math.Abs(row.CpFromComM) < 0.05
                            ? "trimmed"
                            : FormattableString.Invariant($"{Math.Abs(row.CpFromComM):F2} m towards the {(row.CpFromComM > 0 ? "nose" : "tail")}");
                        // A plus sign is added by hand, because F2 only prints a sign for negative
                        // values.
                        ImGui.Text(FormattableString.Invariant(
                            $"{row.AlphaDeg,3:F0}  {row.Cm,7:F3}   {(row.CpFromComM >= 0 ? "+" : "")}{row.CpFromComM,6:F2} m     {row.LiftToDrag,5:F2}   {verdict}"));
                    }
                    ImGui.Separator();
                    ImGui.Text("AoA from nose-first. C_m + raises the AoA. CP + is towards the nose.");
                    ImGui.Text("Flaps at rest; their reach is in the flight log's schedule with the flaps.");
                }
                ImGui.EndGroup();
            }
            finally { ConsoleStyle.EndWindow(); }
        }

        /// <summary>
        /// Returns the body named Earth if it has an atmosphere, otherwise the first body found
        /// with an atmosphere. Returns null when no system is loaded or no body has an atmosphere.
        /// </summary>
        private static IParentBody AirBody()
        {
            if (KSA.Universe.CurrentSystem?.All is not { } all) return null;
            IParentBody chosen = null;
            foreach (var celestial in all.OfType<KSA.Celestial>())
            {
                if (celestial is IParentBody b && b.GetPhysicalAtmosphere() is not null)
                {
                    if (celestial.Id == "Earth") return b;
                    chosen ??= b;
                }
            }
            return chosen;
        }
    }
}
