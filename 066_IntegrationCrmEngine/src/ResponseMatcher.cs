/*
 * Finds where a parsed response satisfies a set of matching rules and returns the paths to the
 * matched nodes. The first rule finds candidate paths by walking the response tree depth-first
 * along the rule's path elements. A "*" element expands every property, and nodes with children
 * are searched child by child. Each remaining rule acts as a filter: a candidate is kept only if
 * that rule also matches somewhere under the candidate's stack. One Stack of MatchingElement
 * tracks the current descent and is pushed before each recursive step and popped after it, so the
 * caller always gets it back unchanged.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

using SolbeTor;

namespace Integration.Crm.Engine
{
	class ResponseMatcher
	{
		ProcessingContext context;
		IValueManager customManager;
		ILogger logger;

		public ResponseMatcher(ProcessingContext _context, IValueManager _customManager, ILogger logger)
		{
			this.context = _context;
			this.customManager = _customManager;
			this.logger = logger;
		}

		/// <summary>
		/// An empty rules array throws. The first rule starts at the root of obj and the other
		/// rules only filter, so the result is always a subset of the first rule's matches.
		/// </summary>
		public List<MatchingPath> FindMatching(ResponseRepresentation obj, MatchingRule[] rules)
		{
			if (rules.Length == 0)
			{
				throw new ArgumentException("There are no rules to match.");
			}

			List<MatchingPath> firstMatched = FindMatching(obj, rules[0]);

			MatchingRule[] restRules = rules.Skip(1).ToArray();

			return FindRestMatchings(firstMatched, restRules, out _);
		}

		/// <summary>
		/// Unlike the overload above, the first rule is searched beneath matchingPath and its hits
		/// become the candidates. A null path gives an empty result, not an error.
		/// </summary>
		public List<MatchingPath> FindMatching(MatchingPath matchingPath, MatchingRule[] rules)
		{
			if (rules.Length == 0)
			{
				throw new ArgumentException("There are no rules to match.");
			}

			List<MatchingPath> firstMatched = matchingPath != null ? new List<MatchingPath> { matchingPath } : new List<MatchingPath>();

			// Only the out list is used here: it holds the matches the first rule found under
			// matchingPath.
			FindRestMatchings(firstMatched, [rules[0]], out List<MatchingPath> pathsToSearchFurther);

			MatchingRule[] restRules = rules.Skip(1).ToArray();

			return FindRestMatchings(pathsToSearchFurther, restRules, out _);
		}

		/// <summary>
		/// A path is kept only if every rule in restRules finds at least one match from it, so with
		/// no rules every path is kept. The out list is overwritten on each rule check and ends up
		/// holding the matches of the last rule evaluated.
		/// </summary>
		List<MatchingPath> FindRestMatchings(List<MatchingPath> firstMatched,
			MatchingRule[] restRules, out List<MatchingPath> findMatchings)
		{
			findMatchings = new List<MatchingPath>();
			List<MatchingPath> foundMatching = new List<MatchingPath>();

			foreach (MatchingPath path in firstMatched)
			{
				bool match = true;

				foreach (MatchingRule rule in restRules)
				{
					string[] pathElements = MatchingPath.GetPathElements(rule);

					Stack<MatchingElement> stack = path.GetStack(pathElements);

					findMatchings = FindMatching(stack, pathElements, rule);

					if (findMatchings.Count == 0)
					{
						match = false;
						break;
					}
				}

				if (match)
				{
					foundMatching.Add(path);
				}
			}

			return foundMatching;
		}

		List<MatchingPath> FindMatching(ResponseRepresentation obj, MatchingRule rule)
		{
			Stack<MatchingElement> stack = new Stack<MatchingElement>();
			// The root has no key and no parent, so the stack count starts at 1 and position
			// starts at 0.
			stack.Push(new MatchingElement(null, obj, null));

			string[] pathElements = MatchingPath.GetPathElements(rule);

			return FindMatching(stack, pathElements, rule);
		}

		List<MatchingPath> FindMatching(Stack<MatchingElement> stack, string[] pathElements, MatchingRule rule)
		{
			List<MatchingPath> result = new List<MatchingPath>();

			if (stack == null)
			{
				return result;
			}

			ResponseRepresentation last = stack.Peek().Obj;

			List<ResponseRepresentation> toSearchAt = new List<ResponseRepresentation>();

			// A node with children is searched through each child; a node without children is
			// searched itself.
			if (last?.Childs != null && last.Childs.Count != 0)
			{
				toSearchAt.AddRange(last.Childs);
			}
			else
			{
				if (last != null)
				{
					toSearchAt.Add(last);
				}
			}

			// Counts the path elements already consumed, because the root takes one slot. Example
			// with two elements: at the root position is 0, after one push it is 1, and after two
			// pushes it is 2, which equals the length and triggers the value test.
			int position = stack.Count - 1;

			foreach (ResponseRepresentation obj in toSearchAt)
			{
				if (position == pathElements.Length)
				{
					if (Match(obj.Value, rule))
					{
						// The path copies the current stack, which ends at the node whose children
						// were searched, not at the individual child.
						result.Add(new MatchingPath(logger, stack));
					}
				}
				else
				{
					if (obj?.Properties == null)
					{
						// An item without properties is skipped, and its remaining siblings are
						// still searched.
						continue;
					}

					string pathElement = pathElements[position];

					if (pathElement == "*")
					{
						foreach (KeyValuePair<string, ResponseRepresentation> prop in obj.Properties)
						{
							stack.Push(new MatchingElement(prop.Key, prop.Value, obj));

							List<MatchingPath> findMatching = FindMatching(stack, pathElements, rule);

							result.AddRange(findMatching);

							stack.Pop();
						}
					}
					else
					{
						if (obj.Properties.TryGetValue(pathElement, out ResponseRepresentation newObj))
						{
							stack.Push(new MatchingElement(pathElement, newObj, obj));

							List<MatchingPath> findMatching = FindMatching(stack, pathElements, rule);

							result.AddRange(findMatching);

							stack.Pop();
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Any accepts every value. Number compares the caller's "Number" value with obj through
		/// PhoneMatcher, passing whether MaxCompareLength is -1 and the length itself. Equals
		/// compares string forms with the evaluated Ethalon expression, so two nulls are equal. An
		/// unknown type throws.
		/// </summary>
		bool Match(object obj, MatchingRule rule)
		{
			bool ret;

			switch (rule.MatchingType)
			{
				case MatchingType.Any:
					ret = true;
					break;
				case MatchingType.Number:
					ret = PhoneMatcher.TelephoneMatches(customManager.GetByPath("Number")?.ToString(),
						obj?.ToString(), context.OptionsStorage.PbxOptions.MaxCompareLength == -1,
						context.OptionsStorage.PbxOptions.MaxCompareLength);
					break;
				case MatchingType.Equals:
					ret = (obj?.ToString() == context.ExpressionEvaluator.ParseExpression(rule.Ethalon, true, customManager)?.ToString());
					break;
				default:
					throw new ArgumentException($"Unknown matching rule type: {rule.MatchingType}");
			}

			return ret;
		}
	}
}
