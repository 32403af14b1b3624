/*
 * Holds the shared save pipeline and the service accessors used by the entity controllers, each
 * resolved from the current request on every access. Saved turns a delta into a full API model,
 * validates it, lets the writer copy it onto the stored record, saves, and audits the before and
 * after views. The writer's rollback callback runs whenever writer validation fails or saving
 * throws. The stored record is published to the context bucket before validation.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using SOLLAVEX.Configuration;
using XAPI.Services;
using XAPI.Validators;
using XAPI.Wizards;
using _BRIVOLIA.AuditLog;
using Microsoft.Extensions.DependencyInjection;

namespace XAPI
{
    public abstract class BaseODataController<TOMType, TXAPIType> : ODataController
        where TOMType : class, IOMStorable, IOMSnapshot, IDisposable
        where TXAPIType : class
    {
        protected IActionResult Saved(TOMType dest, Delta<TXAPIType> delta)
        {
            var isCreate = dest.ID == 0;

            // A record with ID zero has never been saved, so there is no earlier state to audit.
            var oldXmodel = isCreate
            ? null
            : Reader.ToXAPI(dest);
            var model = Reader.ToXAPI(dest);

            // For new records and the two listed kinds, the delta is applied onto the current
            // model, so omitted properties keep their values. Otherwise the delta's own instance
            // replaces the model outright.
            var patch = isCreate ||
                (dest is PhoneBookEntry) ||
                (dest is Parameter);
            if (patch)
            {
                delta.Patch(model);
            }
            else
            {
                model = delta.GetInstance();
            }

            PutInTheBucket(dest);
            if (!TryValidateModel(model))
            {
                return BadRequest(ModelState);
            }

            // Writer errors land in ModelState through the stack rather than as an exception,
            // hence the check right after.
            var rollback = Writer.ToPhoneSystem(new ModelStack(ModelState), dest, model);
            if (!ModelState.IsValid)
            {
                rollback?.Invoke();
                return BadRequest(ModelState);
            }

            try
            {
                dest.Save();
                OnAfterSave(dest, model);
            }
            catch
            {
                rollback?.Invoke();
                throw;
            }

            var xmodel = Reader.ToXAPI(dest);
            Auditor.AuditAction(
                isCreate?_BRIVOLIA.AuditLog.AuditActionType.CREATE: _BRIVOLIA.AuditLog.AuditActionType.UPDATE,
                AuditItemType(dest),
                ObjectName(dest),
                oldXmodel,
                xmodel);

            if (isCreate)
            {
                return Created(xmodel);
            }

            return NoContent();
        }
        protected virtual void OnAfterSave(TOMType dest, TXAPIType model) { }

        protected IPhoneSystem PhoneSystem => HttpContext.RequestServices.GetRequiredService<IPhoneSystem>();

        protected ExtensionUtils.Tenants.ITenant Tenant => HttpContext.RequestServices.GetRequiredService<ExtensionUtils.Tenants.ITenant>();

        protected _BRIVOLIA.AuditLog.IRequestAudit Auditor => HttpContext.RequestServices.GetRequiredService<_BRIVOLIA.AuditLog.IRequestAudit>();

        protected IReaderService<TOMType, TXAPIType> Reader => HttpContext.RequestServices.GetRequiredService<IReaderService<TOMType, TXAPIType>>();

        protected IWriterService<TOMType, TXAPIType> Writer => HttpContext.RequestServices.GetRequiredService<IWriterService<TOMType, TXAPIType>>();

        protected void PutInTheBucket(TOMType oMType)
        {
            HttpContext.RequestServices.GetRequiredService<IContextBucketService>().Model = oMType;
        }

        protected abstract Enum AuditType { get; }
        protected abstract string ObjectName(TOMType om);
        protected virtual Enum AuditItemType(TOMType om) => AuditType;
    }
}
