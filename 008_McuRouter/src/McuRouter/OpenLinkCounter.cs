/*
 * Issues open link ids as decimal strings. The counter is seeded randomly below int.MaxValue and
 * incremented under a lock, and each call returns the value from before the increment.
 */
namespace McuRouter
{
	/// <summary>
	/// Counter used for open link ids
	/// </summary>
	public class OpenLinkCounter
	{
		private uint Counter;
		object _counterLock;

		public OpenLinkCounter()
		{
			Counter = (uint)Random.Shared.Next(int.MaxValue);
			_counterLock = new();
		}

		/// <summary>
		/// Get next counter value (thread safe)
		/// </summary>
		public string GetNext()
		{
			uint id = 0;
			lock (_counterLock)
			{
				id = Counter;
				Counter++;
			}

			return id.ToString();
		}
	}
}
