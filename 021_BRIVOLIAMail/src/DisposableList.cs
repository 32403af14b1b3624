/*
 * A list that disposes its non-null items in list order when disposed.
 */
namespace _BRIVOLIA.Mail
{
    public sealed class DisposableList : List<IDisposable>, IDisposable
    {
        public void Dispose()
        {
            foreach (var item in this)
            {
                item?.Dispose();
            }
        }
    }
}
