namespace LorlaLor.Companion;

/// <summary>Whose mark the desk wears: the stock LorlaLor one, or a partner's name, icon and colours.</summary>
internal sealed class BrandMark
{
    public static readonly BrandMark LorlaLor = new("LorlaLor", null, null, null);

    public BrandMark(string name, string? iconUrl, string? accentHex, string? secondaryHex)
    {
        Name = name;
        IconUrl = iconUrl;
        AccentHex = accentHex;
        SecondaryHex = secondaryHex;
    }

    public string? Name { get; }
    public string? IconUrl { get; }
    public string? AccentHex { get; }
    public string? SecondaryHex { get; }

    /// <summary>Changes whenever any part of the mark does.</summary>
    public string Key => string.Join("|", Name, IconUrl, AccentHex, SecondaryHex);
}
