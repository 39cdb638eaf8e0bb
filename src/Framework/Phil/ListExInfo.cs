/*
 * Describes the targets of a list(...) assignment for the analysis. It is built from a ListEx
 * whose variable-like targets already carry VarLikeConstructInfo annotations. Create mirrors the
 * list slot by slot, turning nested lists into nested ListExInfo and empty slots into null.
 * HandleAssignment pairs the slots with the items of an array-literal right side by position and
 * forwards each pair to the target's own HandleAssignment. AllLValues flattens the tree for the
 * reference queries.
 */
namespace PHP.ControlFlow.Framework.Phil {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using PHP.Core.AST;
    using PHP.Core;
    using PHP.ControlFlow.Framework.TypeAnalysis;
    using PHP.ControlFlow.Framework.Tables;
    using PHP.ControlFlow.Framework.AST;

    public class ListExInfo : ICanBeAssignedInfo
    {

        #region Construction

        /// <summary>
        /// Holds one entry per slot: a VarLikeConstructInfo, a nested ListExInfo, or null for an
        /// empty slot or a target of another kind.
        /// </summary>
        private object[] lvalues;
        private bool hasNestedList;
        private ListExInfo(object[] lvalues, bool hasNestedList)
        {
            this.lvalues = lvalues;
            this.hasNestedList = hasNestedList;
        }

        internal static ListExInfo Create(ListEx x)
        {
            object[] lvalues = new object[x.LValues.Count];
            int i = 0;
            bool hasNestedList = false;
            foreach (Expression lvalue in x.LValues)
            {
                ListEx nestedList = lvalue as ListEx;
                if (nestedList != null)
                {
                    lvalues[i] = ListExInfo.Create(nestedList);
                    hasNestedList = true;
                }
                else
                {
                    VarLikeConstructUse varUse = lvalue as VarLikeConstructUse;
                    if (varUse != null)
                    {
                        // Reads the annotation stored earlier on the variable-like use, so the
                        // info visitor must have processed that use first.
                        lvalues[i] = varUse.GetVarLikeConstructInfo();
                    }
                    else
                    {
                        lvalues[i] = null;
                    }
                }
                i++;
            }
            return new ListExInfo(lvalues, hasNestedList);
        }

        #endregion

        #region ICanBeAssignedInfo Members

        public IEnumerable<VarLikeConstructInfo> AllLValues
        {
            get
            {
                // Without nesting, every entry is a VarLikeConstructInfo or null, so Cast succeeds
                // and the result keeps the nulls and the slot order.
                if (!this.hasNestedList)
                {
                    return this.lvalues.Cast<VarLikeConstructInfo>();
                }
                else
                {
                    // With nesting, null slots are dropped and nested lists are expanded through a
                    // stack, so the order differs from the source: list($a, list($b, list($c)),
                    // $d) yields $a, $d, $b, $c.
                    List<VarLikeConstructInfo> ret = new List<VarLikeConstructInfo>(this.lvalues.OfType<VarLikeConstructInfo>());
                    Stack<ListExInfo> restOfLists = new Stack<ListExInfo>(this.lvalues.OfType<ListExInfo>());
                    while (restOfLists.Count > 0)
                    {
                        var current = restOfLists.Pop();
                        ret.AddRange(current.lvalues.OfType<VarLikeConstructInfo>());
                        foreach (var item in current.lvalues.OfType<ListExInfo>())
                        {
                            restOfLists.Push(item);
                        }
                    }
                    return ret;
                }
            }
        }

        public ExTypeInfo GetExpectedTypeInfo(StatementContext ctx)
        {
            // A list target always expects an array.
            return ExTypeInfo.GetTypeInfo(PhpTypeCode.PhpArray);
        }

        public void HandleAssignment(Expression rvalue, ExTypeInfo rvalueType, StatementContext ctx, bool isRefAssignment)
        {
            List<Expression> arrayItems = null;
            ArrayEx array = rvalue as ArrayEx;
            // Slots can be matched with values only when the right side is an array literal; any
            // other right side gives every slot a null value of AnyType.
            if (array != null)
            {
                arrayItems = new List<Expression>(array.Items.Length);
                foreach (var item in array.Items)
                {
                    var valueItem = item as ValueItem;
                    if (valueItem != null)
                    {
                        arrayItems.Add(valueItem.ValueExpr);
                    }
                    else
                    {
                        // key item, not important for list assignment
                        arrayItems.Add(null);
                    }
                }
            }

            Expression rvalueForLValue;
            int index = 0;
            foreach (var lvalue in this.lvalues)
            {
                rvalueForLValue = null;

                // Pairing is by position in Items, and slots past the last item also get null and
                // AnyType; list($a, $b, $c) = array(1, 2) leaves $c with AnyType.
                if (arrayItems != null && index < arrayItems.Count)
                {
                    rvalueForLValue = arrayItems[index];
                }

                if (lvalue == null)
                {
                    // this is empty slot (e.g. 'list(, $b, $c)')
                }
                else
                {
                    ListExInfo nestedList = lvalue as ListExInfo;
                    if (nestedList != null)
                    {
                        // A nested list receives its matching item and recurses, so list($a,
                        // list($b)) = array(1, array(2)) gives $b the type of 2. The reference
                        // flag is passed on to nested lists, but plain targets below are always
                        // told isRefAssignment is false.
                        nestedList.HandleAssignment(rvalueForLValue,
                            rvalueForLValue != null ? rvalueForLValue.GetTypeInfo() : ExTypeInfo.AnyType, ctx, isRefAssignment);
                    }
                    else
                    {
                        ((VarLikeConstructInfo)lvalue).HandleAssignment(rvalueForLValue,
                            rvalueForLValue != null ? rvalueForLValue.GetTypeInfo() : ExTypeInfo.AnyType,
                            ctx, isRefAssignment: false);
                    }
                }
                index++;
            }
        }

        public IEnumerable<int> GetMustReferenceVars(StatementContext ctx, bool isRefAssignment)
        {
            foreach (var item in this.AllLValues)
            {
                // This check is needed because AllLValues keeps null slots when the list has no
                // nesting.
                if (item == null)
                {
                    // skip
                    continue;
                }
                foreach (var idx in item.GetMustReferenceVars(ctx, isRefAssignment))
                {
                    yield return idx;
                }
            }
        }

        public IEnumerable<int> GetMayReferenceVars(StatementContext ctx, bool isRefAssignment)
        {
            foreach (var item in this.AllLValues)
            {
                if (item == null)
                {
                    // skip
                    continue;
                }
                foreach (var idx in item.GetMayReferenceVars(ctx, isRefAssignment))
                {
                    yield return idx;
                }
            }
        }

        #endregion
    }
}
