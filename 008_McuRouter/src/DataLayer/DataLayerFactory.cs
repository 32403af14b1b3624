/*
 * Hands out one shared DataLayerPBX, built and initialized on the first Create call and returned
 * unchanged afterwards.
 */
using System.Net.WebSockets;
using System.Threading;
using System.Text.Json;
using Newtonsoft.Json;
using NLog;
using System.Net.Http;
using WmClasses;

namespace DataLayer
{
    public static class DataLayerFactory
    {
        private static DataLayerPBX? DataLayerPBXinstance;
        private static readonly object DataLayerPBXlock = new object();

        public static IDataLayer Create(CancellationToken token)
        {
            lock (DataLayerPBXlock)
            {
                if(DataLayerPBXinstance == null)
                {
                    var instance = new DataLayerPBX();
                    // Only the first caller's token reaches Init; tokens passed on later calls are
                    // ignored.
                    instance.Init(token, McuRouter.Config.Json!);
                    DataLayerPBXinstance = instance;
                }

                return DataLayerPBXinstance;
            }
        }
    }
}
