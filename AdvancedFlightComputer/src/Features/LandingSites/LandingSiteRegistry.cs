/*
 * Gathers the landing sites shipped in each enabled mod's site pack and the user's own custom
 * targets into one combined list, in which a shipped site wins any id clash. Every change to
 * either source swaps its list under _gate and then calls Join, which rebuilds the combined array
 * and clears the per-system cache, so the next lookup resolves again. Lookups take the game's
 * current system and group the combined sites by body id once per system. Sites for another
 * system, or on a body that system lacks, are dropped and logged once per site and system. Point
 * queries hand a body's sites to LandingSiteRules, and a holding site with Fixed set supplies its
 * height.
 */
namespace AdvancedFlightComputer.Features.LandingSites;

using System.IO;
using Core;
using KSA;
using Brutal.Logging;
using Brutal.Numerics;

/// <summary>
/// Loads and serves the landing sites that enabled mods ship and the custom targets you add in
/// the game.
///
/// Loading reads every enabled mod's `AfcLandingSites.toml` each launch, so a mod gets new
/// landing sites by shipping that file.
///
/// The user's own targets live in the user's own document folder. A shipped site keeps its id:
/// a custom target with the same id is left out.
/// </summary>
internal static partial class LandingSiteRegistry
{
    /// <summary>
    /// Read without the lock: Join only ever replaces _all with a new array and never changes one
    /// in place, so a reader sees either the old set or the new one.
    /// </summary>
    internal static IReadOnlyList<LandingSite> All => _all;

    /// <summary>
    /// Guards _mods, _custom, _all, _byBody, _resolvedFor and _logged, which are always changed
    /// together through Join and Forget.
    /// </summary>
    private static readonly object _gate = new();
    private static LandingSite[] _all = [];
    private static LandingSite[] _mods = [];

    // The user's own targets, read at start and rewritten whole on every change.
    private static List<LandingSite> _custom = [];

    // The sites per body, for the system they were resolved in.
    private static Dictionary<string, LandingSite[]> _byBody = new(StringComparer.Ordinal);
    /// <summary>
    /// The system object that _byBody was built for, compared by reference. Null means the cache
    /// must be rebuilt on the next lookup.
    /// </summary>
    private static object? _resolvedFor;

    // Sites already reported as left out of a system.
    private static readonly HashSet<string> _logged = new(StringComparer.Ordinal);

    internal static void Load()
    {
        // Every site pack the user has turned on, not just ours. Enabled is what the
        // manifest says, so a mod that is present but switched off is not read and its sites are
        // not reported.
        LoadFrom(EnabledModFolders());
        LoadCustom();
    }

    /// <summary>The (mod id, folder) of every enabled mod in the library. Apart so the set of
    /// folders that are read can be checked on its own.</summary>
    internal static List<(string Id, string Folder)> EnabledModFolders()
    {
        var entries = new List<(string, string)>();
        var manifest = ModLibrary.Manifest;
        if (manifest is not null)
        {
            foreach (var entry in manifest.Mods)
            {
                // Disabled entries and entries without an id are skipped, and so is a mod the
                // library cannot find or one without a directory, all without a warning.
                if (!entry.Enabled || string.IsNullOrEmpty(entry.Id))
                    continue;

                var mod = ModLibrary.Find(entry.Id);
                if (mod is not null && !string.IsNullOrEmpty(mod.DirectoryPath))
                    entries.Add((entry.Id, mod.DirectoryPath));
            }
        }

        return entries;
    }

    /// <summary>Reads a site pack in each of the given mod folders. Apart so the fold, the
    /// duplicate rule and a folder whose pack cannot be read can be checked without a
    /// game.</summary>
    internal static void LoadFrom(IEnumerable<(string ModId, string ModFolder)> folders)
    {
        var mods = new List<LandingSite>();
        var warnings = new List<string>();
        int files = 0;

        foreach (var (id, folder) in folders)
        {
            var file = Path.Combine(folder, "AfcLandingSites.toml");
            // A mod without a pack is not counted, so the info line below reports only the folders
            // that actually had the file.
            if (!File.Exists(file))
                continue;

            files++;
            try
            {
                // Every pack appends into the same mods and warnings lists, and each source is
                // labelled by its mod id rather than its folder path.
                LandingSiteFile.Parse(File.ReadAllLines(file), $"{id}/AfcLandingSites.toml", mods, warnings);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only read and access errors are caught. Any other exception leaves LoadFrom
                // before _mods is replaced, so the previously loaded set stays in place.
                warnings.Add($"{id}/AfcLandingSites.toml could not be read: {ex.Message}");
            }
        }

        foreach (var warning in warnings)
            DefaultCategory.Log.Warning("[AFC] Landing sites: " + warning);

        if (files > 0)
            DefaultCategory.Log.Info($"[AFC] Landing sites: {mods.Count} read from {files} mod file(s).");

        // Only the swap and the rebuild are locked, so file reading and logging never hold up
        // lookups.
        lock (_gate)
        {
            _mods = [.. mods];
            Join();
        }
    }

