using System.Reflection;
using System.Runtime.Loader;
using AdvancedFlightComputer.Guidance.Conic;

namespace AdvancedFlightComputer.Tests.Conic;

/// <summary>
/// A missing native solver, seen through a private copy of the Conic assembly loaded in its own
/// context from a folder without the native libraries, so the libraries this process has already
/// loaded for the other tests stay untouched.
/// </summary>
public class NativeLibrariesTests
{
    [Fact]
    public void MissingLibrary_FailsEverySolveWithTheFirstLoadError()
    {
        string dir = Path.Combine(Path.GetTempPath(), "afc-conic-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var context = new AssemblyLoadContext("conic-without-native", isCollectible: true);
        try
        {
            string source = typeof(ClarabelSolver).Assembly.Location;
            string copy = Path.Combine(dir, Path.GetFileName(source));
            File.Copy(source, copy);
            var asm = context.LoadFromAssemblyPath(copy);
            var assembler = asm.GetType(typeof(CcsAssembler).FullName!)!;
            var workspace = Activator.CreateInstance(asm.GetType(typeof(ClarabelWorkspace).FullName!)!)!;
            var solve = workspace.GetType().GetMethod(nameof(ClarabelWorkspace.Solve))!;
            object?[] args =
            {
                Activator.CreateInstance(assembler, 1, 1), new[] { 1.0 }, new[] { 1.0 }, null, 0, 1,
                Array.Empty<int>(), false, false, 100, 1e-7, 1e-7,
            };

            var first = Assert.Throws<TargetInvocationException>(() => solve.Invoke(workspace, args));
            var second = Assert.Throws<TargetInvocationException>(() => solve.Invoke(workspace, args));

            var missing = Assert.IsType<DllNotFoundException>(first.InnerException);
            Assert.Contains("libclarabel_c.so", missing.Message);
            // The failure is remembered: the second call reports the first message without retrying.
            Assert.Equal(missing.Message, Assert.IsType<DllNotFoundException>(second.InnerException).Message);
        }
        finally
        {
            context.Unload();
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
