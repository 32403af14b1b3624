/*
 * Pairs a prompt's name with where that prompt is used.
 */
namespace ConfigurationManagementModel
{
    public record UsedPrompt(string PromptName, string UsedIn);
}
