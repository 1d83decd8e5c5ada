// Small working replacement for the Jotunn modding library: configs (PieceConfig, RequirementConfig, conversion configs, station names, settings-list attributes).
namespace Jotunn.Configs;

/// <summary>What a piece is used for (informational; the build menu category comes from Category).</summary>
public enum PieceUsages { Building, Crafting, Storage }

/// <summary>How a custom piece is registered: its piece table, build menu category, station and costs.</summary>
public class PieceConfig
{
    /// <summary>Prefab name of the crafting station needed nearby to build it; "" or null for none.</summary>
    public string CraftingStation { get; set; }

    /// <summary>Prefab name of the piece table it is added to, e.g. "_HammerPieceTable".</summary>
    public string PieceTable { get; set; }

    /// <summary>Build menu category written to Piece.m_category; null or "" keeps the prefab's.</summary>
    public string Category { get; set; }

    public PieceUsages[] Usage { get; set; }

    public RequirementConfig[] Requirements { get; set; }
}

/// <summary>One building cost: an item prefab name, its amount, and whether it is returned on deconstruction.</summary>
public class RequirementConfig
{
    public string Item { get; set; }
    public int Amount { get; set; } = 1;
    public bool Recover { get; set; } = true;
}

/// <summary>An item conversion added to a station prefab (by prefab names).</summary>
public abstract class ConversionConfig
{
    public string Station { get; set; }
    public string FromItem { get; set; }
    public string ToItem { get; set; }
}

/// <summary>A conversion added to the station's Smelter.m_conversion.</summary>
public class SmelterConversionConfig : ConversionConfig { }

/// <summary>A conversion added to the station's Fermenter.m_conversion.</summary>
public class FermenterConversionConfig : ConversionConfig
{
    public int ProducedItems { get; set; } = 4;
}

/// <summary>A conversion added to the station's CookingStation.m_conversion.</summary>
public class CookingConversionConfig : ConversionConfig
{
    public float CookTime { get; set; } = 10f;
}

/// <summary>Prefab names of the game's stations that carry a Smelter.</summary>
public static class Smelters
{
    public const string Smelter = "smelter";
    public const string CharcoalKiln = "charcoal_kiln";
    public const string Windmill = "windmill";
}

/// <summary>Prefab names of the game's stations that carry a Fermenter.</summary>
public static class Fermenters
{
    public const string Fermenter = "fermenter";
}

/// <summary>Prefab names of the game's stations that carry a CookingStation.</summary>
public static class CookingStations
{
    public const string CookingStation = "piece_cookingstation";
}

/// <summary>
/// Settings-list hints stored in a setting's ConfigDescription.Tags by BindConfigInOrder.
/// </summary>
public sealed class ConfigurationManagerAttributes
{
    /// <summary>Position in its section's list: a higher Order is listed first.</summary>
    public int Order;

    /// <summary>True when the value comes from the server: only an admin may change it there.</summary>
    public bool IsAdminOnly;
}
