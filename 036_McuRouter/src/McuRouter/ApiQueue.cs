/*
 * Runs one named queue of API commands per name, each drained by its own background loop. Commands
 * in one queue go out one at a time and in order, while different queues run side by side. Start
 * must run first, because it creates the token the loops wait on. Append creates a queue on first
 * use, and Stop cancels the token and waits for every loop. Each command is retried until it
 * succeeds or runs out of attempts, with delays growing by the square of the attempt number.
 * Successful replies go to OnApiReplyReceived.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace McuRouter
{
	public class ApiQueue
	{
		private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Guards creation and removal of entries in Queues and TasksLoop.
		/// </summary>
		private readonly object queueListLock = new();

		private SortedDictionary<string,Task> TasksLoop;
		private CancellationTokenSource TokenSource;

		/// <summary>
		/// Set by Stop; once true, loops stop taking new commands and Append throws.
		/// </summary>
		private bool Finished = false;
		private SortedDictionary<string,BufferBlock<ApiCommand>> Queues;
		public Func<ApiCommand, ApiReply, Task> OnApiReplyReceived { get; set; }
		public ApiReplyParser ApiReplyParser;
		/// <summary>
		/// One value written by every queue loop: it is set to the command being sent and cleared
		/// while waiting, so with several queues it shows whichever loop wrote last.
		/// </summary>
		public ApiCommandType? RunningCommand { get; private set; }
		readonly string UserAgent;

		public ApiQueue(ApiReplyParser apiReplyParser, string userAgent)
		{
			ApiReplyParser = apiReplyParser;
			RunningCommand = null;
			UserAgent = userAgent;
		}

		public void Start()
		{
			MyLog.Debug("ApiQueue started:");
			ApiRequestSender.UserAgent = UserAgent;
			TokenSource = new CancellationTokenSource();
		}

		public void Stop()
		{
			MyLog.Info("ApiQueue stopping");

			ApiRequestSender.Stop();

			Finished = true;
			TokenSource.Cancel();

			if (TasksLoop != null)
			{
				// Each loop leaves its pending receive, send or delay through the cancelled token
				// before this returns.
				Task.WaitAll(TasksLoop.Values.ToArray());
			}

			MyLog.Info("ApiQueue stopped");
		}

		public async Task Append(string queueName, ApiCommand apiCommand)
		{
			if (!Finished)
			{
				MyLog.Debug("Adding new request to {0}: {1} {2}", queueName, apiCommand.Command, apiCommand.Url);

				Task<bool> sent;
				lock (queueListLock)
				{
					if (Queues == null)
					{
						Queues = new SortedDictionary<string, BufferBlock<ApiCommand>>();
					}

					if (TasksLoop == null)
					{
						TasksLoop = new SortedDictionary<string, Task>();
					}

					if (!Queues.TryGetValue(queueName, out var block))
					{
						block = new BufferBlock<ApiCommand>();
						Queues[queueName] = block;
						// The loop gets the block itself, so it keeps holding that block even
						// after the name is removed from Queues.
						TasksLoop[queueName] = Task.Run(() => MainLoopAsync(block, queueName));
						MyLog.Info("Created Queue {0}", queueName);
					}

					MyLog.Debug("Added to queue {0} waiting={1}", queueName, block.Count);
					// An unbounded BufferBlock accepts at once, so Append returns without waiting for
					// the command to be sent. Offered under the lock, the command never reaches a
					// block that the loop or Clear completes and removes.
					sent = block.SendAsync(apiCommand);
				}
				await sent;
			}
			else
			{
				throw new Exception("Cannot AddToQueue, ApiQueue is stopping");
			}
		}

		private async Task MainLoopAsync(BufferBlock<ApiCommand> queue, string queueName)
		{
			MyLog.Info("Started Queue {0}", queueName);

			while (!Finished)
			{
				try
				{
					var reply = new ApiReply();
					int count = 1;

					RunningCommand = null;
					var cmd = await queue.ReceiveAsync(TokenSource.Token);
					if (cmd == null)
						continue;
					RunningCommand = cmd.Command;

					// Attempts of 0 means no limit: the command is retried until it succeeds or
					// the token is cancelled.
					while (cmd.Attempts == 0 || count <= cmd.Attempts)
					{
						MyLog.Info("API Request Send {0} attempt {1}/{2}", queueName, count, cmd.Attempts);

						reply = await ApiRequestSender.Send(cmd, ApiReplyParser, TokenSource);

						if (reply.Result)
						{
							MyLog.Info("API Request {0} OK", queueName);
							if (OnApiReplyReceived != null)
							{
								try
								{
									// Handler exceptions are logged and swallowed so the queue
									// keeps running.
									await OnApiReplyReceived(cmd, reply);
                                }
								catch (Exception ex)
								{
									MyLog.Error(ex);
								}
                            }
							break;
						}
						else
						{
							MyLog.Warn("API Request Failed: {0} {1} waiting={2}", queueName, reply.HttpError, queue.Count);

							// Error, wait and retry
							int delaytime = (cmd.Delay * count * count);
							// The base wait is Delay×count², spread across -10% to +10%; e.g.
							// Delay 5 and count 2 give a 20 s base and jitter 4, so the wait is 18
							// to 21 s. A Delay of 0 gives no wait.
							int jitter = delaytime * 2 / 10;
							int retrytimeSecs = delaytime - delaytime/10 + Random.Shared.Next(jitter);

							// Raised before waiting, so the next pass logs and uses the new
							// attempt number.
							count++;

							MyLog.Debug("API Request retry in {0} seconds", retrytimeSecs);

							await Task.Delay(retrytimeSecs * 1000, TokenSource.Token);
						}
					}

					// The queue named by the empty string is never removed here.
					if (queueName != "")
					{
						MyLog.Debug("Queue count={0} reply={1} cmd={2}", queue.Count, reply.Result, cmd.Command);

						// Removes the queue once it is drained, or after a successful SendStatus
						// even with commands waiting; the loop then breaks, so it never sends
						// those commands. A later Append with the same name makes a fresh queue.
						lock (queueListLock)
						{
							// Server is back we can remove the queue, race condition check
							if (queue.Count == 0 || (reply.Result && cmd.Command == ApiCommandType.SendStatus))
							{
								MyLog.Info("Removing Queue {0} containing {1} elements", queueName, queue.Count);
								queue.Complete();
								Queues.Remove(queueName);
								TasksLoop.Remove(queueName);
								MyLog.Info("Removed Queue {0}", queueName);
								break;
							}
						}
					}
				}
				catch (TaskCanceledException)
				{
					// No logging, exit loop
				}
				catch (InvalidOperationException)
				{
					// No logging, exit loop
					if (queue.Completion.IsCompleted)
						break;
				}
				catch (Exception ex)
				{
					// Any other failure is logged, and the loop goes on to the next command.
					MyLog.Error("MainLoopAsync exception:");
					MyLog.Error(ex);
				}
			}
		}

		/// <summary>
		/// Completes the block so it takes no new commands, and forgets the name; the loop still
		/// holds the block and exits when a receive finds it completed and empty.
		/// </summary>
		public void Clear(string queueName)
		{
			lock (queueListLock)
			{
				if (Queues != null)
				{
					if (Queues.TryGetValue(queueName, out BufferBlock<ApiCommand> queue))
					{
						MyLog.Info("Removing Queue {0} containing {1} elements", queueName, queue.Count);
						queue.Complete();
						Queues.Remove(queueName);
						TasksLoop.Remove(queueName);
						MyLog.Info("Removed Queue {0}", queueName);
					}
				}
			}
		}
	}
}