    /// <summary>Drops the loaded set — forgets the sites, the resolved sites and which
    /// warnings were given. Apart so a check can put the registry back as the game found
    /// it.</summary>
    internal static void Reset()
    {
        lock (_gate)
        {
            // Both sources are emptied, so the Join below leaves All empty and clears the caches.
            _mods = [];
            _custom = [];
            Join();
        }
    }

    private static void Join()
    {
        // A custom site that shares a shipped site's id is left out.
        var ids = new HashSet<string>(_mods.Select(s => s.Id), StringComparer.Ordinal);
        // Shipped sites come first, then custom ones in their saved order. For example, shipped A,
        // B and custom B, C give A, B (the shipped one), C. Duplicates within the custom list
        // itself are not removed here.
        _all = [.. _mods, .. _custom.Where(s => !ids.Contains(s.Id))];
        // Must follow every rebuild, otherwise a cached system would keep answering with the old
        // sites.
        Forget();
    }

    internal static string CustomPath => Path.Combine(Constants.DocumentsFolderPath, "mods", "AdvancedFlightComputer", "afc-custom-targets.toml");

    internal static IReadOnlyList<LandingSite> Custom
    {
        get
        {
            // Returns a copy, so callers never hold the live list that Add and Remove change under
            // the lock.
            lock (_gate)
                return _custom.ToArray();
        }
    }

    /// <summary>The test the Settings table uses to offer a delete: only the targets <b>you</b>
    /// added, in the document file. Shipped landing sites live in each mod's
    /// AfcLandingSites.toml and are never edited, so they are shown but not removable.</summary>
    internal static bool IsCustom(LandingSite site) =>
        site.Id.StartsWith("AFC.Custom.", StringComparison.Ordinal) && site.Group == "Custom";

    internal static void LoadCustom() => LoadCustomFrom(CustomPath);

