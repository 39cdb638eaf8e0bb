/*
 * Turns PHP AST elements into a flat, post-order stream of callbacks on an overridable visitor, so
 * an analysis sees operands before the operation that uses them. The nested Linearizer walks each
 * element. In recursive mode it descends into children first and then reports the node to its
 * owning PhilVisitor; in non-recursive mode it reports only the node itself. The PhilVisitor's
 * protected virtual callbacks form a fallback chain where each specific callback defaults to a
 * more general one, ending at the empty VisitLangElement. Conditional expressions are reported as
 * split, branch-start and join-point callbacks that move a data-flow object through hooks the
 * subclass overrides.
 */
namespace PHP.ControlFlow.Framework.Phil
{
	using PHP.Core;
	using PHP.Core.AST;
	using PHP.ControlFlow.Framework.AST;
	using PHP.ControlFlow.Framework.Tables;

	/// <summary>
	/// Base for analyses over linearized code: a subclass overrides only the callbacks at the level
	/// of detail it needs, and every callback it leaves alone falls through to VisitLangElement.
	/// </summary>
	public abstract class PhilVisitor
	{
		/// <summary>
		/// Runs the two preprocessing passes in order on one element. The second pass is itself a
		/// PhilVisitor subclass, so it walks the element recursively through a Linearizer.
		/// </summary>
		public static void Preprocess(LangElement element, RoutineContext routineCtx)
		{
			LinerizationPreprocess.Preprocess(element);
			new VarLikeConstructInfoVisitor(routineCtx).Linearize(element); // we need to know in which context variable uses/fields uses appear to deal with uninitialized variables/fields
		}

		/// <summary>
		/// Shares one VarLikeConstructInfoVisitor across all statements of the block. Each
		/// statement gets both passes back to back, so statement n is fully preprocessed before
		/// statement n+1 is touched.
		/// </summary>
		public static void Preprocess(BasicBlock block, RoutineContext ctx)
		{
			VarLikeConstructInfoVisitor varConstructInfoVisitor = new VarLikeConstructInfoVisitor(ctx);

			foreach (LangElement element in block.Statements)
			{
				LinerizationPreprocess.Preprocess(element);
				varConstructInfoVisitor.Linearize(element);
			}
		}

		/// <summary>
		/// Recursive walk: every nested operand is reported before the expression that contains it.
		/// </summary>
		public void Linearize(LangElement element)
		{
			element.VisitMe(Linearizer.GetInstance(this,true));
		}

		/// <summary>
		/// GetInstance defaults to recursive traversal, so this matches Linearize(element) for each
		/// statement. It reuses one Linearizer and visits the statements in list order.
		/// </summary>
		public void Linearize(BasicBlock block)
		{
			Linearizer lin = Linearizer.GetInstance(this);
			foreach (LangElement element in block.Statements)
			{
				element.VisitMe(lin);
			}
		}

		/// <summary>
		/// Non-recursive: reports only the element's own callback and does not descend into its
		/// operands.
		/// </summary>
		public void Visit(LangElement element)
		{
			LangElement lang = element as LangElement;
			if (lang != null)
			{
				lang.VisitMe(Linearizer.GetInstance(this,false));
				return;
			}
			((PhilElement)(object)element).VisitMe(this);
		}

		/// <summary>
		/// Adapter from the AST visitor interface to PhilVisitor callbacks. Most overrides visit
		/// children first, gated by recursiveTraversal, and then make one callback for the node.
		/// </summary>
		internal class Linearizer : HierarchicalVisitorNoDecl
		{
			private PhilVisitor visitor;

			/// <summary>
			/// When false, children are not visited. The separate assignment callbacks for value
			/// assignments, inc/dec and foreach key/current are also suppressed.
			/// </summary>
			private bool recursiveTraversal;

			internal Linearizer(PhilVisitor visitor, bool recursiveTraversal = true)
			{
				this.visitor = visitor;
				this.recursiveTraversal = recursiveTraversal;
			}

