/*
 * Carries a reseller's id and name; GetResellerInfo sets Id itself.
 */
namespace XAPI.Services
{
    public class ResellerInfo
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
    }
}
