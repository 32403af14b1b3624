/*
 * Reads and changes which voice prompt set the phone system treats as active, and imports a prompt
 * set definition from an XML file into the configuration. The active set is found through a root
 * parameter that holds a folder name. When no set has that folder, the getter falls back to a set
 * with a fixed name and stores it through the setter, which also records the time of the change.
 * The import either updates the prompt set with the same name or creates one, then replaces its
 * whole prompt list from the file and saves it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using ParameterType = SOLLAVEX.Configuration.ParameterType;

namespace ExtensionUtils;

public static class PromptsUtilites
{
    /// <summary>
    /// Gives an empty string when the parameter is unset, so the getter's folder match finds
    /// nothing and the fallback is used.
    /// </summary>
    public static string ActivePromptSetFolder => PhoneSystem.Root.GetParameterValue(ParameterDefinitions.CurrPromptName.Name) ?? string.Empty;

    public static PromptSet ActivePromptSet
    {
        get
        {
            var folder = ActivePromptSetFolder;
            var result = PhoneSystem.Root.GetPromptSets().ExtractFirstOrDefault(x => x.Folder.Equals(folder));
            if (result != null) return result!;
            result = PhoneSystem.Root.GetPromptSets().ExtractFirstOrDefault(x => x.PromptSetName.Equals("Standard English Prompts Set"));
            if (result == null) throw new Exception("No standard prompt set found");
            // Storing the fallback means later reads find it by folder directly.
            ActivePromptSet = result; return result!;
        }
        set
        {
            var root = PhoneSystem.Root;
            // On first use the parameter is created with its description; after that only its
            // value is updated. The timestamp parameter below follows the same pattern.
            if (root.GetParameterValue(ParameterDefinitions.CurrPromptName.Name) == null)
                root.SetParameter(ParameterDefinitions.CurrPromptName.Name, value.Folder,
                    ParameterType.Integer, ParameterDefinitions.CurrPromptName.Description);
            else
                root.SetParameter(ParameterDefinitions.CurrPromptName.Name, value.Folder);

            if (root.GetParameterValue(ParameterDefinitions.PromptDateTime.Name) == null)
                root.SetParameter(ParameterDefinitions.PromptDateTime.Name, DateTime.Now.ToString(),
                    ParameterType.Integer, ParameterDefinitions.PromptDateTime.Description);
            else
                root.SetParameter(ParameterDefinitions.PromptDateTime.Name, DateTime.Now.ToString());
        }
    }

    /// <summary>
    /// Reads promptset xml file and creates or modify prompts in DB.
    /// </summary>
    /// <param name="path">Path to promptset xml file.</param>
    public static PromptSet? WritePromptsToDb(string path)
    {
        var xmlDoc = XDocument.Load(path);
        var pSystem = PhoneSystem.Root;

        var infoNode = xmlDoc.Elements("set").FirstOrDefault()?.Elements("info").FirstOrDefault();
        // The file needs a set root with an info child that has at least five attributes; anything
        // less returns null before any prompt set is looked up. A missing name attribute throws
        // when it is indexed below.
        if (infoNode == null || infoNode.Attributes().Count() <= 4)
            return null;

        var infoAttrs = infoNode.Attributes()
            .ToDictionary(attr => attr.Name.ToString(), attr => attr.Value);

        // Sets are matched by name only, so importing a file whose name already exists overwrites
        // that set instead of adding a second one.
        var promptSet = pSystem.GetPromptSets().ExtractFirstOrDefault(pSet => pSet.PromptSetName.Equals(infoAttrs["name"]));
        if (promptSet == null)
        {
            promptSet = pSystem.CreatePromptSet(
                infoAttrs["name"],
                infoAttrs.TryGetValue("id", out var value) ? value : string.Empty,
                infoAttrs.TryGetValue("language", out var infoAttrsLanguage) ? infoAttrsLanguage.ToLowerInvariant() : string.Empty,
                infoAttrs.TryGetValue("language", out var infoAttrsFormat) ? infoAttrsFormat.ToLowerInvariant() : string.Empty
            );
        }
        else
        {
            // Attributes absent from the file keep the set's current values.
            promptSet.Folder = infoAttrs.TryGetValue("id", out var attr) ? attr : promptSet.Folder;
            promptSet.LanguageCode = infoAttrs.TryGetValue("language", out var l) ? l : promptSet.LanguageCode;
            promptSet.CultureCode = infoAttrs.TryGetValue("language", out var c) ? c : promptSet.CultureCode;
        }
        if (infoAttrs.TryGetValue("system", out var system))
            promptSet.PromptSetType = system.Equals("1") ? PromptSetType.System : PromptSetType.User;
        if (infoAttrs.TryGetValue("version", out var version))
            promptSet.Version = version;

        var langopt = infoNode.Elements("langopts").FirstOrDefault();
        if (langopt != null && langopt.Attributes().Any())
            promptSet.UseAlternateNumberPronunciation = langopt.Attributes().First().Value.Equals("1");

        var descNode = infoNode.Elements("description").FirstOrDefault();
        if (descNode?.Value is not null)
            promptSet.Description = descNode.Value;

        // This replaces the whole prompt list, so prompts missing from the file are dropped.
        // Prompt elements without attributes are skipped, and id, file and text are passed as null
        // when they are absent.
        promptSet.Prompts = xmlDoc.Descendants("prompt")
            .Where(x => x.Attributes().Any())
            .Select(x => promptSet.CreatePrompt(x?.Attribute("id")?.Value, x?.Attribute("file")?.Value, x?.Value)).ToArray();

        promptSet.Save();

        return promptSet;
    }
}
