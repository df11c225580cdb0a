// Stand-in for the game's mod loader (StarMap) and its API: the attributes a mod's entry class
// carries, as the loader's documentation gives them, and the loader that finds the [StarMapMod]
// class of a mod assembly and calls its attributed methods in the loader's order; and the game's
// mod library with the player's mod list (which mods are switched on), where the loader puts a mod
// before it loads it.
using System.Reflection;

namespace StarMap.API
{
    /// <summary>Marks a mod's entry class; the loader creates one instance of it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StarMapModAttribute : Attribute { }

    /// <summary>Called as soon as the mod is loaded, with the game's record of the mod.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class StarMapImmediateLoadAttribute : Attribute { }

    /// <summary>Called once every mod has been loaded.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class StarMapAllModsLoadedAttribute : Attribute { }

    /// <summary>Called every frame before the game draws its UI, with the frame's step in seconds.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class StarMapBeforeGuiAttribute : Attribute { }

    /// <summary>Called every frame after the game drew its UI, with the frame's step in seconds.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class StarMapAfterGuiAttribute : Attribute { }

    /// <summary>Called when the mod is unloaded.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class StarMapUnloadAttribute : Attribute { }
}

namespace StarMap
{
    using StarMap.API;

    /// <summary>One loaded mod: its entry instance and its attributed methods.</summary>
    public sealed class LoadedMod
    {
        private readonly object _instance;
        private readonly MethodInfo? _allLoaded, _beforeGui, _afterGui, _unload;

        public KSA.Mod Mod { get; }
        public Type EntryType => _instance.GetType();

        private LoadedMod(object instance, KSA.Mod mod)
        {
            _instance = instance;
            Mod = mod;
            _allLoaded = Find<StarMapAllModsLoadedAttribute>();
            _beforeGui = Find<StarMapBeforeGuiAttribute>();
            _afterGui = Find<StarMapAfterGuiAttribute>();
            _unload = Find<StarMapUnloadAttribute>();
        }

        private MethodInfo? Find<T>() where T : Attribute =>
            _instance.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.GetCustomAttribute<T>() != null);

        /// <summary>
        /// Finds the [StarMapMod] class in <paramref name="assembly"/>, creates it and calls its
        /// [StarMapImmediateLoad] method with <paramref name="mod"/>.
        /// </summary>
        public static LoadedMod Load(Assembly assembly, KSA.Mod mod)
        {
            Type entry = assembly.GetTypes().Single(t => t.GetCustomAttribute<StarMapModAttribute>() != null);
            object instance = Activator.CreateInstance(entry, nonPublic: true)!;
            KSA.ModLibrary.Add(mod);
            var loaded = new LoadedMod(instance, mod);
            loaded.Call<StarMapImmediateLoadAttribute>(mod);
            KSA.ModLibrary.Loaded.Add(mod);
            return loaded;
        }

        public void AllModsLoaded() => _allLoaded?.Invoke(_instance, null);
        public void BeforeGui(double dt) => _beforeGui?.Invoke(_instance, [dt]);
        public void AfterGui(double dt) => _afterGui?.Invoke(_instance, [dt]);

        public void Unload()
        {
            _unload?.Invoke(_instance, null);
            KSA.ModLibrary.Loaded.Remove(Mod);
            KSA.ModLibrary.Remove(Mod.Id);
        }

        private void Call<T>(params object[] args) where T : Attribute => Find<T>()?.Invoke(_instance, args);
    }
}

namespace KSA
{
    /// <summary>The game's record of a mod: its id and folder.</summary>
    public sealed class Mod
    {
        public Mod(string id, string directoryPath)
        {
            Id = id;
            DirectoryPath = directoryPath;
        }

        public string Id { get; }
        public string DirectoryPath { get; }
    }

    /// <summary>One line of the player's mod list: a mod's id and whether it is switched on.</summary>
    public sealed class ModEntry
    {
        public ModEntry(string id, bool enabled)
        {
            Id = id;
            Enabled = enabled;
        }

        public string Id { get; }
        public bool Enabled { get; set; }
    }

    /// <summary>The player's mod list: every mod in the library, switched on or not.</summary>
    public sealed class ModManifest
    {
        public List<ModEntry> Mods { get; } = new();
    }

    /// <summary>The mods the game knows (its library and the player's list of them) and the ones it has loaded.</summary>
    public static class ModLibrary
    {
        private static readonly List<Mod> _library = new();

        public static List<Mod> Loaded { get; } = new();

        /// <summary>The player's mod list.</summary>
        public static ModManifest Manifest { get; } = new();

        /// <summary>The library's mod with this id, loaded or not; null when there is none.</summary>
        public static Mod? Find(string id) => _library.FirstOrDefault(m => m.Id == id);

        /// <summary>
        /// Puts a mod in the library and on the player's list (the loader does this before it loads
        /// the mod); a mod already there under the same id is replaced.
        /// </summary>
        public static void Add(Mod mod, bool enabled = true)
        {
            Remove(mod.Id);
            _library.Add(mod);
            Manifest.Mods.Add(new ModEntry(mod.Id, enabled));
        }

        /// <summary>Takes the mod with this id out of the library and the player's list.</summary>
        public static void Remove(string id)
        {
            _library.RemoveAll(m => m.Id == id);
            Manifest.Mods.RemoveAll(e => e.Id == id);
        }
    }
}
