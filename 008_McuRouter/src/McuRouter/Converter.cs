/*
 * Handles one document converter connection through its connect, disconnect and message cycle,
 * keeping the shared converter record for its host in step. OnConnecting puts this instance into
 * the record found by Host and marks it not connected. OnConnected marks it connected and sends
 * the start request, and OnDisconnected marks it not connected again. The first message received
 * after that is taken as the start reply, and later messages are routed by notification and
 * action.
 */
using Newtonsoft.Json.Linq;
using NLog;
using McuRouter.Receivers;

namespace McuRouter
{
    public class Converter : RemoteService
    {
        static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        public override void Init(JObject jo, IRemoteServiceManager remoteServiceManager, RemoteServiceSession? remoteServiceSession = null)
        {
            base.Init(jo, remoteServiceManager, remoteServiceSession);
        }

        public override async Task OnConnecting()
        {
            ConverterData c = await SM.Converters.Get(Host);
            MyLog.Debug("Old Converter="+c.Converter.GetHashCode().ToString()+" New Converter="+GetHashCode().ToString());
            // The record for Host now points at this instance, replacing whichever one a previous
            // connection left there; the logged hash codes tell the two apart.
            c.Converter = this;
            MyLog.Info($"Converter {Host}:{Port} connecting...");
            await SM.Converters.SetConnected(Host, false);
        }

        public override async Task OnConnected()
        {
            MyLog.Info($"Converter {Host}:{Port} connected");

            await SM.Converters.SetConnected(Host, true);

            JObject start = await RemoteServiceRequest.CreateConverterStart(this);

            await TrySendAsync(start);
        }

        public override async Task<bool> OnDisconnected(string closeStatusMessage)
        {
            MyLog.Info("Converter {0}:{1} disconnected ({2})", Host, Port, closeStatusMessage);
            await SM.Converters.SetConnected(Host, false);
            return true;
        }

        public override async Task OnReceivedCommand(JObject jo)
        {
            if (WaitForFirstCommand)
            {
                // Any failure while handling the start reply cancels ItemTokenSource and rethrows
                // as a generic exception, leaving WaitForFirstCommand set.
                try
                {
                    await RemoteServiceReply.CreateConverterStartReplyAsync(jo, this);
                    WaitForFirstCommand = false;
                }
                catch (Exception)
                {
                    ItemTokenSource.Cancel();
                    throw new Exception("Invalid start reply");
                }
            }
            else
            {
                try
                {
                    string notification = (string)jo["notification"];
                    string action = (string)jo["action"];
                    int id = (int)jo["id"];

                    // Both parts are lowercased, so Status and Indication give status.indication.
                    // A missing notification or action fails here, and every failure in this
                    // branch is logged together with the raw message rather than rethrown.
                    string command = notification.ToLowerInvariant() + "." + action.ToLowerInvariant();

                    switch (command)
                    {
                        case "status.indication":
                            await ReceiveConverterStatusIndication.CreateAsync(jo, this);
                            break;
                        // Conversion replies are accepted and ignored.
                        case "conversion.reply":
                            break;
                        case "conversionfinished.indication":
                            await ReceiveConversionFinishedIndication.CreateAsync(jo, this);
                            break;
                        case "pdfconversionfinished.indication":
                            await ReceivePdfConversionFinishedIndication.CreateAsync(jo, this);
                            break;
                        default:
                            throw new Exception("Converter " + Host + ": Unknown command: " + command);
                    }
                }
                catch (Exception e)
                {
                    MyLog.Error(e.Message);
                    MyLog.Error(jo.ToString(Newtonsoft.Json.Formatting.None));

                }
            }
        }
    }
}
