/*
 * The extension properties that tie a user to Microsoft 365: the directory user it comes from, its
 * user principal name and its Teams phone number. Callers use the member names as property names.
 */
namespace Graph.Access;

public enum Microsoft365EntityType
{
    AZURE_AD_USER,
    AZURE_UPN,
    TEAMS_NUMBER,
}
