/*
 * Exposes the phone system's portal settings as static properties. Most of them read the PBX
 * configuration through Config on every access, so a changed setting takes effect on the next
 * read. The geolocation, token and date properties keep whatever their private setters last
 * stored.
 */
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;

namespace McuRouter
{
	public static class Portal
	{
		public static Uri PbxUrl
		{
			get
			{
				// The URL is parsed on each access. An empty or relative setting makes the Uri
				// constructor throw, and PbxFqdn and PbxPort then throw too. With no explicit
				// port, Uri reports the scheme default, such as 443 for https.
				return new(Config.ReadPbxConfig("WEB_ROOT_EXT_SEC", ""));
			}
		}
		public static string PbxFqdn
		{
			get
			{
				return PbxUrl.Host;
			}
		}

		public static bool Valid { get; private set; } = false;

		public static string FacilityId
		{
			get
			{
				return Config.PbxFacilityId;
			}
		}

		public static long Id { get; private set; } = 0;

		public static int PbxPort
		{
			get
			{
				return PbxUrl.Port;
			}
		}

		public static DateTime CreationDate { get; private set; }

		public static DateTime AccessDate { get; private set; }

		public static DateTime ExpirationDate
		{
			get 
			{
				return Config.ReadPbxConfig("MAINTENANCEEXPIRATION", DateTime.UtcNow.AddDays(10));
			}
		}

		public static string IpRequest { get; private set; }

		public static int DnsFail { get; private set; } = 0;

		public static int MaxParticipants
		{
			get
			{
				// An override of 0 or below falls back to WM_MAXPARTICIPANTS, which itself
				// defaults to 0.
				if (MaxParticipantsOverride>0)
					return MaxParticipantsOverride;
				else 
					return Config.ReadPbxConfig("WM_MAXPARTICIPANTS", 0);
			}
		}

		public static string Country { get; private set; }

		public static string CountryName { get; private set; }

		public static string CityName { get; private set; }

		public static double? Latitude { get; private set; }

		public static double? Longitude { get; private set; }

		public static int MaxParticipantsOverride {  get; set; }
		
		/// <summary>
		/// Token key
		/// </summary>
		public static string PortalToken { get; private set; }
		
		/// <summary>
		/// Challenge key
		/// </summary>
		public static string Challenge { get; private set; }
		
	}
}
