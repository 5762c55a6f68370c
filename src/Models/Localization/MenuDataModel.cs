using System.Collections.Generic;

namespace BrasaVia.Models.Localization;

/// <summary>
/// The menu texts of Language/menu.json, by key.
/// </summary>
public class MenuDataModel : Dictionary<string, string>
{
}
