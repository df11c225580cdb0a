using System.Globalization;
using AdvancedFlightComputer.Tests.Core;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using KSA.Aero;

namespace AdvancedFlightComputer.Tests.Attitude;

[Collection(GameHostCollection.Name)]
public class BalanceWindowTests
{
    // A 12 m body: a 20 m² belly panel at the middle, a 6 m² tail flap 6 m aft and the nose 6 m forward.
    private static PartTree BellyCraft()
    {
        var body = new Part("body", 3_000);
        body.Add(new Tank(4_000));
        body.Add(new AeroSurface { Normal = double3.UnitZ, Area = 20 });
        var nose = body.Attach(new Part("nose", 500) { PositionParentAsmb = new double3(6, 0, 0) });
        nose.Add(new AeroSurface { Normal = double3.UnitX, Area = 3, TwoSided = false });
        var tail = body.Attach(new Part("tail", 800) { PositionParentAsmb = new double3(-6, 0, 0) });
        tail.Add(new AeroSurface { Normal = double3.UnitZ, Area = 6 });
        return new PartTree(body);
    }

    [Fact]
    public void EditorWindowTablesEachAngleOfAttackFromTheSweepOfTheEditedParts()
    {
        using var host = new GameHost();
        var tree = BellyCraft();
        var editor = new VehicleEditor { EditingSpace = tree };
        ImGuiHost.NewFrame();
        editor.OnDrawUi(ImGuiWindowFlags.None);
        var lines = ImGuiHost.Lines.Select(l => l.Trim()).ToList();
        Assert.True(lines.Any(l => l.Contains("BELLY-FLOP BALANCE")), string.Join("\n", lines));

        // The filled centre of mass: body (7000 kg at 0), nose (500 at +6), tail (800 at -6).
        double comX = (500 * 6.0 - 800 * 6.0) / 8_300;
        var model = new Aerodynamics(tree.Parts);
        foreach (int aoa in new[] { 30, 40, 50, 60, 70, 80, 90 })
        {
            // Belly-first (+Z) at Mach 5: the body moves along x cos(aoa) + z sin(aoa).
            double a = aoa * Math.PI / 180;
            var motion = new double3(Math.Cos(a), 0, Math.Sin(a));
            model.Forces(-motion, 2.0, new double3(comX, 0, 0), out var force, out var moment);
            // q = 1 Pa; reference area is the nose (3 m²), reference length the 12 m span of the panels.
            double cm = moment.Y / (3 * 12);
            double cp = moment.Y / (double3.Cross(double3.UnitX, force).Y);
            var row = lines.Single(l => l.StartsWith(aoa.ToString(CultureInfo.InvariantCulture) + "  "));
            var cells = row.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(cm, double.Parse(cells[1], CultureInfo.InvariantCulture), 0.002);
            Assert.Equal(cp, double.Parse(cells[2], CultureInfo.InvariantCulture), 0.02);
        }
    }
}
