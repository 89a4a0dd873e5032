namespace LorlaLor.Companion;

/// <summary>What the policy fetch needs to know about this install.</summary>
internal static class TzConfig
{
    /// <summary>The journal API base, the same one TzApi talks to.</summary>
    public static string ApiBase => TzApi.BaseUrl;

    public const string AppName = "LorlaLor.Companion";

    public static bool Linked => AccountStore.Load().Linked;

    /// <summary>The token the desk was linked with.</summary>
    public static string OverlayToken => AccountStore.Load().Token;
}
