/*
 * Contract under which the server-side CRM templates source is resolved on its own (the update API lists it by itself).
 */
namespace ProductUpdater.Categories;

public interface ICrmUpdateSource : IUpdateSource
{
}
