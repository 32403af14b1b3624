/*
 * Drives one batch: PrepareStart checks parameters, resets IsSuccess and hooks each task's Error
 * event, then DoTasks invokes every task and collects the wait handles of those actually started.
 * A separate finishing task, itself run through the invoker, blocks on those handles, calls the
 * FinishingTask hook, clears IsWorking, logs each task's Elapsed and raises Finished.
 * WaitForFinish blocks the caller on that finishing task's handle, so DoTasks must have run first.
 * Cancel and StopOnError both fan out to BaseTask.Cancel on every task.
 */
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.Tasks
{
	/// <summary>
	/// Base class for the processors which run a set of I3cxTask tasks
	/// </summary>
	/// <remarks>
	/// This is an abstrazcation for more coplex tasks which have thins like dependencies, so there 
	/// is no generic task which can do it: each backup provider may be represented by a I3cxTask, or  brivoliaTask depended from another task.
	/// </remarks>
	public class TasksProcessor : IDisposable
	{
		/// <summary>
		/// Indicating if the task or processor has been successfly finished. If this property errors then Exceptions property should contain more details
		/// </summary>
		protected bool IsSuccess{ get; set; } = true;


		/// <summary>
		/// Default constructor for the processor
		/// It is default constructor becuase it selects a default invoker for the 
		/// </summary>
		/// <param name="logger">Logger to record all the information</param>
		public TasksProcessor(ILogger logger)
		{
			// The finishing task is a plain BaseTask with no dependencies; all its waiting happens
			// inside DoFinishingTask.
			_finishingTask = new BaseTask(DoFinishingTask);
			Log = logger;
		}

		/// <summary>
		/// Helper event to notify the client when all the tasks are finished
		/// </summary>
		public event EventHandler Finished;

		/// <summary>
		/// Logger objcet
		/// </summary>
		public ILogger Log { get; }

		/// <summary>
		/// Allows to change the way how we run synchronously from asynchronously
		/// </summary>
		public I3cxInvoker Invoker
		{
			get => _invoker;
			set
			{
				// The old invoker is disposed before it is replaced; a disposed ThreadPoolInvoker
				// rejects new Invoke calls, while tasks already handed to it keep running.
				_invoker.Dispose();
				_invoker = value;
			}
		}
        /// <summary>
        /// If StopOnError is true, the processor, all the child tasks and the depended task will stop as soon as one the actual tasks
        /// triggers the error event
        /// </summary>
		public bool StopOnError
		{
			get; set;
		}


		/// <summary>
		/// Provides an option to understand of the processor is busy
		/// </summary>
		public bool IsWorking
		{
			get;private set;
		}


		/// <summary>
		/// This method should start preparation to start tasks. It is called by DoWork method, so the derived class can prepare the tasks there
		/// </summary>
		protected virtual void PrepareStart()
		{
			//Throws exception is we are trying to start working twice
			if (IsWorking == true)
			{
				// A second start is rejected until the finishing task has cleared IsWorking.
				throw new Exception("Backup process is already started");
			}
			CheckParameters();

			IsSuccess = true;

			//Subscribe to all the child tasks for errors
			SubscribeToErrors();

			//Mark the processor working
			IsWorking = true;
		}

		/// <summary>
		/// List of error which may happen in th processor or in terminated tasks
		/// </summary>
		public List<Exception> Exceptions => _exceptions;


        /// <summary>
        /// This functions subscribes to all child task errors to collect the errors and exit on the definite condition
        /// </summary>
        protected virtual void SubscribeToErrors()
		{
			foreach (var i in _tasks)
			{
				// Handlers run on the worker thread that raised the error, and each call of this
				// method attaches one more handler to every task in the list.
				i.Error += new ErrorEventHandler( (x, y) =>
				{
					//Mark the process as not successful
					IsSuccess = false;
					lock (_exceptions)
					{
						_exceptions.Add(y);
					}
					//If the StopOnError property is true, cancell the further tasks execution when the error occur
					if (StopOnError == true)
					{
						// Cancel does nothing unless IsWorking is set, and tasks with IgnoreCancel
						// keep running.
						Cancel();
					}
				});
			}
		}


        /// <summary>
        /// All the child task arein their own working state now, itis time to run them one by one
        /// </summary>
		protected virtual void DoTasks()
		{
			// Tasks are started in list order without waiting between them, so any ordering comes
			// from DependedTask waits, not from this loop.
			foreach (var i in _tasks)
			{
				//do the task
				var handle = i.Invoke(Invoker);
				// Skipped tasks and tasks not in Waiting return null and are left out of the wait
				// list.
				if (handle != null)
				{
					_waiters.Add(handle);
				}
			}
			//Invoke the final task to wait for all tasks to cimplete and do the final actions
			_waitForFinish = _finishingTask.Invoke(Invoker); 
		}

		/// <summary>
		/// This method just waits for all the tasks to complete. This call blocks the caller thread until the completion
		/// </summary>
		public virtual void WaitForFinish()
		{
			// Blocks until the finishing task's event is set, which ThreadPoolInvoker does only
			// after the Finished handlers have returned.
			_waitForFinish.WaitOne();
		}

        /// <summary>
        /// This method does all the final actions like cleaning up the object, firing the events
        /// </summary>
        /// <param name="task"></param>
        private void DoFinishingTask(BaseTask task)
		{
            //wait for all the tasks to complete
            foreach (var w in _waiters)
			{
				// Every handle must be set before moving on, so the order of these waits does not
				// change when the loop ends.
				w.WaitOne();
			}

			FinishingTask();

			//mark the processor not busy after all tasks are competed
			IsWorking = false;

			foreach(var i in _tasks)
			{
				if (i != null)
				{
					// Elapsed stays zero for tasks that never reached StopWatch, such as skipped
					// ones or ones cancelled before running.
					Log.LogInformation("{Name}.Elapsed = {Elapsed}", i.Name, i.Elapsed);
				}
			}

			//Fire the event to notify the client applications that the backup is create and new backup could be started
			Finished?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// This is the final point where the derived class could perform additional tasks
		/// </summary>
		protected virtual void FinishingTask()
		{
		}

		/// <summary>
		/// Saves the exception occured during the process. They will be shown during the backup process
		/// </summary>
		/// <param name="ex">Exception</param>
		protected void ExceptionOccured( Exception ex )
		{
			_exceptions.Add( ex );
		}

		/// <summary>
		/// Cacncells all the tasks
		/// </summary>
		public virtual void Cancel()
		{
			// Before PrepareStart and after the finishing task has run, this does nothing.
			if(IsWorking == false)
			{
				return;
			}
			foreach (var i in _tasks)
			{
				i.Cancel();
			}
		}
		
		/// <summary>
		/// This method can be overriden by the derived class to check the processor parameters before it starts working
		/// </summary>
		public virtual void CheckParameters()
        {
		}

        #region Protected methods

		// Backup tasks list
		protected List<BaseTask> _tasks = new();
		protected readonly List<WaitHandle> _waiters = new();
		#endregion

		/// <summary>
		/// List of the tasks run by the processor
		/// </summary>
		public virtual IEnumerable<I3cxTask> Tasks => _tasks;
		private readonly List<Exception> _exceptions = [];
		private readonly BaseTask _finishingTask;
		private WaitHandle _waitForFinish;

        #region IDisposable Support

        /// <summary>
        /// This method should be overriden in any deried class in case it holds unmanaged resources
        /// </summary>
        public virtual void Dispose()
        {
			// The invoker is disposed first so it accepts no further Invoke; Cancel then marks
			// waiting tasks Cancelled and sets their events, and only after that are the tasks and
			// their events disposed.
			_invoker.Dispose();
			Cancel();
			_tasks.ForEach((x) => ((IDisposable)x).Dispose());
			_tasks.Clear();
			_waiters.Clear();
			GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Default invoker; the Invoker setter disposes it when a replacement is assigned.
        /// </summary>
        I3cxInvoker _invoker = new ThreadPoolInvoker();
    }
}
