/*
 * When a session carries CRM contact data and its live chat has an anonymous member, this stores
 * that contact's user data and display name on the member's database row. It then pushes the
 * refreshed conversation to the signed-in clients of each local participant. The session supplies
 * the contact, the conversation and the anonymous recipient. The shared _userDataSync semaphore
 * lets only one update run at a time.
 */
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer;
using Npgsql;
using System;
using System.Linq;
using System.Threading.Tasks;
using LoggerNet;

namespace MyPhoneServer.Common
{
    static partial class ChatManager
    {
        /// <summary>
        /// Returns false only when the session has no conversation or the conversation has no id.
        /// Every other path returns true, including a caught exception.
        /// </summary>
        internal static async Task<bool> UpdateLiveChatUser(AbstractClient client)
        {
            var session = client.Session;
            if (session == null) 
                return true;

            // The wait comes after the null-session check. Every later return is inside the try,
            // so the finally always releases the semaphore.
            await _userDataSync.WaitAsync();

            try
            {
                string? userData = session["CRM_CONTACT"] as string;
                if (userData == null)
                {
                    Log.LogInformation("CRM_CONTACT is not found or not populated yet");
                    return true;
                }

                if (session["Conversation"] is not ChatPartyInfo conv || 
                    conv.IdConversation == null)
                {
                    return false;
                }

                // Only the first anonymous recipient is updated, and it must already have a
                // database id.
                var anonRecipient = conv.Recipients.FirstOrDefault(x => x.Recipient.RecipientType == ChatRecipientType.CRT_Anonymous);
                if ((anonRecipient == null) || !anonRecipient.Recipient.IdRecipient.HasValue)
                {
                    Log.LogInformation("anonymous user is not found");
                    return true;
                }

                // When the contact data equals what the recipient already holds, the update and
                // notifications are skipped, so repeated calls leave the row alone.
                if (userData != anonRecipient.Recipient.UserData)
                {
                    var contact = ContactFromUserData(userData);
                    string name = contact.GetDisplayName(ClientManager.PhonebookLastFirst);
                    session["CLIENT_NAME"] = name;                        
                    int idCnv = conv.IdConversation.Value;

                    await DBUtils.ExecuteActionAsync(async (connDB, token) =>
                    {
                        // Parameters are positional, so the three Adds below must keep the order
                        // id, user_data, name to match $1, $2, $3.
                        using var dbCommand = new NpgsqlCommand("update chat_conversation_member set participant_name=$3, user_data=$2 where id=$1", connDB);
                        dbCommand.Parameters.Add(new NpgsqlParameter() { Value = anonRecipient.Recipient.IdRecipient.Value });
                        dbCommand.Parameters.Add(new NpgsqlParameter() { Value = userData });
                        dbCommand.Parameters.Add(new NpgsqlParameter() { Value = name });
                        await dbCommand.PrepareAsync(token);
                        await dbCommand.ExecuteNonQueryAsync(token);

                        // Only local recipients are notified, found by extension number among
                        // signed-in clients.
                        foreach (var rp in conv.Recipients.Where(x => x.Recipient.RecipientType == ChatRecipientType.CRT_Local).Select(x => x.Recipient.ExtNumber))
                        {
                            var clients = ClientManager.FindLoggedInClient(rp);
                            if (clients.Length != 0)
                            {
                                // The first client's DNHash and the open connection build the
                                // conversation view, which is then sent to every client of that
                                // extension.
                                var client = clients.First();

                                var convInfo = await ChatPartyInfoById(connDB, token, rp, idCnv, client.DNHash, client);
                                if(convInfo != null)
                                {
                                    ResponseConversationInfo resp = new()
                                    {
                                        Conversation = convInfo,
                                        IsNew = false
                                    };
                                    
                                    var respData = ClientManager.serializer.Serialize(resp);
                                    clients.NotifyClientsAsync(resp, respData);
                                }
                            }
                        }                                                          
                    });

                    anonRecipient.Recipient.UserData = userData;
                    Log.LogInformation("livechat user_data from CRM has been successfully updated");
                }
                else
                {
                    Log.LogInformation("livechat user_data is populated already");
                }
            }
            catch (Exception ex)
            {
                // Errors from parsing, the database or notifying are logged and swallowed.
                Log.LogException(ex);
            }
            finally
            {
                _userDataSync.Release();
            }

            return true;
        }
    }
}
