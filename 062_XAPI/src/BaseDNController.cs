/*
 * Adds lookup by number and creation to the generic entity controller, for directory-number
 * records of one kind, which is fixed by the type and factory that the subclass passes in.
 * GetByNumber fetches a record by its number. Post either validates a number supplied by the
 * caller or allocates a free one through the create service. It then builds a new record with the
 * factory and hands it to the shared save path.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Filters;
using XAPI.Models;

namespace XAPI
{
    using DNType = ExtensionUtils.DNType;

    public abstract class BaseDNController<TOMType, TXAPIType> : BaseEntityController<TOMType, TXAPIType>
        where TOMType : class, IOMStorable, IOMSnapshot, IDisposable
        where TXAPIType : XDN, new()
    {
        private readonly DNType _type;

        private readonly Func<string, TOMType> _factory;

        protected BaseDNController(DNType type, Func<string, TOMType> factory)
        {
            _type = type;
            _factory = factory;
        }

        [HttpGet]
        [EnableQuery]
        public IActionResult GetByNumber([Required] string number, ODataQueryOptions<TXAPIType> queryOptions)
        {
            // The cast yields null when the number belongs to a record of another kind, so such
            // numbers also answer NotFound.
            var found = Tenant.GetDNByNumber(number);
            using var record = found as TOMType;
            if (record is null)
            {
                (found as IDisposable)?.Dispose();
                return NotFound();
            }

            return Ok(Reader.ToXAPI(record, queryOptions.SelectExpand?.SelectExpandClause));
        }

        [TypeFilter(typeof(DNCreateLock))]
        public virtual IActionResult Post([FromBody][Required] Delta<TXAPIType> delta, [FromServices]IDNCreateService numberService)
        {
            var modelState = new XAPI.Validators.ModelStack(ModelState);
            var numberStack = modelState.Next("Number");

            // Errors from number validation or allocation are recorded under the Number key. The
            // new record then goes through Saved, which treats a record whose ID is still zero as
            // a create.
            if (delta.TryGetPropertyValue("Number", out var numberValue) && numberValue is string number)
            {
                if (!numberService.TryValidate(numberStack, _type, number))
                {
                    return BadRequest(ModelState);
                }
            }
            else if (!numberService.TryAllocate(numberStack, _type, out number))
            {
                return BadRequest(ModelState);
            }

            using var record = _factory(number);
            return Saved(record, delta);
        }
    }
}
