using System;
using System.Collections.Generic;
using System.Linq;
using PHP.ControlFlow.Framework.Tables;
using PHP.Core;
using PHP.Core.Text;

namespace PHP.ControlFlow.Analyses
{
    /// <summary>
    /// Value type: a default instance has null MessageArgs and RoutineDecl.
    /// </summary>
    public struct Warning : IEquatable<Warning>
    {
        /// <summary>
        /// Calling this() first lets the auto-properties be set inside the struct constructor.
        /// </summary>
        public Warning(AnalysisWarnings warning, RoutineDecl routineDecl, Span span, params object[] messageArgs)
            : this()
        {
            WarningType = warning;
            Span = span;
            RoutineDecl = routineDecl;
            MessageArgs = messageArgs;
        }

        /// <summary>
        /// Type of warning.
        /// </summary>
        public AnalysisWarnings WarningType { get; private set; }

        /// <summary>
        /// Position of warning in code.
        /// </summary>
        public Span Span { get; private set; }

        /// <summary>
        /// Routine in which the warning occurs.
        /// </summary>
        public RoutineDecl RoutineDecl { get; set; }

        /// <summary>
        /// Arguments for error message.
        /// </summary>
        public IEnumerable<object> MessageArgs { get; private set; }

        /// <summary>
        /// Textual presentation of warning.
        /// </summary>
        /// <returns>Text of warning in current locale.</returns>
        public string ToString(SourceUnit unit)
        {
            // The message resource is looked up by the enum name. If it is missing or is not a
            // string, a fixed English text with the line and quoted code is used instead.
            var message = Warnings.ResourceManager.GetObject(WarningType.ToString());
            if (message == null || !(message is string))
                return String.Format("Warning {0} at line {1}, code: '{2}'.", WarningType, unit.GetLineFromPosition(Span.Start), unit.GetSourceCode(Span));

            // Span arguments become the source text they cover; for example, a span over "$a" is
            // passed as "$a". Other arguments pass through unchanged and keep their order.
            var updatedMessageArgs = new object[MessageArgs.Count()];
            var i = 0;
            foreach (var messageArg in MessageArgs)
            {
                if (messageArg is Span)
                    updatedMessageArgs[i++] = unit.GetSourceCode((Span) messageArg);
                else
                    updatedMessageArgs[i++] = messageArg;
            }

            return String.Format((string) message, updatedMessageArgs);
        }

        /// <summary>
        /// Test equality to other warning.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Warning)
                return Equals((Warning)obj);
            return false;
        }

        /// <summary>
        /// Test equality to other warning.
        /// </summary>
        public bool Equals(Warning other)
        {
            // Only type and span are compared; RoutineDecl and MessageArgs are not.
            if (WarningType != other.WarningType)
                return false;
            return Span.Equals(other.Span);
        }

        /// <summary>
        /// Hash code of warning (by type and position, as Equals compares).
        /// </summary>
        public override int GetHashCode()
        {
            return (int)WarningType ^ Span.Start;
        }

        public override string ToString()
        {
            // Global code has no routine name, so it is labelled "GlobalCode".
            return WarningType + " at " + Span.Start + " in routine " + (!RoutineDecl.IsGlobalCode ? RoutineDecl.Name.Value : "GlobalCode");
        }
    }
}
