/*
 * Holds diagnostic meetings in a file-backed list and finds one by its open link under the base
 * class semaphore.
 */
using System.Runtime.Intrinsics.X86;

namespace McuRouter
{
    public class SharedMemoryDiagnosticMeeting : StoredLockedList<Meeting>
    {
        public SharedMemoryDiagnosticMeeting(string fileName) : base(fileName)
        {
        }

        internal async Task<Meeting?> GetByOpenLink(string openLink)
        {
            // The sanitized link is cut to its first 40 characters. A shorter link is kept
            // whole.
            openLink = McuRouter.Security.SanitizeParanoidString(openLink, 0);
            openLink = openLink.Substring(0, Math.Min(40, openLink.Length));

            Meeting? mtg = null;

            await semaphoreSlim.WaitAsync();
            try
            {
                var result = ItemList.Where(x => x.Value.OpenLink == openLink).FirstOrDefault();

                // FirstOrDefault over the pairs yields a pair with a null Value when nothing
                // matches, so both a miss and a caught error return null.
                if (result.Value != null)
                {
                    mtg = result.Value;
                    MyLog.Debug("DiagGetByOpenLink Found key={0} mid={1}", openLink, mtg.MeetingId);
                }

            }
            catch (Exception ex)
            {
                MyLog.Error("GetByOpenLink: " + ex.Message);
            }
            finally
            {
                _ = semaphoreSlim.Release();
            }
            return mtg;
        }
    }
}
