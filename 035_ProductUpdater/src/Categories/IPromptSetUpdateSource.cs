/*
 * Contract under which the prompt sets source is resolved on its own (the update API lists it by itself).
 */
namespace ProductUpdater.Categories;

public interface IPromptSetUpdateSource : IUpdateSource
{
}
