/*
 * Task that, when run, builds the extra-logging actions from the owner's phone system and dynamic
 * actions and writes them into the support archive, reporting progress per action.
 */
using _BRIVOLIA.Tasks;

namespace _BRIVOLIA.BackupRestore.BackupTasks
{
	internal class ExtraLoggingTask : BaseTask
	{
		public ExtraLoggingTask(_brivoliaSupportInfo owner, System.Func<bool> skipTask)
		{
			Name = "Saving Extra Logging";
			Description = "Saving Extra Logging...";
			HasProgress = true;
			CurrentProgressValue = 0;
			this.SkipTask = skipTask;
			_action = (x) =>
			{
				var actions =
					ExtraLogging.MakeExtraLoggingActions(owner.PhoneSystemRoot, owner.IncludeRegistry,
						owner.ExtraLoggingDynamicActions);
				ExtraLogging.WriteExtraLogging(owner, this, actions);
			};
		}
	}
}
