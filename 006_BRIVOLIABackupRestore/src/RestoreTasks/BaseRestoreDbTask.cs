/*
 * Loads a set of database tables from CSV backup entries in dependency order. The task blocks
 * until Provide hands over streams for the entries named by WhichEntriesNeeded. It then starts
 * every table without prerequisites at once and chains each other table to begin after all of its
 * prerequisites finish. A table with no provided entry counts as done immediately. After each
 * load, the table's id sequence is reset if the subclass lists one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using _BRIVOLIA.Tasks;
using ExtensionUtils;
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.BackupRestore.RestoreTasks
{
	internal abstract class BaseRestoreDbTask : DependedTask, IEntryRequestor
	{
		private readonly _brivoliaRestore _owner;

		protected abstract Dictionary<string, string[]> DependentTables { get; }
		protected abstract Dictionary<string, SequenceInfo> Sequences { get; }

		protected abstract IDbOperationAsync GetDbFor(string name);

		/// <summary>
		/// Looked up by bare table name in RestoreTables; Item1 supplies the data and Item2 is
		/// disposed once the load attempt ends.
		/// </summary>
		private Dictionary<string, (Stream, Stream)> _entries = new Dictionary<string, (Stream, Stream)>();
		private readonly ManualResetEvent _startAllowed = new ManualResetEvent(false);
		public BaseRestoreDbTask(_brivoliaRestore owner, params BaseTask[] depended) : base(owner, depended)
		{
			_owner = owner;
			HasProgress = false;
			CurrentProgressValue = 0;
			_action = RestoreTables;

			MaxProgressValue = 0;

		}

		public IEnumerable<string> WhichEntriesNeeded()
		{
			// For example, table chattemplate maps to DbTables/chattemplate.csv.
			return DependentTables.Select(x => "DbTables/" + x.Key + ".csv");
		}

		public void Provide(Dictionary<string, (Stream, Stream)> entries)
		{
			_entries = entries;
			_startAllowed.Set();
		}

		private async Task RestoreTable(string tableName, (Stream, Stream) streams, Task? after = null)
		{
			try
			{
				// A table waits for the tables it depends on and is not loaded when one of them
				// failed.
				if (after != null)
					await after;
				var db = GetDbFor(tableName);
				if (db != null)
				{
					_owner.Log.LogInformation("Restoring {TableName}", tableName);
					await db.RestoreTableAsync(tableName, streams.Item1);

					if (Sequences.TryGetValue(tableName, out var sinfo))
					{
						await db.ResetSequenceAsync(tableName, sinfo.IdField, sinfo.Sequence);
					}

					_owner.Log.LogInformation("Restored {TableName}", tableName);
				}
				else
				{
					throw new Exception("Cannot connect to DB");
				}
			}
			finally
			{
				streams.Item2.Dispose();
			}
		}

		private void RestoreTables(BaseTask tsk)
		{
			if (!CanContinue)
				return;

			// Waits with no timeout until Provide signals.
			_startAllowed.WaitOne();

			_watch.Start();

			var restoreTasks = new Dictionary<string, Task>();

			foreach (var item in DependentTables.Where(x => x.Value.Length == 0))
			{
				if (_entries.TryGetValue(item.Key, out var entry))
				{
					var task = RestoreTable(item.Key, entry);
					restoreTasks.Add(item.Key, task);
				}
				else
				{
					restoreTasks.Add(item.Key, Task.CompletedTask);
				}
			}

			// Repeats passes until every dependent table is scheduled. For example, with chain A,
			// B, C where C is enumerated before B, the first pass schedules B and sets pending,
			// and the second pass schedules C.
			bool pending;
			do
			{
				pending = false;
				foreach (var dependent in DependentTables.Where(x => x.Value.Length != 0))
				{
					if (restoreTasks.ContainsKey(dependent.Key))
						continue;

					if (_entries.TryGetValue(dependent.Key, out var entry))
					{
						if (dependent.Value.All(x => restoreTasks.ContainsKey(x)))
						{
							var deps = restoreTasks.Where(x => dependent.Value.Contains(x.Key)).Select(x => x.Value).ToArray();
							// The stored task completes only when the load itself completes, so
							// later dependents wait for the actual restore.
							var task = RestoreTable(dependent.Key, entry, Task.WhenAll(deps));
							restoreTasks.Add(dependent.Key, task);
						}
						else
						{
							pending = true;
						}
					}
					else
					{
						// A missing entry is treated as done so that tables depending on it are
						// not held back.
						restoreTasks.Add(dependent.Key, Task.CompletedTask);
					}
				}
			} while (pending);

			// Blocks until all loads end; a failed load surfaces here as an AggregateException.
			Task.WaitAll(restoreTasks.Values.ToArray());

			_watch.Stop();
		}

		public override void Dispose()
		{
			_startAllowed.Dispose();
			base.Dispose();
		}
	}
}
