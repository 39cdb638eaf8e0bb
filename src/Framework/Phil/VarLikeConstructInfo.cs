/*
 * Defines the analysis info attached to variable-like constructs and the context passed to it.
 * StatementContext bundles the routine, the type tables and the type data flow. A
 * VarLikeConstructInfo answers type queries, lists the variable indices an assignment must or may
 * write, and applies assignments and by-reference passing to the data flow. UnknownVarInfo models
 * a target that cannot be resolved, treating each write as a possible write to any variable that
 * can be pointed to.
 */
namespace PHP.ControlFlow.Framework.Phil {
    using System;
    using System.Collections.Generic;
    using PHP.Core.AST;
    using PHP.Core;
    using PHP.ControlFlow.Framework.Tables;
    using PHP.ControlFlow.Framework.TypeAnalysis;
    using PHP.ControlFlow.Analyses.TypeAnalysis;
    using PHP.ControlFlow.Analyses;
    using PHP.ControlFlow.Framework.AST;
    using PHP.ControlFlow.Framework.Utils;

    public struct StatementContext {
        /// <summary>
        /// Chaining to this() zero-initialises the struct's auto-property backing fields before the
        /// setters run, as a struct constructor requires.
        /// </summary>
        public StatementContext( RoutineContext routineCtx, ITypeTables tables, ITypesDataFlow dataFlow ): this() {
            RoutineContext = routineCtx;
            TypeTables = tables;
            DataFlow = dataFlow;
        }
        public RoutineContext RoutineContext { get; private set; }
        public ITypeTables TypeTables { get; private set; }
        public ITypesDataFlow DataFlow { get; private set; }
        /// <summary>
        /// Both derived properties go through RoutineContext, so they fail on a default
        /// StatementContext, whose RoutineContext is null.
        /// </summary>
        public TypeInfoContext TypeInfoContext { get { return RoutineContext.TypeInfoContext; } }
        public IFileInfo File { get { return RoutineContext.RoutineTypesInfo.RoutineDecl.GetFileInfo(); } }
        public TablesContext GetTablesContext() {
            return RoutineContext.GetTablesContext();
        }
    }

    

    public abstract class VarLikeConstructInfo : ICanBeAssignedInfo {

        protected static readonly Logger log = new Logger("var-like-info");
        /// <summary>
        /// A shared empty result for the reference queries avoids allocating a new array on each
        /// call.
        /// </summary>
        protected static readonly int[] EmptyIntArray = new int[0];

        public sealed class Settings {
            public Boolean LoadFieldInfo { get; set; }
            public Boolean LoadGlobalVariablesInfo { get; set; }
        }

        virtual public VarLikeConstructUse AstElement { get { return null; } }

        virtual public bool CanBePassedByRef { get { return true; } }

        public abstract ExTypeInfo GetTypeInfo(StatementContext ctx);

        public abstract ExTypeInfo GetExpectedTypeInfo(StatementContext ctx);

        /// <summary>
        /// Must indices are certainly written by the assignment and have their type replaced; may
        /// indices are possibly written and have the new type merged in.
        /// </summary>
        public abstract IEnumerable<int> GetMustReferenceVars(StatementContext ctx, bool isRefAssignment);

        public abstract IEnumerable<int> GetMayReferenceVars(StatementContext ctx, bool isRefAssignment);

        public abstract void HandleAssignment(Expression rvalue, ExTypeInfo rvalueType, StatementContext ctx, bool isRefAssignment);

        public abstract void HandlePassedByRef(RoutineReference invokedRoutine, int parameterIndex, StatementContext ctx);

        public abstract void LoadTypeInfo(StatementContext ctx, Settings settings, Boolean lValue);

    }

    

    public abstract class UnknownVarInfo : VarLikeConstructInfo {
        public override ExTypeInfo GetTypeInfo(StatementContext ctx) {
            return ExTypeInfo.AnyType;
        }

        public override ExTypeInfo GetExpectedTypeInfo(StatementContext ctx) {
            return ExTypeInfo.AnyType;
        }

        public override void HandleAssignment(Expression rvalue, ExTypeInfo rvalueType, StatementContext ctx, bool isRefAssignment) {
            // Must variables take the right-hand type outright, while may variables keep their
            // current type merged with it.
            foreach (var item in this.GetMustReferenceVars(ctx, isRefAssignment)) {
                ctx.DataFlow.SetTypeInfo(item, rvalueType);
            }
            foreach (var item in this.GetMayReferenceVars(ctx, isRefAssignment)) {
                // GetMustReferenceVars is empty here, so every write goes through this weak,
                // merging update.
                ctx.DataFlow.SetTypeInfo(item, ctx.DataFlow.GetTypeInfo(item).Merge(rvalueType));
            }
        }

        /// <summary>
        /// A by-reference argument is handled as a value assignment of AnyType, so every variable
        /// that can be pointed to gets AnyType merged in.
        /// </summary>
        public override void HandlePassedByRef(RoutineReference invokedRoutine, int parameterIndex, StatementContext ctx) {
            // if passed by reference, it may change
            HandleAssignment(null, ExTypeInfo.AnyType, ctx, isRefAssignment: false);
        }

        public override void LoadTypeInfo(StatementContext ctx, Settings settings, bool lValue) {
            /* nothing to do */
        }

        public override IEnumerable<int> GetMustReferenceVars(StatementContext ctx, bool isRefAssignment) {
            return EmptyIntArray;
        }

        public override IEnumerable<int> GetMayReferenceVars(StatementContext ctx, bool isRefAssignment) {
            // A reference assignment reports no variables; a value write reports every variable
            // returned by CanBePointedTo.
            if (isRefAssignment) {
                return EmptyIntArray;
            
            } else {
                return ctx.RoutineContext.CanBePointedTo();
            }
        }
    }
}
