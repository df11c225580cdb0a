/*
 * Holds per-body overrides of setting defaults, keyed first by body name and then by setting key,
 * and reads them from a small TOML-like text. Load builds fresh copies of the built-in tables and
 * writes every accepted value into them. Only at its end are the copies made the live tables, so
 * nothing read from them changes until the whole document is read. Reset puts the built-ins back.
 * DefaultOf, On, Overrides and GhostText all read the live tables. On hands out a spec whose
 * Default is already the body's number, and GhostText puts the body's name in capitals before the
 * ghost when the body's table names the key.
 */
using System.Globalization;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// The several settings' defaults of one body, where the body's own table holds a number.
/// </summary>
/// <remarks>
/// Reading a number that is not in the table gives the spec's own default, so a body's table
/// holds only what it changes and a body nobody wrote about reads exactly as before.
/// </remarks>
internal static class BodyDefaults
{
    /// <summary>
    /// The name of the file the defaults are read from.
    /// </summary>
    internal const string FileName = "body-defaults.toml";

    /// <summary>
    /// A whole sheet of defaults read from a TOML document, in which a missing table or a missing
    /// number simply leaves the built-in default standing.
    /// </summary>
    /// <param name="lines">The lines of the document.</param>
    /// <param name="unread">Every line, number and flag of the document that was not taken.</param>
    /// <returns>How many values the document set.</returns>
    /// <remarks>
    /// <para>
    /// A body or a value the document leaves out keeps its built-in default, so a file trimmed
    /// down to what matters reads as a whole sheet.
    /// </para>
    /// <para>
    /// A number outside the spec's range, a flag that is not true or false, an unknown key, a
    /// bad table header or a line outside any table is left out and listed in
    /// <paramref name="unread"/>.
    /// </para>
    /// </remarks>
    public static int Load( IEnumerable<string> lines, out string unread )
    {
        // Starting from copies means a document adds to the built-ins. Luna's built-in numbers
        // survive unless the document names them. A key written twice keeps its last value, and
        // set counts both writes.
        var doubles = Copy( BuiltInDoubles );
        var flags = Copy( BuiltInBools );
        var notUsed = new List<string>();
        var set = 0;
        // table stays null until the first good header, and a bad header sets it back to null. Key
        // lines after a bad header are refused rather than filed under the body before it.
        string? table = null;

        var lineNumber = 0;

        foreach ( var raw in lines )
        {
            lineNumber++;

            // A # anywhere ends the line's content, quoted or not, and the rest is trimmed.
            var line = StripComment( raw ).Trim();

            if ( line.Length == 0 )
            {
                continue;
            }

            if ( line[ 0 ] == '[' )
            {
                // A header is taken only when it is longer than two characters, ends in ] and does
                // not start with [[. The name is trimmed and its quotes are dropped, so [Luna] and
                // [ "Luna" ] both name Luna.
                table = line.Length <= 2 || line[ ^1 ] != ']' || line[ 1 ] == '['
                    ? null
                    : Unquote( line[ 1..^1 ].Trim() );

                // Both a refused header and one whose name unquotes to nothing are reported.
                // Either way, table is now null.
                if ( string.IsNullOrEmpty( table ) )
                {
                    notUsed.Add( $"line {lineNumber}: table {line}" );
                    table = null;
                }

                continue;
            }

            var equals = line.IndexOf( '=' );

            // A line with no =, a line starting with =, or any key line before a usable header is
            // reported whole, with its line number.
            if ( equals <= 0 || table is null )
            {
                notUsed.Add( $"line {lineNumber}: {line}" );

                continue;
            }

            // The split is at the first =, so a value may itself hold an =. Unlike a table name,
            // the key is not unquoted.
            var key = line[ ..equals ].Trim();
            var value = line[ (equals + 1).. ].Trim();

            // Which spec the key means decides how the value is read and whether the table keeps
            // it: a number against its range, a word of yes or no as it is.
            if ( TryFindDouble( key, out var spec ) )
            {
                // The number is read in the invariant culture and must be finite and inside the
                // spec's closed range. A value such as 1e309 parses to infinity and is refused,
                // and the built-in value stays.
                if ( double.TryParse( value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number ) &&
                    double.IsFinite( number ) && number >= spec.Min && number <= spec.Max )
                {
                    // Table creates the body's table on first use, so a body the built-ins do not
                    // know is added.
                    Table( doubles, table )[ key ] = number;
                    set++;
                }
                else
                {
                    notUsed.Add(
                        $"{table}.{key} = {value} (out of {spec.Min.ToString( CultureInfo.InvariantCulture )}..{
                            spec.Max.ToString( CultureInfo.InvariantCulture )} or no number)" );
                }
            }
            else if ( TryFindBool( key, out var flag ) )
            {
                // bool.TryParse takes true or false in any letter case; words such as yes or 1 are
                // refused.
                if ( bool.TryParse( value, out var word ) )
                {
                    Table( flags, table )[ key ] = word;
                    set++;
                }
                else
                {
                    notUsed.Add( $"{table}.{key} = {value} (not true or false)" );
                }
            }
            else
            {
                // A key that neither spec list knows is reported without its value.
                notUsed.Add( $"{table}.{key} (no such setting)" );
            }
        }

