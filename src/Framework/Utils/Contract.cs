using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;

using PHP.Core.AST;


namespace PHP.ControlFlow.Framework.Utils
{
    /// <summary>
    /// Static class contains specific methods for asserting contracts and other conditions in the program.
    /// In release mode calls of these methods disappear.
    /// </summary>
    public static class Contract
    {
        /// <summary>
        /// Calls to this and the other DEBUG-conditional methods are removed at compile time in
        /// builds without DEBUG, so their arguments are not evaluated there either.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Fail(string message)
        {
            FailIfFalse(false, message);
        }

        [Conditional("DEBUG")]
        public static void Assert(bool condition, string message = null)
        {
            FailIfFalse(condition, message);
        }

        /// <summary>
        /// Slow-performed asserts.
        /// </summary>
        [Conditional("DEBUG")]
        public static void SlowAssert(bool condition, string message = null)
        {
            FailIfFalse(condition, message);
        }

        [Conditional("DEBUG")]
        public static void Requires(bool condition, string message = null)
        {
            FailIfFalse(condition, message);
        }

        [Conditional("DEBUG")]
        public static void RequiresNotNull<T>(T obj) where T : class
        {
            // The message names the argument's static type. The captured stack trace shows the
            // caller that broke the precondition.
            FailIfFalse(obj != null, "Null reference passed as an argument. Type is " + typeof(T) +
            " and stack trace is\n" + Environment.StackTrace);
        }

        [Conditional("DEBUG")]
        private static void FailIfFalse(bool condition, string message)
        {
            // The failed assertion is written to the file before ThrowException ends this method.
            if (!condition)
            {
                LogIntoFile(message);
                ThrowException(message);
            }
        }

        [Conditional("DEBUG")]
        private static void ThrowException(string message)
        {
            // Frame 0 is this method, 1 is FailIfFalse and 2 is the public assert method. Frame 3
            // is the code that made the assertion, so changing the call depth changes which method
            // is reported.
            string from = new StackTrace().GetFrame(3).GetMethod().Name;

            throw new Exception("Assertion Exception in method " + from + ": " + message);
        }

        [Conditional("DEBUG")]
        private static void LogIntoFile(string message)
        {
            StringBuilder sb = new StringBuilder();
            StackTrace trace = new StackTrace();
            // Skip(2) leaves out this method and FailIfFalse, so the log begins at the public
            // assert method.
            foreach (StackFrame frame in trace.GetFrames().Skip(2))
            {
                sb.AppendLine("  " + frame.GetMethod().DeclaringType.Name + "." + frame.GetMethod().Name);
            }

            if (message != null) message += "\n";

            File.AppendAllText("assert.txt", "---------\n" + DateTime.Now + "\n" + message + sb + "\n");
        }
    }
}