			/// <summary>
			/// Returns a new instance on every call; nothing is cached or shared between walks.
			/// </summary>
			public static Linearizer GetInstance(PhilVisitor visitor, bool recursiveTraversal=true)
			{
				return new Linearizer(visitor, recursiveTraversal);
			}

			/// <summary>
			/// Any node kind without an override below ends up here and throws. A newly supported
			/// AST node therefore needs its own override.
			/// </summary>
			public override void VisitElement(LangElement element)
			{
				throw new System.NotSupportedException("Linearizer does not support element of type " + element.GetType().Name);
			}

			public override void VisitRefAssignEx(RefAssignEx x)
			{
				// The right side is visited before the left side here, while VisitValueAssignEx
				// visits the left side first.
				if (recursiveTraversal)
				{
					x.RValue.VisitMe(this);
					x.LValue.VisitMe(this);
				}

				visitor.VisitRefAssignment(x);
			}

			public override void VisitValueAssignEx(ValueAssignEx x)
			{
                if (recursiveTraversal)
                {
                    x.LValue.VisitMe(this);
                    x.RValue.VisitMe(this);
                }

                // Maps a compound assignment to its plain operator. For `$a += 1`, VisitBinaryEx
                // receives the assignment node with $a and 1 as operands, and the assignment
                // callback follows in recursive mode.
                Operations? binaryOperation = x.Operation.AssignToNoAssign();
                if (binaryOperation != null) // is an assignment combined with an binary operator => x += 1
                    visitor.VisitBinaryEx(binaryOperation.Value, x, x.LValue, x.RValue);

                // In non-recursive mode only the binary part, if any, is reported and no
                // assignment callback is made.
                if (recursiveTraversal)
				    visitor.VisitAssignment(new ValueAssignPhilAssignment(x));
			}

            /// <summary>
            /// One shared literal 1 with an empty span serves as the right operand of every
            /// inc/dec. Consumers must not mutate it or rely on its position.
            /// </summary>
            private static readonly IntLiteral OneIntLiteral = new IntLiteral(new PHP.Core.Text.Span(), 1);
            public override void VisitIncDecEx(IncDecEx x)
            {
                if (recursiveTraversal)
                    x.Variable.VisitMe(this);

                // The inc/dec operation is passed straight through as the binary operation. So
                // `$i++` is reported as a binary expression on $i and 1, and then as an assignment
                // back to $i.
                visitor.VisitBinaryEx(x.Operation, x, x.Variable, OneIntLiteral);

                if (recursiveTraversal)
                    visitor.VisitAssignment(new IncDecPhilAssignment(x));
            }

			public override void VisitGlobalConstUse(GlobalConstUse x)
			{
				visitor.VisitGlobalConstUse(x);
			}

			public override void VisitClassConstUse(ClassConstUse x)
			{
				visitor.VisitClassConstUse(x);
			}

			public override void VisitPseudoConstUse(PseudoConstUse x)
			{
				visitor.VisitPseudoConstUse(x);
			}

			public override void VisitIntLiteral(IntLiteral x)
			{
				visitor.VisitIntLiteral(x);
			}

			public override void VisitLongIntLiteral(LongIntLiteral x)
			{
				visitor.VisitLongIntLiteral(x);
			}

			public override void VisitDoubleLiteral(DoubleLiteral x)
			{
				visitor.VisitDoubleLiteral(x);
			}

			public override void VisitStringLiteral(StringLiteral x)
			{
				visitor.VisitStringLiteral(x);
			}

			public override void VisitBinaryStringLiteral(BinaryStringLiteral x)
			{
				visitor.VisitBinaryStringLiteral(x);
			}

			public override void VisitBoolLiteral(BoolLiteral x)
			{
				visitor.VisitBoolLiteral(x);
			}

			public override void VisitNullLiteral(NullLiteral x)
			{
				visitor.VisitNullLiteral(x);
			}

			public override void VisitStringLiteralDereferenceEx(StringLiteralDereferenceEx x)
			{
				// The base walk descends into the node's children before the node itself is
				// reported.
				if (recursiveTraversal)
					base.VisitStringLiteralDereferenceEx(x);

				visitor.VisitStringLiteralDereferenceEx(x);
			}

