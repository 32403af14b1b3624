/*
 * Extends LoopComponent for user-input loops with a counter and a one-time reset of the
 * "<Name>.Validated" variable, so later passes through the loop keep whatever that variable was
 * set to.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CallFlow.CFD
{
    public class UserInputLoopComponent : LoopComponent
    {
        private int loopCounter = 0;
        private bool hasToReset = true;

        public UserInputLoopComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : base(name, callflow, myCall, logHeader)
        {
        }

        public int LoopCounter
        {
            // Every read increments first, so the first read after a reset returns 1, the next 2,
            // and so on.
            get => ++loopCounter;
            set => this.loopCounter = value;
        }

        public override void ResetState()
        {
            this.loopCounter = 0;
            this.hasToReset = true;
            base.ResetState();
        }

        public override Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            // Runs only on the first Start after construction or ResetState, so re-entering the
            // loop keeps the variable's current value.
            if (this.hasToReset)
            {
                var validatedKey = $"{Name}.Validated";
                variableMap[validatedKey] = new Variable(false);
                this.hasToReset = false;
            }
            return base.Start(timerManager, variableMap, tempWavFileManager, promptQueue);
        }
    }
}
