/*
 * Builds and holds per-routine analysis state for a PHP function, method or top-level script: a
 * dense index for each variable, the set of referenced types, and the expected types of
 * parameters, return value and $this. The static Create overloads handle the formal parameters and
 * PHPDoc first, then walk the body with VarsAndTypesVisitor, and number variables in the order
 * parameters, statics, globals, locals so that each category is a contiguous index range. The
 * control flow graph, the def-use context and the points-to analysis are built on first access and
 * cached. AddStatements extends the tables with further statements and returns an AddedData that
 * can roll those additions back.
 */
using PHP.ControlFlow.Framework.DefUse;
using PHP.ControlFlow.Framework.Phil;
using PHP.ControlFlow.Framework.PointsTo;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Framework.Utils;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.Text;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PHP.ControlFlow.Framework.Tables
{
    /// <summary>
    /// Instances come only from the static Create methods, which fill the variable table, the type
    /// context and the category boundaries before any query method can work.
    /// </summary>
    [Serializable]
    public sealed class RoutineContext
    {

        #region Inner definitions

        /// <summary>
        /// Options read by Create: whether variable source spans are kept and whether "unused"
        /// parameter annotations in PHPDoc are honoured.
        /// </summary>
        public class Settings
        {
            /// <summary>
            /// CodeTablesSettings is left null here, yet every Create path reads
            /// settings.CodeTablesSettings.ImplicitNullTypes, so callers must set it before
            /// creating a context.
            /// </summary>
            public Settings()
            {
                RecordPositions = false;
                RecordUnusedAnnotations = false;
            }
            public bool RecordPositions { get; set; }
            public bool RecordUnusedAnnotations { get; set; }
            public CodeTablesSettings CodeTablesSettings { get; set; }
        }

        /// <summary>
        /// Collects the variables and type references of a statement list, sorting each variable
        /// into exactly one category by its first sighting: once a name is in AllVariables, later
        /// static or global declarations of it are ignored.
        /// </summary>
        internal class VarsAndTypesVisitor : HierarchicalVisitorNoDecl
        {
            public HashSet<VariableName> AllVariables { get; set; }
            public IList<VariableName> LocalVars { get; set; }
            public IList<VariableName> GlobalVars { get; set; }
            public IList<VariableName> StaticVars { get; set; }
            public ISet<TypeRef> Types { get; set; }
            public bool RecordPositions { get; set; }
            public Dictionary<VariableName, Span> VariablesPositions { get; set; }

            /// <summary>
            /// Must run before any visit, since the collections start out null; VariablesPositions
            /// is only created when positions are recorded and stays null otherwise.
            /// </summary>
            public void Reset(bool recordPositions)
            {
                RecordPositions = recordPositions;
                Types = new HashSet<TypeRef>();
                AllVariables = new HashSet<VariableName>();
                LocalVars = new List<VariableName>();
                GlobalVars = new List<VariableName>();
                StaticVars = new List<VariableName>();
                if (RecordPositions)
                {
                    VariablesPositions = new Dictionary<VariableName, Span>();
                }
            }

            /// <summary>
            /// Only the method body is walked, so the declaration's own parts are not collected as
            /// variables or types.
            /// </summary>
            public override void VisitMethodDecl(MethodDecl x)
            {
                VisitStatementList(x.Body);
            }

            /// <summary>
            /// $this and auto-globals never become routine variables; for a member access such as
            /// $obj-&gt;prop the property name is skipped and only the owner expression is visited.
            /// </summary>
            public override void VisitDirectVarUse(DirectVarUse x)
            {
                VariableName varName = x.VarName;
                if (varName.IsThisVariableName || x.VarName.IsAutoGlobal)
                {
                    return;
                }
                else if (x.IsMemberOf != null)
                {
                    // x is part of a complex var use: do not add x to the routine's variables
                    x.IsMemberOf.VisitMe(this);
                    return;
                }
                else
                {
                    AddLocalVariable(x);
                }
            }

            /// <summary>
            /// The caught exception variable counts as a local, and the caught class is recorded as
            /// a type even though it is not reached through VisitDirectTypeRef.
            /// </summary>
            public override void VisitCatchItem(CatchItem x)
            {
                AddLocalVariable(x, x.Variable.VarName);
                Types.Add(new DirectTypeRef(x.Span, x.ClassName.QualifiedName, new List<TypeRef>()));
                VisitStatementList(x.Statements);
            }

            /// <summary>
            /// A static declaration only creates a static variable when the name is new; e.g. after
            /// "$x = 1; static $x;" $x stays a local. The initializer is not visited.
            /// </summary>
            public override void VisitStaticVarDecl(StaticVarDecl x)
            {
                if (AddIfNew(x.Variable.VarName, x.Span))
                {
                    StaticVars.Add(x.Variable.VarName);
                }
            }

            /// <summary>
            /// Only direct names in a global statement are recorded; indirect entries such as
            /// ${$name} are skipped.
            /// </summary>
            public override void VisitGlobalStmt(GlobalStmt x)
            {
                foreach (var v in x.VarList)
                {
                    DirectVarUse dv = v as DirectVarUse;
                    if (dv != null && AddIfNew(dv.VarName, dv.Span))
                    {
                        GlobalVars.Add(dv.VarName);
                    }
                }
            }

            /// <summary>
            /// For $a[$i] the array expression is visited unless the item belongs to an owner
            /// expression, in which case the owner is visited instead; the index is visited in both
            /// cases.
            /// </summary>
            public override void VisitItemUse(ItemUse x)
            {
                if (x.IsMemberOf != null)
                {
                    x.IsMemberOf.VisitMe(this);
                }
                else
                {
                    x.Array.VisitMe(this);
                }
                if (x.Index != null)
                {
                    x.Index.VisitMe(this);
                }
            }

            /// <summary>
            /// self and static refer to the enclosing class rather than a named type, so they are
            /// not added to the type set.
            /// </summary>
            public override void VisitDirectTypeRef(DirectTypeRef x)
            {
                var qn = x.ClassName;
                if (!qn.IsSelfClassName && (x.ClassName.IsStaticClassName == false))
                {
                    Types.Add(x);
                }
            }

            /// <summary>
            /// Variables captured by a closure's use clause become locals of the enclosing routine;
            /// the closure's own parameters and body are not visited.
            /// </summary>
            public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
            {
                if (x.UseParams != null)
                {
                    foreach (var param in x.UseParams)
                    {
                        AddLocalVariable(param, param.Name);
                    }
                }
            }

            /// <summary>
            /// Adds var name to All variables and updates position info.
            /// </summary>
            /// <param name="varName"></param>
            /// <param name="pos"></param>
            /// <returns>True if the variable is added for the first time</returns>
            private bool AddIfNew(VariableName varName, Span pos)
            {
                // The span is stored only on first sighting, so a variable's recorded position is
                // where it first appears in visiting order.
                bool newlyAdded = AllVariables.Add(varName);
                if (newlyAdded && RecordPositions)
                {
                    VariablesPositions.Add(varName, pos);
                }
                return newlyAdded;
            }

            /// <summary>
            /// Re-checks the $this and auto-global filter, so this overload is safe to call
            /// directly from any visit method.
            /// </summary>
            private void AddLocalVariable(DirectVarUse dirVarUse)
            {
                VariableName varName = dirVarUse.VarName;
                if (!varName.IsThisVariableName && !dirVarUse.VarName.IsAutoGlobal)
                {
                    AddLocalVariable(dirVarUse, dirVarUse.VarName);
                }
            }

            private void AddLocalVariable(LangElement x, VariableName name)
            {
                if (AddIfNew(name, x.Span))
                {
                    LocalVars.Add(name);
                }
            }
        }
        #endregion Inner definitions

        /// <summary>
        /// Private so that every instance is fully initialized by one of the Create methods.
        /// </summary>
        private RoutineContext()
        {
        }

        /// <summary>
        /// Static variables start immediately after the parameters, optional ones included.
        /// </summary>
        private ushort StaticVariablesIndexStart => (ushort)RoutineTypesInfo.Signature.FormalParams.Length;

        /// <summary>
        /// For global code this is the span of the first statement, or the default span when there
        /// are no statements.
        /// </summary>
        public Span RoutinePosition { get; private set; }

        public RoutineTypesInfo RoutineTypesInfo { get; private set; }

        public TypeInfoContext TypeInfoContext => RoutineTypesInfo.TypeInfoContext;

        /// <summary>
        /// Built on first read from Body and the routine signature, then cached; it stays null
        /// while Body is null.
        /// </summary>
        public PHP.ControlFlow.Framework.DefUse.DefUseRoutineContext DefUseContext
        {
            get
            {
                if (defUseContext == null && Body != null)
                {
                    // We are constructing DefUseRoutineContext lazily.
                    defUseContext = DefUseRoutineContext.Create(Body, RoutineTypesInfo.Signature);
                }
                return defUseContext;
            }
        }

        private DefUseRoutineContext defUseContext;

        public IList<Statement> Body { get; private set; }

        /// <summary>
        /// Built and cached on the first read, and each block is then preprocessed by PhilVisitor
        /// with this context; for a null or empty body it stays null.
        /// </summary>
        public ControlFlowGraph FlowGraph
        {
            get
            {
                if (flowGraph == null && Body != null && Body.Any())
                {
                    MeasureTime.StartStopwatch("RoutineContext.FlowGraph");
                    flowGraph = ControlFlowGraph.Construct(Body);
                    MeasureTime.StopStopwatch("RoutineContext.FlowGraph");
                    foreach (var b in flowGraph.Blocks)
                    {
                        PhilVisitor.Preprocess(b, this);
                    }
                }
                return flowGraph;
            }
        }

        private ControlFlowGraph flowGraph;

        #region Flags

        public bool IsGlobalCode
        {
            get { return flags.HasFlag(Flags.IsGlobalCode); }
        }

        public bool IsFunction
        {
            get { return flags.HasFlag(Flags.IsFunction); }
        }

        public bool IsMethod
        {
            get { return flags.HasFlag(Flags.IsMethod); }
        }

        /// <summary>
        /// One bit tells whether positions were recorded; the other bits mark the routine kind,
        /// exactly one of which is set by each Create overload.
        /// </summary>
        [Flags]
        private enum Flags : byte
        {
            None = 0x0,
            RecordPositions = 0x01,
            IsGlobalCode = 0x02,
            IsFunction = 0x04,
            IsMethod = 0x08,
        }

        private Flags flags;

        /// <summary>
        /// Returns only the settings-derived bit; callers OR in the routine-kind flag.
        /// </summary>
        private static Flags InitFlags(Settings settings)
        {
            if (settings.RecordPositions)
            {
                return Flags.RecordPositions;
            }
            return Flags.None;
        }

        #endregion Flags
        #region Vars and Types

        /// <summary>
        /// Count of indexed variables across all four categories; every valid index is below it.
        /// </summary>
        public int VarsCount => varNameToIndex.Count;

        /// <summary>
        /// Throws KeyNotFoundException when the name is not a variable of this routine, e.g. $this
        /// or an auto-global, which the visitor never records.
        /// </summary>
        public int GetVarIndex(VariableName varName)
        {
            return varNameToIndex[varName];
        }

        public Span GetVarPosition(VariableName varName)
        {
            return GetVarPosition(GetVarIndex(varName));
        }

        /// <summary>
        /// Valid only when the context was created with RecordPositions, since varPositions is
        /// filled only in that case.
        /// </summary>
        public Span GetVarPosition(int varIndex)
        {
            return varPositions[varIndex];
        }

        /// <summary>
        /// Maps each variable name to its index; indexes are consecutive from 0, which the category
        /// ranges and AddedData rollback depend on.
        /// </summary>
        private Dictionary<VariableName, int> varNameToIndex;

        #endregion Vars and Types
        #region Points-To

        /// <summary>
        /// Boundaries of the static, global and local ranges: statics occupy
        /// StaticVariablesIndexStart up to globalVariablesIndexStart, globals up to
        /// localVariablesIndexStart, and locals run to VarsCount.
        /// </summary>
        private ushort globalVariablesIndexStart;
        private ushort localVariablesIndexStart;

        /// <summary>
        /// Each points-to query runs the analysis over the whole context on first use and reuses
        /// the result afterwards.
        /// </summary>
        public IEnumerable<int> PointsTo(int varIndex)
        {
            if (pointsToAnalysis == null) InitPointsTo();
            return pointsToAnalysis.GetPointsTo(varIndex, this);
        }

        public IEnumerable<int> CanBePointedTo()
        {
            if (pointsToAnalysis == null) InitPointsTo();
            return pointsToAnalysis.GetCanBePointedTo(this);
        }

        public IEnumerable<int> GetLambdaCanBeCapturedByRef()
        {
            if (pointsToAnalysis == null) InitPointsTo();
            return pointsToAnalysis.GetLambdaCanBeCapturedByRef();
        }

        public bool CanBePointer(int varIdx)
        {
            if (pointsToAnalysis == null) InitPointsTo();
            return pointsToAnalysis.CanBePointer(varIdx, this);
        }

        private IPointsToAnalysis pointsToAnalysis;
        private List<Span> varPositions;

        /// <summary>
        /// Analyze reads this context, so variables added later through AddStatements are not
        /// covered if the analysis already ran.
        /// </summary>
        private void InitPointsTo()
        {
            MeasureTime.StartStopwatch("RoutineContext.PointsTo");
            pointsToAnalysis = new FastPointsToAnalysis();
            pointsToAnalysis.Analyze(this);
            MeasureTime.StopStopwatch("RoutineContext.PointsTo");
        }

        #endregion Points-To

        #region Unused

        /// <summary>
        /// Bit i is set when parameter i carries an "unused" note in its PHPDoc tag and
        /// RecordUnusedAnnotations was on.
        /// </summary>
        private Fixed32BitVector ignoreUnusedParameter;

        public bool IgnoreUnused(int varIndex)
        {
            return ignoreUnusedParameter[varIndex];
        }

        public bool IgnoreUnused(VariableName varName)
        {
            return ignoreUnusedParameter[GetVarIndex(varName)];
        }

        #endregion Unused
        #region Categories

        public bool IsParameter(int varIdx)
        {
            // Parameters occupy indexes 0 up to the count of formal parameters - 1.
            return varIdx < StaticVariablesIndexStart;
        }

        /// <summary>
        /// In global code globalVariablesIndexStart is 0, so this never returns true there and
        /// static variables fall into the global range.
        /// </summary>
        public bool IsStatic(int varIdx)
        {
            return varIdx >= StaticVariablesIndexStart && varIdx < globalVariablesIndexStart;
        }

        public bool IsGlobal(int varIdx)
        {
            return varIdx >= globalVariablesIndexStart && varIdx < localVariablesIndexStart;
        }

        /// <summary>
        /// In global code localVariablesIndexStart equals VarsCount, so no variable there is local.
        /// </summary>
        public bool IsLocal(int varIdx)
        {
            return varIdx >= localVariablesIndexStart && varIdx < varNameToIndex.Count;
        }

        /// <summary>
        /// Each range is given as a start index and a count.
        /// </summary>
        public URange GetParameters()
        {
            return new URange(0, StaticVariablesIndexStart);
        }

        public URange GetLocals()
        {
            // Example: 2 parameters, 1 static, 1 global and 3 locals give indexes 0-1, 2, 3 and
            // 4-6, so locals are URange(4, 7 - 4) = (4, 3).
            return new URange(localVariablesIndexStart, (ushort)(this.VarsCount - localVariablesIndexStart));
        }

        public URange GetStaticVariables()
        {
            return new URange(StaticVariablesIndexStart, (ushort)(globalVariablesIndexStart - StaticVariablesIndexStart));
        }

        public URange GetGlobalVariables()
        {
            return new URange(globalVariablesIndexStart, (ushort)(localVariablesIndexStart - globalVariablesIndexStart));
        }

        #endregion Categories

        #region TablesContext

        /// <summary>
        /// Each call builds a new TablesContext for the routine's declaration and file, optionally
        /// focused on one statement.
        /// </summary>
        public TablesContext GetTablesContext(LangElement statement = null)
        {
            return new TablesContext(RoutineTypesInfo.RoutineDecl, RoutineTypesInfo.RoutineDecl.GetFileInfo(), statement);
        }

        #endregion TablesContext

        #region Selfs

        /// <summary>
        /// Only methods have an owning type; functions and global code get the default
        /// QualifiedName.
        /// </summary>
        public QualifiedName GetSelfType()
        {
            if (IsMethod)
            {
                return RoutineTypesInfo.RoutineDecl.TypeDecl.GetQualifiedName();
            }
            else
            {
                return default(QualifiedName);
            }
        }

        #endregion Selfs

        #region AddStatements

        /// <summary>
        /// Extends the context with statements outside the original body: new locals get indexes
        /// after all existing variables and new types are appended to the type context. The
        /// returned AddedData undoes exactly these additions.
        /// </summary>
        public AddedData AddStatements(IList<Statement> stmts)
        {
            bool recordPositions = flags.HasFlag(Flags.RecordPositions);
            VarsAndTypesVisitor visitor = new VarsAndTypesVisitor();
            visitor.Reset(recordPositions);
            visitor.VisitStatementList(stmts);

            int addedVariablesCount = 0;
            // Only names the fresh visitor classed as local are added; static and global
            // declarations in the new statements are ignored, as are names already indexed.
            foreach (var ln in visitor.LocalVars)
            {
                if (!varNameToIndex.ContainsKey(ln))
                {
                    addedVariablesCount++;
                    varNameToIndex.Add(ln, varNameToIndex.Count);
                    if (recordPositions)
                    {
                        varPositions.Add(visitor.VariablesPositions[ln]);
                    }
                }
            }

            // Keeping the local range empty in global code makes the new variables fall into the
            // global range, matching how Create treats top-level variables.
            if (IsGlobalCode)
            {
                localVariablesIndexStart = (ushort)varNameToIndex.Count;
            }

            // Types already known are removed first, so visitor.Types.Count below is the number
            // actually appended, which RemoveLastTypes relies on.
            visitor.Types.ExceptWith(TypeInfoContext.Types);
            TypeInfoContext.AddTypes(visitor.Types);

            return new AddedData(this, addedVariablesCount, visitor.Types.Count);
        }

        #endregion AddStatements

        #region Create

        private static Logger log = new Logger("routine-context");

        /// <summary>
        /// Dispatches on the declaration kind; a method needs its declaring type for namespace,
        /// $this type and type lookups.
        /// </summary>
        public static RoutineContext Create(RoutineDecl routine, ITypeTables typeTables, Settings settings)
        {
            if (routine.IsMethod)
            {
                return Create(routine.MethodDecl, routine.TypeDecl, typeTables, settings);
            }
            else
            {
                return Create(routine.FunctionDecl, typeTables, settings);
            }
        }

        /// <summary>
        /// Top-level code has no signature, PHPDoc or $this, and gets no type-table lookup in its
        /// PHPDoc context.
        /// </summary>
        public static RoutineContext Create(GlobalCode code, FileInfo file, Settings settings)
        {
            var phpDocCtx = new PHPDocContext(
                code.SourceUnit.Aliases, code.SourceUnit.CurrentNamespace, 
                settings.CodeTablesSettings.ImplicitNullTypes, null, null,
                true, true);
            var result = Create(
                code.Statements, settings, RoutineDecl.CreateGlobalCode(file), null,
                phpDocCtx);
            result.RoutinePosition = code.Statements.Select(x => x.Span).FirstOrDefault();
            result.Body = code.Statements;
            // All variables of global code fall in the global range: it starts at 0 and locals
            // start at the end, overriding the boundaries set by the shared Create.
            result.globalVariablesIndexStart = 0;
            result.localVariablesIndexStart = (ushort)result.varNameToIndex.Count;
            result.flags = InitFlags(settings) | Flags.IsGlobalCode;
            return result;
        }

        /// <summary>
        /// Namespace and aliases come from the declaring type, and PHPDoc type names are resolved
        /// against that type's name.
        /// </summary>
        public static RoutineContext Create(MethodDecl method, TypeDecl type, ITypeTables typeTables, Settings settings)
        {
            QualifiedName? currentNamespace = null;
            if (type.Namespace != null)
            {
                currentNamespace = type.Namespace.QualifiedName;
            }
            var phpDocCtx = new PHPDocContext(
                type.SourceUnit.Aliases, currentNamespace, 
                settings.CodeTablesSettings.ImplicitNullTypes,
                x => typeTables.HasType(x, type.GetQualifiedName()),
                type.GetQualifiedName(), true, true);
            var result = Create(
                method.Body, settings, new RoutineDecl(method, type), typeTables, phpDocCtx,
                method.PHPDoc, NameUtils.GetTypeRef(type));
            result.RoutinePosition = method.Span;
            result.Body = method.Body;
            result.flags = InitFlags(settings) | Flags.IsMethod;
            return result;
        }

        /// <summary>
        /// PHPDoc type names are resolved without an enclosing class, so no class-relative lookup
        /// applies.
        /// </summary>
        public static RoutineContext Create(FunctionDecl func, ITypeTables typeTables, Settings settings)
        {
            QualifiedName? currentNamespace = null;
            if (func.Namespace != null)
            {
                currentNamespace = func.Namespace.QualifiedName;
            }
            var phpDocCtx = new PHPDocContext(
                func.SourceUnit.Aliases, currentNamespace,
                settings.CodeTablesSettings.ImplicitNullTypes,
                x => typeTables.HasType(x, default(QualifiedName)),
                null, true, true);
            var result = Create(
                func.Body, settings, new RoutineDecl(func, null), typeTables, phpDocCtx, func.PHPDoc);
            result.RoutinePosition = func.Span;
            result.Body = func.Body;
            result.flags = InitFlags(settings) | Flags.IsFunction;
            return result;
        }

        /// <summary>
        /// Shared construction: parameters are handled before the body so they claim their names
        /// first, then the return and $this types are added, then the body is walked. Variables are
        /// then numbered by category and the expected types are built from the final type context.
        /// </summary>
        private static RoutineContext Create(
            IList<Statement> body, Settings settings, RoutineDecl routineDecl,
            ITypeTables typeTables, PHPDocContext phpDocCtx = null, PHPDocBlock phpdoc = null,
            TypeRef thisVariableType = null)
        {
            MeasureTime.StartStopwatch("RoutineContext.Create", context: routineDecl.Name.Value);

            // Process the body and phpdoc annotations for the extra type information
            VarsAndTypesVisitor visitor = new VarsAndTypesVisitor();
            visitor.Reset(settings.RecordPositions);
            List<int> ignoreUnused = null;
            List<ExTypeInfoData> parameterTypeExTypeInfos = null;
            List<VariableName> parameters = null;
            // ProcessParameters fills the visitor's own variable, type and position collections,
            // so parameters are already present when the body is visited.
            if (!routineDecl.IsGlobalCode)
            {
                // For all routine types, except global code, process function parameters. 
                parameterTypeExTypeInfos = ProcessParameters(visitor.Types, visitor.AllVariables, visitor.VariablesPositions, settings, 
                    phpdoc, routineDecl.Signature, typeTables, phpDocCtx, out ignoreUnused);
                // Snapshot of the names at this point, which are only the parameters, taken before
                // the body adds more.
                parameters = visitor.AllVariables.ToList();
            }
            else
            {
                // Dummy: global code cannot have parameters, but for the uniformity of code we need an empty IList.
                parameterTypeExTypeInfos = new List<ExTypeInfoData>();
            }
            ExTypeInfoData methodReturnTypeExTypeInfo = null;
            // An @return tag without type names gives no return type, and the return type stays
            // default.
            if (phpdoc != null && phpdoc.Returns != null && phpdoc.Returns.TypeNamesArray.Length > 0)
            {
                methodReturnTypeExTypeInfo = PHPDocHelper.GetExTypeInfoData(phpdoc.Returns, phpDocCtx);
                foreach (var t in methodReturnTypeExTypeInfo.Types)
                {
                    visitor.Types.Add(t);
                }
            }

            // Adding the declaring type ensures $this can be resolved in tableOfTypes below.
            if (thisVariableType != null)
            {
                visitor.Types.Add(thisVariableType);
            }

            // Process body
            if (body != null)
            {
                visitor.VisitStatementList(body);
            }

            // The type context is fixed from the collected set here; later additions go through
            // AddStatements.
            TypeInfoContext tableOfTypes = new TypeInfoContext(visitor.Types);
            RoutineContext context = new RoutineContext();

            // Applies only when parameters were processed and unused annotations were recorded;
            // otherwise no parameter is marked.
            if (ignoreUnused != null && parameters != null)
            {
                // Ignore unused: remark parameter indexes
                for (int i = 0; i < parameters.Count; i++)
                {
                    if (ignoreUnused.Contains(i))
                    {
                        context.ignoreUnusedParameter[i] = true;
                    }
                }
            }

            // Remark variables: order is parameters, static variables, global variables, local variables
            context.varNameToIndex = new Dictionary<VariableName, int>(visitor.AllVariables.Count);
            {
                // Example: parameters $a, $b, "static $s", "global $g" and local $t give $a=0,
                // $b=1, $s=2, $g=3, $t=4, with globalVariablesIndexStart 3 and
                // localVariablesIndexStart 4.
                ushort counter = 0;
                // parameters
                if (parameters != null)
                {
                    foreach (var v in parameters)
                    {
                        context.varNameToIndex.Add(v, counter++);
                    }
                }
                // static variables
                foreach (var v in visitor.StaticVars)
                {
                    // Each name appears in only one visitor list, because every list add is
                    // guarded by AddIfNew, so these Add calls cannot hit a duplicate key.
                    context.varNameToIndex.Add(v, counter++);
                }

                // remember the start index of global variables
                context.globalVariablesIndexStart = counter;

                // global variables
                foreach (var v in visitor.GlobalVars)
                {
                    context.varNameToIndex.Add(v, counter++);
                }

                // remember the start index of local variables
                context.localVariablesIndexStart = counter;

                // local variables
                foreach (var v in visitor.LocalVars)
                {
                    context.varNameToIndex.Add(v, counter++);
                }

                // Record positions
                if (settings.RecordPositions)
                {
                    // Positions are stored in index order so GetVarPosition(index) is a plain list
                    // lookup; AddStatements and AddedData keep this list aligned with the index
                    // table.
                    var positions = new Span[context.VarsCount];
                    foreach (var kv in visitor.VariablesPositions)
                    {
                        positions[context.GetVarIndex(kv.Key)] = kv.Value;
                    }
                    context.varPositions = new List<Span>(positions);
                }

                // Determine expected type of method return value
                ExTypeInfo methodReturnType = GetExpectedTypeExTypeInfo(methodReturnTypeExTypeInfo, default(ExTypeInfo), tableOfTypes, typeTables)
                    .AddIncludesSubclassesFlag(tableOfTypes, typeTables);

                // Determine expected types of parameters
                IEnumerable<ExTypeInfo> parameterTypes =
                    parameterTypeExTypeInfos.Select(x => GetExpectedTypeExTypeInfo(x, ExTypeInfo.AnyType, tableOfTypes, typeTables));

                // Determine type of $this variable
                ExTypeInfo thisType = default(ExTypeInfo);
                // $this is typed as the declaring class including subclasses; without a class it
                // keeps the default ExTypeInfo.
                if (thisVariableType != null)
                {
                    thisType = tableOfTypes.GetTypeInfo(thisVariableType).AddIncludesSubclassesFlag(tableOfTypes, null);
                }

                // Create RoutineTypesInfo
                context.RoutineTypesInfo = new RoutineTypesInfo(tableOfTypes, routineDecl, methodReturnType, parameterTypes.ToArray(), thisType);

                // The trace call is kept only in builds that define TRACE.
                context.TraceInfo(routineDecl.IsGlobalCode ? "global code" : routineDecl.Name.Value);
                MeasureTime.StopStopwatch("RoutineContext.Create", context: routineDecl.Name.Value);
                return context;
            }
        }

        /// <summary>
        /// Returns one expected-type entry per formal parameter, in signature order, while adding
        /// each parameter's name, span and types to the given collections.
        /// </summary>
        private static List<ExTypeInfoData> ProcessParameters(
            ISet<TypeRef> types, ISet<VariableName> vars, Dictionary<VariableName, Span> positions, Settings settings,
            PHPDocBlock phpdoc, Signature signature, ITypeTables typeTables, PHPDocContext phpDocCtx, out List<int> ignoreUnused)
        {
            List<ExTypeInfoData> parameterTypeExTypeInfos = new List<ExTypeInfoData>(signature.FormalParams.Length);
            if (settings.RecordUnusedAnnotations)
            {
                ignoreUnused = new List<int>();
            }
            else
            {
                ignoreUnused = null;
            }
            for (int i = 0; i < signature.FormalParams.Length; i++)
            {
                FormalParam fp = signature.FormalParams[i];

                PHPDocBlock.ParamTag tag = null;
                QualifiedName? hintType = null;

                // Both generic and plain class hints are reduced to a qualified name and resolved
                // against the current aliases and namespace.
                if (fp.TypeHint is GenericQualifiedName)
                {
                    hintType = ((GenericQualifiedName)fp.TypeHint).QualifiedName;
                }
                else if (fp.TypeHint is QualifiedName)
                {
                    hintType = (QualifiedName)fp.TypeHint;
                }
                if (hintType.HasValue)
                {
                    hintType = hintType.Value.TranslateAlias(phpDocCtx.Aliases, phpDocCtx.CurrentNamespace);
                }

                // The PHPDoc tag is only needed when there is no hint or when unused annotations
                // are being recorded.
                if (!hintType.HasValue || settings.RecordUnusedAnnotations)
                {
                    if (phpdoc != null)
                    {
                        tag = PHPDocHelper.GetParamTag(phpdoc, fp);
                        if (settings.RecordUnusedAnnotations)
                        {
                            if (tag != null && tag.Description != null &&
                                tag.Description.IndexOf("unused", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // vars.Count before this parameter's name is added equals its
                                // position when names are distinct; e.g. the third parameter gets
                                // 2.
                                ignoreUnused.Add(vars.Count);
                            }
                        }
                    }
                }

                // A type hint takes precedence over the PHPDoc @param types, so the tag then
                // serves only for the unused check.
                if (hintType.HasValue)
                {
                    // If a parameter has a type hint, its TypeInfo comes from a signature
                    DirectTypeRef td = new DirectTypeRef(default(Span), hintType.Value, new List<TypeRef>());
                    types.Add(td);
                    ITypeInfo definedType = typeTables.GetType(td.QualifiedName);
                    // The variable itself always has DirectTypeRef, no ExTypeInfo
                    var paramTypeInfo = ExTypeInfoData.Create(null, new DirectTypeRef[] { td }, false, definedType == null || !definedType.IsSealed);

                    // The last ExTypeInfoData.Create argument is true when the hinted class is not
                    // found in the type tables or is not sealed.
                    parameterTypeExTypeInfos.Add(paramTypeInfo);
                }
                else if (tag != null)
                {
                    // Processing $x from "@param TYPE1|TYPE2 $x description"
                    var paramTypeInfo = PHPDocHelper.GetExTypeInfoData(tag, phpDocCtx);

                    parameterTypeExTypeInfos.Add(paramTypeInfo);
                    // Types named in the @param tag are added so the type context can resolve
                    // them.
                    foreach (var t in parameterTypeExTypeInfos.Last().Types)
                    {
                        types.Add(t);
                    }
                }
                else
                {
                    // Parameter without type information -> any type
                    parameterTypeExTypeInfos.Add(ExTypeInfoData.AnyType);
                }

                // Remember this parameter
                vars.Add(fp.Name);
                // positions is null when positions are not recorded, because Reset creates the
                // dictionary only in that case.
                if (positions != null)
                {
                    positions.Add(fp.Name, fp.Span);
                }
            }
            return parameterTypeExTypeInfos;
        }

        /// <summary>
        /// A null value means no type was declared, and the caller's default is returned: the
        /// default ExTypeInfo for the return type, AnyType for parameters.
        /// </summary>
        private static ExTypeInfo GetExpectedTypeExTypeInfo(ExTypeInfoData value, ExTypeInfo defaultVal, TypeInfoContext ctx, ITypeTables tables)
        {
            if (value == null)
            {
                // The default value is used when the type is not known
                return defaultVal;
            }
            else
            {
                return value.GetTypeInfo(ctx, tables, false);
            }
        }

        /// <summary>
        /// Traces basic information about the routine context.
        /// </summary>
        /// <param name="name"></param>
        [Conditional("TRACE")]
        private void TraceInfo(string name)
        {
            // Logs the variables in index order and the names of all types in the type context.
            log.WriteLine();
            log.WriteLine("RoutineContext {0}", name);
            log.WriteLine("vars: " + string.Join(", ", varNameToIndex.OrderBy(x => x.Value).Select(x => String.Format("{0}: {1}", x.Value, x.Key))));
            log.WriteLine("types: " + string.Join(", ", Enumerable.Range(0, TypeInfoContext.TypesCount).Select(x => TypeInfoContext.GetTypeRef(x).QualifiedName.Name.Value)));
        }

        #endregion Create


        #region AddedData

        /// <summary>
        /// Undo record for one AddStatements call; rollback assumes the added variables and types
        /// are still the last entries, so nested additions must be undone in reverse order.
        /// </summary>
        public sealed class AddedData
        {
            public AddedData(RoutineContext context, int addedVariablesCount, int addedTypesCount)
            {
                this.context = context;
                this.addedTypesCount = addedTypesCount;
                this.addedVariablesCount = addedVariablesCount;
            }

            /// <summary>
            /// Removes the variables with the highest indexes and the last added types, restoring
            /// the tables as they were before the matching AddStatements call.
            /// </summary>
            public void RemoveAddedData()
            {
                List<VariableName> toRemove = new List<VariableName>(addedVariablesCount);
                // Example: with 10 variables after adding 3, indexes 7, 8 and 9 are removed.
                int firstNewVariable = context.varNameToIndex.Count - addedVariablesCount;
                foreach (var kv in context.varNameToIndex)
                {
                    if (kv.Value >= firstNewVariable)
                    {
                        toRemove.Add(kv.Key);
                    }
                }
                foreach (var x in toRemove)
                {
                    context.varNameToIndex.Remove(x);
                }

                // Restores the empty local range for global code after the count shrinks.
                if (context.IsGlobalCode)
                {
                    context.localVariablesIndexStart = (ushort)context.varNameToIndex.Count;
                }

                if (context.flags.HasFlag(Flags.RecordPositions))
                {
                    context.varPositions.RemoveRange(firstNewVariable, addedVariablesCount);
                }

                // Drops the appended types by count, which matches because AddStatements only
                // appended types not already present.
                context.TypeInfoContext.RemoveLastTypes(addedTypesCount);
            }

            private RoutineContext context;
            private int addedVariablesCount;
            private int addedTypesCount;
        }

        #endregion
    }
}