            /// <summary>
            /// Visits the object a member access hangs off, e.g. $obj in `$obj-&gt;f`. For plain
            /// variables IsMemberOf is null and nothing is visited.
            /// </summary>
            private void VisitIsMemberOf(CompoundVarUse x)
            {
                if (x.IsMemberOf != null)
                    x.IsMemberOf.VisitMe(this);
            }
			
			public override void VisitDirectVarUse(DirectVarUse x)
			{
				if (recursiveTraversal)
					VisitIsMemberOf(x);

                // The field-versus-local decision uses the value from LinerizationPreprocess, not
                // x.IsMemberOf. Non-null means a field access such as `$obj->name`; null means a
                // local such as `$name`.
                Expression isMemberOf = LinerizationPreprocess.GetIsMemberOf(x);
				if (isMemberOf != null)
				{
					visitor.VisitDirectFieldUse(x, isMemberOf, x.VarName, LinerizationPreprocess.GetVarUseContext(x));
					return;
				}

				visitor.VisitDirectLocalVarUse(x,LinerizationPreprocess.GetVarUseContext(x));
			}

			public override void VisitIndirectVarUse(IndirectVarUse x)
			{
				// For `$obj->$n` the callbacks arrive as $obj, then $n, then the field use itself.
				if (recursiveTraversal)
				{
					VisitIsMemberOf(x);
					x.VarNameEx.VisitMe(this);
				}

				Expression isMemberOf = LinerizationPreprocess.GetIsMemberOf(x);
				if (isMemberOf != null)
				{
					visitor.VisitIndirectFieldUse(x, isMemberOf, x.VarNameEx, LinerizationPreprocess.GetVarUseContext(x));
					return;
				}

				visitor.VisitIndirectLocalVarUse(x, LinerizationPreprocess.GetVarUseContext(x));
			}

			public override void VisitDirectStFldUse(DirectStFldUse x)
			{
				// A direct static field use has no children visited, even in recursive mode.
				visitor.VisitDirectStdFieldUse(x, LinerizationPreprocess.GetVarUseContext(x));
			}

			public override void VisitIndirectStFldUse(IndirectStFldUse x)
			{
				if (recursiveTraversal)
					x.FieldNameExpr.VisitMe(this);

				visitor.VisitIndirectStdFieldUse(x, LinerizationPreprocess.GetVarUseContext(x));
			}

			public override void VisitItemUse(ItemUse x)
			{
				if (recursiveTraversal)
				{
					VisitIsMemberOf(x);
					x.Array.VisitMe(this);
					// The index is null for an append form such as `$a[]`, so only the array is
					// visited then.
					if (x.Index != null)
						x.Index.VisitMe(this);
				}

				visitor.VisitArrayElemAccess(x, x.Array, x.Index, LinerizationPreprocess.GetVarUseContext(x));
			}
			
			public override void VisitArrayEx(ArrayEx x)
			{
				if (recursiveTraversal)
					base.VisitArrayEx(x);

				visitor.VisitArrayEx(x);
			}

			public override void VisitBinaryEx(BinaryEx x)
			{
				if (recursiveTraversal)
					base.VisitBinaryEx(x);

				visitor.VisitBinaryEx(x.Operation, x, x.LeftExpr, x.RightExpr);
			}

			public override void VisitUnaryEx(UnaryEx x)
			{
				if (recursiveTraversal)
					base.VisitUnaryEx(x);

				visitor.VisitUnaryEx(x);
			}

			public override void VisitEvalEx(EvalEx x)
			{
				if (recursiveTraversal)
					base.VisitEvalEx(x);

				visitor.VisitEvalEx(x);
			}

			public override void VisitShellEx(ShellEx x)
			{
				if (recursiveTraversal)
					base.VisitShellEx(x);

				visitor.VisitShellEx(x);
			}

			public override void VisitIncludingEx(IncludingEx x)
			{
				if (recursiveTraversal)
					base.VisitIncludingEx(x);

				visitor.VisitIncludingEx(x);
			}

