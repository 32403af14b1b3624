/*
 * Reacts to changes of phone system parameters by running the matching follow-up work on a
 * background task, so the caller always gets true at once and handling finishes later, possibly
 * after a later change has already started. Most cases restart the API handler, reset the shared
 * SM state and queue new settings, in that order. The WMCM_MCU_REQUEST parameter works as both
 * request and reply: a request with no State starts a create or delete of a self-hosted media
 * server, and the outcome is written back into the same parameter.
 */
using System;
using System.Threading.Tasks;
using MyPhone.Notifications;
using NLog;

namespace McuRouter
{
    public class ConfigEvents
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns true before any of the work below has run, so the return value says nothing
        /// about whether handling succeeded.
        /// </summary>
        public static bool OnParameterChanged( Param param, string oldValue)
        {
            _ = Task.Run( async () =>
            {
                try
                {
                MyLog.Info("Parameter {0} changed from {1} to {2}", param.Name, oldValue, param.Value);
                switch( param.Name)
                {
                    case "WEBMEETING_ZONE":
                        // Zone changes matter only when the self-hosted server setup is Manual; in
                        // any other mode nothing is restarted.
                        if (Config.McuOnBoardConfiguration != Config.OnBoardMcuConfiguation.Manual) break;
                        ApiHandler.Restart();
                        await SM.ResetAsync();
                        await ApiHandler.TryAppendSetPbxParameters( true);
                        break;

                    case "FACILITYID":
                        // Started without being awaited, so the outer task ends straight away and
                        // the parameter push runs on its own.
                        _ = Task.Run(async () =>
                        {
                            await ApiHandler.TryAppendSetPbxParameters( false);
                        });
                        break;

                    case "WEBMEETING_ROUTER":
                        ApiHandler.Restart();
                        await SM.ResetAsync();
                        // The router reset gets the previous router address from oldValue, while
                        // the new one is already in the parameter itself.
                        await ApiHandler.Append(new ApiRouterReset(oldValue), true);
                        await ApiHandler.TryAppendSetPbxParameters( true);
                        break;

                    case "WEB_ROOT_EXT_SEC":
                    case "SYSTEMLOGGINGLEVEL":
                        Config.Load();
                        break;

                    case "WEBMEETING_ONBOARD":
                        // Only a previous value of 1 first closes the self-hosted server at the
                        // phone system address; any other old value, null included, skips this. The
                        // two second pause lets the close take effect before the restart below.
                        if( int.TryParse(oldValue, out var oldOnBoard) && oldOnBoard == 1)
                        {
                            await SM.Mcus.SendCloseAsync( Portal.PbxFqdn);
                            await Task.Delay( 2000);
                        }
                        ApiHandler.Restart();
                        await SM.ResetAsync();
                        // Unlike the router case, the reset here passes the router address
                        // currently in the configuration.
                        await ApiHandler.Append(new ApiRouterReset(Config.McuRouterFqdn), true);
                        await ApiHandler.TryAppendSetPbxParameters(true);
                        break;

                    case "WMCM_MCU_ONBOARD_LIST":
                        // The list is reread from its file before the manager update, so the
                        // update works on the new rows.
                        await SM.McuOnBoardTable.LoadFromFile();
                        await SM.McuManager.UpdateAsync();
                        break;

                    case "WMCM_MCU_REQUEST":
                        if (!string.IsNullOrEmpty(param.Value))
                        {
                            var cmd = OnBoardUICommand.Parse(param.Value);
                            if (cmd != null)
                            {
                                MyLog.Debug( "OnBoard UI command received: {0}", cmd.ToString());
                                // Only a command without State is a new request; every reply
                                // written below carries Pending, Success or Failure, so when one
                                // of them arrives here it goes to the warning branch instead of
                                // starting the operation again.
                                if (string.IsNullOrEmpty(cmd.State))
                                {
                                    // The reply repeats the operation and expiry so the reader can
                                    // match it to its request.
                                    var cmdReply = new OnBoardUICommand
                                    {
                                        Operation = cmd.Operation,
                                        RequestExpiration = cmd.RequestExpiration
                                    };

                                    switch (cmd.Operation)
                                    {
                                        case "Create":
                                            try
                                            {
                                                // Pending is stored before the slow create call so
                                                // the parameter shows the request is in progress; a
                                                // null result is turned into an exception so both
                                                // failure paths end in the same Failure reply with a
                                                // message.
                                                cmdReply.State = "Pending";
                                                await Config.WritePbxConfigAsync("WMCM_MCU_REQUEST", cmdReply.ToString());

                                                var m = await OnBoardMcu.CreateMcu();
                                                if (m != null)
                                                {
                                                    cmdReply.McuId = m.Guid;
                                                    cmdReply.State = "Success";
                                                }
                                                else
                                                {
                                                    throw new Exception("OnBoard MCU creation failed");
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                cmdReply.ErrorMessage = ex.Message;
                                                cmdReply.State = "Failure";
                                            }
                                            break;

                                        case "Delete":
                                            try
                                            {
                                                // The reply carries the requested id whether or not
                                                // the delete succeeds; a false result is handled
                                                // like an exception.
                                                cmdReply.McuId = cmd.McuId;
                                                cmdReply.State = "Pending";
                                                await Config.WritePbxConfigAsync("WMCM_MCU_REQUEST", cmdReply.ToString());

                                                if (await OnBoardMcu.Delete(cmd.McuId))
                                                {
                                                    cmdReply.State = "Success";
                                                }
                                                else
                                                {
                                                    throw new Exception("OnBoard MCU Delete failed");
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                cmdReply.ErrorMessage = ex.Message;
                                                cmdReply.State = "Failure";
                                            }
                                            break;

                                        default:
                                            cmdReply.ErrorMessage = "Invalid Operation";
                                            cmdReply.State = "Failure";
                                            MyLog.Error("Invalid Operation: {0}", cmd.Operation);
                                            break;
                                    }

                                    MyLog.Debug("Sending UI Reply {0}", cmdReply.ToString());
                                    // Written once for every new request that parsed, including
                                    // failures and unknown operations, and replaces the Pending
                                    // value.
                                    await Config.WritePbxConfigAsync("WMCM_MCU_REQUEST", cmdReply.ToString());
                                }
                                else
                                {
                                    MyLog.Warn("Command changed before processing completed: OldCommand={0} NewCommand={1}", oldValue, param.Value);
                                }
                            }
                            else
                            {
                                MyLog.Error("Invalid OnBoard UI Command: {0}", param.Value);
                            }
                        }
                        break;
                }
                }
                catch (Exception ex)
                {
                    MyLog.Error(ex, "Handling of parameter {0} failed", param.Name);
                }
            });

            return true;
        }
    }
}
