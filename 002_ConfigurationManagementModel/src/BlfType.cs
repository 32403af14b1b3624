/*
 * BLF key types, numbered from None (0) up to ProfileStatus (7).
 */
namespace ConfigurationManagementModel
{
	public enum BlfType
	{
		None = 0,
		Line = 1,
		Blf = 2,
		SpeedDial = 3,
		CustomSpeedDial = 4,
		SharedParking = 5,
		QueueLogin = 6,
		ProfileStatus = 7
	}
}