            public override void VisitConcatEx(ConcatEx x)
            {
                if (recursiveTraversal)
                    base.VisitConcatEx(x);

                visitor.VisitConcatEx(x);
            }

            public override void VisitEchoStmt(EchoStmt x)
            {
                if (recursiveTraversal)
                    base.VisitEchoStmt(x);

                visitor.VisitEchoStmt(x);
            }

            public override void VisitInstanceOfEx(InstanceOfEx x)
            {
                if (recursiveTraversal)
                    base.VisitInstanceOfEx(x);

                visitor.VisitInstanceOfEx(x);
            }

            public override void VisitIssetEx(IssetEx x)
            {
                if (recursiveTraversal)
                    base.VisitIssetEx(x);

                visitor.VisitIssetEx(x);
            }

            /// <summary>
            /// Jumps and exits are reported without visiting any operand, in either mode.
            /// </summary>
            public override void VisitJumpStmt(JumpStmt x)
            {
                visitor.VisitJumpStmt(x);
            }

            public override void VisitExitEx(ExitEx x)
            {
                visitor.VisitExitEx(x);
            }

            public override void VisitListEx(ListEx x)
            {
                if (recursiveTraversal)
                    base.VisitListEx(x);

                visitor.VisitListEx(x);
            }

            public override void VisitNewEx(NewEx x)
            {
                if (recursiveTraversal)
                    base.VisitNewEx(x);

                visitor.VisitNewEx(x);
            }

            public override void VisitThrowStmt(ThrowStmt x)
            {
                if (recursiveTraversal)
                    base.VisitThrowStmt(x);

                visitor.VisitThrowStmt(x);
            }

            public override void VisitCatchException(CatchException x)
            {
                visitor.VisitCatchException(x);
            }

            public override void VisitUnsetStmt(UnsetStmt x)
            {
                if (recursiveTraversal)
                    base.VisitUnsetStmt(x);

                // Each unset variable gets its own callback. In recursive mode all of them are
                // traversed first.
                foreach (VariableUse varUse in x.VarList)
                    visitor.VisitUnsetStmt(varUse);
            }

            /// <summary>
            /// Splits control: condition, data-flow split, true branch, false branch, then join.
            /// Non-recursive mode throws, so this shape exists only in code that has not been
            /// linearized yet.
            /// </summary>
            public override void VisitConditionalEx(ConditionalEx x)
            {
                if (recursiveTraversal)
                {
                    // Created before the condition is walked so the same object carries both
                    // branches' data flows through to the join point.
                    PhilConditional conditional = new PhilConditional(x);

                    x.CondExpr.VisitMe(this);

                    visitor.VisitConditional(conditional); // propagate data flow for cond. code

                    // Branch start is signalled even when TrueExpr is null, e.g. `$a ?: $b`, so
                    // the data-flow switch still happens.
                    visitor.VisitConditionalBranchStart(conditional.TrueExpr);
                    if (x.TrueExpr != null)
                        x.TrueExpr.VisitMe(this);

                    // Switching here makes the false branch start from the copy taken at the
                    // split, not from the flow the true branch just changed.
                    visitor.VisitConditionalBranchStart(conditional.FalseExpr);
                    if (x.FalseExpr != null)
                        x.FalseExpr.VisitMe(this);

                    // The join comes after both branches have been walked, so the merge sees each
                    // branch's final flow.
                    PhilConditionalJoinPoint joinPoint = new PhilConditionalJoinPoint(conditional);
                    visitor.VisitConditionalJoinPoint(joinPoint);
                }
                else
                    throw new System.InvalidOperationException("PhilVisitor.Linearizer: ConditionalEx should not appear in the already linearized code it should have been converted to PhilElements.");
            }

            public override void VisitEmptyEx(EmptyEx x)
            {
                if (recursiveTraversal)
                    base.VisitEmptyEx(x);

                visitor.VisitEmptyEx(x);
            }

            public override void VisitDirectFcnCall(DirectFcnCall x)
            {
                if (recursiveTraversal)
                    base.VisitDirectFcnCall(x);

                visitor.VisitDirectFcnCall(x);
            }

