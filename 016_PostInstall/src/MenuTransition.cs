/*
 * Edge taken when the request's result equals Condition; null matches null.
 */
namespace PostInstall;

public class MenuTransition
{
    public required object? Condition { get; init; }

    public required MenuNode To { get; init; }
}
