/*
 * Hands out process-wide message ids from one static counter, starting at 1. The single-slot
 * semaphore serializes callers, so concurrent awaiters each get a distinct value.
 */
namespace McuRouter
{
    internal static class MsgIdCounter
    {
        private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();
        private static uint LastId = 0;
        private static readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);

        public static async Task<uint> GetNextId()
        {
            uint id = 0;
            await semaphoreSlim.WaitAsync();
            try
            {
                // In the default unchecked context the counter wraps from uint.MaxValue back to 0.
                LastId++;
                id = LastId;
            }
            catch (Exception e)
            {
                MyLog.Error("GetNextIdAsync: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return id;
        }
    }
}
