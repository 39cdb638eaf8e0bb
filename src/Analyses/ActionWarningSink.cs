/*
 * Adapts a delegate into a warning sink, passing every reported warning straight to the given
 * action.
 */
using System;

namespace PHP.ControlFlow.Analyses
{
    public class ActionWarningSink : IWarningSink
    {
        private Action<Warning> action;

        public ActionWarningSink(Action<Warning> action)
        {
            this.action = action;
        }

        public void Report(Warning warning)
        {
            action(warning);
        }
    }
}
