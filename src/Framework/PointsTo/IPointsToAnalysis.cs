using System.Collections.Generic;
using System.Linq;
using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.Core.AST;
using PHP.Core;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.PointsTo;

namespace PHP.ControlFlow.Framework.PointsTo
{
    /// <summary>
    /// Provides interface between analysis running engine and points-to 
    /// analysis.
    /// </summary>
    public interface IPointsToAnalysis
    {
        /// <summary>
        /// Runs points-to analysis on given routine context.
        /// </summary>
        void Analyze(RoutineContext routineContext);

        /// <summary>
        /// Returns enumeration of integers - the indices of the variables the variable
        /// with specified index may be referenced from.
        /// </summary>
        IEnumerable<int> GetPointsTo(int variableIndex, RoutineContext routineContext);

        /// <summary>
        /// Returns enumeration of integers - indices of variables that can be pointed to.
        /// </summary>
        IEnumerable<int> GetCanBePointedTo(RoutineContext routineContext);

        /// <summary>
        /// Returns true if the variable can be a pointer i.e., if referenced assignment 
        /// 'alias = &amp;variable' must be authorized.
        /// </summary>
        bool CanBePointer(int varIdx, RoutineContext routineContext);

        /// <summary>
        /// Returns enumeration of indices of variables that are not locals of the
        /// anonymous function so they must be passed by reference to preserve
        /// correct functionality.
        /// </summary>
        IEnumerable<int> GetLambdaCanBeCapturedByRef();
    }
}
