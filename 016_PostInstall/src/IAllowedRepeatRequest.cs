/*
 * Answers whether a request object may be repeated; the menu tree is given an implementation.
 */
namespace PostInstall;

public interface IAllowedRepeatRequest
{
    bool IsSemiIntallationRepeatAllowed(object request);
}