            public override void VisitIndirectFcnCall(IndirectFcnCall x)
            {
                if (recursiveTraversal)
                    base.VisitIndirectFcnCall(x);

                visitor.VisitIndirectFcnCall(x);
            }

            public override void VisitDirectStMtdCall(DirectStMtdCall x)
            {
                if (recursiveTraversal)
                    base.VisitDirectStMtdCall(x);

                visitor.VisitDirectStMtdCall(x);
            }

            public override void VisitIndirectStMtdCall(IndirectStMtdCall x)
            {
                if (recursiveTraversal)
                    base.VisitIndirectStMtdCall(x);

                visitor.VisitIndirectStMtdCall(x);
            }

            public override void VisitForeachRewind(ForeachRewind x)
            {
                if (recursiveTraversal)
                    base.VisitForeachRewind(x);

                visitor.VisitForeachRewind(x);
            }

            public override void VisitForeachKey(ForeachKey x)
            {
                // The value callback comes first. The assignment of the key or value to the loop
                // variable follows only in recursive mode.
                visitor.VisitForeachKey(x); // we could not return as value because we have to visit also assigned var
                if (recursiveTraversal)
                    visitor.VisitAssignment(new ForeachKeyAssignment(x));
            }

            public override void VisitForeachCurrent(ForeachCurrent x)
            {
                visitor.VisitForeachCurrent(x); // we could not return as value because we have to visit also assigned var
                if (recursiveTraversal)
                    visitor.VisitAssignment(new ForeachCurrentAssignment(x));
            }

            public override void VisitForeachMoveNext(ForeachMoveNext x)
            {
                visitor.VisitForeachMoveNext(x);
            }

            public override void VisitForeachValid(ForeachValid x)
            {
                visitor.VisitForeachValid(x);
            }

            public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
            {
                // The lambda body is not traversed; only the expression itself is reported.
                visitor.VisitLambdaFunctionExpr(x);
            }

            public override void VisitStaticVarDecl(StaticVarDecl x)
            {
                visitor.VisitStaticVarDecl(x);
            }

            public override void VisitGlobalStmt(GlobalStmt x)
            {
                // Only entries that are DirectVarUse produce a callback. Any other entry in the
                // list is passed over without a report.
                foreach (SimpleVarUse varUse in x.VarList)
                {
                    DirectVarUse directVarUse = varUse as DirectVarUse;
                    if (directVarUse != null)
                        visitor.VisitGlobalVarDecl(directVarUse);
                }
            }

            public override void VisitDeclareStmt(DeclareStmt x)
            {
                // The declare itself is never reported; only its inner statement is walked, and
                // nothing happens when it is null.
                if (x.Statement != null)
                    x.Statement.VisitMe(this);
            }
        }

		/// <summary>
		/// End of every fallback chain; it is empty, so any callback a subclass does not override
		/// has no effect.
		/// </summary>
		protected virtual void VisitLangElement(LangElement x)
		{

		}

		/// <summary>
		/// The PhilElement is handed on as a LangElement to reach the end of the chain.
		/// </summary>
		protected virtual void VisitPhilElement(PhilElement x)
		{
			VisitLangElement(x);
		}

		protected internal virtual void VisitAssignment(PhilAssignment x)
		{
			VisitPhilElement(x);
		}

		protected virtual void VisitRefAssignment(RefAssignEx x)
		{
			VisitLangElement(x);
		}

		protected virtual void VisitConstantUse(ConstantUse x)
		{
			VisitLangElement(x);
		}

		protected virtual void VisitGlobalConstUse(GlobalConstUse x)
		{
			VisitConstantUse(x);
		}

		protected virtual void VisitClassConstUse(ClassConstUse x)
		{
			VisitConstantUse(x);
		}

		protected virtual void VisitPseudoClassConstUse(PseudoClassConstUse x)
		{
			VisitClassConstUse(x);
		}

		protected virtual void VisitPseudoConstUse(PseudoConstUse x)
		{
			VisitLangElement(x);
		}

		protected virtual void VisitLiteral(Literal x)
		{
			VisitLangElement(x);
		}

