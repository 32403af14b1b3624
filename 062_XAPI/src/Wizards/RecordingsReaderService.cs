/*
 * Exposes the reporting database's recordings table as a query that callers can filter, sort and
 * page before any rows are read.
 */
using _BRIVOLIA.Reports.Services.DB;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using _BRIVOLIA.Reports.Models;
namespace XAPI.Wizards
{
    public class RecordingsReaderService : IDbReaderServce<XRecording>
    {
        public RecordingsReaderService(AppDbContext appDbContext)
        {
            Context = appDbContext.Recordings;
        }

        public DbSet<XRecording> Context { get; private set; }

        /// <summary>
        /// Returns the DbSet itself, so queries composed on it run in the database.
        /// </summary>
        public IQueryable<XRecording> Request()
        {
            return this.Context;
        }
    }
}
