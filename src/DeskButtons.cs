namespace LorlaLor.Companion;

/// <summary>The rules panel's LOG TRADE; the mission guide pulses it like any BrandButton.</summary>
internal sealed class LogTradeButton : BrandButton
{
    public LogTradeButton() : base("LOG TRADE", primary: false) { }
}

/// <summary>END SESSION, shown while a session is live.</summary>
internal sealed class EndSessionButton : BrandButton
{
    public EndSessionButton() : base("END SESSION", primary: false) { }
}
