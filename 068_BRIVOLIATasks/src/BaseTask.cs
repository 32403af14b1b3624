/*
 * Defines the unit of work the processor schedules: a task moves through TaskState values,
 * starting at Waiting, and owns a manual-reset event that tells other parties it is out of the
 * way. Invoke is called on the scheduling thread and either hands the task to an invoker, which
 * later calls Run on a worker thread, or sets the event at once when the task is skipped or no
 * longer Waiting. Run calls DoAction, which times the delegate, and DependedTask overrides
 * DoAction to block on each dependency's event first. Cancel may come from any thread and only
 * changes state, which Run and CanContinue check at their own points.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.Tasks
{
	/// <summary>
	///  Represents a task that can be invoked by a TasksProcessor
	/// </summary>
	public class BaseTask : I3cxTask
		, I3cxRunnable
		, IDisposable
	{
		/// <summary>
		/// Each TasksProcessor can be cancelled by calling TasksProcessor.Cancel
		/// If you need a task not to be clalled a finished when a whole processor is cancelled then you can set this properly
		/// </summary>
		public bool IgnoreCancel
		{
			// When true, Cancel returns at once, so a processor-wide cancel, including one raised
			// by StopOnError, leaves this task's state and run untouched.
			get; set;
		} = false;

		/// <summary>
		///  Gets or sets the task name. This is used for debugging and logging purposes in different messages and error handling
		/// </summary>
		public string Name { get; set; } = "";

		/// <summary>
		/// Provides a way to skip the task execution. the client thread (TasksProcessor) checks for this function and if it returns true, then the task completed
		/// </summary>
		public Func<bool>? SkipTask { get; set; }

		/// <summary>
		/// The time it took to run the task. This variable is updated when the StopWatch() function is called
		/// </summary>
		public TimeSpan Elapsed { get; set; }

		/// <summary>
		/// Checks if the task is in a state in which it can be invoked
		/// </summary>
		/// <see cref="TaskState"/>
		protected bool CanContinue
		{
			get
			{
				// Reading this property has a side effect: a pending Cancelling becomes Cancelled
				// here, so the check both observes and completes a cancel request.
				if (State == TaskState.Cancelling)
				{
					State = TaskState.Cancelled;
				}

				// Waiting, Starting and Running count as live; Finishing, Finished, Cancelled and
				// Skipped do not.
				return State == TaskState.Waiting || State == TaskState.Running || State == TaskState.Starting;
			}
		}

		/// <summary>
		/// Constructor for derived classes
		/// </summary>
		protected BaseTask()
		{
		}

        /// <summary>
        /// Functional (i.e. not want to derive) constructor of the class
        /// </summary>
        /// <param name="action">Action to invoke when the task is ready to run</param>
        public BaseTask(Action<BaseTask> action)
		{
			// The delegate receives the task itself, so it can set the progress values or call
			// FireProgressChanged and FireError.
			_action = action;
		}

		/// <summary>
		/// Indicates the progress of the operation
		/// </summary>
		public bool HasProgress { get; set; }

		/// <summary>
		/// In case HasProgress is true, this property indicates if it has a fixed max progress value, otherwise, it's just an infinite progress
		/// </summary>
		public bool MaxProgressFixed { get; set; }

		/// <summary>
		/// Maximum value of the progress (how many steps are expected to progress through)
		/// </summary>
		public virtual long MaxProgressValue { get; set; }

		/// <summary>
		/// Current progress to the MaxValue. With MaxValue it can be used to show a progress bar to the user
		/// </summary>
		public virtual long CurrentProgressValue{ get; set; }

		/// <summary>
		/// Provides a ready percentage value for the completion of the task
		/// </summary>
		public virtual double ProgressPercentage 
		{ 
			get
			{ 
				// A zero maximum reports full completion instead of dividing by zero.
				if(MaxProgressValue == 0)
				{
					return 1; 
				}
				// The result is a fraction, not a percent: Current 25 of Max 200 gives 0.125, and
				// nothing clamps it, so Current above Max gives more than 1.
				return (double)CurrentProgressValue / MaxProgressValue;
			} 
		}

		/// <summary>
		/// Currenbt state of the task
		/// </summary>
		/// <see cref="TaskState"/>
		public TaskState State
        {
			get => _state;
			private set
            {
				_state = value;
				// Raised synchronously on whichever thread changes the state (scheduler, worker or
				// a caller of Cancel), and raised even when the new value equals the old one.
				StateChanged?.Invoke(this, EventArgs.Empty);
			}
        }

        /// <summary>
        /// The method can be use by the throwing thread in order to stop the work
        /// </summary>
        public virtual void Cancel()
        {
            if(IgnoreCancel)
            {
				return;
            }
            // A task never handed to an invoker is finished on the spot, and setting its event
            // releases any DependedTask blocked on it.
            lock (_stateLock)
            if (_state == TaskState.Waiting)
			{
				State = TaskState.Cancelled;
				_myEvt.Set();
				return;
			}

			// Tasks already done or stopping are left alone; a Starting or Running task only gets
			// Cancelling, which Run or CanContinue turns into Cancelled later.
			if (State is TaskState.Finishing or TaskState.Finished or TaskState.Cancelled or TaskState.Skipped)
			{
				return;
			}
			State = TaskState.Cancelling;
		}

        /// <summary>
        /// This event can be used to subscribe to the task state change.
        /// </summary>
        public event EventHandler StateChanged;

		/// <summary>
		/// This event can be used to subscribe to progress change (threads).
		/// It can fire on background thread so you may need to synchronize the event with the UI in WPF/Winform
		/// </summary>
		public event EventHandler ProgressChanged;

		/// <summary>
		/// This event can be used to subscribe to the client exceptions which may appear in the running task
		/// </summary>
		public event ErrorEventHandler Error;

		#region I3cxTask implementation
		/// <summary>
		/// Invokes the task.
		/// </summary>
		/// <param name="invoker">Invoker to run the task in its own thread</param>
		/// <returns>Wait handle to be signalled on the task completion</returns>
		public WaitHandle? Invoke(I3cxInvoker invoker)
		{
			// Only a Waiting task is started; any other state, such as one cancelled before
			// scheduling, falls through to set the event and return null, so the processor does
			// not wait on it.
			lock (_stateLock)
			if (State == TaskState.Waiting)
			{
				// The skip predicate is evaluated once, here on the scheduling thread, not when
				// the task would actually run.
				if (SkipTask != null && SkipTask() == true)
				{
					State = TaskState.Skipped;
				}
				else
				{
					State = TaskState.Starting;
					// The returned handle is this task's own event, which the invoker sets after
					// Run returns.
					return invoker.Invoke(this);
				}
			}
            _myEvt.Set();
			return null;
		}

		public void FireProgressChanged()
		{
			ProgressChanged?.Invoke(this, EventArgs.Empty);
		}

		public void FireError(Exception e)
		{
			Error?.Invoke(this, e);
		}

        public void Run()
        {
			if (State == TaskState.Skipped)
			{
				return;
			}

			// A cancel that arrived between Invoke and the worker starting is completed here
			// without running the action.
			if (State == TaskState.Cancelling)
			{
				State = TaskState.Cancelled;
				return;
			}

			State = TaskState.Running;

            try
			{
				DoAction();
			}
			catch (Exception e)
			{
				// Exceptions from the action go only to Error and are not rethrown, so the task
				// still ends as Finished and the processor's handler decides what follows.
				Error?.Invoke(this, e);
			}

			// Only a task still Running becomes Finished; if Cancel ran during DoAction, its
			// Cancelling or Cancelled state stays.
			if (State == TaskState.Running)
			{
				State = TaskState.Finished;
			}
		}
		#endregion

		#region Timer stuff
		/// <summary>
		/// Can be used to start measuring the actual running of the class and messure the time it took to run
		/// This time can be used later to see how much time each class took
		/// </summary>
		public virtual void StartWatch()
		{
			_watch.Start();
		}

		/// <summary>
		/// Stops the stopwatch
		/// </summary>
		public virtual void StopWatch()
		{
			_watch.Stop();
			// Elapsed is copied only on stop, and the stopwatch is never reset, so a second
			// Start/Stop pair adds to the earlier time.
			Elapsed = _watch.Elapsed;
		}
		#endregion

		/// <summary>
		/// Functional method to be called to perform the a task operation. Will be called by the Invoke method
		/// </summary>
		public virtual void DoAction()
		{
			StartWatch();
			_action?.Invoke(this);
			StopWatch();
		}

		/// <summary>
		/// Default dispose implementation. Should be overriden in case the class holds some unmanaged resources
		/// </summary>
		public virtual void Dispose()
		{
			_myEvt.Dispose();
			GC.SuppressFinalize(this);
		}

		#region Read-ony properties
		/// <summary>
		/// A description of the task. Used for logging purposes
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// The Handle indicates if the TasksProcessor if the task has completed and TasksProcessor can schedule the dependent tasks
		/// </summary>
		public EventWaitHandle EventWaitHandle => _myEvt;

		#endregion

		#region Data members
		//Stopwatch member: to store how much time did it take to do the task
		protected Stopwatch _watch = new();
		protected Action<BaseTask> _action;
		/// <summary>
		/// Manual-reset and never reset in this class, so once set it stays signalled and every
		/// waiter, dependents and the finishing task alike, passes straight through.
		/// </summary>
		private readonly ManualResetEvent _myEvt = new(false);
		/// <summary>
		/// Defaults to Waiting, the first enum member, so a new task is ready for Invoke.
		/// </summary>
		private TaskState _state;
		private readonly object _stateLock = new();
		#endregion
	}

	/// <summary>
	/// Each task may depend from any count of other tasks
	/// This class resents the knowledge of the dependencies
	/// </summary>
	public class DependedTask : BaseTask
	{
		/// <summary>
		/// Endables you to set some properties to use them next tasks
		/// The class should be derived if any complex behaivior is required
		/// </summary>
		/// <param name="owner">Owner</param>
		/// <param name="action">Action to perform when it is time to do it</param>
		protected DependedTask(TasksProcessor owner, Action<BaseTask> action) : base(action)
		{
			this.owner = owner;
		}

		/// <summary>
		/// Logger to log the information
		/// </summary>
		protected Microsoft.Extensions.Logging.ILogger Log => owner.Log;

		/// <summary>
		/// Each depened tasks contains a list of the other tasks it depends on
		/// </summary>
		protected IEnumerable<BaseTask> Dependencies { get; set; }

        /// <summary>
        /// Simple constructor
        /// </summary>
        /// <param name="owner">The TasksProcessor the current task belongs to</param>
        /// <param name="tasks">List of the tasks the current depends on</param>
        public DependedTask(TasksProcessor owner, params BaseTask[] tasks) : this(owner, null, tasks)
		{
		}

		/// <summary>
		/// This method does not allow you to provide null tasks in the tasks parameter
		/// This is provided in order not to hnandle a particular case in case one of the detected tasks was skipped
		/// in this case, it is simpler just remove the null/skipped task on creation of the depended task than checking for 
		/// the null case while using
		/// </summary>
        /// <param name="owner"></param>
        /// <param name="action"></param>
        /// <param name="tasks"></param>
        public DependedTask(TasksProcessor owner, Action<BaseTask> ?action, params BaseTask[] tasks) : base(action)
		{
			// Where is deferred, so Dependencies is a lazy filter over the given array that is
			// re-run on each enumeration; null entries are dropped.
			Dependencies = tasks.Where(x => x != null); 
			this.owner = owner;
		}

		/// <summary>
		/// Defines the way the task should be invoked
		/// The reason we override this method is that DependedTask will wait for all dependant tasks to be finished before 
		/// it shuold be invoked
		/// </summary>
		public override void DoAction()
		{
			WaitForDepends();
			if (!CanContinue)
			{
				return;
			}
			base.DoAction();
		}

		/// <summary>
        /// Waits until all the tasks on which this tasks depends are finished
        /// </summary>
		public void WaitForDepends()
		{
			// Waiting in list order costs no extra time: the total block equals the slowest
			// dependency, whatever order they finish in.
			foreach (var dep in Dependencies)
			{
				// State is checked only between waits, so a Cancel arriving while blocked takes
				// effect after that dependency signals, and the early return skips the all-done
				// log line.
				if (!CanContinue)
				{
					return;
				}
                Log.LogInformation("Task {Name}: Waiting for task: {TaskName}", Name, dep.Name);
				// Returns for dependencies that finished, were skipped or were cancelled, since
				// each of those paths sets the event.
				dep.EventWaitHandle.WaitOne();
			}
            Log.LogInformation("Task {Name}: all dependent tasks are done", Name);
		}

		//The reason we lock the link to the owner is that the final DependedTask doesn't have the direct link to the TasksProcessor
		//and needs it to call back th processor when is done
		private readonly TasksProcessor owner;
	}
}
