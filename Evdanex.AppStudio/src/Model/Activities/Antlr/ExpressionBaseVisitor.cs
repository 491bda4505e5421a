using Antlr4.Runtime.Misc;

namespace Evdanex.AppStudio.Model.Activities.Antlr 
{
	[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.4")]
	[System.CLSCompliant(false)]
	public class ExpressionBaseVisitor<Result> : Antlr4.Runtime.Tree.AbstractParseTreeVisitor<Result>, IExpressionVisitor<Result> {
		public virtual Result VisitSimpleNameExpression([NotNull] ExpressionParser.SimpleNameExpressionContext context) { return VisitChildren(context); }

		public virtual Result VisitLiteralExpression([NotNull] ExpressionParser.LiteralExpressionContext context) { return VisitChildren(context); }

		public virtual Result VisitParenthesisExpressions([NotNull] ExpressionParser.ParenthesisExpressionsContext context) { return VisitChildren(context); }

		public virtual Result VisitRoot([NotNull] ExpressionParser.RootContext context) { return VisitChildren(context); }

		public virtual Result VisitBlock([NotNull] ExpressionParser.BlockContext context) { return VisitChildren(context); }

		public virtual Result VisitArgument_list([NotNull] ExpressionParser.Argument_listContext context) { return VisitChildren(context); }

		public virtual Result VisitArgument([NotNull] ExpressionParser.ArgumentContext context) { return VisitChildren(context); }

		public virtual Result VisitExpression([NotNull] ExpressionParser.ExpressionContext context) { return VisitChildren(context); }

		public virtual Result VisitNon_assignment_expression([NotNull] ExpressionParser.Non_assignment_expressionContext context) { return VisitChildren(context); }

		public virtual Result VisitAssignment([NotNull] ExpressionParser.AssignmentContext context) { return VisitChildren(context); }

		public virtual Result VisitAssignment_operator([NotNull] ExpressionParser.Assignment_operatorContext context) { return VisitChildren(context); }

		public virtual Result VisitConditional_expression([NotNull] ExpressionParser.Conditional_expressionContext context) { return VisitChildren(context); }

		public virtual Result VisitNull_coalescing_expression([NotNull] ExpressionParser.Null_coalescing_expressionContext context) { return VisitChildren(context); }

		public virtual Result VisitConditional_or_expression([NotNull] ExpressionParser.Conditional_or_expressionContext context) { return VisitChildren(context); }

		public virtual Result VisitConditional_and_expression([NotNull] ExpressionParser.Conditional_and_expressionContext context) { return VisitChildren(context); }

		public virtual Result VisitInclusive_or_expression([NotNull] ExpressionParser.Inclusive_or_expressionContext context) { return VisitChildren(context); }

		public virtual Result VisitExclusive_or_expression([NotNull] ExpressionParser.Exclusive_or_expressionContext context) { return VisitChildren(context); }

		public virtual Result VisitAnd_expression([NotNull] ExpressionParser.And_expressionContext context) { return VisitChildren(context); }

		public virtual Result VisitEquality_expression([NotNull] ExpressionParser.Equality_expressionContext context) { return VisitChildren(context); }

		public virtual Result VisitRelational_expression([NotNull] ExpressionParser.Relational_expressionContext context) { return VisitChildren(context); }

		public virtual Result VisitShift_expression([NotNull] ExpressionParser.Shift_expressionContext context) { return VisitChildren(context); }

		public virtual Result VisitAdditive_expression([NotNull] ExpressionParser.Additive_expressionContext context) { return VisitChildren(context); }

		public virtual Result VisitMultiplicative_expression([NotNull] ExpressionParser.Multiplicative_expressionContext context) { return VisitChildren(context); }

		public virtual Result VisitUnary_expression([NotNull] ExpressionParser.Unary_expressionContext context) { return VisitChildren(context); }

		public virtual Result VisitPrimary_expression([NotNull] ExpressionParser.Primary_expressionContext context) { return VisitChildren(context); }

		public virtual Result VisitPrimary_expression_start([NotNull] ExpressionParser.Primary_expression_startContext context) { return VisitChildren(context); }

		public virtual Result VisitMember_access([NotNull] ExpressionParser.Member_accessContext context) { return VisitChildren(context); }

		public virtual Result VisitBracket_expression([NotNull] ExpressionParser.Bracket_expressionContext context) { return VisitChildren(context); }

		public virtual Result VisitIndexer_argument([NotNull] ExpressionParser.Indexer_argumentContext context) { return VisitChildren(context); }

		public virtual Result VisitType([NotNull] ExpressionParser.TypeContext context) { return VisitChildren(context); }

		public virtual Result VisitMethod_invocation([NotNull] ExpressionParser.Method_invocationContext context) { return VisitChildren(context); }

		public virtual Result VisitIdentifier([NotNull] ExpressionParser.IdentifierContext context) { return VisitChildren(context); }

		public virtual Result VisitLiteral([NotNull] ExpressionParser.LiteralContext context) { return VisitChildren(context); }
	}
}
