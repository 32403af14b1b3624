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

        public static IDataLayer Create(CancellationToken token)
        {
            if(DataLayerPBXinstance == null)
            {
                DataLayerPBXinstance = new DataLayerPBX();
                // Only the first caller's token reaches Init; tokens passed on later calls are
                // ignored.
                DataLayerPBXinstance.Init(token, McuRouter.Config.Json!);
            }

            return DataLayerPBXinstance;
        }
    }
}
