/*
 * Listens for configuration changes and removes history when a DN is deleted. Deleting a queue,
 * ring group or menu erases its chat and call history through EntityFuncs. Deleting an extension
 * hands off to the user data service. Handlers are attached in StartAsync and detached in
 * StopAsync.
 */
using _BRIVOLIA.UserData;
using Microsoft.Extensions.Hosting;
using SOLLAVEX.Configuration;

namespace _torreLin;

class DnCleanup : IHostedService
{
	ObjectModelManager.IObjectModelManager _objectModelManager;
	IUserDataService _extensionFuncs;
	EntityFuncs _entityFuncs;

	public DnCleanup(ObjectModelManager.IObjectModelManager objectModelManager, IUserDataService extensionFuncs, EntityFuncs entityFuncs)
	{
		_objectModelManager = objectModelManager;
		_extensionFuncs = extensionFuncs;
		_entityFuncs = entityFuncs;
	}

	public Task StartAsync(CancellationToken cancellationToken)
	{
		_objectModelManager.ExtensionChanged += _objectModelManager_ExtensionChanged;
		_objectModelManager.QChanged += _objectModelManager_QChanged;
		_objectModelManager.RgChanged += _objectModelManager_RgChanged;
		_objectModelManager.IvrChanged += _objectModelManager_IvrChanged;
		return Task.CompletedTask;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		_objectModelManager.ExtensionChanged -= _objectModelManager_ExtensionChanged;
		_objectModelManager.QChanged -= _objectModelManager_QChanged;
		_objectModelManager.RgChanged -= _objectModelManager_RgChanged;
		_objectModelManager.IvrChanged -= _objectModelManager_IvrChanged;
		return Task.CompletedTask;
	}

	/// <summary>
	/// Shared by the queue, ring group and menu handlers. It acts only when the object is a DN and
	/// the operation is Delete; every other case returns a completed task.
	/// </summary>
	Task DeleteMCMEntityHistory(DN? dn, UpdateOperation operation)
	{
		if (dn is not null && operation == UpdateOperation.Delete)
		{
			return _entityFuncs.EraseChatAndCallHistory(dn);
		}
		return Task.CompletedTask;
	}

	async void _objectModelManager_IvrChanged(NotificationEventArgs args, UpdateOperation operation)
	{
		// Notifications for entities other than DN are ignored. A DN that fails the cast reaches
		// the helper as null and is skipped.
		if (args.EntityName != "DN")
			return;

		await DeleteMCMEntityHistory(args.ConfObject as DN, operation);
	}

	async void _objectModelManager_RgChanged(NotificationEventArgs args, UpdateOperation operation)
	{
		if (args.EntityName != "DN")
			return;

		await DeleteMCMEntityHistory(args.ConfObject as DN, operation);
	}

	async void _objectModelManager_QChanged(NotificationEventArgs args, UpdateOperation operation)
	{
		if (args.EntityName != "DN")
			return;

		await DeleteMCMEntityHistory(args.ConfObject as DN, operation);
	}

	/// <summary>
	/// Extension deletions do not call EraseChatAndCallHistory. They are handed to
	/// TasksOnExtensionDelete.
	/// </summary>
	void _objectModelManager_ExtensionChanged(NotificationEventArgs args, UpdateOperation operation)
	{
		if (args.EntityName != "DN")
			return;

		if (operation == UpdateOperation.Delete)
		{
			if (args.ConfObject is DN ext)
				_extensionFuncs.TasksOnExtensionDelete(ext);
		}
	}
}
