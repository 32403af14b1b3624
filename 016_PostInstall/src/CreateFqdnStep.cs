/*
 * Stages of creating a domain name and its certificate, listed from Initial to Completed; the fake
 * generator reports only Completed.
 */
namespace PostInstall;

public enum CreateFqdnStep
{
    Initial = 0,
    GeneratingCsr,
    CallingErpToCreateFqdn,
    WaitingForMessageToBeProcessed,
    StartProcessingErpCreationMessage,
    ReceivingCertificateChallenge,
    CreatingDomainNames,
    CheckingDns,
    WaitingForDns,
    RequestingCertificate,
    GeneratingDHParam,
    Completed
}
