/*
 * Progress state for the domain-name creation stage; each constructor sets the step plus,
 * optionally, a message and a percent, and leaves the unset properties null.
 */
using PostInstall;

namespace PostInstall;

public class CreateFqdnState : SetupState<CreateFqdnStep>
{
    public CreateFqdnState(CreateFqdnStep step)
    {
        Step = step;
    }

    public CreateFqdnState(CreateFqdnStep step, string message)
    {
        Step = step;
        Message = message;
    }

    public CreateFqdnState(CreateFqdnStep step, decimal percent)
    {
        Step = step;
        CurrentActionPercent = percent;
    }

    public CreateFqdnState(CreateFqdnStep step, string message, decimal percent)
    {
        Step = step;
        Message = message;
        CurrentActionPercent = percent;
    }
}
