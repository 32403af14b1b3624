// Stand-in for the configuration object model: saves or deletes a list of configuration objects in
// one transaction.
namespace SOLLAVEX.Configuration;

public static class CollectionTransactionsHelper
{
    /// <summary>Saves all the objects in one committed batch.</summary>
    public static IOMTransactionResult OMSave<T>(this IEnumerable<T> items, string name = null) where T : IOMSnapshot
    {
        var list = items.ToArray();
        using var batch = new OMTransaction((list.FirstOrDefault() as OMObject)?.Root ?? PhoneSystem.Root, name);
        batch.AppendUpdate(list.Cast<IOMSnapshot>().ToArray());
        return batch.Commit();
    }

    /// <summary>Saves one object in a committed batch.</summary>
    public static IOMTransactionResult OMSave(this IOMSnapshot item, string name = null) => new[] { item }.OMSave(name);

    /// <summary>Deletes one object in a committed batch.</summary>
    public static IOMTransactionResult OMDelete(this IOMSnapshot item, string name = null) => new[] { item }.OMDelete(name);

    /// <summary>Deletes all the objects in one committed batch.</summary>
    public static IOMTransactionResult OMDelete<T>(this IEnumerable<T> items, string name = null) where T : IOMSnapshot
    {
        var list = items.ToArray();
        using var batch = new OMTransaction((list.FirstOrDefault() as OMObject)?.Root ?? PhoneSystem.Root, name);
        batch.AppendDelete(list.Cast<IOMSnapshot>().ToArray());
        return batch.Commit();
    }

}
