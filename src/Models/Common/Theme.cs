namespace BrasaVia.Models.Common;

/// <summary>
/// The contents of Settings/theme.json.
/// </summary>
public class Theme
{
    public string? themeName { get; set; }
}
