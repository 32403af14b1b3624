/*
 * Selects whether an inbound rule matches on DID or on CID.
 */
namespace ConfigurationManagementModel
{
	public enum TypeOfInboundRule
	{
		DID,
		CID,
		FIC,
		Did = DID,
	}
}
