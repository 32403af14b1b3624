/*
 * Immutable snapshot of a registrar record's ID, user agent, contact and route, keeping the
 * wrapped record for deconstruction.
 */
using SOLLAVEX.Configuration;

namespace ConfigurationManagementModel.Phones
{
    /// <summary>
    ///     Class extending the RegistrarRecord
    /// </summary>
    public record RegistrarRecordEx
    {
        public RegistrarRecordEx(RegistrarRecord registrarRecord)
        {
            this.registrarRecord = registrarRecord;
            Id = registrarRecord.ID;
            UserAgent = registrarRecord.UserAgent;
            Contact = registrarRecord.Contact;
            Route = registrarRecord["route"];
        }

        public RegistrarRecord registrarRecord { get; init; }

        public int Id { get; }

        public string UserAgent { get; }

        public string Contact { get; }

        public string Route { get; }

        /// <summary>
        /// Equality still compares every property, so equal records always share an Id and hence a
        /// hash.
        /// </summary>
        public override int GetHashCode() => Id;

        public void Deconstruct(out RegistrarRecord registrarRecord) => registrarRecord = this.registrarRecord;
    }
}
