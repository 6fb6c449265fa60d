namespace LanviVo.Core;

/// <summary>UI language picker order.</summary>
public static class SupportedUiLanguages
{
    /// <summary>Culture codes.</summary>
    public static readonly string[] Codes = ["en", "hu", "de", "fr", "sk", "it", "es", "nl", "ru"];
}
