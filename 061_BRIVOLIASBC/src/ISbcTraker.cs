/*
 * Starts and stops tracking and exposes the manager holding the entries.
 */
namespace _BRIVOLIA.SBC
{
    public interface ISbcTraker
    {
        void Start();
        void Stop();
        ISbcItemsManager SbcStateManager { get; }
    }
}
