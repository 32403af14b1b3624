/*
 * Produces display text for numbering-plan entries. ToName picks a label for each DN subtype.
 * Stringify joins the number, or "Department" for groups, with that label. CallFlowAppAudioDir
 * derives a folder name for a route point from its app name or its number.
 */
using System;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using ExtensionUtils;
using static ExtensionUtils.ExtensionUtilsExtensions;

namespace ConfigurationManagementModel.Extensions
{
	public static class DNExtensions
	{
		/// <summary>
		/// Takes the text before the first dot of CF_APP_NAME, or of the number when that property
		/// is empty. For example, "Sales.App" gives "Sales", and a value with no dot is returned
		/// whole.
		/// </summary>
		public static string CallFlowAppAudioDir(this SOLLAVEX.Configuration.RoutePoint routePoint) {
			var appName = routePoint.GetPropertyValue("CF_APP_NAME");
			if (!string.IsNullOrEmpty(appName))
				return appName.Split('.')[0];
			return routePoint.Number.Split('.')[0];
		}

		public static string ToName(this SOLLAVEX.Configuration.DN dn)
		{
			// Types not listed get an empty label, and so does a route point with no CF_APP_NAME.
			return dn switch
			{
				SOLLAVEX.Configuration.Extension d => d.GetName(),

				SOLLAVEX.Configuration.Queue d => d.Name,

				SOLLAVEX.Configuration.RoutePoint d => d.GetPropertyValue("CF_APP_NAME") ?? string.Empty,

				SOLLAVEX.Configuration.Group d => d.GetDisplayName(),

				SOLLAVEX.Configuration.RingGroup d => string.IsNullOrEmpty(d.Name) ? "Ring group" : d.Name,

				SOLLAVEX.Configuration.ExternalLine d => d.Gateway.Name,

				SOLLAVEX.Configuration.IVR d => d.Name,

				SOLLAVEX.Configuration.SpecialMenu _ => "Special menu",

				SOLLAVEX.Configuration.ConferencePlaceExtension _ => "Conference",

				SOLLAVEX.Configuration.ParkExtension d =>
					d.Number.StartsWith("SP", StringComparison.Ordinal) ? "Shared parking" :
						d.Number == "*777" || d.Number == "*888" ? "Echo test service" :
							"Call parking",

				SOLLAVEX.Configuration.FaxExtension _ => "Fax",

				_ => string.Empty
			};
		}

		[return: NotNullIfNotNull(nameof(dn))]
		private static StringBuilder BuildStringify(this SOLLAVEX.Configuration.DN dn)
		{
			if (dn == null)
				return null;

			// For example, a queue "800" named "Sales" gives "800 Sales". An empty label leaves
			// only the number, or only "Department".
			var text = new StringBuilder(dn is SOLLAVEX.Configuration.Group ? "Department" : dn.Number);

			var name = dn.ToName();
			if (!string.IsNullOrEmpty(name))
			{
				text.Append(' ');
				text.Append(name);
			}

			return text;
		}

		[return: NotNullIfNotNull(nameof(dn))]
		public static string Stringify(this SOLLAVEX.Configuration.DN dn)
		{
			if (dn == null)
				return null;

			return dn.BuildStringify().ToString();
		}
	}
}
