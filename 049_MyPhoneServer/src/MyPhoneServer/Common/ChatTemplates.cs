/*
 * Serves chat message templates, their categories and languages from PostgreSQL, limited to the
 * groups the calling user belongs to. Read handlers resolve the user's group numbers, build a
 * query and hand a delegate to DBUtils, which supplies the connection; rows are mapped into a
 * response that the delegate fills through a closure. Write handlers load the existing row, find
 * the owning group and check the caller's role there before building an UPDATE from only the
 * changed fields. BulkUpdateCategory runs UpdateCategory per row on one connection inside a
 * transaction and commits only if every row succeeds. Every public handler turns exceptions into
 * an error acknowledge instead of throwing.
 */
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using Group = SOLLAVEX.Configuration.Group;
using LoggerNet;

namespace MyPhoneServer.Common
{
    static class ChatTemplates
    {
        /// <summary>
        /// One logger shared by all handlers; each handler's catch block writes the exception here
        /// before returning an ExceptionOccured acknowledge.
        /// </summary>
        private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.ChatTemplates");
        /// <summary>
        /// Returns the categories owned by the caller's groups, or by the single group named in
        /// OwnerDn, sorted by order_index.
        /// </summary>
        internal static async Task<IExtensible> GetCategories(RequestGetChatTemplateCategories req, IClient client, CancellationToken cancellationToken)
        {
            try
            {
                // With OwnerDn set the result has exactly one element: the group number if the
                // user is a member, otherwise null. For example, with groups 800 and 801 and
                // OwnerDn "802" the array is [null], and since a NULL comparison is never true in
                // SQL, the query returns no rows and the response is empty rather than an error.
                var grpNumber = client.UserID.InvokeOnDNType<string[], SOLLAVEX.Configuration.DN>((dn =>
                {
                    if (req.OwnerDn != null)
                        return new[] { dn?.Groups.FirstOrDefault(x => x.Number == req.OwnerDn)?.Number };
                    else
                        return dn?.Groups.Select(x => x.Number).ToArray();
                }));
                // A null array means the lambda had no DN for the user, so there is no group to
                // filter on.
                if (grpNumber == null)
                    return Acknowledges.InvalidOperation("Group of the user cannot be determined");

                var resp = new ResponseGetChatTemplateCategories();
                // The delegate is run by DBUtils.ExecuteActionAsync with a connection and token;
                // it fills resp through the closure, which is why resp is created before it and
                // returned only after the await.
                Func<NpgsqlConnection, CancellationToken, Task> dbAction = async (
                connDB,
                token) =>
                {
                    using var dbCommand = new NpgsqlCommand("select * from chattemplate_category where dn_number=ANY(:numbers) order by order_index ASC;", connDB);
                    // The groups go in as one varchar[] parameter so that dn_number=ANY(:numbers)
                    // matches any of them without building SQL from group numbers.
                    dbCommand.Parameters.Add(new NpgsqlParameter("numbers", NpgsqlDbType.Array | NpgsqlDbType.Varchar));
                    dbCommand.Parameters["numbers"].Value = grpNumber;
                    await DBUtils.ExecuteReaderAsync(dbCommand,
                        async (DbDataReader dr, CancellationToken t) =>
                        {
                            while (await dr.ReadAsync(t))
                            {
                                // The int casts throw if id or order_index is NULL; the outer
                                // catch turns that into an ExceptionOccured acknowledge, so one
                                // bad row fails the whole request.
                                var cat = new ChatTemplateCategory() { Id = (int)dr["id"], OwnerDn = dr["dn_number"] as string, Name = dr["name"] as string, OrderIndex = (int)dr["order_index"] };
                                resp.Categories.Add(cat);
                            }
                        }
                        ,
                        token);
                };

                await DBUtils.ExecuteActionAsync(dbAction, cancellationToken);
                return resp;
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                return Acknowledges.ExceptionOccured(ex, nameof(GetCategories));
            }
        }