		protected virtual void VisitIntLiteral(IntLiteral x)
		{
			VisitLiteral(x);
		}

		protected virtual void VisitLongIntLiteral(LongIntLiteral x)
		{
			VisitLiteral(x);
		}

		protected virtual void VisitDoubleLiteral(DoubleLiteral x)
		{
			VisitLiteral(x);
		}

		protected virtual void VisitStringLiteral(StringLiteral x)
		{
			VisitLiteral(x);
		}

		protected virtual void VisitBinaryStringLiteral(BinaryStringLiteral x)
		{
			VisitLiteral(x);
		}

		protected virtual void VisitBoolLiteral(BoolLiteral x)
		{
			VisitLiteral(x);
		}

		protected virtual void VisitNullLiteral(NullLiteral x)
		{
			VisitLiteral(x);
		}		

		protected virtual void VisitStringLiteralDereferenceEx(StringLiteralDereferenceEx x)
		{
			VisitLangElement(x);
		}



		/// <summary>
		/// Every variable, field, static field and array element use funnels into this one callback
		/// together with its annotation and use context.
		/// </summary>
		protected virtual void VisitVarLikeConstruct(VarLikeConstructUse x, VarLikeConstructInfo varLikeConstructInfo, VarUseContext ctx)
		{
			VisitLangElement(x);
		}

		protected virtual void VisitVariableUse(VarLikeConstructUse x, VarUseContext ctx)
		{
			// The construct info is read from the annotations attached to the node, not computed
			// here.
			VisitVarLikeConstruct(x, PhilAstAnnotations.GetVarLikeConstructInfo(x), ctx);
		}

        protected virtual void VisitLocalVarUse(SimpleVarUse x, VarUseContext ctx)
		{
			VisitVariableUse(x, ctx);
		}

        protected virtual void VisitDirectLocalVarUse(DirectVarUse x, VarUseContext ctx)
		{
			VisitLocalVarUse(x, ctx);
		}

		protected virtual void VisitIndirectLocalVarUse(IndirectVarUse x, VarUseContext ctx)
		{
			VisitLocalVarUse(x, ctx);
		}

        /// <summary>
        /// Direct and indirect field uses meet here; the field name is dropped at this level.
        /// </summary>
        protected virtual void VisitFieldUse(SimpleVarUse x, Expression isMemberOf, VarUseContext ctx)
		{
			VisitVariableUse(x, ctx);
		}

        protected virtual void VisitDirectFieldUse(DirectVarUse accessExpr, Expression isMemberOf, VariableName fieldName, VarUseContext ctx)
		{
			VisitFieldUse(accessExpr, isMemberOf, ctx);
		}

        protected virtual void VisitIndirectFieldUse(IndirectVarUse accessExpr, Expression isMemberOf, Expression fieldName, VarUseContext ctx)
		{
			VisitFieldUse(accessExpr, isMemberOf, ctx);
		}

		protected virtual void VisitStdFieldUse(StaticFieldUse x, VarUseContext ctx)
		{
			VisitVariableUse(x, ctx);
		}

		protected virtual void VisitDirectStdFieldUse(DirectStFldUse x, VarUseContext ctx)
		{
			VisitStdFieldUse(x, ctx);
		}

		protected virtual void VisitIndirectStdFieldUse(IndirectStFldUse x, VarUseContext ctx)
		{
			VisitStdFieldUse(x, ctx);
		}

		/// <summary>
		/// The array and index are dropped at this level, so a subclass needing them must override
		/// this method.
		/// </summary>
		protected virtual void VisitArrayElemAccess(VarLikeConstructUse accessExpr, VarLikeConstructUse array, Expression index, VarUseContext ctx)
		{
			VisitVariableUse(accessExpr, ctx);
		}

		protected virtual void VisitArrayEx(ArrayEx x)
		{
			VisitLangElement(x);
		}

