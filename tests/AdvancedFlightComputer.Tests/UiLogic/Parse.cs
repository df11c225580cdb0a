namespace AdvancedFlightComputer.Tests.UiLogic;

/// <summary>The mod's enums are internal, so theory rows name their values as text.</summary>
internal static class Parse
{
    public static T As<T>(string name) where T : struct, Enum => Enum.Parse<T>(name);

    public static T? Maybe<T>(string name) where T : struct, Enum => name.Length == 0 ? null : Enum.Parse<T>(name);
}