        /// <summary>
        /// Lists every template language in order_index order with no group filter; UpdateTemplate
        /// also calls it to check that a language id exists.
        /// </summary>
        internal static async Task<IExtensible> GetLanguages(CancellationToken cancellationToken)
        {
            try
            {
                var resp = new ResponseGetChatTemplateLanguages();
                Func<NpgsqlConnection, CancellationToken, Task> dbAction = async (
                connDB,
                token) =>
                {
                    using var dbCommand = new NpgsqlCommand("select * from chattemplate_language order by order_index ASC;", connDB);
                    await DBUtils.ExecuteReaderAsync(dbCommand,
                        async (DbDataReader dr, CancellationToken t) =>
                        {
                            while (await dr.ReadAsync(t))
                            {
                                // The locale_id column is mapped to Locale; text columns that hold
                                // NULL become null through the as-casts.
                                var cat = new ChatTemplateLanguage() { Id = (int)dr["id"], Locale = dr["locale_id"] as string, Name = dr["name"] as string, Icon = dr["icon"] as string };
                                resp.Languages.Add(cat);
                            }
                        }
                        ,
                        token);
                };

                await DBUtils.ExecuteActionAsync(dbAction, cancellationToken);
                return resp;
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                return Acknowledges.ExceptionOccured(ex, nameof(GetLanguages));
            }
        }

        /// <summary>
        /// Returns templates whose category belongs to any of the caller's groups, optionally
        /// narrowed by category and language.
        /// </summary>
        internal static async Task<IExtensible> GetTemplates(RequestGetChatTemplates message, IClient client, CancellationToken cancellationToken)
        {
            try
            {
                var grpNumber = client.UserID.InvokeOnDNType<string[], SOLLAVEX.Configuration.DN>((dn =>
                {
                    return dn?.Groups.Select(x => x.Number).ToArray();
                }));
                if (grpNumber == null)
                    return Acknowledges.InvalidOperation("Group of the user cannot be determined");
                // Filters and parameters are built in step: each optional condition adds one SQL
                // fragment and its matching parameter, so values never go into the SQL text.
                List<string> filters = new List<string>();
                List<NpgsqlParameter> prmLst = new List<NpgsqlParameter>();
                NpgsqlParameter prm = new NpgsqlParameter("numbers", NpgsqlDbType.Array | NpgsqlDbType.Varchar) { Value = grpNumber };
                prmLst.Add(prm);
                if (message.IdCategory.HasValue)
                {
                    filters.Add("fkid_category =:category");
                    prmLst.Add(new NpgsqlParameter<int>("category", message.IdCategory.Value));
                }
                if (message.IdLanguage.HasValue)
                {
                    filters.Add("fkid_language = :lang");
                    prmLst.Add(new NpgsqlParameter<int>("lang", message.IdLanguage.Value));
                }
                // Examples: with both ids set the suffix is " and fkid_category =:category and
                // fkid_language = :lang"; with neither it stays empty and only the group condition
                // applies.
                var filter = "";
                if (filters.Count > 0)
                {
                    filter = " and " + string.Join(" and ", filters);
                }

                var resp = new ResponseGetChatTemplates();
                Func<NpgsqlConnection, CancellationToken, Task> dbAction = async (
                connDB,
                token) =>
                {
                    // The join to chattemplate_category gives the owning dn_number, so only
                    // templates in the caller's groups pass; selecting chattemplate.* keeps the
                    // column names used in the mapping below.
                    using var dbCommand = new NpgsqlCommand($"select chattemplate.* from chattemplate join chattemplate_category on (fkid_category=chattemplate_category.id) where dn_number=ANY(:numbers){filter};", connDB);
                    // prmLst always holds numbers, and holds category and lang only when their
                    // fragments are in filter, so every placeholder in the SQL has a parameter.
                    dbCommand.Parameters.AddRange(prmLst.ToArray());
                    await DBUtils.ExecuteReaderAsync(dbCommand,
                        async (DbDataReader dr, CancellationToken t) =>
                        {
                            while (await dr.ReadAsync(t))
                            {
                                var cat = new ChatTemplate()
                                {
                                    Id = (int)dr["id"],
                                    IdCategory = (int)dr["fkid_category"],
                                    IdLanguage = (int)dr["fkid_language"],
                                    Name = dr["name"] as string,
                                    Template = dr["template"] as string,
                                };
                                resp.Templates.Add(cat);
                            }
                        }
                        ,
                        token);
                };

                await DBUtils.ExecuteActionAsync(dbAction, cancellationToken);
                return resp;
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                return Acknowledges.ExceptionOccured(ex, nameof(GetTemplates));
            }

        }
        /// <summary>
        /// Loads one category by id, or returns null when no row matches. It has no try/catch, so
        /// database errors reach the calling handler's catch.
        /// </summary>
        private static async Task<ChatTemplateCategory?> GetCategoryById(int id, CancellationToken cancellationToken)
        {
            ChatTemplateCategory? cat = null;

            Func<NpgsqlConnection, CancellationToken, Task> dbAction = async (
            connDB,
            token) =>
            {
                using var dbCommand = new NpgsqlCommand("select * from chattemplate_category where id=:id;", connDB);
                dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", id));
                await DBUtils.ExecuteReaderAsync(dbCommand,
                        async (DbDataReader dr, CancellationToken t) =>
                        {
                            // If more than one row came back, the last one would win; with no rows
                            // cat stays null.
                            while (await dr.ReadAsync(t))
                            {
                                cat = new ChatTemplateCategory()
                                {
                                    Id = (int)dr["id"],
                                    OwnerDn = dr["dn_number"] as string,
                                    Name = dr["name"] as string,
                                    OrderIndex = (int)dr["order_index"]
                                };
                            }
                        }
                        ,
                        token);
            };

            await DBUtils.ExecuteActionAsync(dbAction, cancellationToken);
            return cat;
        }