        /// <summary>
        /// binaryExpressionElement may be a BinaryEx, a compound ValueAssignEx or an IncDecEx, so
        /// overrides should use the operation and operands passed in rather than casting.
        /// </summary>
        protected virtual void VisitBinaryEx(Operations operation, Expression binaryExpressionElement, Expression left, Expression right)
		{
			VisitLangElement(binaryExpressionElement);
		}

		protected virtual void VisitUnaryEx(UnaryEx x)
		{
			VisitLangElement(x);
		}

		/// <summary>
		/// Eval and include share this level; shell commands do not go through it.
		/// </summary>
		protected virtual void VisitArbitraryCodeEvalEx(Expression x)
		{
			VisitLangElement(x);
		}

		protected virtual void VisitEvalEx(EvalEx x)
		{
			VisitArbitraryCodeEvalEx(x);
		}

		protected virtual void VisitIncludingEx(IncludingEx x)
		{
			VisitArbitraryCodeEvalEx(x);
		}

		protected virtual void VisitShellEx(ShellEx x)
		{
			VisitLangElement(x);
		}

        protected virtual void VisitExitEx(ExitEx x)
        {
            VisitLangElement(x);
        }

        protected virtual void VisitConcatEx(ConcatEx x)
        {
            VisitLangElement(x);
        }

        protected virtual void VisitEchoStmt(EchoStmt x)
        {
            VisitLangElement(x);
        }

        protected virtual void VisitInstanceOfEx(InstanceOfEx x)
        {
            VisitLangElement(x);
        }

        protected virtual void VisitIssetEx(IssetEx x)
        {
            VisitLangElement(x);
        }

        protected virtual void VisitJumpStmt(JumpStmt x)
        {
            VisitLangElement(x);
        }

        protected virtual void VisitNewEx(NewEx x)
        {
            VisitLangElement(x);
        }

        protected virtual void VisitCatchException(CatchException x)
        {
            VisitLangElement(x);
        }


        protected virtual void VisitThrowStmt(ThrowStmt x)
        {
            VisitLangElement(x);
        }

        protected virtual void VisitUnsetStmt(VariableUse x)
        {
            VisitLangElement(x);
        }

        protected virtual void VisitConditionalEx(ConditionalEx x)
        {
            VisitLangElement(x);
        }

        protected virtual void VisitListEx(ListEx listEx, ListExInfo listExInfo)
        {
            VisitLangElement(listEx);
        }

        /// <summary>
        /// Builds the list info and stores it as an annotation on the node before calling the
        /// two-argument overload. Overriding this overload instead of that one skips the
        /// annotation.
        /// </summary>
        protected virtual void VisitListEx(ListEx x)
        {
            ListExInfo listExInfo = ListExInfo.Create(x);
            PhilAstAnnotations.SetICanBeAssignedTo(x, listExInfo);
            VisitListEx(x,listExInfo);
        }

        protected virtual void VisitEmptyEx(EmptyEx x)
        {
            VisitLangElement(x);
        }

		protected virtual void VisitFunctionCall(FunctionCall x)
		{
			VisitLangElement(x);
		}

		protected virtual void VisitDirectFcnCall(DirectFcnCall x)
		{
			VisitFunctionCall(x);
		}

		protected virtual void VisitIndirectFcnCall(IndirectFcnCall x)
		{
			VisitFunctionCall(x);
		}

		protected virtual void VisitStaticMtdCall(StaticMtdCall x)
		{
			VisitFunctionCall(x);
		}

		protected virtual void VisitDirectStMtdCall(DirectStMtdCall x)
		{
			VisitStaticMtdCall(x);
		}

		protected virtual void VisitIndirectStMtdCall(IndirectStMtdCall x)
		{
			VisitStaticMtdCall(x);
		}

		protected internal virtual void VisitForeachMoveNext(ForeachMoveNext x)
        {
            VisitLangElement(x);
        }

        protected internal virtual void VisitForeachKey(ForeachKey x)
        {
            VisitLangElement(x);
        }

        protected internal virtual void VisitForeachCurrent(ForeachCurrent x)
        {
            VisitLangElement(x);
        }

        protected internal virtual void VisitForeachRewind(ForeachRewind x)
        {
            VisitLangElement(x);
        }

