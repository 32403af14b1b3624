/*
 * Supplies the standard OData actions for records addressed by integer ID: collection read, keyed
 * read, patch and delete. Every keyed action goes through GetByKey, which loads the record from
 * the tenant and rejects it unless it matches the API type; the caller's using then disposes it
 * when the action ends. Patch hands the loaded record to the shared Saved path, and Delete removes
 * it in a single batch before auditing.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using XAPI.Helpers;
using XAPI.Wizards;
using _BRIVOLIA.AuditLog;

namespace XAPI
{
    public abstract class BaseEntityController<TOMType, TXAPIType> : BaseODataController<TOMType, TXAPIType>
        where TOMType : class, IOMStorable, IOMSnapshot, IDisposable
        where TXAPIType : class
    {
        [EnableQuery]
        public virtual IEnumerable<TXAPIType> Get([FromServices]IReaderService<TOMType, TXAPIType> reader, ODataQueryOptions<TXAPIType> queryOptions)
        {
            return reader.Get(queryOptions);
        }

        /// <summary>
        /// Returns null both for unknown IDs and for records whose kind does not fit TXAPIType. In
        /// the second case it disposes the loaded record itself, so a non-null result is owned by
        /// the caller.
        /// </summary>
        protected TOMType? GetByKey(int key)
        {
            TOMType? model = Tenant.GetByID<TOMType>(key);

            if (model is not null && XAPITypeChecker.IsValid<TOMType, TXAPIType>(model))
            {
                return model;
            }

            model?.Dispose();
            return default;
        }

        [EnableQuery]
        public IActionResult Get([Required] int key, ODataQueryOptions<TXAPIType> queryOptions)
            => Select(key, item => item, queryOptions.SelectExpand?.SelectExpandClause);

        protected IActionResult Select(int key, Func<TXAPIType, object> extract, SelectExpandClause? selectExpand = null)
        {
            using var model = GetByKey(key);
            if (model is null)
            {
                return NotFound();
            }

            return Ok(extract(Reader.ToXAPI(model, selectExpand)));
        }

        public virtual IActionResult Delete([FromServices]ExtensionUtils.Tenants.ITenant tenant, [Required] int key)
        {
            using var om = GetByKey(key);
            if (om is null)
            {
                return NotFound();
            }

            using var batch = PhoneSystem.CreateBatch("Delete");
            // The hook runs before the delete is appended, so anything a subclass adds to the
            // batch commits together with it. The audit entry is written only after Commit
            // returns.
            OnBeforeDelete(batch, om);
            batch.AppendDelete(om);
            using var result = batch.Commit();
            Auditor.AuditDelete(AuditItemType(om), ObjectName(om));
            return NoContent();
        }
        protected virtual void OnBeforeDelete(IOMTransaction batch, TOMType model) { }

        public virtual IActionResult Patch([Required] int key, [FromBody][Required] Delta<TXAPIType> delta, [FromServices]ExtensionUtils.Tenants.ITenant tenant)
        {
            using var dest = GetByKey(key);
            if (dest is null)
            {
                return NotFound();
            }

            return Saved(dest, delta);
        }
    }
}
