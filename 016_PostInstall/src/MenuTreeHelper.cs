/*
 * Fluent helpers that wire the menu graph: When makes a conditional edge to a new node, Then
 * appends after every current leaf, and Submenus adds branching edges to every leaf. Leaves are
 * collected by walking all transitions at call time, so the order of calls decides where each node
 * lands.
 */
namespace PostInstall;

internal static class MenuTreeHelper
{
    public static MenuTransition When(object? condition, RequestBase request)
    {
        var node = new MenuNode() { Request = request };
        return new MenuTransition { Condition = condition, To = node };
    }

    /// <summary>
    /// Adds a new node to all final nodes of the given node.
    /// </summary>
    /// <param name="nodeFrom">Start node.</param>
    /// <param name="childMenuNode">New node.</param>
    public static MenuNode Then(this MenuNode nodeFrom, MenuNode childMenuNode)
    {
        var finalNodes = LastChildren(nodeFrom);
        // One transition object is shared by all leaves, so they converge on the same child.
        var transitionToChild = new MenuTransition()
        {
            Condition = null,
            To = childMenuNode,
        };

        foreach (var finalNode in finalNodes)
        {
            finalNode.Transitions.Add(transitionToChild);
        }

        return nodeFrom;
    }

    /// <summary>
    /// Returns the transition, not the new node, so later calls keep extending that branch's
    /// leaves.
    /// </summary>
    public static MenuTransition Then(this MenuTransition transitionFrom, RequestBase childMenuRequest)
    {
        transitionFrom.To.Then(childMenuRequest);
        return transitionFrom;
    }

    public static MenuTransition Then(this MenuTransition transitionFrom, MenuNode childNode)
    {
        transitionFrom.To.Then(childNode);
        return transitionFrom;
    }

    /// <summary>
    /// Unlike the node overload, this returns the new child, so a chain continues from it.
    /// </summary>
    public static MenuNode Then(this MenuNode nodeFrom, RequestBase childMenuRequest)
    {
        var childNode = new MenuNode() { Request = childMenuRequest };
        nodeFrom.Then(childNode);
        return childNode;
    }

    /// <summary>
    /// Create transitions from all finish nodes of the given node to child nodes.
    /// </summary>
    public static MenuNode Submenus(this MenuNode parentNode, params MenuTransition[] childMenuItems)
    {
        var lastChildren = LastChildren(parentNode);
        foreach (var item in lastChildren)
        {
            item.Transitions.AddRange(childMenuItems);
        }

        return parentNode;
    }

    /// <summary>
    /// Create transitions from all finish nodes of the given node to child nodes.
    /// </summary>
    public static MenuTransition Submenus(this MenuTransition transitionFrom, params MenuTransition[] childMenuItems)
    {
        transitionFrom.To.Submenus(childMenuItems);
        return transitionFrom;
    }

    /// <summary>
    /// The set keeps a node reached by several paths from getting duplicate transitions; the
    /// recursion follows every edge, so it would not end on a cyclic graph.
    /// </summary>
    private static HashSet<MenuNode> LastChildren(MenuNode nodeFrom)
    {
        var finalNodes = new HashSet<MenuNode>();
        LastChildrenInternal(nodeFrom, finalNodes);
        return finalNodes;
    }

    private static void LastChildrenInternal(MenuNode nodeFrom, ISet<MenuNode> finalNodes)
    {
        if (nodeFrom.Transitions.Count == 0)
        {
            finalNodes.Add(nodeFrom);
            return;
        }

        foreach (var transition in nodeFrom.Transitions)
        {
            LastChildrenInternal(transition.To, finalNodes);
        }
    }
}
