using PHP.Core.AST;
using PHP.Core;
using PHP.ControlFlow.Framework.TypeAnalysis;

namespace PHP.ControlFlow.Framework.Tables
{
    /// <summary>
    /// Contains extension methods for operations related to AST construct properties - strongly typed.
    /// Properties are ala key-value pairs, so these methods help get/set specific properties
    /// on certain ASTs without explicitly using the string keys or the Properties collection.
    /// 
    /// Linkup: PHP.Core.AST.*.Properties
    /// </summary>
    public static class ASTPropertiesExtensions
    {
        /// <summary>
        /// Get/set property used to mark the index of a variable so that it directly points into
        /// the internal arrays in RoutineContext.
        /// </summary>
        private static readonly object VarIndexPropertyKey = new object();
        
        /// <summary>
        /// The index is cached on the node so that later lookups skip the name lookup in
        /// RoutineContext.
        /// </summary>
        public static void SetVarIndex(this DirectVarUse dirVarUse, int idx)
        {
            dirVarUse.Properties.SetProperty(VarIndexPropertyKey, idx);
        }
        public static void SetVarIndex(this LangElement element, int idx)
        {
            element.Properties.SetProperty(VarIndexPropertyKey, idx);
        }
        public static int GetVarIndex(this DirectVarUse dirVarUse, RoutineContext ctx)
        {
            return GetVarIndex(dirVarUse, dirVarUse.VarName, ctx);
        }
        /// <summary>
        /// Returns the cached index when one was set; otherwise it resolves the index by name
        /// through the routine context, and nothing is cached in that case.
        /// </summary>
        public static int GetVarIndex(this LangElement x, VariableName varName, RoutineContext ctx)
        {
            // The key is a private object instance, so no other code can read or overwrite this
            // property by accident.
            object obj = x.Properties.GetProperty(VarIndexPropertyKey);
            if (obj != null)
                return (int) obj;
            return ctx.GetVarIndex(varName); 
        }

        /// <summary>
        /// Gets or sets the field type analysis info associated with a field declaration.
        /// 
        /// Only field declarations ever have this info set on (they are used in creating
        /// the class type extension after all). Always available for these field declarations after TypeCollector visits the node,
        /// as initial values must be caught and therefore every field must be visited.
        /// </summary>
        public static void SetFieldInfo(this FieldDecl fieldDecl, FieldInfo fieldInfo)
        {
            fieldDecl.Properties.SetProperty<FieldInfo>(fieldInfo);
        }
        public static bool TryGetFieldInfo(this FieldDecl fieldDecl, out FieldInfo info)
        {
            info = fieldDecl.Properties.GetProperty<FieldInfo>();
            return info != null;
        }
        /// <summary>
        /// When no info is present yet, a placeholder of any type, marked uninitialized, is stored
        /// and returned, so later calls see the same instance.
        /// </summary>
        public static FieldInfo EnsureFieldInfo(this FieldDecl field)
        {
            FieldInfo info;
            if (!field.TryGetFieldInfo(out info))
            {
                info = new FieldInfo(ExTypeInfoData.AnyType, ExTypeInfoData.Uninitialized, field);
                field.SetFieldInfo(info);
            }
            return info;
        }

        /// <summary>
        /// The cast to AstNode makes the call go to the internal overload instead of recursing into
        /// this one.
        /// </summary>
        public static RoutineContext GetRoutineContext(this FunctionDecl functionDecl)
        {
            return ((AstNode)functionDecl).GetRoutineContext();
        }
        public static void SetRoutineContext(this FunctionDecl functionDecl, RoutineContext ctx)
        {
            ((AstNode)functionDecl).SetRoutineContext(ctx);
        }
        public static RoutineContext GetRoutineContext(this MethodDecl methodDecl)
        {
            return ((AstNode)methodDecl).GetRoutineContext();
        }
        public static void SetRoutineContext(this MethodDecl methodDecl, RoutineContext ctx)
        {
            ((AstNode)methodDecl).SetRoutineContext(ctx);
        }
        internal static RoutineContext GetRoutineContext(this AstNode node)
        {
            return node.Properties.GetProperty<RoutineContext>();
        }
        internal static void SetRoutineContext(this AstNode node, RoutineContext ctx)
        {
            node.Properties.SetProperty<RoutineContext>(ctx);
        }

        /// <summary>
        /// Types info is kept on GenericRoutineDecl, so a function and a method share the same
        /// storage slot for it.
        /// </summary>
        public static RoutineTypesInfo GetRoutineTypesInfo(this RoutineDecl routine)
        {
            return routine.GenericRoutineDecl.Properties.GetProperty<RoutineTypesInfo>();
        }

        public static void SetRoutineTypesInfo(this RoutineDecl routine, RoutineTypesInfo typesInfo)
        {
            routine.GenericRoutineDecl.Properties.SetProperty<RoutineTypesInfo>(typesInfo);
        }
    }
}