        protected internal virtual void VisitForeachValid(ForeachValid x)
        {
            VisitLangElement(x);
        }

		/// <summary>
		/// Together with SetCurrentDataFlow and MergeDataFlows this throws unless overridden.
		/// Conditional splitting and joining need all three.
		/// </summary>
		protected virtual object CreateCopyOfCurrentDataFlow()
		{
			throw new System.NotImplementedException("PhilVisitor.CreateCopyOfCurrentDataFlow not overridden. If you want to implement conditional statements branching and joining, you need to implement this method.");
		}
		
        /// <summary>
        /// Returning null by default makes VisitConditional return before any copy is requested.
        /// </summary>
        protected virtual object GetCurrentDataFlow()
        {
            return null;
        }

        protected virtual void SetCurrentDataFlow(object dataFlow)
        {
			throw new System.NotImplementedException("PhilVisitor.SetCurrentDataFlow not overridden. If you want to implement conditional statements branching and joining, you need to implement this method.");
        }

		protected virtual void MergeDataFlows(object dest, object other)
		{
			throw new System.NotImplementedException("PhilVisitor.MergeDataFlows not overridden. If you want to implement conditional statements branching and joining, you need to implement this method.");
		}

        /// <summary>
        /// With current flow F before `c ? a : b`, the true branch keeps F itself and the false
        /// branch gets a copy F'. Changes made while walking the true branch therefore land in the
        /// object stored in TrueExpr.DataFlow.
        /// </summary>
        protected internal virtual void VisitConditional(PhilConditional x)
        {
            if (this.GetCurrentDataFlow() == null)
                return;
            x.TrueExpr.DataFlow = this.GetCurrentDataFlow(); // after cond. code
            x.FalseExpr.DataFlow = this.CreateCopyOfCurrentDataFlow();
        }

        protected internal virtual void VisitConditionalBranchStart(PhilConditionalBranch branch)
        {
            // A branch with no stored flow leaves the current flow as it is.
            if (branch.DataFlow != null)
                SetCurrentDataFlow(branch.DataFlow);
        }

        /// <summary>
        /// Empty hook for a subclass to act on the conditional's result expression once the
        /// branches have been joined.
        /// </summary>
        protected virtual void VisitConditionalJoinPointResultExpression(PhilConditionalJoinPoint joinPoint, Expression resultExpr)
        {

        }

        protected internal virtual void VisitConditionalJoinPoint(PhilConditionalJoinPoint x)
        {
            if (x.Conditional.TrueExpr.DataFlow != null) // not unreachable code
            {
                // Folds the false branch's flow F' into F, makes F current again and drops both
                // references so the conditional holds no flow afterwards.
                MergeDataFlows(x.Conditional.TrueExpr.DataFlow, x.Conditional.FalseExpr.DataFlow);
                SetCurrentDataFlow(x.Conditional.TrueExpr.DataFlow);
                x.Conditional.TrueExpr.DataFlow = null;
                x.Conditional.FalseExpr.DataFlow = null;
            }
            
            if(x.Conditional.ResultExpression != null)
                VisitConditionalJoinPointResultExpression(x, x.Conditional.ResultExpression);
        }

        protected virtual void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {
            VisitLangElement(x);
        }

        protected virtual void VisitStaticVarDecl(StaticVarDecl x)
        {
            VisitLangElement(x);
        }

        /// <summary>
        /// Receives each directly named variable from a global statement, one call per variable.
        /// </summary>
        protected virtual void VisitGlobalVarDecl(DirectVarUse x)
        {
            VisitLangElement(x);
        }

        #region Helper methods

        /// <summary>
        /// Returns the annotation for variable-like expressions and null for anything else, such as
        /// a literal.
        /// </summary>
        protected VarLikeConstructInfo GetVarLikeConstructInfo(Expression ex)
        {
            VarLikeConstructUse varLikeConstruct = ex as VarLikeConstructUse;
            if (varLikeConstruct != null)
                return PhilAstAnnotations.GetVarLikeConstructInfo(varLikeConstruct);
            else
                return null;
        }

        #endregion
	}
}
