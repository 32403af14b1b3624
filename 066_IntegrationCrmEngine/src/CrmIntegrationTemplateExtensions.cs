/*
 * Extension helpers that check a template's scenarios for report support, decide whether a
 * templated request item is skipped, and expand a request value's expression text.
 */
using System.Linq;

using SolbeTor;

namespace Integration.Crm.Engine
{
	public static class CrmIntegrationTemplateExtensions
	{
		public static bool IsReportCallSupported(this CrmIntegrationTemplate template)
		{
			return template.Scenarios.Any(x => x.Id == "ReportCall");
		}

		public static bool IsReportChatSupported(this CrmIntegrationTemplate template)
		{
			return template.Scenarios.Any(x => x.Id == "ReportChat");
		}

		/// <summary>
		/// The item is skipped when If evaluates to false or SkipIf evaluates to true. A null
		/// evaluation counts as true for If and as false for SkipIf. Any result other than "true"
		/// or "false" makes bool.Parse throw.
		/// </summary>
		internal static bool IsSkipped(this RequestItem requestItem, ProcessingContext context, IValueManager customManager)
		{
			bool skip = true;

			if (!string.IsNullOrEmpty(requestItem.If))
			{
				skip = bool.Parse(context.ExpressionEvaluator.ParseExpression(requestItem.If, true, customManager) ?? "true");
			}

			bool skipIf = false;

			if (!string.IsNullOrEmpty(requestItem.SkipIf))
			{
				skipIf = bool.Parse(context.ExpressionEvaluator.ParseExpression(requestItem.SkipIf, true, customManager) ?? "false");
			}

			return !skip || skipIf;
		}

		public static bool HasContent(this RequestObject requestObject)
		{
			return requestObject.Arrays?.Length > 0 ||
				requestObject.Objects?.Length > 0 ||
				requestObject.Values?.Length > 0;
		}

		/// <summary>
		/// Runs the expression parser Passes times, at least once, so output that itself contains
		/// expressions expands again. Replacements are applied once, after the last pass. Example:
		/// Passes 0 or 1 gives one pass, and 3 gives three.
		/// </summary>
		internal static string Evaluate(this RequestValue value, ProcessingContext context, IValueManager customManager)
		{
			string result = value.Value;
			int passes = value.Passes > 0 ? value.Passes : 1;

			while (passes-- > 0)
			{
				result = context.ExpressionEvaluator.ParseExpressionNoReplace(result, false, customManager) ?? "";
			}

			result = context.ExpressionEvaluator.DoReplace(result);

			return result;
		}
	}
}
