/*
 * Binds OData $search on every entity set of the API: a search term matches an entity when one of
 * its string properties contains the term, ignoring case. Terms combine with AND, OR and NOT as the
 * query writes them; a query without $search is not touched.
 */
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNetCore.OData.Query.Expressions;
using Microsoft.OData.UriParser;

namespace XAPI.OData;

public sealed class ODataSearchBinder : ISearchBinder
{
    private static readonly MethodInfo Contains =
        typeof(string).GetMethod(nameof(string.Contains), [typeof(string), typeof(StringComparison)])!;

    public Expression BindSearch(SearchClause searchClause, QueryBinderContext context)
    {
        var item = Expression.Parameter(context.ElementClrType, "item");
        var body = Bind(searchClause.Expression, item);
        return Expression.Lambda(body, item);
    }

    private static Expression Bind(SingleValueNode node, ParameterExpression item) => node switch
    {
        SearchTermNode term => Matches(term.Text, item),
        BinaryOperatorNode { OperatorKind: BinaryOperatorKind.And } and => Expression.AndAlso(Bind(and.Left, item), Bind(and.Right, item)),
        BinaryOperatorNode { OperatorKind: BinaryOperatorKind.Or } or => Expression.OrElse(Bind(or.Left, item), Bind(or.Right, item)),
        UnaryOperatorNode { OperatorKind: UnaryOperatorKind.Not } not => Expression.Not(Bind(not.Operand, item)),
        _ => throw new NotSupportedException($"$search does not support {node.Kind}"),
    };

    private static Expression Matches(string text, ParameterExpression item)
    {
        Expression result = Expression.Constant(false);
        foreach (var property in item.Type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                     .Where(p => p.PropertyType == typeof(string) && p.CanRead && p.GetIndexParameters().Length == 0))
        {
            var value = Expression.Property(item, property);
            var match = Expression.AndAlso(
                Expression.NotEqual(value, Expression.Constant(null, typeof(string))),
                Expression.Call(value, Contains, Expression.Constant(text), Expression.Constant(StringComparison.OrdinalIgnoreCase)));
            result = Expression.OrElse(result, match);
        }
        return result;
    }
}
