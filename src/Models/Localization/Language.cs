/*
 * Holds the data shapes for language selection and for the localised UI strings. langItem and
 * Language are XML-serializable, with item fields and the theme name as attributes and the list as
 * a languageList element of langItem entries. CreateDefault builds a two-entry list in code.
 * GlanguageDataModel loads its own data: its constructor reads a menu list and five string tables
 * from JSON under the application's base directory, trying a resolved location first and the
 * Language folder second. Nothing is cached, so each construction reads the files again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace BrasaVia.Models.Localization;

[Serializable]
[XmlType(AnonymousType = true)]
public partial class langItem
{
    [XmlAttribute]
    public string langID { get; set; }

    [XmlAttribute]
    public string langName { get; set; }

    [XmlAttribute]
    public string lang { get; set; }
}

[Serializable]
[XmlType(AnonymousType = true)]
[XmlRoot("Language", Namespace = "", IsNullable = false)]
public partial class Language
{
    private string themeNameField;

    /// <summary>
    /// Serialized as a languageList element wrapping one langItem element per entry. With
    /// IsNullable false, null entries are not written as nil elements.
    /// </summary>
    [XmlArray("languageList")]
    [XmlArrayItem("langItem", IsNullable = false)]
    public langItem[] languageList { get; set; }

    [XmlAttribute]
    public string themeName
    {
        get
        {
            return themeNameField;
        }
        set
        {
            themeNameField = value;
        }
    }

    /// <summary>
    /// Builds entries with langIDs "1" and "2" and culture names en-US and ko-KR. themeName is not
    /// set, so it stays null.
    /// </summary>
    public static Language CreateDefault()
    {
        return new Language
        {
            languageList = new[]
            {
                new langItem
                {
                    langID = "1",
                    langName = "English",
                    lang = "en-US"
                },
                new langItem
                {
                    langID = "2",
                    langName = "한국어",
                    lang = "ko-KR"
                }
            }
        };
    }
}

public class LanguageDataModel
{
    public List<Dictionary<string, string>> LanguageList { get; set; }

    /// <summary>
    /// Starts with an empty list, so a new instance never exposes a null LanguageList.
    /// </summary>
    public LanguageDataModel()
    {
        LanguageList = new List<Dictionary<string, string>>();
    }
}

public partial class GlanguageDataModel
{
    /// <summary>
    /// The properties are get-only, so they are assigned once in the constructor and cannot be
    /// swapped afterwards. The dictionaries themselves stay mutable.
    /// </summary>
    public List<Dictionary<string, string>> languageList { get; }

    public Dictionary<string, string> StatusHeaderControls { get; }

    public Dictionary<string, string> ManageUnitsControls { get; }

    public Dictionary<string, string> LogUC { get; }

    public Dictionary<string, string> SettingsControls { get; }

    public Dictionary<string, string> Info { get; }

    /// <summary>
    /// Each table is loaded the same way. The resolved file is read and parsed once to test for
    /// null, then read and parsed again to keep the result. Only if it parses to JSON null is the
    /// fallback under Language read instead. A missing or invalid resolved file throws out of the
    /// constructor without trying the fallback.
    /// </summary>
    public GlanguageDataModel()
    {
        string basePath = System.AppContext.BaseDirectory;
        // Language 폴더에 모든 언어 파일 로드
        string langFolder = LanguageFileResolver.ResolveFolder(basePath, "Lange", "Language");
        string langMenuJson = Path.Combine(langFolder, "menu.json");
        string langPath = Path.Combine(basePath, "Language/menu.json");

        // For example, if the resolved menu.json holds null, languageList comes from
        // basePath/Language/menu.json. If that file also holds null, languageList ends up null.
        languageList = ((JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(File.ReadAllText(langMenuJson)) != null) ? JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(File.ReadAllText(langMenuJson)) : JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(File.ReadAllText(langPath)));

        string statusHeaderPath = LanguageFileResolver.ResolveFile(basePath, "Lange/StatusHeaderControls.json");
        string statusHeaderFallbackPath = Path.Combine(basePath, "Language/StatusHeaderControls.json");
        StatusHeaderControls = ((JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(statusHeaderPath)) != null) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(statusHeaderPath)) : JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(statusHeaderFallbackPath)));

        string manageUnitsPath = LanguageFileResolver.ResolveFile(basePath, "Lange/ManageUnitsControls.json");
        string manageUnitsFallbackPath = Path.Combine(basePath, "Language/ManageUnitsControls.json");
        ManageUnitsControls = ((JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(manageUnitsPath)) != null) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(manageUnitsPath)) : JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(manageUnitsFallbackPath)));

        string logPath = LanguageFileResolver.ResolveFile(basePath, "Lange/LogUC.json");
        string logFallbackPath = Path.Combine(basePath, "Language/LogUC.json");
        LogUC = ((JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(logPath)) != null) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(logPath)) : JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(logFallbackPath)));

        string settingsPath = LanguageFileResolver.ResolveFile(basePath, "Lange/SettingsControls.json");
        string settingsFallbackPath = Path.Combine(basePath, "Language/SettingsControls.json");
        SettingsControls = ((JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(settingsPath)) != null) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(settingsPath)) : JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(settingsFallbackPath)));

        string infoPath = LanguageFileResolver.ResolveFile(basePath, "Lange/Info.json");
        string infoFallbackPath = Path.Combine(basePath, "Language/Info.json");
        Info = ((JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(infoPath)) != null) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(infoPath)) : JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(infoFallbackPath)));
    }
}