    internal static void LoadCustomFrom(string path)
    {
        var warnings = new List<string>();
        var custom = new List<LandingSite>();

        try
        {
            // A missing file leaves the list empty without a warning, which is the first-run case.
            if (File.Exists(path))
                custom = CustomTargetFile.Read(File.ReadAllLines(path), "afc-custom-targets.toml", warnings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // After a failed read, custom is still the empty list, so the targets already in
            // memory are replaced by none.
            warnings.Add($"{path} could not be read: {ex.Message}");
        }

        foreach (var warning in warnings)
            DefaultCategory.Log.Warning("[AFC] Custom targets: " + warning);

        if (custom.Count > 0)
            DefaultCategory.Log.Info($"[AFC] Custom targets: {custom.Count} read.");

        lock (_gate)
        {
            _custom = custom;
            Join();
        }
    }

    /// <summary>Adds a target and writes the user's file, returning what the save
    /// reports.</summary>
    internal static string AddCustom(LandingSite site)
    {
        lock (_gate)
        {
            // No id check is made here: a target that shares a shipped id is kept and saved, but
            // Join keeps it out of All.
            _custom.Add(site);
            Join();
        }

        // The file is written after the lock is released.
        return SaveCustom();
    }

    /// <summary>Removes one of the user's targets and rewrites the file, returning what the
    /// save reports. Empty, with nothing written, when no target has that id.</summary>
    internal static string RemoveCustom(string id)
    {
        lock (_gate)
        {
            // Removes every custom target with that exact ordinal id. A count of zero means
            // nothing changed, so neither the rebuild nor the save runs.
            if (_custom.RemoveAll(s => s.Id == id) == 0)
                return "";
            Join();
        }

        return SaveCustom();
    }

    internal static string SaveCustom() => SaveCustomTo(CustomPath);

    private static void Forget()
    {
        // The sites, the system they were resolved in, and the reports already given: a
        // thing added or removed must be answered the next time a target is looked at.
        _resolvedFor = null;
        // A fresh dictionary is made rather than clearing the old one, so a dictionary already
        // handed out by Resolved is not emptied under its reader.
        _byBody = new Dictionary<string, LandingSite[]>(StringComparer.Ordinal);
        // Lets a left-out site be reported again once the set has changed.
        _logged.Clear();
    }

    /// <summary>The sites on this body in the system the game is in, given any for that system
    /// and none for any other. None read are the common case and cost nothing.</summary>
    internal static IReadOnlyList<LandingSite> On(IParentBody? parent)
    {
        // When no sites are loaded, this returns before reading the current system or taking the
        // lock.
        if (parent is null || _all.Length == 0)
            return [];

        return Resolved(Universe.CurrentSystem).TryGetValue(parent.Id, out var sites) ? sites : [];
    }

    private static readonly Dictionary<string, LandingSite[]> NoSites = new(StringComparer.Ordinal);

    /// <summary>The sites that apply in a system, by body id, resolved again when the last
    /// answer was for a different system. A site for another system, or on a body the system
    /// lacks, is left out and reported once per system.</summary>
    private static Dictionary<string, LandingSite[]> Resolved(CelestialSystem? system)
    {
        if (system is null)
            return NoSites;

        lock (_gate)
        {
            if (_resolvedFor == (object)system)
                return _byBody;

            var gathered = new Dictionary<string, List<LandingSite>>(StringComparer.Ordinal);
            foreach (var site in _all)
            {
                // A name the system cannot find, or an object that is not an IParentBody, counts
                // as a missing body.
                var body = system.Get(site.Body) as IParentBody;

                // Left out: a site named for another system, or on a body this system lacks.
                var rejection = site.System.Length > 0 && !string.Equals(site.System, system.Id, StringComparison.OrdinalIgnoreCase)
                    ? $"is for the system '{site.System}'"
                    : body is null
                        ? $"is on the body '{site.Body}', which the system has not"
                        : "";
                // The system test comes first. A site with a non-empty System that differs from
                // the current system id, ignoring case, is rejected even when the body exists. An
                // empty System matches any system that has the body.
                if (rejection.Length > 0)
                {
                    // The key joins the site id and the system id, so each site is reported once
                    // per system until Forget clears the set.
                    if (_logged.Add($"{site.Id}\n{system.Id}"))
                        DefaultCategory.Log.Info($"[AFC] Landing sites: '{site.Id}' ({site.Source}) " +
                                                 $"{rejection}, so it is left out in '{system.Id}'.");
                    continue;
                }

                // The body is non-null here, because an empty rejection requires it.
                if (!gathered.TryGetValue(body!.Id, out var bucket))
                    gathered[body!.Id] = bucket = [];
                // The copy carries the id the system returned, which is the key that On later
                // looks up with parent.Id.
                bucket.Add(site with { Body = body!.Id }); // the body's id as the system spells it
            }

            // The buckets are frozen into arrays. The cache and its system are set last, still
            // inside the lock.
            _byBody = gathered.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray(), StringComparer.Ordinal);
            _resolvedFor = system;
            return _byBody;
        }
    }

    /// <summary>The site that holds this point on the body, or null when none does; which of
    /// the body's sites that is, LandingSiteRules decides.</summary>
    internal static LandingSite? Holding(IParentBody? parent, double latDeg, double lonDeg)
    {
        // The body's mean radius is passed along with its sites. A null body gives null.
        return parent is not null
            ? LandingSiteRules.Holding(On(parent), latDeg, lonDeg, parent.MeanRadius)
            : null;
    }

    /// <summary>The height at which the site holding this point fixes it, when that site has
    /// a fixed height.</summary>
    internal static bool TryFixedHeight(IParentBody? parent, double latDeg, double lonDeg, out double heightM)
    {
        heightM = double.NaN;
        if (_all.Length is 0)
            return false;

        var site = Holding(parent, latDeg, lonDeg);
        // A holding site without Fixed set counts as no site, and heightM stays NaN.
        if (site is not { Fixed: true })
            return false;

        heightM = site.HeightM;
        return true;
    }

    internal static bool TryFixedHeight(IParentBody? parent, double3 ccf, out double heightM)
    {
        heightM = double.NaN;
        if (_all.Length is 0 || parent is null)
            return false;

        // The body converts the body-fixed point, and its X and Y components are passed on as
        // latitude and longitude to the overload above.
        var lla = parent.GetLlaFromCcf(ccf);
        return TryFixedHeight(parent, lla.X, lla.Y, out heightM);
    }
}
