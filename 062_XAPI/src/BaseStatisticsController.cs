/*
 * Serves OData actions for statistics records addressed by string key, going through an editor
 * service rather than the tenant store. Each keyed action asks the editor to create the statistics
 * object for the key and treats a null result or a zero ID as not found. When Patch detects a
 * changed key, it saves under the new name by copying the record's content to a freshly created
 * statistic and deleting the old one. Saving validates the model and lets the editor apply it to
 * the record. An audit entry is written only when something changed or the record is new.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Wizards;
using _BRIVOLIA.AuditLog;
using Microsoft.Extensions.DependencyInjection;

namespace XAPI
{
    public abstract class BaseStatisticsController<TXAPIType> : ODataController
        where TXAPIType : class
    {
        [EnableQuery]
        public IEnumerable<TXAPIType> Get([FromServices]IReaderService<Statistics, TXAPIType> editor, ODataQueryOptions<TXAPIType> queryOptions)
        {
            return editor.Get(queryOptions);
        }

        [EnableQuery]
        public IActionResult Get([Required] string key) => Select(key, item => item);

        private IActionResult Select(string key, Func<TXAPIType, object> extract)
        {
            var statisticEditor = this.GetService<IStatisticsEditorService<TXAPIType>>();
            using var record = statisticEditor.CreateStatistics(key);
            // A zero ID is taken to mean that no stored statistic exists under this key.
            if (record is null || record.ID == 0)
            {
                return NotFound();
            }

            return Ok(extract(statisticEditor.ToXAPI(record)));
        }

        public virtual IActionResult Delete([FromServices]IStatisticsEditorService<TXAPIType> statisticEditor, [Required] string key)
        {
            using var record = statisticEditor.CreateStatistics(key);
            if (record is null || record.ID == 0)
            {
                return NotFound();
            }

            record.Delete();
            this.GetService<_BRIVOLIA.AuditLog.IRequestAudit>().AuditDelete(AuditType, ObjectName(record));
            return NoContent();
        }

        protected abstract Enum AuditType { get; }
        protected virtual string ObjectName(Statistics stat) => stat.GetName();

        public virtual IActionResult Patch([Required] string key, [FromBody][Required] Delta<TXAPIType> delta, [FromServices] IStatisticsEditorService<TXAPIType> statisticEditor)
        {
            using var record = statisticEditor.CreateStatistics(key);
            if (record is null || record.ID == 0)
            {
                return NotFound();
            }

            // A rename happens only when the key property was changed to a non-empty string that
            // differs from the current key. For example, key "A" patched to "B" saves as B, while
            // patching to "A" or "" saves in place.
            if (delta.IsKeyChanged() &&
                delta.TryGetPropertyValue(DeltaExtensions.GetKeyName<TXAPIType>(), out var nameValue) &&
                nameValue is not null &&
                nameValue.ToString() is string nameString &&
                !string.IsNullOrEmpty(nameString) &&
                nameString != key)
            {
                return Saved(record, delta, nameString);
            }

            return Saved(record, delta);
        }

        protected virtual IActionResult Saved(Statistics record, Delta<TXAPIType> delta, string keyValueUpdate = "")
        {
            var statisticEditor = this.GetService<IStatisticsEditorService<TXAPIType>>();
            var oldModel = statisticEditor.ToXAPI(record);

            var isCreate = record.ID == 0;
            var serviceAuditor = this.GetService<_BRIVOLIA.AuditLog.IRequestAudit>();

            // The editor's current view is compared with the delta's instance, with no old side
            // for a new record. The returned dirty flag and cleaned pair drive the audit entry
            // further down.
            var (dirty, oldClean, newClean) = serviceAuditor.AuditChanges(isCreate ? null : oldModel, delta.GetInstance());

            TXAPIType model = oldModel;
            if (isCreate)
            {
                // For a new record the delta is patched onto the editor's view of the record, and
                // that patched view goes into the bucket. For an existing record the delta
                // instance is used as the whole model, and the bucket gets a fresh view of the
                // stored record.
                delta.Patch(oldModel);
                PutInTheBucket(oldModel);
            }
            else
            {
                model = delta.GetInstance();
                PutInTheBucket(statisticEditor.ToXAPI(record));
            }

            if (!TryValidateModel(model))
            {
                return BadRequest(ModelState);
            }

            statisticEditor.ToPhoneSystem(new(ModelState), record, model);
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            if (!string.IsNullOrEmpty(keyValueUpdate))
            {
                // The new statistic is created under the new name first, and if that fails the old
                // record is left untouched. Content is copied entry by entry and saved before the
                // old record is deleted.
                using var statNew = statisticEditor.TryCreateNewStatistic(keyValueUpdate, new(ModelState));
                if (statNew is null)
                {
                    return BadRequest(ModelState);
                }
                foreach (var content in record.Content)
                {
                    statNew[content.Key] = content.Value;
                }
                statNew.update();

                record.Delete();
            }
            else
            {
                record.update();
            }

            if (dirty || isCreate)
            {
                serviceAuditor.Audit(
                    isCreate ?
                        _BRIVOLIA.AuditLog.AuditActionType.CREATE :
                        _BRIVOLIA.AuditLog.AuditActionType.UPDATE,
                    AuditType,
                    ObjectName(record),
                    oldClean,
                    newClean);
            }

            if (isCreate)
            {
                return Created(statisticEditor.ToXAPI(record));
            }

            return NoContent();
        }

        protected T GetService<T>() => HttpContext.RequestServices.GetRequiredService<T>();

        protected void PutInTheBucket(TXAPIType model)
        {
            HttpContext.RequestServices.GetRequiredService<Services.IContextBucketService>().Model = model;
        }
    }
}