        // Because the copies started from the built-ins, a document that sets nothing still wipes
        // out an earlier document's values.
        _doubles = doubles;
        _bools = flags;
        // An empty string means every line was taken.
        unread = string.Join( "; ", notUsed );

        return set;
    }

    /// <summary>
    /// Throws away what a document set and takes the built-in defaults back.
    /// </summary>
    public static void Reset()
    {
        // Fresh copies, so the live tables never share a dictionary with the built-ins that Load
        // copies from.
        _doubles = Copy( BuiltInDoubles );
        _bools = Copy( BuiltInBools );
    }

    /// <summary>
    /// The default of one spec for one body: the body's table's number where there is one, the
    /// spec's own default where there is not.
    /// </summary>
    /// <param name="spec">The setting.</param>
    /// <param name="body">The body, as the table names it; <c>null</c> or empty for none.</param>
    public static double DefaultOf( in SettingSpec spec, string? body )
    {
        // Any of three misses gives the spec's own default: no body, no table for the body, or no
        // entry for the key. With the built-ins live, Luna reading the PeKm spec gets 30.
        if ( string.IsNullOrEmpty( body ) || !_doubles.TryGetValue( body, out var table ) ||
            !table.TryGetValue( spec.Key, out var value ) )
        {
            return spec.Default;
        }

        return value;
    }

    /// <summary>
    /// The default of one flag for one body: the body's table's word where there is one, the
    /// flag's own where there is not.
    /// </summary>
    /// <param name="spec">The flag.</param>
    /// <param name="body">The body, as the table names it; <c>null</c> or empty for none.</param>
    public static bool DefaultOf( in BoolSpec spec, string? body )
    {
        // The flag tables are empty unless a loaded document set a flag, so until then this gives
        // the flag's own default.
        if ( string.IsNullOrEmpty( body ) || !_bools.TryGetValue( body, out var table ) ||
            !table.TryGetValue( spec.Key, out var value ) )
        {
            return spec.Default;
        }

        return value;
    }

    /// <summary>
    /// The spec with the given body's number standing where it has one.
    /// </summary>
    /// <param name="spec">The spec.</param>
    /// <param name="body">The body; <c>null</c> or empty reads no table.</param>
    /// <returns>The same spec; this body's default where its table holds one.</returns>
    /// <remarks>
    /// Any key a body's table names becomes the spec's default for that body, so everything that
    /// reads the spec's default works off the body's number without knowing of the table.
    /// </remarks>
    public static SettingSpec On( in SettingSpec spec, string? body )
    {
        // Without an entry, the spec comes back as it was, keeping its own Default.
        if ( !Overrides( body, spec.Key ) )
        {
            return spec;
        }

        var on = spec;
        on = on with { Default = DefaultOf( in spec, body ) };

        return on;
    }

    /// <summary>
    /// The flag with the given body's default standing, where the body's table names the flag.
    /// </summary>
    /// <param name="spec">The flag.</param>
    /// <param name="body">The body; <c>null</c> or empty reads no table.</param>
    public static BoolSpec On( in BoolSpec spec, string? body )
    {
        if ( !Overrides( body, spec.Key ) )
        {
            return spec;
        }

        var on = spec;
        on = on with { Default = DefaultOf( in spec, body ) };

        return on;
    }

    /// <summary>
    /// Whether the body's table names the setting at all.
    /// </summary>
    /// <param name="body">The body, as the table names it; <c>null</c> or empty for none.</param>
    /// <param name="key">The setting's key.</param>
    public static bool Overrides( string? body, string key ) =>
        !string.IsNullOrEmpty( body ) &&
        ( _doubles.TryGetValue( body, out var doubles ) && doubles.ContainsKey( key ) ||
          _bools.TryGetValue( body, out var bools ) && bools.ContainsKey( key ) );

    /// <summary>
    /// What an empty box on the setting's own field reads when its body has a number in the
    /// table: the ghost, with the body's name before it.
    /// </summary>
    /// <param name="spec">The setting.</param>
    /// <param name="body">The body.</param>
    /// <returns>The ghost text, or the plain one where the body has no number of its own.</returns>
    public static string GhostText( in SettingSpec spec, string? body )
    {
        // The ghost is built from the spec with the body's number in it, so for Luna it shows
        // Luna's figure, not the spec's.
        var ghost = SettingMath.GhostText( On( in spec, body ) );

        // body is never empty when Overrides is true, so BodyWord always gets a name to put in
        // capitals.
        return Overrides( body, spec.Key ) ? $"{BodyWord( body )} {ghost}" : ghost;
    }

    /// <summary>
    /// As <see cref="GhostText(in SettingSpec,string?)"/>, for a flag.
    /// </summary>
    public static string GhostText( in BoolSpec spec, string? body )
    {
        var ghost = SettingMath.GhostText( On( in spec, body ) );

        return Overrides( body, spec.Key ) ? $"{BodyWord( body )} {ghost}" : ghost;
    }

    /// <summary>
    /// The body's name as the ghost puts it, in capitals.
    /// </summary>
    /// <param name="body">The body.</param>
    private static string BodyWord( string body ) => body.ToUpperInvariant();

    /// <summary>
    /// The table one body's keys live under.
    /// </summary>
    /// <param name="all">The tables.</param>
    /// <param name="body">The body's name.</param>
    /// <returns>The existing table, or a new one filed under the name.</returns>
    private static Dictionary<string, T> Table<T>( Dictionary<string, Dictionary<string, T>> all, string body )
    {
        if ( !all.TryGetValue( body, out var table ) )
        {
            // The new table compares keys by ordinal, like its parent, so names and keys match
            // case-sensitively: a table [luna] is a body apart from Luna.
            all[ body ] = table = new Dictionary<string, T>( StringComparer.Ordinal );
        }

        return table;
    }

    /// <summary>
    /// A fresh copy of the tables, so the live ones can be swapped in one assignment.
    /// </summary>
    /// <param name="from">The tables.</param>
    private static Dictionary<string, Dictionary<string, T>> Copy<T>(
        Dictionary<string, Dictionary<string, T>> from )
    {
        // Both levels are copied, so writing into a copied body table never reaches the source.
        var copy = new Dictionary<string, Dictionary<string, T>>( StringComparer.Ordinal );

        foreach ( var (body, table) in from )
        {
            copy[ body ] = new Dictionary<string, T>( table, StringComparer.Ordinal );
        }

        return copy;
    }

    /// <summary>
    /// A line with its comment taken off.
    /// </summary>
    /// <param name="line">The line.</param>
    private static string StripComment( string line )
    {
        var hash = line.IndexOf( '#' );

        return hash < 0 ? line : line[ ..hash ];
    }

    /// <summary>
    /// A word in quotes with the quotes taken off, the word as it is when it has none.
    /// </summary>
    /// <param name="text">The word, with or without quotes.</param>
    private static string Unquote( string text ) =>
        text.Length >= 2 && text[ 0 ] == '"' && text[ ^1 ] == '"' ? text[ 1..^1 ] : text;

    /// <summary>
    /// The number behind a key.
    /// </summary>
    /// <param name="key">The key as the file names it.</param>
    /// <param name="found">What the specs say of the number.</param>
    private static bool TryFindDouble( string key, out SettingSpec found )
    {
        // A linear search over every number spec by exact key; the first spec with the key wins.
        foreach ( var spec in GuidanceSettingSpecs.AllDoubles )
        {
            if ( spec.Key == key )
            {
                found = spec;

                return true;
            }
        }

        // Load reads found only when this returns true.
        found = default;

        return false;
    }

    /// <summary>
    /// The flag behind a key.
    /// </summary>
    /// <param name="key">The key as the file names it.</param>
    /// <param name="found">What the specs say of the flag.</param>
    private static bool TryFindBool( string key, out BoolSpec found )
    {
        foreach ( var spec in GuidanceSettingSpecs.AllBools )
        {
            if ( spec.Key == key )
            {
                found = spec;

                return true;
            }
        }

        found = default;

        return false;
    }

    /// <summary>
    /// The bodies with a table of their own, keyed by body.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, double>> BuiltInDoubles =
        new( StringComparer.Ordinal )
        {
            [ "Luna" ] = new( StringComparer.Ordinal )
            {
                [ GuidanceSettingSpecs.ConvexHandoverAltKm.Key ] = 10.0,
                [ GuidanceSettingSpecs.PeKm.Key ] = 30.0,
                [ GuidanceSettingSpecs.ApKm.Key ] = 50.0,
            },
        };

    /// <summary>
    /// The bodies' flags, with none of their own.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, bool>> BuiltInBools =
        new( StringComparer.Ordinal );

    /// <summary>
    /// The live number tables: the built-ins with what the last document set.
    /// </summary>
    private static Dictionary<string, Dictionary<string, double>> _doubles = Copy( BuiltInDoubles );

    /// <summary>
    /// The flags likewise.
    /// </summary>
    private static Dictionary<string, Dictionary<string, bool>> _bools = Copy( BuiltInBools );
}