        /// <summary>
        /// Same pattern as GetCategoryById, for the chattemplate table; returns null when the id is
        /// unknown.
        /// </summary>
        private static async Task<ChatTemplate?> GetTemplateById(int id, CancellationToken cancellationToken)
        {
            ChatTemplate? cat = null;

            Func<NpgsqlConnection, CancellationToken, Task> dbAction = async (
            connDB,
            token) =>
            {
                using var dbCommand = new NpgsqlCommand("select * from chattemplate where id=:id;", connDB);
                dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", id));
                await DBUtils.ExecuteReaderAsync(dbCommand,
                        async (DbDataReader dr, CancellationToken t) =>
                        {
                            while (await dr.ReadAsync(t))
                            {
                                cat = new ChatTemplate()
                                {
                                    Id = (int)dr["id"],
                                    IdCategory = (int)dr["fkid_category"],
                                    IdLanguage = (int)dr["fkid_language"],
                                    Name = dr["name"] as string,
                                    Template = dr["template"] as string
                                };
                            }
                        }
                        ,
                        token);
            };

            await DBUtils.ExecuteActionAsync(dbAction, cancellationToken);
            return cat;
        }

        /// <summary>
        /// Only these three exact, case-sensitive role names allow editing; any other value,
        /// including null, is refused.
        /// </summary>
        private static bool IsChatTemplateEditAllowed(string role)
        {
            if (role == "managers" || role == "group_owners" || role == "system_owners")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Handles delete, update and insert of one template. Every path checks the caller's role
        /// in the group that owns the relevant category before writing.
        /// </summary>
        internal static async Task<IExtensible> UpdateTemplate(RequestUpdateChatTemplate message, IClient client, CancellationToken cancellationToken)
        {
            try
            {
                // Delete and update share the id check, the lookup and the permission check; both
                // branches below always return, so control reaches the insert check only for other
                // actions.
                if (message.Action == ActionType.Deleted || message.Action == ActionType.Updated )
                {
                    if (!message.Template.Id.HasValue)
                        return Acknowledges.RequiredFieldIsEmpty("Id of Template must be specified for actions update or delete", nameof(message.Template.Id));
                    int id = message.Template.Id.Value;
                    var template = await GetTemplateById(id, cancellationToken);
                    // A template without a category is treated as not found, because the owning
                    // group, and so the permission, cannot be found without one.
                    if (template == null || !template.IdCategory.HasValue)
                        return Acknowledges.InvalidValue(nameof(message.Template.Id), "Cannot find template by this Id");

                    var cat = await GetCategoryById(template.IdCategory.Value, cancellationToken);
                    // The permission comes from the group that owns the template's current
                    // category. If the number does not resolve to a Group, grp is null, owner is
                    // null and the request is refused.
                    using var grp = PhoneSystem.Root.GetDNByNumber(cat?.OwnerDn) as Group;
                    var owner = grp?.GroupMembers.FirstOrDefault(x => x.DN.ID == client.DNHash);
                    if (owner == null || !IsChatTemplateEditAllowed(owner.CumulativeRights.rolename))
                        return Acknowledges.NoPermission();

                    if (message.Action == ActionType.Deleted)
                    {
                        // The unnamed parameter binds positionally to $1.
                        await DBUtils.ExecuteNonQueryAsync("delete from chattemplate where id=$1;", cancellationToken, new NpgsqlParameter() { Value = id });
                        return Acknowledges.Success(null);
                    }

                    if (message.Action == ActionType.Updated)
                    {
                        // Only fields that are present and differ from the stored row go into the
                        // UPDATE; null means leave unchanged, while an empty string is written.
                        // Example: same name, new text gives "update chattemplate set
                        // template=:template where id=:id".
                        List<string> tochange = new List<string>();
                        List<NpgsqlParameter> prms = new List<NpgsqlParameter>() { new NpgsqlParameter<int>("id", id) };
                        if (message.Template.Name != null && template.Name != message.Template.Name)
                        {
                            tochange.Add("name=:name");
                            prms.Add(new NpgsqlParameter<string>("name", message.Template.Name));
                        }

                        if (message.Template.Template != null && template.Template != message.Template.Template)
                        {
                            tochange.Add("template=:template");
                            prms.Add(new NpgsqlParameter<string>("template", message.Template.Template));
                        }

                        if (message.Template.IdLanguage.HasValue && message.Template.IdLanguage != template.IdLanguage)
                        {
                            // GetLanguages returns an error acknowledge on failure, so the as-cast
                            // gives null and the request ends as an invalid language, not an
                            // exception.
                            var langs = await GetLanguages(cancellationToken) as ResponseGetChatTemplateLanguages;
                            if (langs == null || !langs.Languages.Any(x=>x.Id == message.Template.IdLanguage))
                                return Acknowledges.InvalidValue(nameof(message.Template.IdLanguage), "Cannot find Language");

                            tochange.Add("fkid_language=:lang");
                            prms.Add(new NpgsqlParameter<int>("lang", message.Template.IdLanguage.Value));
                        }

                        // Moving a template also needs edit rights in the group that owns the
                        // target category, on top of the check on the current category above.
                        if (message.Template.IdCategory.HasValue && message.Template.IdCategory != template.IdCategory)
                        {
                            // cat is reused here for the target category; the current category's
                            // permission has already been checked.
                            cat = await GetCategoryById(message.Template.IdCategory.Value, cancellationToken);
                            if (cat == null)
                                return Acknowledges.InvalidValue(nameof(message.Template.IdCategory), "Cannot find Category");

                            using var grp2 = PhoneSystem.Root.GetDNByNumber(cat?.OwnerDn) as Group;
                            var owner2 = grp2?.GroupMembers.FirstOrDefault(x => x.DN.ID == client.DNHash);
                            if (owner2 == null || !IsChatTemplateEditAllowed(owner2.CumulativeRights.rolename))
                                return Acknowledges.NoPermission();

                            tochange.Add("fkid_category=:category");
                            prms.Add(new NpgsqlParameter<int>("category", message.Template.IdCategory.Value));
                        }

                        // If nothing changed, no statement runs and the call still reports
                        // success.
                        if (tochange.Count > 0)
                        {
                            await DBUtils.ExecuteNonQueryAsync("update chattemplate set " + string.Join(",", tochange) + " where id=:id;", cancellationToken,prms.ToArray());
                        }

                        return Acknowledges.Success(null);
                    }
                }
                if (message.Action == ActionType.Inserted)
                {

                    // Insert needs all four fields. An empty name or text is rejected here, unlike
                    // in update, where only null is skipped.
                    if (string.IsNullOrEmpty(message.Template.Name))
                        return Acknowledges.RequiredFieldIsEmpty("Name must be specified for action insert", nameof(message.Template.Name));
                    if (string.IsNullOrEmpty(message.Template.Template))
                        return Acknowledges.RequiredFieldIsEmpty("Template must be specified for action insert", nameof(message.Template.Template));
                    if (!message.Template.IdCategory.HasValue)
                        return Acknowledges.RequiredFieldIsEmpty("IdCategory must be specified for action insert", nameof(message.Template.IdCategory));
                    if (!message.Template.IdLanguage.HasValue)
                        return Acknowledges.RequiredFieldIsEmpty("IdLanguage must be specified for action insert", nameof(message.Template.IdLanguage));

                    // The target category must exist, because its owner group decides the
                    // permission check below.
                    var cat = await GetCategoryById(message.Template.IdCategory.Value, cancellationToken);
                    if (cat == null)
                        return Acknowledges.InvalidValue(nameof(message.Template.IdCategory), "Cannot find Category by this IdCategory");

                    using var grp = PhoneSystem.Root.GetDNByNumber(cat?.OwnerDn) as Group;
                    var owner = grp?.GroupMembers.FirstOrDefault(x => x.DN.ID == client.DNHash);
                    if (owner == null || !IsChatTemplateEditAllowed(owner.CumulativeRights.rolename))
                        return Acknowledges.NoPermission();

                    await DBUtils.ExecuteNonQueryAsync("insert into chattemplate (fkid_category,fkid_language,name,template) VALUES (:category, :lang, :name, :template);", cancellationToken, new NpgsqlParameter<int>("category", message.Template.IdCategory.Value), new NpgsqlParameter<int>("lang", message.Template.IdLanguage.Value), new NpgsqlParameter<string>("name", message.Template.Name), new NpgsqlParameter<string>("template", message.Template.Template));
                    return Acknowledges.Success(null);
                }
                // Reached for any action other than Inserted, since the delete and update paths
                // always return earlier.
                return Acknowledges.ActionIsNotAllowed(message.Action);
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                return Acknowledges.ExceptionOccured(ex, nameof(UpdateTemplate));
            }
        }
        /// <summary>
        /// Like UpdateTemplate, for categories. Writes go through the given connection, so when
        /// called from BulkUpdateCategory they run inside its transaction, while GetCategoryById
        /// does its reads through its own DBUtils call.
        /// </summary>
        internal static async Task<IExtensible> UpdateCategory(RequestUpdateCategory message, IClient client, NpgsqlConnection conn, CancellationToken cancellationToken)
        {
            try
            {
                if (message.Action == ActionType.Deleted || message.Action == ActionType.Updated)
                {
                    if (!message.Category.Id.HasValue)
                        return Acknowledges.RequiredFieldIsEmpty("Id of Category must be specified for actions update or delete", nameof(message.Category.Id));
                    int id = message.Category.Id.Value;
                    var cat = await GetCategoryById(id, cancellationToken);
                    if (cat == null)
                        return Acknowledges.InvalidValue("Category.Id", "Category with specified Id is not found");

                    // Permission is checked in the group named by the category's dn_number; a
                    // number that is not a Group leads to NoPermission.
                    using var grp = PhoneSystem.Root.GetDNByNumber(cat?.OwnerDn) as Group;
                    var owner = grp?.GroupMembers.FirstOrDefault(x => x.DN.ID == client.DNHash);
                    if (owner == null || !IsChatTemplateEditAllowed(owner.CumulativeRights.rolename))
                        return Acknowledges.NoPermission();

                    if (message.Action == ActionType.Deleted)
                    {
                        // The unnamed parameter binds positionally to $1 and runs on the caller's
                        // connection.
                        await DBUtils.ExecuteNonQueryAsync(conn, "delete from chattemplate_category where id=$1;", cancellationToken, new NpgsqlParameter() { Value = id });
                        return Acknowledges.Success(null);
                    }

                    if (message.Action == ActionType.Updated)
                    {
                        List<string> tochange = new List<string>();
                        List<NpgsqlParameter> prms = new List<NpgsqlParameter>() { new NpgsqlParameter<int>("id", id) };
                        // Only name and order_index can change here; dn_number is not in the
                        // UPDATE, so a category keeps its owning group.
                        if (message.Category.Name != null && cat.Name != message.Category.Name)
                        {
                            tochange.Add("name=:name");
                            prms.Add(new NpgsqlParameter<string>("name", message.Category.Name));
                        }

                        if (message.Category.OrderIndex.HasValue && cat.OrderIndex != message.Category.OrderIndex)
                        {
                            tochange.Add("order_index=:order");
                            prms.Add(new NpgsqlParameter<int>("order", message.Category.OrderIndex.Value));
                        }

                        // If nothing differs from the stored row, nothing is executed, but success
                        // is still returned.
                        if (tochange.Count > 0)
                        {
                            await DBUtils.ExecuteNonQueryAsync(conn, "update chattemplate_category set " + string.Join(",", tochange) + " where id=:id;", cancellationToken, prms.ToArray());
                        }

                        return Acknowledges.Success(null);
                    }
                }
                if (message.Action == ActionType.Inserted)
                {

                    if (string.IsNullOrEmpty(message.Category.Name))
                        return Acknowledges.RequiredFieldIsEmpty("Name must be specified for action insert", nameof(message.Category.Name));
                    // On insert the owner group comes from the request, so the permission check
                    // uses OwnerDn directly because there is no stored row yet.
                    if (string.IsNullOrEmpty(message.Category.OwnerDn))
                        return Acknowledges.RequiredFieldIsEmpty("OwnerDn must be specified for action insert", nameof(message.Category.OwnerDn));
                    if (!message.Category.OrderIndex.HasValue)
                        return Acknowledges.RequiredFieldIsEmpty("OrderIndex must be specified for action insert", nameof(message.Category.OrderIndex));

                    using var grp = PhoneSystem.Root.GetDNByNumber(message.Category.OwnerDn) as Group;
                    var owner = grp?.GroupMembers.FirstOrDefault(x => x.DN.ID == client.DNHash);
                    if (owner == null || !IsChatTemplateEditAllowed(owner.CumulativeRights.rolename))
                        return Acknowledges.NoPermission();

                    await DBUtils.ExecuteNonQueryAsync(conn, "insert into chattemplate_category (name, dn_number, order_index) VALUES (:name, :dn, :order);", cancellationToken, new NpgsqlParameter<string>("dn", message.Category.OwnerDn), new NpgsqlParameter<string>("name", message.Category.Name), new NpgsqlParameter<int>("order", message.Category.OrderIndex.Value));
                    return Acknowledges.Success(null);
                }
                return Acknowledges.ActionIsNotAllowed(message.Action);
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                return Acknowledges.ExceptionOccured(ex, nameof(UpdateCategory));
            }
        }

        /// <summary>
        /// Applies a list of category changes as one unit: all are committed or none are.
        /// </summary>
        internal static async Task<IExtensible> BulkUpdateCategory(RequestBulkUpdateCategory message, IClient client, CancellationToken cancellationToken)
        {
            // The delegate returns the final acknowledge, so ExecuteActionAsync's result becomes
            // this method's response.
            Func<NpgsqlConnection, CancellationToken, Task<IExtensible>> dbAction = async (conn, token) =>
            {
                using var transaction = conn.BeginTransaction();
                bool allUpdated = true;
                // Stops at the first failure. Example: with three rows where the second returns
                // NoPermission, the third never runs and the first row's write is rolled back.
                foreach (var row in message.Categories)
                {
                    var res = await UpdateCategory(row, client, conn, token);

                    // Anything that is not a ResponseAcknowledge, or one whose Success is false or
                    // null, counts as a failure. Because UpdateCategory catches its own
                    // exceptions, a database error on a row also ends up here and leads to
                    // rollback.
                    if (!(res is ResponseAcknowledge ok) || !ok.Success.GetValueOrDefault())
                    {
                        allUpdated = false;
                        break;
                    }
                }

                // An empty Categories list leaves allUpdated true, so an empty transaction is
                // committed and success is returned.
                if (allUpdated)
                {
                    await transaction.CommitAsync(token);
                    return Acknowledges.Success(null);
                }

                await transaction.RollbackAsync(token);
                return Acknowledges.OperationFailed("Some of categories failed to update");
            };

            // Both a null task and a null result from the delegate are mapped to OperationFailed,
            // so the caller always gets an acknowledge.
            var task = DBUtils.ExecuteActionAsync(dbAction, cancellationToken);
            if (task == null)
                return Acknowledges.OperationFailed();
            return await task ?? Acknowledges.OperationFailed();
        }
    }
}
