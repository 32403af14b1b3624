/*
 * Answers with a plain true or false whether a given port is free.
 */
namespace PostInstall.Services.PortFreeChecking;

public interface IPortFreeChecker {
	bool IsFree(ushort port);
}
