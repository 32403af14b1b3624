/*
 * Keeps converter records in a file-backed list keyed by host. Each setter looks the host up,
 * changes one field and saves the whole list, and an unknown host is ignored with nothing written.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;

namespace McuRouter
{
    public class SharedMemoryConverter : StoredLockedList<ConverterData>
    {
        public SharedMemoryConverter(string fileName) : base(fileName)
        {
        }

        public async Task UpdateStatusAsync(string converterHost, JArray status)
        {
            var item = await Get(converterHost).ConfigureAwait(false);
            if(item != null)
            {
                item.Status = status;
                SaveToFile();
            }
        }

        /// <summary>
        /// Returns only records whose Available flag is set, so an empty store gives an empty list.
        /// </summary>
        public async Task<List<ConverterData>> GetOnline()
        {
            return (await GetAll().ConfigureAwait(false)).Where(md => md.Available).ToList();
        }

		public async Task SetConnected(string converterHost, bool connected)
        {
            var mcu = await Get(converterHost).ConfigureAwait(false);
            if (mcu != null)
            {
                mcu.Connected = connected;
                SaveToFile();
            }
        }
    }
}
