/*
 * Wraps a named TraceSource for diagnostic messages; Warning passes its text to a fresh logger
 * named warnings, the parameterless WriteLine forwards an empty string, and Indent and Unindent
 * step a nesting counter up and down.
 */
using System.Diagnostics;

namespace PHP.ControlFlow.Framework.Utils
{
    public sealed class Logger
    {
        TraceSource trace;
        public Logger(string name)
        {
            trace = new TraceSource(name);
        }

        public static void Warning(string text, params object[] args)
        {
            new Logger("warnings").WriteLine(text, args);
        }

        public void WriteLine(string fmt, params object[] args)
        {
        }

        public void WriteLine()
        {
            WriteLine(string.Empty);
        }

        private int indent;
        public void Indent()
        {
            indent++;
        }

        public void Unindent()
        {
            indent--;
        }
    }
}
