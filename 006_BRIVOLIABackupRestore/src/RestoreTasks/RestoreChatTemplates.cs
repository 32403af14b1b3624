/*
 * Restores the three chat template tables into the owner's DbMyPhone database. Category and
 * language have no prerequisites and can load in parallel. chattemplate waits for both of them,
 * and each table's id sequence is reset after it loads.
 */
using System.Collections.Generic;
using _BRIVOLIA.Tasks;
using ExtensionUtils;

namespace _BRIVOLIA.BackupRestore.RestoreTasks
{
	internal class RestoreChatTemplates : BaseRestoreDbTask
	{
		private readonly _brivoliaRestore _owner;

		/// <summary>
		/// The keys also act as the allow-list in GetDbFor, so a table must appear here to receive
		/// a database.
		/// </summary>
		private readonly Dictionary<string, string[]> _dependencies = new Dictionary<string, string[]>
		{
			{ "chattemplate_category", System.Array.Empty<string>() },
			{ "chattemplate_language", System.Array.Empty<string>() },
			{ "chattemplate", new[]{ "chattemplate_category", "chattemplate_language" } },
		};

		protected override Dictionary<string, string[]> DependentTables => _dependencies;

		/// <summary>
		/// Every table resets the sequence bound to its id column after loading.
		/// </summary>
		private readonly Dictionary<string, SequenceInfo> _sequences = new Dictionary<string, SequenceInfo>
		{
			{ "chattemplate_category", new SequenceInfo() { IdField = "id", Sequence = "sq_chattemplate_category" } },
			{ "chattemplate_language", new SequenceInfo() { IdField = "id", Sequence = "sq_chattemplate_language" } },
			{ "chattemplate", new SequenceInfo() { IdField = "id", Sequence = "sq_chattemplate" } }
		};
		public RestoreChatTemplates(_brivoliaRestore owner, params BaseTask[] depended) : base(owner, depended)
		{
			_owner = owner;

			Name = "Restoring Chat Template tables";
			Description = "Restoring Chat Template tables";
		}

		protected override Dictionary<string, SequenceInfo> Sequences => _sequences;

		/// <summary>
		/// Returning null for a name not in _dependencies makes RestoreTable throw.
		/// </summary>
		protected override IDbOperationAsync GetDbFor(string name)
		{
			if (!_dependencies.ContainsKey(name))
				return null;

			return _owner.DbMyPhone;
		}
	}
}
