/*
 * Contract under which the client integration templates source is resolved on its own (the update API lists it by itself).
 */
namespace ProductUpdater.Categories;

public interface IIntegrationUpdateSource : IUpdateSource
{
}
