namespace AdvancedFlightComputer.Features.Ui.Logic;

using System.Text;

/// <summary>
/// Readable part names from KSA's <c>_Prefab_</c> names: the text after the mark, with underscores
/// as spaces and word breaks inserted where the casing changes.
/// </summary>
internal static class PartNames
{
    private const string PrefabMark = "_Prefab_";

    /// <summary>
    /// The words a prefab name renders as. A name without the prefab mark is returned unchanged.
    /// A space goes in before an upper-case letter or digit that follows a lower-case letter, and
    /// before the last capital of an acronym that starts a new word.
    /// </summary>
    public static string Display(string name)
    {
        var cut = name.IndexOf(PrefabMark, System.StringComparison.Ordinal);
        if (cut < 0) return name;
        var core = name[(cut + PrefabMark.Length)..];

        var words = new StringBuilder(core.Length + 4);
        for (var i = 0; i < core.Length; i++)
        {
            var ch = core[i];
            if (ch == '_')
            {
                words.Append(' ');
                continue;
            }

            var after = i > 0 && char.IsLower(core[i - 1])
                && (char.IsUpper(ch) || char.IsDigit(ch));
            var acronym = i > 0 && i + 1 < core.Length
                && char.IsUpper(core[i - 1]) && char.IsUpper(ch) && char.IsLower(core[i + 1]);
            if (after || acronym)
                words.Append(' ');
            words.Append(ch);
        }
        return words.ToString();
    }
}
