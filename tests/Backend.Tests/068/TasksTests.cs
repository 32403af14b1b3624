/*
 * Tests the task processor through Batch, a subclass that exposes adding tasks and starting a run.
 * Each test adds tasks, calls Start, waits with WaitForFinish and then checks task states,
 * collected exceptions and finish counts. The cases are dependency order with skipped and
 * cancelled dependencies, a failure with and without StopOnError, cancelling while a dependent
 * waits, a second Start while working, and the progress fraction.
 */
using System.Collections.Concurrent;
using _BRIVOLIA.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Backend.Tests.Part068;

public class TasksTests
{
    /// <summary>A processor the way the backup, restore and update jobs build theirs.</summary>
    private sealed class Batch : TasksProcessor
    {
        /// <summary>
        /// NullLogger discards whatever the processor logs.
        /// </summary>
        public Batch() : base(NullLogger.Instance) { }
        public int FinishingCalls;
        /// <summary>
        /// Appends to the base's protected _tasks list, so every task must be added before Start.
        /// </summary>
        public void Add(params BaseTask[] tasks) => _tasks.AddRange(tasks);
        /// <summary>
        /// PrepareStart comes before DoTasks; calling Start again while a run is working throws
        /// "already started".
        /// </summary>
        public void Start() { PrepareStart(); DoTasks(); }
        /// <summary>
        /// Counts calls so a test can assert that the finishing step ran exactly once per run.
        /// </summary>
        protected override void FinishingTask() => FinishingCalls++;
    }

    /// <summary>A dependent whose action goes on only while the task may continue, as restore tasks do.</summary>
    private sealed class CheckingTask : DependedTask
    {
        public bool Worked;
        /// <summary>
        /// A lambda that reads this instance cannot be passed in the base call, so null goes there
        /// and the action is set in the body.
        /// </summary>
        public CheckingTask(TasksProcessor owner, params BaseTask[] deps) : base(owner, null, deps)
        {
            // Worked stays false if the action never runs, or if it runs while CanContinue is
            // false.
            _action = _ => Worked = CanContinue;
        }
    }

    [Fact]
    public void Batch_runs_dependents_after_their_dependencies_and_finishes_once()
    {
        using var batch = new Batch();
        var order = new ConcurrentQueue<string>();
        // The 50 ms sleep keeps first busy after the other tasks have started, so second running
        // after it shows that it waited.
        var first = new BaseTask(_ => { Thread.Sleep(50); order.Enqueue("first"); }) { Name = "first" };
        // SkipTask returns true, so this action never enqueues and the task ends Skipped.
        var skipped = new BaseTask(_ => order.Enqueue("skipped")) { Name = "skipped", SkipTask = () => true };
        var cancelled = new BaseTask(_ => order.Enqueue("cancelled")) { Name = "cancelled" };
        // Depends on all three; as the assertions show, a skipped or cancelled dependency does not
        // stop it from running.
        var second = new DependedTask(batch, _ => order.Enqueue("second"), first, skipped, cancelled) { Name = "second" };
        // second is listed first, so the order seen comes from waiting on dependencies, not from
        // list order.
        batch.Add(second, first, skipped, cancelled);
        var finished = 0;
        batch.Finished += (_, _) => Interlocked.Increment(ref finished);

        // Cancelled before the run starts, so its action never enqueues.
        cancelled.Cancel();
        batch.Start();
        batch.WaitForFinish();

        Assert.Equal(["first", "second"], order);
        Assert.Equal(TaskState.Skipped, skipped.State);
        Assert.Equal(TaskState.Cancelled, cancelled.State);
        Assert.Equal(TaskState.Finished, second.State);
        // After WaitForFinish, the Finished event and FinishingTask have each fired once and
        // IsWorking is false.
        Assert.Equal((1, 1, false), (finished, batch.FinishingCalls, batch.IsWorking));
        Assert.Empty(batch.Exceptions);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Failing_task_is_collected_and_StopOnError_cancels_dependents(bool stopOnError)
    {
        using var batch = new Batch { StopOnError = stopOnError };
        var failure = new InvalidOperationException("disk full");
        // Throws one known instance so that Assert.Same can check that this exact object was
        // collected.
        var failing = new BaseTask(_ => throw failure) { Name = "failing" };
        var dependent = new CheckingTask(batch, failing) { Name = "dependent" };
        batch.Add(failing, dependent);

        batch.Start();
        batch.WaitForFinish();

        // Exactly one exception is collected with either setting.
        Assert.Same(failure, Assert.Single(batch.Exceptions));
        // Without StopOnError the dependent runs and may continue; with it, the dependent ends
        // Cancelled and Worked stays false.
        Assert.Equal(!stopOnError, dependent.Worked);
        Assert.Equal(stopOnError ? TaskState.Cancelled : TaskState.Finished, dependent.State);
        // Checked only without StopOnError, where a task that threw still ends Finished.
        if (!stopOnError)
            Assert.Equal(TaskState.Finished, failing.State);
    }

    [Fact]
    public void Cancel_while_a_dependent_waits_keeps_its_action_from_running()
    {
        using var gate = new ManualResetEventSlim();
        using var batch = new Batch();
        // Blocks on the gate for up to 10 s, which keeps the dependent waiting.
        var slow = new BaseTask(_ => gate.Wait(TimeSpan.FromSeconds(10))) { Name = "slow" };
        var ran = false;
        var dependent = new DependedTask(batch, _ => ran = true, slow) { Name = "dependent" };
        batch.Add(slow, dependent);

        batch.Start();
        // Polls up to 200 × 10 ms = 2 s for the dependent to report Running while it waits on
        // slow.
        for (var i = 0; i < 200 && dependent.State != TaskState.Running; i++)
            Thread.Sleep(10);
        Thread.Sleep(100); // blocked on slow by now
        // Cancelled before the gate opens, so when slow returns the dependent is already cancelled
        // and its action does not run.
        batch.Cancel();
        gate.Set();
        batch.WaitForFinish();

        Assert.False(ran);
        Assert.Equal(TaskState.Cancelled, dependent.State);
    }

    [Fact]
    public void Second_start_while_working_is_rejected()
    {
        using var gate = new ManualResetEventSlim();
        using var batch = new Batch();
        // A single task held on the gate keeps the batch working during the second Start.
        batch.Add(new BaseTask(_ => gate.Wait(TimeSpan.FromSeconds(10))));

        batch.Start();
        // Assert.Throws checks the exact type, so this must be Exception itself and not a
        // subclass.
        var ex = Assert.Throws<Exception>(batch.Start);
        // Opening the gate lets the first run end, so IsWorking is false afterwards.
        gate.Set();
        batch.WaitForFinish();

        Assert.Contains("already started", ex.Message);
        Assert.False(batch.IsWorking);
    }

    [Fact]
    public void Progress_percentage_is_a_fraction_and_full_without_a_maximum()
    {
        var task = new BaseTask(_ => { });
        // With no MaxProgressValue set, progress counts as full (1).
        Assert.Equal(1, task.ProgressPercentage);
        task.MaxProgressValue = 200;
        task.CurrentProgressValue = 25;
        // 25 / 200 = 0.125: a fraction from 0 to 1, not a percentage from 0 to 100.
        Assert.Equal(0.125, task.ProgressPercentage);
    }
}
