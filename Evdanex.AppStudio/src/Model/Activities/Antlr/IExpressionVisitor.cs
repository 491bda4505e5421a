using System;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using IToken = Antlr4.Runtime.IToken;

namespace Evdanex.AppStudio.Model.Activities.Antlr {
    /// <summary>
    /// This interface defines a complete generic visitor for a parse tree produced
    /// by <see cref="ExpressionParser"/>.
    /// </summary>
    /// <typeparam name="Result">The return type of the visit operation.</typeparam>
    [System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.4")]
    [System.CLSCompliant(false)]
    public interface IExpressionVisitor<Result> : IParseTreeVisitor<Result> {
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.simpleNameExpression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSimpleNameExpression([NotNull] ExpressionParser.SimpleNameExpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.literalExpression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitLiteralExpression([NotNull] ExpressionParser.LiteralExpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>parenthesisExpressions</c>
        /// labeled alternative in <see cref="ExpressionParser.expression_list"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitParenthesisExpressions([NotNull] ExpressionParser.ParenthesisExpressionsContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.root"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitRoot([NotNull] ExpressionParser.RootContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.block"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitBlock([NotNull] ExpressionParser.BlockContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.argument_list"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitArgument_list([NotNull] ExpressionParser.Argument_listContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.argument"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitArgument([NotNull] ExpressionParser.ArgumentContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitExpression([NotNull] ExpressionParser.ExpressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.non_assignment_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitNon_assignment_expression([NotNull] ExpressionParser.Non_assignment_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.assignment"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAssignment([NotNull] ExpressionParser.AssignmentContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.assignment_operator"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAssignment_operator([NotNull] ExpressionParser.Assignment_operatorContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.conditional_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitConditional_expression([NotNull] ExpressionParser.Conditional_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.null_coalescing_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitNull_coalescing_expression([NotNull] ExpressionParser.Null_coalescing_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.conditional_or_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitConditional_or_expression([NotNull] ExpressionParser.Conditional_or_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.conditional_and_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitConditional_and_expression([NotNull] ExpressionParser.Conditional_and_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.inclusive_or_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitInclusive_or_expression([NotNull] ExpressionParser.Inclusive_or_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.exclusive_or_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitExclusive_or_expression([NotNull] ExpressionParser.Exclusive_or_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.and_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAnd_expression([NotNull] ExpressionParser.And_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.equality_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitEquality_expression([NotNull] ExpressionParser.Equality_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.relational_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitRelational_expression([NotNull] ExpressionParser.Relational_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.shift_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitShift_expression([NotNull] ExpressionParser.Shift_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.additive_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAdditive_expression([NotNull] ExpressionParser.Additive_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.multiplicative_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitMultiplicative_expression([NotNull] ExpressionParser.Multiplicative_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.unary_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitUnary_expression([NotNull] ExpressionParser.Unary_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.primary_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitPrimary_expression([NotNull] ExpressionParser.Primary_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.primary_expression_start"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitPrimary_expression_start([NotNull] ExpressionParser.Primary_expression_startContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.member_access"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitMember_access([NotNull] ExpressionParser.Member_accessContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.bracket_expression"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitBracket_expression([NotNull] ExpressionParser.Bracket_expressionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.indexer_argument"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitIndexer_argument([NotNull] ExpressionParser.Indexer_argumentContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.type"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitType([NotNull] ExpressionParser.TypeContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.method_invocation"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitMethod_invocation([NotNull] ExpressionParser.Method_invocationContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.identifier"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitIdentifier([NotNull] ExpressionParser.IdentifierContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ExpressionParser.literal"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitLiteral([NotNull] ExpressionParser.LiteralContext context);
    }
}
