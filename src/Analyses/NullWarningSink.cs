/*
 * Warning sink that discards every report; its constructor is private, so the single shared
 * Instance is used.
 */
namespace PHP.ControlFlow.Analyses
{
    public class NullWarningSink : IWarningSink
    {
        private NullWarningSink()
        {
        }

        public void Report(Warning warning)
        {
        }

        public static readonly NullWarningSink Instance = new NullWarningSink(); 
    }
}
