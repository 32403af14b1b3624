/*
 * CDR output choices: per-file options or passive and active sockets.
 */
namespace ConfigurationManagementModel
{
	public enum TypeOfCDRLog
	{
		SingleFileForAllCalls = 0,
		SingleFileForEachCall = 1,
		PassiveSocket = 2,
		ActiveSocket = 3
	}
}
