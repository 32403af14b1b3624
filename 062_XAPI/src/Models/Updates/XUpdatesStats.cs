/*
 * Holds two arrays of CategoryUpdate values, SollavexUpdate and PerPage, and both start empty rather
 * than null.
 */
using System.Runtime.Serialization;
using ProductUpdater.Services;

namespace XAPI.Models.Updates
{
    [DataContract(Name = "UpdatesStats")]
    public class XUpdatesStats
    {
        [DataMember]
        public CategoryUpdate[] SollavexUpdate { get; set; } = [];

        [DataMember]
        public CategoryUpdate[] PerPage { get; set; } = [];
    }
}
