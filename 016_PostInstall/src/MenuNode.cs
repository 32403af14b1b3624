/*
 * One request and its outgoing transitions; a node without any is final, and ComeFrom is set
 * during the walk.
 */
namespace PostInstall;

public class MenuNode
{
    public bool IsFinal => Transitions.Count == 0;

    public required RequestBase Request { get; init; }

    public List<MenuTransition> Transitions { get; } = new List<MenuTransition>();

    public MenuNode? ComeFrom { get; set; }
}
