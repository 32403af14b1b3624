/*
 * Pairs a category name with its number of pending updates, as stored in the notification list.
 */
namespace ProductUpdater.Services;

public class CategoryUpdate
{
	public string Category { get; set; } = null!;

	public int Count { get; set; }
}
