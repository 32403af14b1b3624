/*
 * Progress state for the system-creation stage, built from a step and an optional percent.
 */
using PostInstall;

namespace PostInstall;

public class CreatePbxState : SetupState<CreatePbxStep>
{
    public CreatePbxState(CreatePbxStep step)
    {
        Step = step;
    }

    public CreatePbxState(CreatePbxStep step, decimal? percent)
    {
        Step = step;
        CurrentActionPercent = percent;
    }
}
