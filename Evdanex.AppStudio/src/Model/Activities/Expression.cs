/*
 * Evaluates text in a small expression language. ParseContentExtended turns the text into an ANTLR
 * parse tree and caches it by the exact text. ExecuteContentExtendedAsync then builds an
 * ExpressionVisitor over that tree, which turns every node into a Func<object, Task<object>>, and
 * runs the root function once. Binary operators go through CalculateAsync and Calculate, which
 * choose the result type from the operand types, while Compare and SafeEquals supply ordering and
 * equality. Member access resolves a fixed set of names for each runtime type and otherwise uses
 * reflection. A bare name that is not a variable becomes a StaticObject, resolved through a fixed
 * table of built-in objects, and every callable is wrapped in Method.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Model.Activities.Antlr;
using NLog;
using Evdanex.AppStudio.Runtime.Media;
using System.Security.Cryptography.X509Certificates;
using Evdanex.AppStudio.Extensions;
using System.Collections;
using Evdanex.AppStudio.IO;
using System.Security;
using Evdanex.AppStudio.Threading;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Security;
using System.Reflection;
using Evdanex.AppStudio.Runtime.View;
using System.Runtime.CompilerServices;
using MobileUser = Evdanex.AppStudio.Model.MobileUser;
using System.IO;
using System.Diagnostics;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.Data)]
    [ActivityCategory(ActivityCategory.SimpleValue)]
    public class Expression : Activity
    {
        /// <summary>
        /// Carries what one evaluation produced. Tree is internal so that
        /// ExecuteContentExtendedAsync can hand the parse tree to a visitor. Result is filled only
        /// after the tree has run.
        /// </summary>
        public class ExtendedResult
        {
            public object Result { get; set; }
            /// <summary>
            /// For blank content this stays 0, because ExecuteContentExtendedAsync returns a new,
            /// empty result without parsing.
            /// </summary>
            public int ParsedContentLength { get; set; }
            internal ExpressionParser.RootContext Tree { get; set; }
        }

        /// <summary>
        /// Static, so every Expression instance and every call shares one cache. The same tree
        /// object is given to each new visitor, which keeps per-run state in its own fields and
        /// closures.
        /// </summary>
        private static readonly DataCache<string, ExpressionParser.RootContext> ParserCache =
            new DataCache<string, ExpressionParser.RootContext>();
        /// <summary>
        /// Used only to log a failed or timed-out wait for a calculated property in the indexer.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Matches a name made only of word characters whose first character is not a digit. For
        /// example, "total1" matches and is left unquoted by EscapeIdentifier, while "1total" and
        /// "first name" do not match and get backquotes.
        /// </summary>
        private const string RegexIdPattern = @"^((?!\d)\w+)$";

        /// <summary>
        /// Write-only. It stores the text as the "Content" item. SerializeContent uses it to build
        /// an activity for JSON, and GetSimpleContent reads the stored text back.
        /// </summary>
        public string Content { set { AddItem("Content", value); } }

        /// <summary>
        /// Compiles the parse tree into nested async functions. The argument of each function is
        /// the value produced to its left in a member chain. Only member access, indexers and
        /// method invocation use that argument; every other node ignores it and evaluates its own
        /// children.
        /// </summary>
        private class ExpressionVisitor : ExpressionBaseVisitor<Func<object, Task<object>>>
        {
            /// <summary>
            /// Supplies variables, the host used by StaticObject lookups, and the change context
            /// passed to data item reads.
            /// </summary>
            private readonly ActivityContext _context;
            /// <summary>
            /// This is a per-visitor sentinel object compared by reference. It marks that ?. or ?[
            /// met null, so that the enclosing primary expression can stop the chain and return
            /// null.
            /// </summary>
            private readonly NullCondition _nullConditionResult = new NullCondition();

            public ExpressionVisitor(ActivityContext context)
            {
                _context = context;
            }

            /// <summary>
            /// Holds no data. Only the identity of the single instance held in _nullConditionResult
            /// matters.
            /// </summary>
            private class NullCondition
            {
            }

            /// <summary>
            /// Turns one token into a function that returns a fixed value. The first character
            /// chooses the case: a quote means text, a digit means a number, and anything else is a
            /// keyword or an identifier.
            /// </summary>
            public override Func<object, Task<object>> VisitTerminal(ITerminalNode node)
            {
                string s = node.GetText();
                object res;
                // Tokens are never empty, so s[0] is the character that decides the literal kind.
                char ss = s[0];
                if (ss == '\'' || ss == '\"' || ss == '`')
                {
                    // ParseText removes the surrounding quotes and decodes escapes in the same way
                    // for all three quote kinds. For example, 'a\tb' gives a, a tab and b.
                    string text = ParseText(s);
                    if (ss == '`')
                    {
                        s = text;
                        // A backquoted identifier is looked up as a variable first. If there is no
                        // such variable, it becomes a StaticObject naming a built-in type such as
                        // DateTime or Math.
                        res = _context.ContainsVariable(s) ? _context.GetValue(s) : new StaticObject() { Name = s };
                    }
                    else
                        res = text;
                }
                else if (ss >= '0' && ss <= '9')
                {
                    // A number with no suffix gets its type from its form. A decimal point makes
                    // it decimal, and an integer becomes int if it fits or long otherwise. For
                    // example, "3000000000" becomes long and "1.5" becomes decimal, not double.
                    char type = s[s.Length - 1];
                    // A last character that is a digit means the literal has no type suffix. For
                    // example, "42" ends in '2' and takes this branch, while "42L" ends in 'L' and
                    // does not.
                    if (type >= '0' && type <= '9')
                    {
                        // Only a decimal point is checked here, so "1.5" becomes decimal. A double
                        // needs an explicit suffix, as in "1.5d".
                        if (s.Contains('.'))
                        {
                            type = 'm';
                        }
                        else
                        {
                            // long.Parse throws OverflowException when an integer literal is
                            // beyond the range of long.
                            long l = long.Parse(s);
                            // For example, "2147483647" fits and becomes int, while "2147483648"
                            // is one past int.MaxValue and becomes long.
                            if (int.MinValue <= l && l <= Int32.MaxValue)
                            {
                                type = 'i';
                            }
                            else
                            {
                                type = 'l';
                            }
                        }
                    }
                    else
                        s = s.Substring(0, s.Length - 1);

                    // In the suffix case the letter has already been removed from s. For example,
                    // "2.5d" is parsed from "2.5" as double, and "10L" is parsed from "10" as
                    // long. Both upper and lower case letters are accepted.
                    switch (type)
                    {
                        case 'd':
                        case 'D':
                            res = double.Parse(s, CultureInfo.InvariantCulture);
                            break;

                        case 'm':
                        case 'M':
                            res = decimal.Parse(s, CultureInfo.InvariantCulture);
                            break;

                        case 'i':
                        case 'I':
                            // int and long are parsed with the current culture, unlike double and
                            // decimal. Digit-only text parses the same either way.
                            res = int.Parse(s);
                            break;

                        case 'l':
                        case 'L':
                            res = long.Parse(s);
                            break;

                        // Any other suffix letter throws here, while the tree is being visited,
                        // and not when the expression runs.
                        default:
                            throw new InvalidOperationException(string.Format("Unknown number type: ${0}", type));
                    }
                }
                else
                {
                    // The keywords are matched with exact case, so "True" and "NULL" are not
                    // keywords. They are looked up as variables and otherwise become StaticObject
                    // names.
                    switch (s)
                    {
                        case "null":
                            res = null;
                            break;

                        case "true":
                            res = true;
                            break;

                        case "false":
                            res = false;
                            break;

                        default:
                            // A bare identifier that is not a variable becomes a StaticObject, so
                            // String.Format, Guid.NewGuid and similar names resolve through
                            // StaticObject.GetMemberAsync. Anywhere a StaticObject is used as a
                            // value, it is treated as null.
                            res = _context.ContainsVariable(s) ? _context.GetValue(s) : new StaticObject() { Name = s };
                            break;
                    }
                }
                // The literal or variable value is read once, while the tree is visited, not each
                // time the returned function runs. The visitor is built per execution, so the
                // value is captured for that run.
                return (a) => Task.FromResult(res);
            }

            /// <summary>
            /// Compiles a chain such as a.b[0].c(). It returns the final value, or null when a
            /// null-conditional step met null.
            /// </summary>
            public override Func<object, Task<object>> VisitPrimary_expression(ExpressionParser.Primary_expressionContext context)
            {
                // When the expression has no explicit primary part (pe is null), the chain starts
                // from the variable "di", the default data item. The member accesses and indexers
                // that follow are then applied to it.
                bool useDefaultDataItem = context.pe == null;
                // Every child is compiled once here, while the tree is visited, so each evaluation
                // only runs the stored functions.
                List<Func<object, Task<object>>> tasks = context.children.Select(Visit).ToList();
                return new Func<object, Task<object>>(async (a) =>
                {
                    object res = null;
                    if (useDefaultDataItem)
                    {
                        // Default DataItem...
                        res = _context.GetValue("di");
                    }
                    // Each child receives the previous child's result as its input, which is how
                    // a.b[c].d() threads the object left to right. The first child ignores the
                    // input it is given.
                    foreach (Func<object, Task<object>> task in tasks)
                    {
                        res = await task(res).ConfigureAwait(false);
                        // The null-conditional marker stops the whole chain, so a?.b.c yields null
                        // instead of failing on .c. The marker itself never leaves this method.
                        if (_nullConditionResult == res) return null;
                    }

                    // The result can be a StaticObject when the chain is only an unknown name.
                    // CalculateAsync, the null-coalescing operator and ExecuteContentExtendedAsync
                    // turn that into null.
                    return res;
                });
            }

            /// <summary>
            /// Children 0 and 2 are the parentheses, and child 1 is the inner expression. Its
            /// function is returned unchanged, so no extra layer is added.
            /// </summary>
            public override Func<object, Task<object>> VisitParenthesisExpressions(ExpressionParser.ParenthesisExpressionsContext context)
            {
                return Visit(context.GetChild(1));
            }

            /// <summary>
            /// Only child 0 is compiled.
            /// </summary>
            public override Func<object, Task<object>> VisitRoot(ExpressionParser.RootContext context)
            {
                return Visit(context.GetChild(0));
            }

            /// <summary>
            /// With three children, the middle one is the body between its delimiters. Any other
            /// shape goes to the ANTLR base visitor, which visits every child and keeps the last
            /// child's result.
            /// </summary>
            public override Func<object, Task<object>> VisitBlock(ExpressionParser.BlockContext context)
            {
                if (context.ChildCount == 3)
                {
                    return Visit(context.GetChild(1));
                }
                else
                    return base.VisitBlock(context);
            }

            /// <summary>
            /// Returns a function that produces an object[] of argument values, which
            /// VisitMethod_invocation passes to Method.InvokeAsync.
            /// </summary>
            public override Func<object, Task<object>> VisitArgument_list(ExpressionParser.Argument_listContext context)
            {
                List<Func<object, Task<object>>> objTasks = new List<Func<object, Task<object>>>();
                // Children alternate between argument and comma, so only the even positions are
                // arguments. For example, with f(a, b, c) the children are a , b , c, which gives
                // indices 0, 2 and 4.
                for (int i = 0; i < context.ChildCount; i += 2)
                {
                    objTasks.Add(Visit(context.GetChild(i)));
                }
                return new Func<object, Task<object>>(async (a) =>
                {
                    // The arguments are awaited one after another from left to right, so side
                    // effects happen in source order. Each argument function is given null because
                    // arguments do not continue a chain.
                    object[] objs = new object[objTasks.Count];
                    for (int i = 0; i < objTasks.Count; i++)
                        objs[i] = await objTasks[i](null).ConfigureAwait(false);

                    return objs;
                });

            }

            /// <summary>
            /// Compiles x[i] and x?[i]. The function receives the object to index from the
            /// preceding element of the chain.
            /// </summary>
            public override Func<object, Task<object>> VisitBracket_expression(ExpressionParser.Bracket_expressionContext context)
            {
                List<Func<object, Task<object>>> indeksy = new List<Func<object, Task<object>>>();
                // null_cond is set only when the bracket is written as ?[.
                bool nullCondition = context.null_cond != null;
                // With ?[ the null-conditional token shifts the first index expression from child
                // 1 to child 2. The step of 2 skips the separators.
                for (int i = nullCondition ? 2 : 1; i < context.ChildCount; i += 2)
                {
                    indeksy.Add(Visit(context.GetChild(i)));
                }
                // A bracket with no index is rejected while the tree is visited, so every compiled
                // indexer has at least one index function.
                if (indeksy.Count == 0) throw new InvalidOperationException("Missing index");
                return new Func<object, Task<object>>(async (obj) =>
                {
                    // A StaticObject is treated like null here. For example, unknownName[0] throws
                    // "Object is null at []", and unknownName?[0] ends the chain with null.
                    if (obj is StaticObject)
                        obj = null;
                    if (obj != null)
                    {
                        // DataItem is checked before IList, so a data item is always indexed by a
                        // property name and never by position.
                        DataItem di = obj as DataItem;
                        if (di != null)
                        {
                            // Only the first index is used for data items and lists. Any further
                            // indices are evaluated only if they are the first.
                            object res = await indeksy[0](null).ConfigureAwait(false);

                            // The index names the property, for example di["Name"]. A non-string
                            // index gives a null name.
                            string pn = res as string;
                            DataItemProperty dip = di.GetProperty(pn);
                            DataItemProperty.ChangeContext cc = _context.ChangeContext;
                            // A calculated property may still be computing, so the indexer waits
                            // for it before reading. The exception is when this expression is
                            // itself part of recomputing that same property, because waiting then
                            // would wait on itself.
                            if (dip != null && dip.Metadata.IsCalculated)
                            {
                                // Wait for calculations...

                                // Is expression referenced in changing the property
                                bool isTriggeredProperty = false;
                                if (cc != null && cc.DataItem == di)
                                {
                                    isTriggeredProperty = cc.GetIsTriggeringProperty(pn);
                                }
                                if (!isTriggeredProperty)
                                {
                                    // We have to wait for the calculated property, but we cannot wait infinitely or deadlock would break everything.
                                    CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                                    try
                                    {
                                        List<string> triggeringProperties = new List<string> { pn };
                                        await di.WaitForCalculationsAsync(cts.Token, triggeringProperties, "Expression", cc).ConfigureAwait(false);
                                    }
                                    catch (Exception ex)
                                    {
                                        // The wait is cancelled after 15 seconds. A cancellation
                                        // or any other failure is logged as a warning and nothing
                                        // more, and the read below still runs.
                                        Log.Warn("WaitForCalculations error '" + di.ObjectName + "'.'" + pn + "': " + ex.Message);
                                    }
                                }
                            }

                            // The read passes the same change context as the wait, so reads made
                            // while that context is set are tied to it.
                            return await di[pn].GetValueAsync(cc).ConfigureAwait(false);
                        }

                        // IList covers arrays and List<T>, including the string[] returned by
                        // Split.
                        IList list = obj as IList;
                        if (list != null)
                        {
                            // Only the first index is used. For example, list[1.0] and list["2"]
                            // become positions 1 and 2 through Convert.ToInt32 below.
                            object index = await indeksy[0](null).ConfigureAwait(false);
                            if (index == null)
                                throw new InvalidOperationException("Missing index (2)");
                            // Convert.ToInt32 accepts any numeric or numeric string index. An
                            // index out of range throws from the list itself.
                            return list[Convert.ToInt32(index)];
                        }

                        // For example, "abc"[0] ends here, because string does not implement
                        // IList. The message then names the type String.
                        throw new InvalidOperationException("Indexer [] not found in type '" + obj.GetType().Name + "'");
                    }
                    else
                    {
                        // Only ?[ turns a null object into the marker. Plain [ throws with the
                        // message held in ExceptionIndexerNullObject.
                        if (nullCondition)
                            return _nullConditionResult;
                        throw new NullReferenceException(ExceptionIndexerNullObject);
                    }
                });
            }

            public override Func<object, Task<object>> VisitConditional_expression(ExpressionParser.Conditional_expressionContext context)
            {
                if (context.ChildCount == 1)
                    return base.VisitConditional_expression(context);

                // Children 1 and 3 are the ? and : tokens. The condition goes through
                // Convert.ToBoolean, so null counts as false, "true" and "false" strings are
                // parsed, and any other string throws.
                Func<object, Task<object>> condTask = Visit(context.GetChild(0));
                Func<object, Task<object>> leftTask = Visit(context.GetChild(2));
                Func<object, Task<object>> rightTask = Visit(context.GetChild(4));

                // Only the branch that was chosen is evaluated, so the other branch's side effects
                // and errors never happen.
                return new Func<object, Task<object>>(async (a) => Convert.ToBoolean(await condTask(null).ConfigureAwait(false)) ? await leftTask(null).ConfigureAwait(false) : await rightTask(null).ConfigureAwait(false));
            }

            public override Func<object, Task<object>> VisitNull_coalescing_expression(ExpressionParser.Null_coalescing_expressionContext context)
            {
                if (context.ChildCount == 1)
                    return base.VisitNull_coalescing_expression(context);

                // Child 1 is the ?? token.
                Func<object, Task<object>> leftTask = Visit(context.GetChild(0));
                Func<object, Task<object>> rightTask = Visit(context.GetChild(2));

                return new Func<object, Task<object>>(async (a) =>
                {
                    // Only null triggers the right-hand side. Values such as 0, false and "" are
                    // kept, so 0 ?? 5 gives 0.
                    object res = await leftTask(null).ConfigureAwait(false);
                    // A StaticObject on the left counts as null, so an unknown identifier falls
                    // through to the right-hand side.
                    if (res is StaticObject)
                        res = null;
                    if (res == null)
                        res = await rightTask(null).ConfigureAwait(false);
                    return res;
                });
            }

            /// <summary>
            /// Each precedence level has its own visit method, and all of them share
            /// CalculateLeftAssocAsync. The grammar's nesting of these rules decides precedence, so
            /// in 1 + 2 * 3 the multiplication forms one operand of the addition.
            /// </summary>
            public override Func<object, Task<object>> VisitConditional_or_expression(ExpressionParser.Conditional_or_expressionContext context)
            {
                return CalculateLeftAssocAsync(context);
            }

            public override Func<object, Task<object>> VisitConditional_and_expression(ExpressionParser.Conditional_and_expressionContext context)
            {
                return CalculateLeftAssocAsync(context);
            }

            public override Func<object, Task<object>> VisitInclusive_or_expression(ExpressionParser.Inclusive_or_expressionContext context)
            {
                return CalculateLeftAssocAsync(context);
            }

            public override Func<object, Task<object>> VisitExclusive_or_expression(ExpressionParser.Exclusive_or_expressionContext context)
            {
                return CalculateLeftAssocAsync(context);
            }

            public override Func<object, Task<object>> VisitAnd_expression(ExpressionParser.And_expressionContext context)
            {
                return CalculateLeftAssocAsync(context);
            }

            public override Func<object, Task<object>> VisitEquality_expression(ExpressionParser.Equality_expressionContext context)
            {
                return CalculateLeftAssocAsync(context);
            }

            public override Func<object, Task<object>> VisitRelational_expression(ExpressionParser.Relational_expressionContext context)
            {
                return CalculateLeftAssocAsync(context);
            }

            public override Func<object, Task<object>> VisitAdditive_expression(ExpressionParser.Additive_expressionContext context)
            {
                return CalculateLeftAssocAsync(context);
            }

            public override Func<object, Task<object>> VisitMultiplicative_expression(ExpressionParser.Multiplicative_expressionContext context)
            {
                return CalculateLeftAssocAsync(context);
            }

            /// <summary>
            /// Operators at the same precedence level are applied left to right. For example, 10 -
            /// 3 - 2 is computed as (10 - 3) - 2 = 5. The right operands are kept as functions so
            /// that &amp;&amp; and || can skip them.
            /// </summary>
            private Func<object, Task<object>> CalculateLeftAssocAsync(ParserRuleContext prc)
            {
                // With one child there is no operator at this level, so the child's function is
                // returned directly and no wrapper is added.
                Func<object, Task<object>> leftTask = Visit(prc.GetChild(0));

                if (prc.ChildCount == 1)
                {
                    return leftTask;
                }

                List<LeftAssocParam> operands = new List<LeftAssocParam>();
                // Children alternate between operand and operator. Index i is an operator and i +
                // 1 is its right operand.
                for (int i = 1; i < prc.ChildCount; i += 2)
                {
                    // The operator is kept as its source text, for example "&&" or "<=", and
                    // CalculateAsync and Calculate switch on that text.
                    operands.Add(new LeftAssocParam { Operator = prc.GetChild(i).GetText(), OperandTask = Visit(prc.GetChild(i + 1))});
                }

                return new Func<object, Task<object>>(async (a) =>
                {
                    // The left operand is evaluated once, and each step's result becomes the left
                    // operand of the next step. For example, "a" + 1 + 2 gives "a1" and then
                    // "a12", while 1 + 2 + "a" gives 3 and then "3a".
                    object res = await leftTask(null).ConfigureAwait(false);
                    foreach (LeftAssocParam operand in operands)
                    {
                        res = await CalculateAsync(res, operand.Operator, operand.OperandTask).ConfigureAwait(false);
                    }

                    return res;
                });
            }

            /// <summary>
            /// One operator at a level, paired with the compiled function for its right operand.
            /// </summary>
            private class LeftAssocParam
            {
                public string Operator { get; set; }
                public Func<object, Task<object>> OperandTask { get; set; }
            }

            /// <summary>
            /// Handles +x, -x and !x with two children, casts such as (int)x with four children,
            /// and passes every other shape to the base visitor.
            /// </summary>
            public override Func<object, Task<object>> VisitUnary_expression(ExpressionParser.Unary_expressionContext context)
            {
                if (context.ChildCount == 2)
                {
                    // Child 0 is the operator token, and child 1 is the operand.
                    string unop = context.GetChild(0).GetText();
                    Func<object, Task<object>> rightTask = Visit(context.GetChild(1));

                    switch (unop)
                    {
                        case "+":
                            return rightTask;

                        case "-":
                            // Negation is computed as 0 - x through the normal arithmetic. As a
                            // result, -null gives null and -"a" throws for the string operand.
                            return (object _) => CalculateAsync(0, "-", rightTask);

                        case "!":
                            // Goes through Convert.ToBoolean, so !null is true, !"false" is true,
                            // and !"x" throws FormatException.
                            return new Func<object, Task<object>>(async (a) => !Convert.ToBoolean(await rightTask(null).ConfigureAwait(false)));

                        default:
                            throw new Exception("Unknown unary operator " + unop);
                    }
                }
                else if (context.ChildCount == 4 && context.GetChild(0).GetText() == "(" && context.GetChild(2).GetText() == ")")
                {
                    // The type name is compared as written. Only int, long, decimal and double are
                    // handled.
                    string type = context.GetChild(1).GetText();
                    Func<object, Task<object>> rightTask = Visit(context.GetChild(3));
                    switch (type)
                    {
                        case "int":
                            // The cast goes through decimal, so a fractional value is truncated
                            // toward zero. For example, (int)2.9 is 2 and (int)-2.9 is -2. A value
                            // outside the target range throws OverflowException.
                            return new Func<object, Task<object>>(async (a) => (int)Convert.ToDecimal(await rightTask(null).ConfigureAwait(false), CultureInfo.InvariantCulture));

                        case "long":
                            // Like the int cast, this goes through decimal in the invariant
                            // culture. For example, (long)"12" gives 12 and (long)-7.8 gives -7.
                            return new Func<object, Task<object>>(async (a) => (long)Convert.ToDecimal(await rightTask(null).ConfigureAwait(false), CultureInfo.InvariantCulture));

                        case "decimal":
                            return new Func<object, Task<object>>(async (a) => Convert.ToDecimal(await rightTask(null).ConfigureAwait(false), CultureInfo.InvariantCulture));

                        case "double":
                            return new Func<object, Task<object>>(async (a) => Convert.ToDouble(await rightTask(null).ConfigureAwait(false), CultureInfo.InvariantCulture));

                        default:
                            throw new Exception("Unknown unary operator " + type);
                    }
                }
                else
                {
                    // The ANTLR base visitor visits every child and keeps the last child's result.
                    return base.VisitUnary_expression(context);
                }
            }

            /// <summary>
            /// The function's input is the value just before the parentheses in the chain, normally
            /// the Method returned by a member lookup such as x.Trim.
            /// </summary>
            public override Func<object, Task<object>> VisitMethod_invocation(ExpressionParser.Method_invocationContext context)
            {
                Func<object, Task<object>> paramsTask = null;
                if (context.args != null)
                {
                    paramsTask = Visit(context.args);
                }
                return new Func<object, Task<object>>(async (objMethod) =>
                {
                    // The object being invoked must be a Method returned by a member lookup.
                    // Anything else throws InvalidCastException here.
                    Method m = (Method)objMethod;
                    // With no argument list the parameters are null, which is why most Method
                    // bodies check for null before they read parameters.
                    object[] ps = paramsTask != null ? await paramsTask(null).ConfigureAwait(false) as object[] : null;
                    return await m.InvokeAsync(ps).ConfigureAwait(false);
                });
            }

            /// <summary>
            /// Resolves .name or ?.name on the value handed in from the left. The type checks run
            /// in a fixed order and the first match wins. Each branch answers its own fixed names
            /// and hands every other name to GetPropertyValue.
            /// </summary>
            public override Func<object, Task<object>> VisitMember_access(ExpressionParser.Member_accessContext context)
            {
                bool nullCondition = context.null_cond != null;
                // With ?. the token sits at child 1, so the name moves to child 2.
                string name = context.GetChild(nullCondition ? 2 : 1).GetText();
                return new Func<object, Task<object>>(async (obj) =>
                {
                    // A calendar item is transparently replaced by the data item it wraps, so
                    // members resolve against the record.
                    CalendarItem ci = obj as CalendarItem;
                    if (ci != null)
                    {
                        obj = ci.DataItem;
                    }
                    // A StaticObject is not null here, so it takes the branch below and has its
                    // member looked up by name.
                    if (obj != null)
                    {
                        StaticObject so = obj as StaticObject;
                        // lookupInMethods is true on this path, so both static properties and
                        // static methods of the built-in objects can be reached.
                        if (so != null)
                            return await so.GetMemberAsync(_context.MobileHost, name, true).ConfigureAwait(false);

                        DataItem dataItem = obj as DataItem;
                        if (dataItem != null)
                        {
                            // These names are checked before reflection, so they shadow any CLR
                            // property of the same name on the data item.
                            switch (name)
                            {
                                case "ObjectName":
                                    return dataItem.ObjectName;
                                case "IsPersistent":
                                    return dataItem.IsPersistent;
                                case "IsEditing":
                                    return dataItem.IsEditing;
                                case "Original":
                                    return await dataItem.GetOriginalAsync().ConfigureAwait(false);
                                case "Key":
                                    // The key is returned in its serialized form so that it can be
                                    // compared with or joined to strings.
                                    return (await dataItem.GetDataItemKeyAsync().ConfigureAwait(false)).GetSerializedValue(true);
                                case "BeginEdit":
                                    // Each edit or delete action is wrapped in a Method bound to
                                    // this dataItem, so the action runs only when it is invoked.
                                    // For example, x.Delete without () only returns the Method.
                                    return new Method(async (object[] parameters) => await dataItem.BeginEditAsync().ConfigureAwait(false));
                                case "EndEdit":
                                    return new Method(async (object[] parameters) => await dataItem.EndEditAsync().ConfigureAwait(false));
                                case "CancelEdit":
                                    return new Method(async (object[] parameters) => await dataItem.CancelEditAsync().ConfigureAwait(false));
                                case "Delete":
                                    return new Method(async (object[] parameters) => await dataItem.DeleteAsync().ConfigureAwait(false));
                                case "Undo":
                                    return new Method(async (object[] parameters) => await dataItem.UndoAsync().ConfigureAwait(false));
                                case "SetValue":
                                    return new Method(async (object[] parameters) =>
                                    {
                                        if (parameters == null || parameters.Length != 2) 
                                            throw new InvalidOperationException("Parameters missing");
                                        // The first argument is the property name, and a
                                        // non-string name becomes null. The value is passed on
                                        // unchanged.
                                        await dataItem.SetValueAsync(parameters[0] as string, parameters[1]).ConfigureAwait(false);
                                        return null;
                                    });
                            }
                            // Names not handled above fall back to a public CLR property by
                            // reflection. An unknown name throws.
                            return GetPropertyValue(obj, name);
                        }

                        // Apart from Name, members of a NavigationPath are read through
                        // reflection.
                        NavigationPath np = obj as NavigationPath;
                        if (np != null)
                        {
                            switch (name)
                            {
                                case "Name":
                                    return np.Name;
                            }
                            return GetPropertyValue(obj, name);
                        }

                        string str = obj as string;
                        if (str != null)
                        {
                            // Length is a property. The other names return a Method bound to this
                            // string, so they need parentheses.
                            switch (name)
                            {
                                case "Length":
                                    return str.Length;
                                case "Trim":
                                    // Trim, ToLower and ToUpper ignore any arguments. ToLower and
                                    // ToUpper use the current culture's casing rules.
                                    return new Method((object[] parameters) => str.Trim());
                                case "ToLower":
                                    return new Method((object[] parameters) => str.ToLower());
                                case "ToUpper":
                                    return new Method((object[] parameters) => str.ToUpper());
                                case "Substring":
                                    return new Method((object[] parameters) =>
                                    {
                                        if (parameters == null || (parameters.Length != 1 && parameters.Length != 2))
                                            throw new InvalidOperationException("Parameters missing");
                                        // Convert.ToInt32 accepts an int, a whole decimal or a
                                        // numeric string such as "2".
                                        int start = Convert.ToInt32(parameters[0]);
                                        // Substring clamps its start and length to the string, so
                                        // "abc".Substring(5) returns "" instead of throwing. A
                                        // negative start or length is not clamped.
                                        if (start > str.Length)
                                            start = str.Length;
                                        if (parameters.Length == 1)
                                            return str.Substring(start);
                                        // For example, "hello".Substring(1, 10) caps the length to
                                        // 5 - 1 = 4 and returns "ello".
                                        int length = Convert.ToInt32(parameters[1]);
                                        if (length > str.Length - start)
                                            length = str.Length - start;
                                        return str.Substring(start, length);
                                    });
                                case "Contains":
                                    // These helpers index parameters[0] and parameters[1] without
                                    // checking, so a missing argument throws from the array
                                    // access.
                                    return new Method((object[] parameters) => str.Contains(Convert.ToString(parameters[0])));
                                case "Replace":
                                    // Convert.ToString turns a null argument into "", so
                                    // Replace("a", null) removes every "a".
                                    return new Method((object[] parameters) => str.Replace(Convert.ToString(parameters[0]), Convert.ToString(parameters[1])));
                                case "StartsWith":
                                    return new Method((object[] parameters) => str.StartsWith(Convert.ToString(parameters[0])));
                                case "EndsWith":
                                    return new Method((object[] parameters) => str.EndsWith(Convert.ToString(parameters[0])));
                                case "Split":
                                    // The separator is a whole string, and empty entries are kept.
                                    // For example, "a,,b".Split(",") gives three parts, the middle
                                    // one empty. The resulting string[] can then be indexed and
                                    // has Count.
                                    return new Method((object[] parameters) => str.Split(new[] { Convert.ToString(parameters[0]) }, StringSplitOptions.None));
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // DateTime is a value type, so dt is a copy, and the Add* methods return a
                        // new DateTime without changing the original.
                        if (obj is DateTime)
                        {
                            DateTime dt = (DateTime)obj;
                            switch (name)
                            {
                                case "Ticks": return dt.Ticks;
                                case "Year": return dt.Year;
                                case "Month": return dt.Month;
                                case "Day": return dt.Day;
                                // DayOfWeek is returned as an int, where Sunday is 0 and Saturday
                                // is 6.
                                case "DayOfWeek": return (int)dt.DayOfWeek;
                                case "DayOfYear": return dt.DayOfYear;
                                case "Hour": return dt.Hour;
                                case "Minute": return dt.Minute;
                                case "Second": return dt.Second;
                                case "Millisecond": return dt.Millisecond;
                                // Date keeps the same Kind and sets the time to midnight.
                                case "Date": return dt.Date;
                                case "TimeOfDay": return dt.TimeOfDay;
                                case "AddYears":
                                    // AddYears and AddMonths take whole numbers, while the shorter
                                    // units take a double. For example, AddDays(1.5) adds 36
                                    // hours.
                                    return new Method((object[] parameters) => dt.AddYears(Convert.ToInt32(parameters[0])));
                                case "AddMonths":
                                    return new Method((object[] parameters) => dt.AddMonths(Convert.ToInt32(parameters[0])));
                                case "AddDays":
                                    return new Method((object[] parameters) => dt.AddDays(Convert.ToDouble(parameters[0])));
                                case "AddHours":
                                    return new Method((object[] parameters) => dt.AddHours(Convert.ToDouble(parameters[0])));
                                case "AddMinutes":
                                    return new Method((object[] parameters) => dt.AddMinutes(Convert.ToDouble(parameters[0])));
                                case "AddSeconds":
                                    return new Method((object[] parameters) => dt.AddSeconds(Convert.ToDouble(parameters[0])));
                                case "AddMilliseconds":
                                    return new Method((object[] parameters) => dt.AddMilliseconds(Convert.ToDouble(parameters[0])));
                                case "ToAge":
                                    return new Method((object[] parameters) =>
                                    {
                                        // With no argument, the age is measured up to today's UTC
                                        // date. With one argument, it is measured up to that date
                                        // after Convert.ToDateTime.
                                        if (parameters == null || parameters.Length == 0)
                                            return dt.ToAge(DateTime.UtcNow.Date);
                                        if (parameters.Length == 1)
                                            return dt.ToAge(Convert.ToDateTime(parameters[0]));
                                        throw new InvalidOperationException("Wrong number of parameters");
                                    });
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // Days, Hours and the other plain parts are components, while the Total*
                        // members count the whole span in one unit.
                        if (obj is TimeSpan)
                        {
                            TimeSpan ts = (TimeSpan)obj;
                            switch (name)
                            {
                                case "Ticks": return ts.Ticks;
                                case "Days": return ts.Days;
                                case "Hours": return ts.Hours;
                                case "Minutes": return ts.Minutes;
                                case "Seconds": return ts.Seconds;
                                case "Milliseconds": return ts.Milliseconds;
                                // For example, for 36 hours Days is 1, Hours is 12 and TotalDays
                                // is 1.5.
                                case "TotalDays": return ts.TotalDays;
                                case "TotalHours": return ts.TotalHours;
                                case "TotalMinutes": return ts.TotalMinutes;
                                case "TotalSeconds": return ts.TotalSeconds;
                                case "TotalMilliseconds": return ts.TotalMilliseconds;
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // Exposes the host's data, view, device and settings, plus two host
                        // actions, to expressions.
                        MobileHost mh = obj as MobileHost;
                        if (mh != null)
                        {
                            switch (name)
                            {
                                case "Data": return mh.Data;
                                case "View": return mh.View;
                                case "DeviceId": return mh.DeviceId;
                                // The address is returned as text, so it can be concatenated or
                                // compared with strings.
                                case "ControllerAddress": return mh.ApplicationService.ControllerAddress.ToString();
                                case "CurrentDataItem": return mh.CurrentDataItem;
                                // The settings are fetched each time this member is read.
                                case "Settings": return await mh.GetSettingsAsync().ConfigureAwait(false);
                                case "Version": return mh.Version;
                                // These take the Action form of Method, so invoking them returns
                                // null.
                                case "LogOff": return new Method((parameters) => { mh.LogOff(); });
                                case "PrintCurrentDataItem": return new Method((parameters) => { mh.PrintCurrentDataItem(); });
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // Apart from File, members of MobileData are read through reflection.
                        MobileData md = obj as MobileData;
                        if (md != null)
                        {
                            switch (name)
                            {
                                case "File":
                                    return md.File;
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // Only AddFiles is special-cased. It takes a file name and an optional
                        // MIME type.
                        MobileFile file = obj as MobileFile;
                        if (file != null)
                        {
                            switch (name)
                            {
                                case "AddFiles":
                                    return new Method(async (parameters) =>
                                    {
                                        if (parameters == null || (parameters.Length != 1 && parameters.Length != 2))
                                            throw new InvalidOperationException("Parameters missing");
                                        string fileName = parameters[0]?.ToString();
                                        string mimeType = null;
                                        if (parameters.Length > 1)
                                        {
                                            mimeType = parameters[1]?.ToString();
                                        }
                                        // A data item is created for each file, and EndEditAsync
                                        // is awaited on each in list order. The lambda returns no
                                        // value, so the Method gives null.
                                        List<DataItem> dataItems = await file.CreateDataItemsFromFilesAsync(fileName, mimeType).ConfigureAwait(false);
                                        foreach (DataItem item in dataItems)
                                        {
                                            await item.EndEditAsync().ConfigureAwait(false);
                                        }
                                    });
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // Each of these navigation methods runs its call through
                        // SmartDispatcher.RunAsync and ignores its arguments.
                        MobileView mv = obj as MobileView;
                        if (mv != null)
                        {
                            switch (name)
                            {
                                case "HasPreviousItem":
                                    // The view navigation runs on the dispatcher. The Has* methods
                                    // return the result of the check.
                                    return new Method(async (_) => { bool has = false; await SmartDispatcher.RunAsync(() => has = mv.HasPreviousItem()); return has; });
                                case "HasNextItem":
                                    return new Method(async (_) => { bool has = false; await SmartDispatcher.RunAsync(() => has = mv.HasNextItem()); return has; });
                                case "PreviousItem":
                                    return new Method(async (_) => await SmartDispatcher.RunAsync(() => mv.PreviousItem()));
                                case "NextItem":
                                    return new Method(async (_) => await SmartDispatcher.RunAsync(() => mv.NextItem()));
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // This branch comes after the specific types. Types that also implement
                        // ICollection must be matched before it, or they would only get Count and
                        // Contains.
                        ICollection col = obj as ICollection;
                        // Matches arrays, lists and other collections not caught by the earlier
                        // branches. Count is a property and Contains is a method.
                        if (col != null)
                        {
                            switch (name)
                            {
                                case "Count":
                                    return col.Count;
                                case "Contains":
                                    return new Method(
                                        (parameters) =>
                                        {
                                            if (parameters == null || parameters.Length != 1)
                                                throw new InvalidOperationException("Parameters missing");
                                            object p0 = parameters[0];
                                            // Membership uses object.Equals, so an int 1 does not
                                            // match a long 1 or a decimal 1.
                                            return col.Cast<object>().Any(i => object.Equals(i, p0));
                                        });
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // SmartFile exposes its metadata as properties and its reading and closing
                        // as methods.
                        SmartFile sf = obj as SmartFile;
                        if (sf != null)
                        {
                            switch (name)
                            {
                                case "Name":
                                    return sf.Name;

                                case "Path":
                                    return sf.Path;

                                case "Extension":
                                    return sf.Extension;

                                case "Length":
                                    return sf.Length;

                                case "Close":
                                    // Close disposes the file object.
                                    return new Method((_) => sf.Dispose());

                                case "ReadText":
                                    return new Method(parameters => sf.ReadText());

                                case "ReadBytes":
                                    return new Method(parameters => sf.ReadBytes());
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // This is the result of Regex.Match. For example, Regex.Match("ab12",
                        // "\d+").Value gives "12". On a failed match Success is false.
                        Match m = obj as Match;
                        if (m != null)
                        {
                            switch (name)
                            {
                                case "Value": return m.Value;
                                case "Index": return m.Index;
                                case "Length": return m.Length;
                                case "Success": return m.Success;
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // These Validator methods each need exactly one argument.
                        Validator validator = obj as Validator;
                        if (validator != null)
                        {
                            switch (name)
                            {
                                case "Validate": return new Method((parameters) =>
                                {
                                    if (parameters == null || parameters.Length != 1)
                                        throw new InvalidOperationException("Parameters missing");
                                    // A non-string argument becomes null before it reaches the
                                    // validator.
                                    string value = parameters[0] as string;
                                    return validator.Validate(value);
                                });
                                
                                case "GetDateOfBirth": return new Method((parameters) =>
                                {
                                    if (parameters == null || parameters.Length != 1)
                                        throw new InvalidOperationException("Parameters missing");
                                    string value = parameters[0] as string;
                                    return validator.GetDateOfBirth(value);                                    
                                });
                                
                                case "GetIsFemale": return new Method((parameters) =>
                                {
                                    if (parameters == null || parameters.Length != 1)
                                        throw new InvalidOperationException("Parameters missing");
                                    string value = parameters[0] as string;
                                    return validator.GetIsFemale(value);                                    
                                });
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // Only these certificate fields are special-cased, and the rest are read
                        // through reflection.
                        X509Certificate2 x509 = obj as X509Certificate2;
                        if (x509 != null)
                        {
                            switch (name)
                            {
                                case "Thumbprint": 
                                    // The thumbprint is lower-cased so that comparisons against
                                    // stored values do not depend on letter case.
                                    return x509.Thumbprint?.ToLowerInvariant();
                                case "FriendlyName": 
                                    return x509.FriendlyName;
                                case "Subject": 
                                    return x509.Subject;
                                case "Issuer": 
                                    return x509.Issuer;
                                case "NotBefore": 
                                    return x509.NotBefore;
                                case "NotAfter": 
                                    return x509.NotAfter;
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // Location.Create builds one of these objects from a latitude and a
                        // longitude.
                        Location l = obj as Location;
                        if (l != null)
                        {
                            switch (name)
                            {
                                case "Latitude": return l.Latitude;
                                case "Longitude": return l.Longitude;
                                case "Altitude": return l.Altitude;
                                case "Accuracy": return l.Accuracy;
                            }
                            return GetPropertyValue(obj, name);
                        }

                        Barcode b = obj as Barcode;
                        if (b != null)
                        {
                            switch (name)
                            {
                                // The barcode format is an enum, and it is returned as its member
                                // name so that expressions can compare it with string literals.
                                case "Format": return b.Format.ToString();
                                case "IsQRCode": return b.IsQRCode;
                                case "Text": return b.Text;
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // ExtractConditionValue takes a property name and an operator written as
                        // text.
                        Filter filter = obj as Filter;
                        if (filter != null)
                        {
                            switch (name)
                            {
                                case "ExtractConditionValue": return new Method((parameters) =>
                                {
                                    if (parameters == null || parameters.Length != 2)
                                        throw new InvalidOperationException("Parameters missing");
                                    string pn = parameters[0] as string;
                                    string oper = parameters[1] as string;
                                    FilterConditionOperator fco;
                                    // Only these five operator texts are mapped. Any other text,
                                    // such as "!=", throws IndexOutOfRangeException.
                                    switch (oper)
                                    {
                                        case "=": fco = FilterConditionOperator.Equal; break;
                                        case ">=": fco = FilterConditionOperator.GreaterEqual; break;
                                        case ">": fco = FilterConditionOperator.GreaterThan; break;
                                        case "<=": fco = FilterConditionOperator.LessEqual; break;
                                        case "<": fco = FilterConditionOperator.LessThan; break;
                                        default: throw new IndexOutOfRangeException("Unknown operator '" + oper + "'");
                                    }

                                    return filter.ExtractConditionValue(pn, fco);
                                });
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // DeviceInfo exposes only these four fields by name, and the rest come
                        // through reflection.
                        DeviceInfo di2 = obj as DeviceInfo;
                        if (di2 != null)
                        {
                            switch (name)
                            {
                                case "Name": return di2.Name;
                                case "Address": return di2.Address;
                                case "Id": return di2.Id;
                                case "Type": return di2.Type;
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // SetEventListener returns null when it is invoked.
                        MediaPlayer player = obj as MediaPlayer;
                        if (player != null)
                        {
                            switch (name)
                            {
                                case "Name":
                                    return player.Name;
                                case "Source":
                                    return player.Source;
                                case "SetEventListener":
                                    return new Method((parameters) =>
                                    {
                                        DataItem listener = null;
                                        // A missing argument or one that is not a DataItem passes
                                        // a null listener.
                                        if (parameters != null && parameters.Length >= 1)
                                            listener = parameters[0] as DataItem;
                                        player.SetEventListener(listener);
                                    });
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // MediaSource exposes its name and timing values by name, and the rest
                        // come through reflection.
                        MediaSource ms = obj as MediaSource;
                        if (ms != null)
                        {
                            switch (name)
                            {
                                case "Name": return ms.Name;
                                case "Duration": return ms.Duration;
                                case "Position": return ms.Position;
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // The five Age parts are returned directly, and the rest come through
                        // reflection.
                        Age age = obj as Age;
                        if (age != null)
                        {
                            switch (name)
                            {
                                case "Years": return age.Years;
                                case "Months": return age.Months;
                                case "Days": return age.Days;
                                case "TotalMonths": return age.TotalMonths;
                                case "TotalWeeks": return age.TotalWeeks;
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // Name and Value are returned directly, and the rest come through
                        // reflection.
                        ParseTemplateItem pti = obj as ParseTemplateItem;
                        if (pti != null)
                        {
                            switch (name)
                            {
                                case "Name":
                                    return pti.Name;
                                case "Value":
                                    return pti.Value;
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // The view interfaces are checked in this order, so an object that
                        // implements several of them is handled by the first matching branch.
                        IViewItem ivi = obj as IViewItem;
                        if (ivi != null)
                        {
                            switch (name)
                            {
                                case "Section":
                                    return ivi.Section;
                                case "View":
                                    return ivi.GetView();
                                case "MainView":
                                    return ivi.GetMainView();
                                case "ParentDataItem":
                                    // Follows this view item's main view, then that view's parent
                                    // view item, then that item's main view, and returns its data
                                    // item. A null at any link gives null.
                                    IView mivw = ivi.GetMainView();
                                    IViewItem piv = mivw?.ParentViewItem;
                                    return piv?.GetMainView()?.DataItem;
                            }
                            return GetPropertyValue(obj, name);
                        }

                        IViewSection ivs = obj as IViewSection;
                        if (ivs != null)
                        {
                            switch (name)
                            {
                                case "Tab":
                                    return ivs.Tab;
                            }
                            return GetPropertyValue(obj, name);
                        }

                        IViewTab ivt = obj as IViewTab;
                        if (ivt != null)
                        {
                            switch (name)
                            {
                                case "View":
                                    return ivt.View;
                            }
                            return GetPropertyValue(obj, name);
                        }

                        // Unlike the branches above, a name not handled here falls through to the
                        // shared reflection call below.
                        IView iv = obj as IView;
                        if (iv != null)
                        {
                            switch (name)
                            {
                                case "DataItem":
                                    return iv.DataItem;
                                case "ParentViewItem":
                                    return iv.ParentViewItem;
                            }
                        }

                        // This is also the path for numbers, booleans and any other type without
                        // its own branch. For example, 5.Foo throws "Unknown property or method".
                        return GetPropertyValue(obj, name);
                    }
                    else
                    {
                        // Only ?. turns null into the marker. A plain dot on null throws.
                        if (nullCondition)
                            return _nullConditionResult;
                        throw new NullReferenceException("Object is null");
                    }
                });
            }

            /// <summary>
            /// This looks up public instance properties only. A property that exists but cannot be
            /// read is reported as unknown.
            /// </summary>
            private static object GetPropertyValue(object obj, string name)
            {
                Type type = obj.GetType();
                // Type.GetProperty matches the name with exact case. For example, "abc".length
                // reaches this call from the string branch, finds nothing, and throws.
                PropertyInfo pi = type.GetProperty(name);
                if (pi != null && pi.CanRead)
                {
                    return pi.GetValue(obj);
                }

                throw new Exception("Unknown property or method: '" + name + "' in type '" + type.FullName + "'");
            }
        }

        /// <summary>
        /// One listener collects both lexer and parser errors, each on its own line, so that all
        /// problems are reported together.
        /// </summary>
        private class ErrorListener : IAntlrErrorListener<int>, IAntlrErrorListener<IToken>
        {
            /// <summary>
            /// Holds every error message received, so that HasError and ErrorMessage cover both the
            /// lexer and the parser.
            /// </summary>
            private readonly StringBuilder _sb = new StringBuilder();

            public bool HasError { get { return _sb.Length > 0; } }
            public string ErrorMessage { get { return _sb.ToString(); } }

            /// <summary>
            /// This overload receives lexer errors, where the offending symbol is a character code
            /// and not a token.
            /// </summary>
            public void SyntaxError(IRecognizer recognizer, int offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e)
            {
                if (_sb.Length > 0)
                    _sb.AppendLine();
                _sb.Append(string.Format("Lexer error: '{0}', line: {1}, pos:{2}",
                    msg,
                    line,
                    charPositionInLine));
            }

            /// <summary>
            /// This overload receives parser errors. A line break is added before every message
            /// except the first.
            /// </summary>
            public void SyntaxError(IRecognizer recognizer, IToken offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e)
            {
                if (_sb.Length > 0)
                    _sb.AppendLine();
                _sb.Append(string.Format("Parser error: '{0}', line: {1}, pos:{2}",
                    msg,
                    line,
                    charPositionInLine));
            }
        }

        /// <summary>
        /// Adds a "Content" binding to the bindings from the base class. Union removes any
        /// duplicate that equals one already there.
        /// </summary>
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new[] {
                new ActivityBinding("Content", 0, int.MaxValue)
            });
        }

        /// <summary>
        /// Content is an expression-language text produced by the activity's own binding, and it is
        /// then evaluated in the same context.
        /// </summary>
        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            // A Content value that is missing or not a string makes the activity return null
            // without parsing.
            string content = await ExecuteAsync("Content", context).ConfigureAwait(false) as string;
            if (content == null)
                return null;

            ExtendedResult r = await ExecuteContentExtendedAsync(content, context).ConfigureAwait(false);
            return r.Result;
        }

        /// <summary>
        /// Builds a throwaway activity that holds only the given text, so the serialized form is
        /// that of an Expression activity.
        /// </summary>
        public static string SerializeContent(string content)
        {
            Expression activity = new Expression { Content = content };
            return activity.ToJson(false);
        }

        /// <summary>
        /// Convenience form that returns only the value and drops the parse details.
        /// </summary>
        public static async Task<object> ExecuteContentAsync(string content, Dictionary<string, object> variables = null, MobileHost mh = null)
        {
            ExtendedResult r = await ExecuteContentExtendedAsync(content, variables, mh).ConfigureAwait(false);
            return r.Result;
        }

        public static Task<ExtendedResult> ExecuteContentExtendedAsync(string content, Dictionary<string, object> variables = null, MobileHost mh = null)
        {
            // A new ActivityContext is built from the variable dictionary, which may be null, and
            // from the host. Bare names in the text are looked up in that context.
            return ExecuteContentExtendedAsync(content, new ActivityContext(variables) { MobileHost = mh });
        }

        /// <summary>
        /// Parses without trimming. A syntax error throws a MobileException that carries the
        /// combined lexer and parser messages.
        /// </summary>
        public static ExtendedResult ParseContentExtended(string content)
        {
            ExtendedResult exRes = new ExtendedResult();

            // Trees are cached by the exact content string, so two texts that differ only in
            // whitespace are parsed and cached separately. A parse that reports errors is thrown
            // before it is stored, so failed content is parsed again on every call.
            ExpressionParser.RootContext res = ParserCache[content];
            if (res == null)
            {
                // One listener serves both the lexer and the parser, so all of their errors end up
                // in one message.
                ErrorListener errorListener = new ErrorListener();
                ExpressionLexer lexer = new ExpressionLexer(new AntlrInputStream(content));
                lexer.AddErrorListener(errorListener);
                ExpressionParser parser = new ExpressionParser(new CommonTokenStream(lexer));
                parser.AddErrorListener(errorListener);
                // Parsing starts from the grammar's root rule, the same rule that VisitRoot
                // handles.
                res = parser.root();
                if (errorListener.HasError)
                {

                    throw MobileException.CreateError(errorListener.ErrorMessage, "Content:\n" + content);
                }
                // Only trees that parsed without reported errors are stored.
                ParserCache[content] = res;
            }
            exRes.Tree = res;
            // ParsedContentLength counts up to the last character the parser consumed, so trailing
            // text the grammar stopped before is not included. Validate compares it with the
            // trimmed length to reject partial parses.
            exRes.ParsedContentLength = res.Stop.StopIndex + 1;
            return exRes;
        }

        /// <summary>
        /// Parses (or takes the cached tree), builds the function tree with a new visitor, and runs
        /// it once with a null input.
        /// </summary>
        internal static async Task<ExtendedResult> ExecuteContentExtendedAsync(string content, ActivityContext context)
        {
            // Blank content yields a result with null Result, no tree and ParsedContentLength 0.
            if (string.IsNullOrWhiteSpace(content))
            {
                return new ExtendedResult();
            }

            ExtendedResult res = ParseContentExtended(content);

            var visitor = new ExpressionVisitor(context);
            // Compiling happens before the try block. Errors raised while compiling, such as a bad
            // number suffix or "Missing index", reach the caller without the content attached.
            Func<object, Task<object>> task = visitor.Visit(res.Tree);
            
            try
            {
                // A StaticObject is never returned to callers. An expression that is only an
                // unknown name evaluates to null.
                var v = await task(null).ConfigureAwait(false);
                if (v is StaticObject)
                    v = null;
                res.Result = v;
                return res;
            }
            catch(Exception ex)
            {
                // Every failure is wrapped with the source text attached, so errors can be traced
                // to the expression.
                MobileException mex = MobileException.CreateException(ex,true);
                mex.AppendDetails("Content", content);
                throw mex;
            }
        }

        /// <summary>
        /// Method wraps callables of any shape into one async object[] signature. Void and
        /// non-async forms return null.
        /// </summary>
        public class Method
        {
            /// <summary>
            /// Every constructor normalizes its callable into this single async shape.
            /// </summary>
            private readonly Func<object[], Task<object>> _func;

            /// <summary>
            /// Used as given: the task's result is the method's result.
            /// </summary>
            public Method(Func<object[], Task<object>> func) { _func = func; }
            /// <summary>
            /// For async callables that return no value. The Method's result is null once the task
            /// completes.
            /// </summary>
            public Method(Func<object[], Task> func) { _func = async (p) =>
            {
                await func(p).ConfigureAwait(false);
                return null;
            }; }
            /// <summary>
            /// For synchronous callables that return a value. The value is wrapped in a completed
            /// task.
            /// </summary>
            public Method(Func<object[], object> func) { _func = (p) => Task.FromResult(func(p)); }
            /// <summary>
            /// For callables that return nothing. The action runs at once, and a completed task
            /// with null is returned.
            /// </summary>
            public Method(Action<object[]> action)
            {
                _func = (p) =>
                {
                    action(p);
                    return Task.FromResult<object>(null);
                };
            }

            /// <summary>
            /// The parameter array is passed through unchanged and may be null when the call has no
            /// arguments.
            /// </summary>
            public Task<object> InvokeAsync(object[] parameters)
            {
                return _func(parameters);
            }
        }

        /// <summary>
        /// For a null value the message reads "&lt;null&gt; is not comparable".
        /// </summary>
        private static IComparable ToComparable(object v)
        {
            IComparable c = v as IComparable;
            if (c == null)
                throw MobileException.CreateError(string.Format("{0} is not comparable", v ?? "<null>"));
            return c;
        }

        /// <summary>
        /// The operands are promoted to a common type before CompareTo. Version wins first, then
        /// decimal, then double, then long. For example, with 1 and 2.5m, the 1 is converted to 1m.
        /// Anything that is not IComparable throws, and that includes null.
        /// </summary>
        public static int Compare(object v1, object v2)
        {
            IComparable v1c = ToComparable(v1);
            IComparable v2c = ToComparable(v2);

            // For example, comparing "1.10" with a Version 1.9 parses "1.10" as 1.10, which is
            // greater than 1.9. A plain number such as 5 gives the text "5", which Version.Parse
            // rejects because it needs at least two parts.
            if (v1c is Version && !(v2c is Version))
                v2c = Version.Parse(Convert.ToString(v2c,CultureInfo.InvariantCulture));
            else if (v2c is Version && !(v1c is Version))
                v1c = Version.Parse(Convert.ToString(v1c,CultureInfo.InvariantCulture));
            // Decimal is checked before double, so a double compared with a decimal is converted
            // to decimal.
            if (v1c is decimal && !(v2c is decimal))
                v2c = Convert.ToDecimal(v2c);
            else if (v2c is decimal && !(v1c is decimal))
                v1c = Convert.ToDecimal(v1c);
            if (v1c is double && !(v2c is double))
                v2c = Convert.ToDouble(v2c);
            else if (v2c is double && !(v1c is double))
                v1c = Convert.ToDouble(v1c);
            // For example, 3L compared with 2 converts the 2 to 2L. Two ints reach CompareTo
            // unchanged.
            if (v1c is long && !(v2c is long))
                v2c = Convert.ToInt64(v2c);
            else if (v2c is long && !(v1c is long))
                v1c = Convert.ToInt64(v1c);

            // If the types still differ after promotion, for example 1 against "2", CompareTo
            // throws ArgumentException. Two strings compare with the current culture's rules.
            return v1c.CompareTo(v2c);
        }

        /// <summary>
        /// Only &amp;&amp; and || skip the right operand. All other operators evaluate it before
        /// calculating.
        /// </summary>
        public static async Task<object> CalculateAsync(object v1, string op, Func<object,Task<object>> v2Task)
        {
            // An unknown name on the left counts as null, so it follows the null rules in
            // Calculate.
            if (v1 is StaticObject)
                v1 = null;
            switch (op)
            {
                case "&&":
                    // Ako je false ne trebamo izracunati operand-2
                    bool b1 = Convert.ToBoolean(v1);
                    if (b1)
                        b1 = Convert.ToBoolean(await tc().ConfigureAwait(false));
                    return b1;

                case "||":
                    // Ako je true ne trebamo izracunati operand-2
                    b1 = Convert.ToBoolean(v1);
                    if (!b1)
                        b1 = Convert.ToBoolean(await tc().ConfigureAwait(false));
                    return b1;
            }
            // All other operators await the right operand here, after the left operand, so
            // operands are always evaluated left to right.
            object v2 = await tc().ConfigureAwait(false);
            return Calculate(v1, op, v2);

            // Evaluates the right operand with a null input and turns a StaticObject into null,
            // just as is done for v1.
            async Task<object> tc()
            {
                object value = await v2Task(null).ConfigureAwait(false);
                if (value is StaticObject)
                    value = null;
                return value;
            }
        }

        /// <summary>
        /// Used in error messages. A null value is shown as "null", anything else by its short type
        /// name.
        /// </summary>
        internal static string GetTypeName(object v)
        {
            return v != null ? v.GetType().Name : "null";
        }

        /// <summary>
        /// For example, true + true gives "Unknown operator: Boolean + Boolean".
        /// </summary>
        private static Exception BuildUnknownOperatorException(object v1, string op, object v2)
        {
            return new InvalidOperationException("Unknown operator: " + Expression.GetTypeName(v1) + " " + op + " " + Expression.GetTypeName(v2));
        }
        /// <summary>
        /// Checks run in a fixed order. First come the null rules, then the logical, equality,
        /// comparison and bitwise operators, then DateTime and TimeSpan, then strings, and last the
        /// numeric types from widest to narrowest. The first check that returns a value or throws
        /// decides the result.
        /// </summary>
        public static object Calculate(object v1, string op, object v2)
        {
            // Arithmetic with a null operand yields null, except when the other operand is a
            // string, where + concatenates. For ordering, null is treated as smaller than any
            // value and equal to null: null < 5 is true, and null >= null is true. ==, != and &&
            // with null fall through to the general rules.
            if (v1 == null || v2 == null)
            {
                switch (op)
                {
                    case "+":
                        if (v1 is string || v2 is string)
                            break; // Na null dodaj string je legalno

                        // Null operand * ... nema smisla!
                        return null;

                    case "-":
                    case "*":
                    case "/":
                    case "%":
                    case "&":
                    case "|":
                    case "^":
                        // Null operand * ... nema smisla!
                        return null;

                    // For example, null < 5 is true, 5 > null is true, and null < null is false.
                    case "<":
                        return v2 != null;

                    // For example, null <= 5 is true and 5 <= null is false.
                    case "<=":
                        return v1 == null;

                    case ">=":
                        return v2 == null;

                    case ">":
                        return v1 != null;
                }
            }

            // Logical and equality operators come before the type-based arithmetic, so they work
            // on any operand types.
            switch (op)
            {
                // CalculateAsync handles && and || itself, so these two cases are reached only
                // when Calculate is called directly. In that case both values are already
                // evaluated.
                case "&&":
                    return Convert.ToBoolean(v1) && Convert.ToBoolean(v2);

                case "||":
                    return Convert.ToBoolean(v1) || Convert.ToBoolean(v2);

                // Equality never throws for unusual types, because SafeEquals falls back to
                // object.Equals.
                case "==":
                    return SafeEquals(v1, v2);

                case "!=":
                    return !SafeEquals(v1, v2);

                // Both operands are non-null here, so Compare decides, including its type
                // promotion.
                case "<":
                    return Compare(v1, v2) < 0;

                case "<=":
                    return Compare(v1, v2) <= 0;

                case ">=":
                    return Compare(v1, v2) >= 0;

                case ">":
                    return Compare(v1, v2) > 0;

                // Bitwise operators pick long, then int, then bool. Any other operand types fall
                // through and end with the unknown-operator error.
                case "&":
                    // For example, 6 & 3 gives int 2, 5L | 2 gives long 7, and true ^ true gives
                    // false.
                    if (v1 is long || v2 is long)
                        return Convert.ToInt64(v1) & Convert.ToInt64(v2);
                    if (v1 is int || v2 is int)
                        return Convert.ToInt32(v1) & Convert.ToInt32(v2);
                    if (v1 is bool || v2 is bool)
                        return Convert.ToBoolean(v1) & Convert.ToBoolean(v2);
                    break;

                case "|":
                    if (v1 is long || v2 is long)
                        return Convert.ToInt64(v1) | Convert.ToInt64(v2);
                    if (v1 is int || v2 is int)
                        return Convert.ToInt32(v1) | Convert.ToInt32(v2);
                    if (v1 is bool || v2 is bool)
                        return Convert.ToBoolean(v1) | Convert.ToBoolean(v2);
                    break;

                case "^":
                    if (v1 is long || v2 is long)
                        return Convert.ToInt64(v1) ^ Convert.ToInt64(v2);
                    if (v1 is int || v2 is int)
                        return Convert.ToInt32(v1) ^ Convert.ToInt32(v2);
                    if (v1 is bool || v2 is bool)
                        return Convert.ToBoolean(v1) ^ Convert.ToBoolean(v2);
                    break;
            }

            // For a DateTime with any other right operand type, control continues to the string
            // and numeric checks below.
            if (v1 is DateTime)
            {
                DateTime dt1 = (DateTime)v1;
                if (v2 is DateTime)
                {
                    DateTime dt2 = (DateTime)v2;
                    switch (op)
                    {
                        case "-":
                            // Subtracting two DateTimes gives the TimeSpan between them. For
                            // example, 2 January minus 1 January is one day.
                            return dt1 - dt2;
                        default:
                            throw BuildUnknownOperatorException(v1, op, v2);
                    }
                }
                if (v2 is TimeSpan)
                {
                    TimeSpan ts2 = (TimeSpan)v2;
                    switch (op)
                    {
                        case "+":
                            return dt1 + ts2;
                        case "-":
                            return dt1 - ts2;
                        case "/": // Concurency calculation
                            // A DateTime divided by a TimeSpan gives how many such spans fit in
                            // the ticks since year 1, as a double.
                            return (double)dt1.Ticks / (double)ts2.Ticks;
                        default:
                            throw BuildUnknownOperatorException(v1, op, v2);
                    }
                }
            }
            // A TimeSpan can be combined with another TimeSpan, or scaled by a double.
            if (v1 is TimeSpan)
            {
                TimeSpan ts1 = (TimeSpan)v1;
                if (v2 is TimeSpan)
                {
                    TimeSpan ts2 = (TimeSpan)v2;
                    switch (op)
                    {
                        case "+":
                            return ts1 + ts2;
                        case "-":
                            return ts1 - ts2;
                        case "/": // Concurency calculation
                            // The ratio is computed from total seconds. For example, 90 minutes /
                            // 30 minutes gives 3.0.
                            return ts1.TotalSeconds / ts2.TotalSeconds;
                        default:
                            throw BuildUnknownOperatorException(v1, op, v2);
                    }
                }
                // A TimeSpan can be scaled only by a double. Multiplying by an int or a decimal
                // falls through and throws.
                if (v2 is double)
                {
                    double d2 = (double)v2;
                    switch (op)
                    {
                        case "*":
                            // Ticks times the factor, truncated to whole ticks. For example, 1
                            // hour * 1.5 gives 90 minutes.
                            return TimeSpan.FromTicks((long)(ts1.Ticks * d2));
                        case "/":
                            return TimeSpan.FromTicks((long)(ts1.Ticks / d2));
                        default:
                            throw BuildUnknownOperatorException(v1, op, v2);
                    }
                }
            }

            // When either side is a string, only + is allowed. It concatenates, with null becoming
            // "".
            if (v1 is string || v2 is string)
            {
                switch (op)
                {
                    case "+":
                        // Convert.ToString uses the current culture, so "x" + 1.5m shows the
                        // decimal separator of that culture.
                        return Convert.ToString(v1) + Convert.ToString(v2);

                    default:
                        throw BuildUnknownOperatorException(v1, op, v2);
                }
            }

            // The operand types are checked in order decimal, double, float, long, int, so the
            // wider type wins. For example, 1 + 2.5m is decimal 3.5, and 7 / 2 is int 3. Integer
            // arithmetic is unchecked, so int overflow wraps around silently.
            if (v1 is decimal || v2 is decimal)
            {
                // For decimal, and likewise for double and float below, only + - * / are handled.
                // A % on these types ends with the unknown-operator error.
                switch (op)
                {
                    case "+":
                        return Convert.ToDecimal(v1) + Convert.ToDecimal(v2);

                    case "-":
                        return Convert.ToDecimal(v1) - Convert.ToDecimal(v2);

                    case "*":
                        return Convert.ToDecimal(v1) * Convert.ToDecimal(v2);

                    case "/":
                        // For example, 10 / 4m gives 2.5, while 10 / 4 in the int branch gives 2.
                        // Decimal division by zero throws DivideByZeroException.
                        return Convert.ToDecimal(v1) / Convert.ToDecimal(v2);

                    default:
                        throw BuildUnknownOperatorException(v1, op, v2);
                }
            }

            if (v1 is double || v2 is double)
            {
                switch (op)
                {
                    case "+":
                        return Convert.ToDouble(v1) + Convert.ToDouble(v2);

                    case "-":
                        return Convert.ToDouble(v1) - Convert.ToDouble(v2);

                    case "*":
                        return Convert.ToDouble(v1) * Convert.ToDouble(v2);

                    case "/":
                        return Convert.ToDouble(v1) / Convert.ToDouble(v2);

                    default:
                        throw BuildUnknownOperatorException(v1, op, v2);
                }
            }

            // Literals never produce float, so this branch is reached only by float values that
            // come from variables or properties.
            if (v1 is float || v2 is float)
            {
                switch (op)
                {
                    case "+":
                        return Convert.ToSingle(v1) + Convert.ToSingle(v2);

                    case "-":
                        return Convert.ToSingle(v1) - Convert.ToSingle(v2);

                    case "*":
                        return Convert.ToSingle(v1) * Convert.ToSingle(v2);

                    case "/":
                        return Convert.ToSingle(v1) / Convert.ToSingle(v2);

                    default:
                        throw BuildUnknownOperatorException(v1, op, v2);
                }
            }

            if (v1 is long || v2 is long)
            {
                switch (op)
                {
                    case "+":
                        return Convert.ToInt64(v1) + Convert.ToInt64(v2);

                    case "-":
                        return Convert.ToInt64(v1) - Convert.ToInt64(v2);

                    case "*":
                        return Convert.ToInt64(v1) * Convert.ToInt64(v2);

                    case "/":
                        // Long division truncates toward zero. For example, 7L / 2 is 3 and 7L % 3
                        // is 1.
                        return Convert.ToInt64(v1) / Convert.ToInt64(v2);

                    case "%":
                        return Convert.ToInt64(v1) % Convert.ToInt64(v2);

                    default:
                        throw BuildUnknownOperatorException(v1, op, v2);
                }
            }

            if (v1 is int || v2 is int)
            {
                switch (op)
                {
                    case "+":
                        // Any value reaching this branch is converted with Convert.ToInt32, so a
                        // numeric string on the other side, such as "2", works here.
                        return Convert.ToInt32(v1) + Convert.ToInt32(v2);

                    case "-":
                        return Convert.ToInt32(v1) - Convert.ToInt32(v2);

                    case "*":
                        return Convert.ToInt32(v1) * Convert.ToInt32(v2);

                    case "/":
                        // Integer / and % by zero throw DivideByZeroException. The double form
                        // gives infinity or NaN instead.
                        return Convert.ToInt32(v1) / Convert.ToInt32(v2);

                    case "%":
                        return Convert.ToInt32(v1) % Convert.ToInt32(v2);

                    default:
                        throw BuildUnknownOperatorException(v1, op, v2);
                }
            }

            // Reached when no rule matches, for example bool + bool or two values of a numeric
            // type not listed above.
            throw BuildUnknownOperatorException(v1, op, v2);
        }

        /// <summary>
        /// Checks run in order: string comparison, then decimal, then the other numbers, then ticks
        /// for TimeSpan and DateTime, and finally object.Equals. For example, true == "True" is
        /// true, because true formats as "True", but true == "true" is false.
        /// </summary>
        public static bool SafeEquals(object v1, object v2)
        {
            // If either side is a string and the other is not null, both are compared as
            // invariant-culture text. For example, 5 == "5" is true and 1.50m == "1.5" is false.
            if ((v1 is string && v2 != null) || (v1 != null && v2 is string))
            {
                // The string branch comes first. For example, 2.0m == "2" compares "2.0" with "2"
                // and is false.
                string v1s = v1 as string ?? Convert.ToString(v1, CultureInfo.InvariantCulture);
                string v2s = v2 as string ?? Convert.ToString(v2, CultureInfo.InvariantCulture);
                return string.Compare(v1s, v2s, StringComparison.Ordinal) == 0;
            }

            // Decimal equality converts the other side, so 2 == 2.0m is true. int, long and
            // double values are compared numerically, so 2 == 2.0d is true.
            if ((v1 is decimal && v2 != null) || (v1 != null && v2 is decimal))
            {
                // The other side is converted too, so a value Convert.ToDecimal cannot take, such
                // as a DateTime, throws InvalidCastException.
                return Convert.ToDecimal(v1).CompareTo(Convert.ToDecimal(v2)) == 0;
            }
            if ((v1 is int || v1 is long || v1 is double) && (v2 is int || v2 is long || v2 is double))
                return Compare(v1, v2) == 0;

            // A TimeSpan or DateTime equals an int or a long when their Ticks match.
            if (v1 is TimeSpan)
            {
                // For example, a TimeSpan of one millisecond equals 10000, because a tick is 100
                // nanoseconds.
                TimeSpan v1I = (TimeSpan)v1;
                if (v2 is int || v2 is long)
                    return v1I.Ticks == Convert.ToInt64(v2);
            }
            if (v2 is TimeSpan)
            {
                TimeSpan v2I = (TimeSpan)v2;
                if (v1 is int || v1 is long)
                    return v2I.Ticks == Convert.ToInt64(v1);
            }
            if (v1 is DateTime)
            {
                DateTime v1I = (DateTime)v1;
                if (v2 is int || v2 is long)
                    return v1I.Ticks == Convert.ToInt64(v2);
            }
            if (v2 is DateTime)
            {
                DateTime v2I = (DateTime)v2;
                if (v1 is int || v1 is long)
                    return v2I.Ticks == Convert.ToInt64(v1);
            }

            // Covers null == null (true), null against any value (false), and mismatched types
            // such as 1 == true (false).
            return object.Equals(v1, v2);
        }

        /// <summary>
        /// This stands for a name that is not a variable. Members are resolved only through the
        /// fixed table below, and any other name throws "Unknown object".
        /// </summary>
        public class StaticObject
        {
            /// <summary>
            /// The identifier exactly as written in the expression, for example "Math" or
            /// "DateTime".
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Member access always passes lookupInMethods as true. With false, only the
            /// property-like names are found.
            /// </summary>
            public Task<object> GetMemberAsync(MobileHost mh, string name, bool lookupInMethods = false)
            {
                return GetMemberAsync(mh, Name, name, lookupInMethods);
            }

            /// <summary>
            /// The object name is matched with exact case. Only "String" also accepts "string". A
            /// recognised object with an unknown member falls out of the switch to the throws at
            /// the end.
            /// </summary>
            private static async Task<object> GetMemberAsync(MobileHost mh, string objectName, string name, bool lookupInMethods = false)
            {
                switch (objectName)
                {
                    case "String":
                    case "string":
                        if (lookupInMethods)
                        {

                            switch (name)
                            {
                                case "Format":
                                    return new Method((object[] parameters) =>
                                    {
                                        if (parameters == null || parameters.Length < 1)
                                            throw new InvalidOperationException("Parameters missing");

                                        string format = parameters[0] as string;
                                        if (format == null)
                                            throw new InvalidOperationException("Wrong format");
                                        // The first argument is the format, and the rest fill the
                                        // placeholders. For example, String.Format("{0}-{1}", 1,
                                        // 2) gives "1-2". A placeholder with no matching argument
                                        // throws FormatException.
                                        return string.Format(format, parameters.Skip(1).ToArray());
                                    });

                                case "JoinKeyParts":
                                    return new Method((object[] parameters) =>
                                    {
                                        if (parameters == null || parameters.Length < 1)
                                            throw new InvalidOperationException("Parameters missing");
                                        // Every key part must be non-null, because ToString is
                                        // called on each part.
                                        return DataItemKey.JoinKeyParts(parameters.Select((s) => s.ToString()).ToArray());
                                    });

                                case "Substring":
                                    return new Method((object[] parameters) =>
                                    {
                                        // Returns null if string is null (Like in Liquid template engine)
                                        if (parameters == null || parameters.Length < 2)
                                            throw new InvalidOperationException("Parameters missing");

                                        string s = parameters[0] as string;
                                        if (s == null)
                                            return null;
                                        int start = Convert.ToInt32(parameters[1]);
                                        // Unlike the instance Substring, this helper returns ""
                                        // for a start at or past the end. The third argument is a
                                        // length, capped so that the substring stays within the
                                        // string.
                                        if (start >= s.Length)
                                            return string.Empty;
                                        if (parameters.Length >= 3)
                                        {
                                            // For example, String.Substring("hello", 1, 10) caps
                                            // the length to 5 - 1 = 4 and returns "ello".
                                            int end = Math.Min(Convert.ToInt32(parameters[2]), s.Length - start);
                                            return s.Substring(start, end);
                                        }
                                        return s.Substring(start);
                                    });

                                case "IsNullOrEmpty":
                                    return new Method((object[] parameters) =>
                                    {
                                        if (parameters == null || parameters.Length < 1)
                                            throw new InvalidOperationException("Parameters missing");
                                        string s = parameters[0] as string;
                                        // A non-string argument becomes null here, so
                                        // String.IsNullOrEmpty(5) is true.
                                        return string.IsNullOrEmpty(s);
                                    });

                                case "Translate":
                                    return new Method((object[] parameters) =>
                                    {
                                        if (parameters == null || parameters.Length < 1)
                                            throw new InvalidOperationException("Parameters missing");
                                        string s = parameters[0] as string;
                                        // The text is translated through the host's Translator, so
                                        // this needs a host in the context.
                                        return mh.Translator[s];
                                    });
                            }
                        }
                        // A known object with an unknown member leaves the switch here, and the
                        // method then throws the unknown-member error.
                        break;

                    case "Guid":
                        // Empty is a property and needs no method lookup, while NewGuid is a
                        // method.
                        if (name == "Empty")
                            return Guid.Empty;
                        if (lookupInMethods && name == "NewGuid")
                            return new Method((object[] parameters) =>
                            {
                                return Guid.NewGuid();
                            });
                        break;

                    case "DateTime":
                        switch (name)
                        {
                            case "Now":
                                // Now, UtcNow, Today and UtcToday are read at every evaluation,
                                // not when the tree is compiled.
                                return DateTime.Now;

                            case "UtcNow":
                                return DateTime.UtcNow;

                            case "Today":
                                // Today and Now use local time, while UtcToday and UtcNow use UTC.
                                return DateTime.Now.Date;

                            case "UtcToday":
                                return DateTime.UtcNow.Date;

                            default:
                                if (lookupInMethods)
                                {
                                    switch (name)
                                    {
                                        case "AddYears":
                                            return new Method((object[] parameters) =>
                                            {
                                                if (parameters == null || parameters.Length < 2)
                                                    throw new InvalidOperationException("Parameters missing");
                                                // Unlike the instance Add methods, these helpers
                                                // convert the amount to int, which rounds to the
                                                // nearest even integer. For example,
                                                // DateTime.AddDays(d, 1.5) adds 2 days, and 2.5 also
                                                // adds 2 days.
                                                DateTime dt = Convert.ToDateTime(parameters[0]);
                                                int years = Convert.ToInt32(parameters[1]);
                                                return dt.AddYears(years);
                                            });

                                        case "AddMonths":
                                            return new Method((object[] parameters) =>
                                            {
                                                if (parameters == null || parameters.Length < 2)
                                                    throw new InvalidOperationException("Parameters missing");
                                                DateTime dt = Convert.ToDateTime(parameters[0]);
                                                int months = Convert.ToInt32(parameters[1]);
                                                return dt.AddMonths(months);
                                            });

                                        case "AddDays":
                                            return new Method((object[] parameters) =>
                                            {
                                                if (parameters == null || parameters.Length < 2)
                                                    throw new InvalidOperationException("Parameters missing");
                                                DateTime dt = Convert.ToDateTime(parameters[0]);
                                                int days = Convert.ToInt32(parameters[1]);
                                                return dt.AddDays(days);
                                            });
                                        case "AddHours":
                                            return new Method((object[] parameters) =>
                                            {
                                                if (parameters == null || parameters.Length < 2)
                                                    throw new InvalidOperationException("Parameters missing");
                                                DateTime dt = Convert.ToDateTime(parameters[0]);
                                                int hours = Convert.ToInt32(parameters[1]);
                                                return dt.AddHours(hours);
                                            });
                                        case "AddMinutes":
                                            return new Method((object[] parameters) =>
                                            {
                                                if (parameters == null || parameters.Length < 2)
                                                    throw new InvalidOperationException("Parameters missing");
                                                DateTime dt = Convert.ToDateTime(parameters[0]);
                                                int mins = Convert.ToInt32(parameters[1]);
                                                return dt.AddMinutes(mins);
                                            });
                                        case "AddSeconds":
                                            return new Method((object[] parameters) =>
                                            {
                                                if (parameters == null || parameters.Length < 2)
                                                    throw new InvalidOperationException("Parameters missing");
                                                DateTime dt = Convert.ToDateTime(parameters[0]);
                                                int secs = Convert.ToInt32(parameters[1]);
                                                return dt.AddSeconds(secs);
                                            });
                                        case "AddMilliseconds":
                                            return new Method((object[] parameters) =>
                                            {
                                                if (parameters == null || parameters.Length < 2)
                                                    throw new InvalidOperationException("Parameters missing");
                                                DateTime dt = Convert.ToDateTime(parameters[0]);
                                                int msecs = Convert.ToInt32(parameters[1]);
                                                return dt.AddMilliseconds(msecs);
                                            });
                                        case "FromTicks":
                                            return new Method((object[] parameters) =>
                                            {
                                                if (parameters == null || parameters.Length < 1)
                                                    throw new InvalidOperationException("Parameters missing");
                                                // The tick count is converted to long, and the
                                                // result has an unspecified Kind.
                                                return new DateTime(Convert.ToInt64(parameters[0]));
                                            });
                                        case "Parse":
                                            return new Method((object[] parameters) =>
                                            {
                                                if (parameters == null || parameters.Length < 1)
                                                    throw new InvalidOperationException("Parameters missing");
                                                // Parsed with the invariant culture, so "2024-03-01"
                                                // style text works under any current culture.
                                                return DateTime.Parse(Convert.ToString(parameters[0]), CultureInfo.InvariantCulture);
                                            });
                                        case "Create":
                                            return new Method((object[] parameters) =>
                                            {
                                                if (parameters == null || parameters.Length < 1)
                                                    throw new InvalidOperationException("Parameters missing");
                                                // Only 1, 2, 3, 6 or 7 arguments are accepted.
                                                // Missing parts default to month 1 and day 1, and
                                                // with 4 or 5 arguments the default case throws.
                                                switch (parameters.Length)
                                                {
                                                    case 1: // Year
                                                        return new DateTime(Convert.ToInt32(parameters[0]), 1, 1);
                                                    case 2: // Year, Month
                                                        return new DateTime(Convert.ToInt32(parameters[0]), Convert.ToInt32(parameters[1]), 1);
                                                    case 3: // Year, Month, Day
                                                        return new DateTime(Convert.ToInt32(parameters[0]), Convert.ToInt32(parameters[1]), Convert.ToInt32(parameters[2]));
                                                    case 6: // Year, Month, Day, H, m, s
                                                        // The times carry no time zone, so Kind is
                                                        // Unspecified rather than Local or Utc.
                                                        return new DateTime(Convert.ToInt32(parameters[0]), Convert.ToInt32(parameters[1]), Convert.ToInt32(parameters[2]), Convert.ToInt32(parameters[3]), Convert.ToInt32(parameters[4]), Convert.ToInt32(parameters[5]), DateTimeKind.Unspecified);
                                                    case 7: // Year, Month, Day, H, m, s, ms
                                                        return new DateTime(Convert.ToInt32(parameters[0]), Convert.ToInt32(parameters[1]), Convert.ToInt32(parameters[2]), Convert.ToInt32(parameters[3]), Convert.ToInt32(parameters[4]), Convert.ToInt32(parameters[5]), Convert.ToInt32(parameters[6]), DateTimeKind.Unspecified);
                                                    default:
                                                        throw new InvalidOperationException(string.Format("Wrong parameters count = {0} (valid: 1, 2, 3, 6)", parameters.Length));
                                                }
                                            });
                                        case "CreateFromTicks":
                                            return new Method((object[] parameters) =>
                                            {
                                                if (parameters == null || parameters.Length != 1)
                                                    throw new InvalidOperationException("Parameters missing");
                                                long ticks = Convert.ToInt64(parameters[0]);
                                                return new DateTime(ticks);
                                            });
                                        case "CreateFromWeek":
                                            return new Method((object[] parameters) =>
                                            {
                                                if (parameters == null || parameters.Length < 1)
                                                    throw new InvalidOperationException("Parameters missing");
                                                switch (parameters.Length)
                                                {
                                                    case 2: // Year, Week
                                                        // Gives the Monday that starts the given week of the
                                                        // year, counting weeks from the first Thursday.
                                                        int year = Convert.ToInt32(parameters[0]);
                                                        int week = Convert.ToInt32(parameters[1]);
                                                        DateTime jan1 = new DateTime(year, 1, 1);
                                                        // This is the offset from 1 January to the Thursday
                                                        // of its week. It can be negative, for example -2
                                                        // when 1 January is a Saturday.
                                                        int daysOffset = DayOfWeek.Thursday - jan1.DayOfWeek;

                                                        // Use first Thursday in January to get first week of the year as
                                                        // it will never be in Week 52/53
                                                        DateTime firstThursday = jan1.AddDays(daysOffset);
                                                        // The week number comes from the current culture's
                                                        // calendar, counting weeks that start on Monday
                                                        // where the first week must have at least four days.
                                                        var cal = System.Globalization.CultureInfo.CurrentCulture.Calendar;
                                                        int firstWeek = cal.GetWeekOfYear(firstThursday, System.Globalization.CalendarWeekRule.FirstFourDayWeek, System.DayOfWeek.Monday);
                                                        // For example, in 2015, 1 January is a Thursday, so
                                                        // the offset is 0 and firstWeek is 1. Week 1 then
                                                        // becomes 0, and 1 January + 0 − 3 days gives Monday
                                                        // 29 December 2014. Week 2 gives 5 January.
                                                        int weekNum = week;
                                                        // As we're adding days to a date in Week 1,
                                                        // we need to subtract 1 in order to get the right date for week #1
                                                        if (firstWeek == 1)
                                                        {
                                                            weekNum -= 1;
                                                        }

                                                        // Return the start of the week (3 days prior to Thursday, Monday)
                                                        return firstThursday.AddDays(weekNum * 7).AddDays(-3);
                                                    default:
                                                        throw new InvalidOperationException(string.Format("Wrong parameters count = {0} (valid: 2)", parameters.Length));
                                                }
                                            });
                                    }
                                }
                                break;
                        }
                        break;

                    case "TimeSpan":
                        if (lookupInMethods)
                        {
                            switch (name)
                            {
                                // These factory methods each take one number. Only FromTicks
                                // converts it to long, and the others use a double, so
                                // FromHours(1.5) is 90 minutes.
                                case "FromTicks":
                                    return new Method((object[] parameters) =>
                                    {
                                        if (parameters == null || parameters.Length < 1)
                                            throw new InvalidOperationException("Parameters missing");
                                        return TimeSpan.FromTicks(Convert.ToInt64(parameters[0]));
                                    });

                                case "FromMilliseconds":
                                    return new Method((object[] parameters) =>
                                    {
                                        if (parameters == null || parameters.Length < 1)
                                            throw new InvalidOperationException("Parameters missing");
                                        return TimeSpan.FromMilliseconds(Convert.ToDouble(parameters[0]));
                                    });

                                case "FromSeconds":
                                    return new Method((object[] parameters) =>
                                    {
                                        if (parameters == null || parameters.Length < 1)
                                            throw new InvalidOperationException("Parameters missing");
                                        return TimeSpan.FromSeconds(Convert.ToDouble(parameters[0]));
                                    });

                                case "FromMinutes":
                                    return new Method((object[] parameters) =>
                                    {
                                        if (parameters == null || parameters.Length < 1)
                                            throw new InvalidOperationException("Parameters missing");
                                        return TimeSpan.FromMinutes(Convert.ToDouble(parameters[0]));
                                    });

                                case "FromHours":
                                    return new Method((object[] parameters) =>
                                    {
                                        if (parameters == null || parameters.Length < 1)
                                            throw new InvalidOperationException("Parameters missing");
                                        return TimeSpan.FromHours(Convert.ToDouble(parameters[0]));
                                    });

                                case "FromDays":
                                    return new Method((object[] parameters) =>
                                    {
                                        if (parameters == null || parameters.Length < 1)
                                            throw new InvalidOperationException("Parameters missing");
                                        return TimeSpan.FromDays(Convert.ToDouble(parameters[0]));
                                    });

                                case "Parse":
                                    return new Method((object[] parameters) =>
                                    {
                                        if (parameters == null || parameters.Length < 1)
                                            throw new InvalidOperationException("Parameters missing");
                                        // Invariant culture, so "01:30:00" gives 90 minutes.
                                        return TimeSpan.Parse(Convert.ToString(parameters[0]), CultureInfo.InvariantCulture);
                                    });
                            }
                        }
                        break;

                    // Name, ExternalName, FullName and IsDemo are read as properties, and HasRole
                    // is a method.
                    case "CurrentUser":
                        switch (name)
                        {
                            case "Name":
                                // Each user property fetches the current user again. A null user
                                // makes the property access throw.
                                MobileUser user = await mh.GetCurrentUserAsync().ConfigureAwait(false);
                                return user.Name;

                            case "ExternalName":
                                user = await mh.GetCurrentUserAsync().ConfigureAwait(false);
                                return user.ExternalName;
                                
                            case "FullName":
                                user = await mh.GetCurrentUserAsync().ConfigureAwait(false);
                                return user.FullName;

                            case "IsDemo":
                                user = await mh.GetCurrentUserAsync().ConfigureAwait(false);
                                return user.IsDemo;

                            default:
                                if (lookupInMethods)
                                {
                                    switch (name)
                                    {
                                        case "HasRole":
                                            return new Method((parameters) =>
                                            {
                                                if (parameters == null || parameters.Length < 1)
                                                    throw new InvalidOperationException("Parameter missing");
                                                // The role name is required, and the second
                                                // argument, the category, is optional.
                                                string roleName = parameters[0]?.ToString();
                                                if (roleName == null)
                                                    throw new InvalidOperationException("Missing CurrentUser.HasRole roleName");
                                                string categName = null;
                                                if (parameters.Length >= 2)
                                                    categName = parameters[1]?.ToString();
                                                // HasRole reads mh.CurrentUser directly, while the
                                                // properties above fetch the user with
                                                // GetCurrentUserAsync.
                                                return mh.CurrentUser.HasRole(roleName, categName);
                                            });
                                    }
                                }
                                break;
                        }
                        break;
                    // Both helpers use the static Regex methods with default options, so matching
                    // is case-sensitive. An invalid pattern throws ArgumentException.
                    case "Regex":
                        if (lookupInMethods)
                        {
                            switch (name)
                            {
                                case "IsMatch":
                                    return new Method((parameters) =>
                                    {
                                        if (parameters == null || parameters.Length < 2)
                                            throw new InvalidOperationException("Parameters missing");
                                        string input;
                                        // TryGetString turns null into "", so a null input or
                                        // pattern is accepted as empty. Only non-string values are
                                        // rejected.
                                        if (!TryGetString(parameters[0], out input)) 
                                            throw new InvalidOperationException("Missing Regex.IsMatch input");
                                        string pattern;
                                        if (!TryGetString(parameters[1],out pattern))
                                            throw new InvalidOperationException("Missing Regex.IsMatch pattern");
                                        return Regex.IsMatch(input, pattern);
                                    });
                                case "Match":
                                    return new Method((parameters) =>
                                    {
                                        if (parameters == null || parameters.Length < 2)
                                            throw new InvalidOperationException("Parameters missing");
                                        string input;
                                        if (!TryGetString(parameters[0], out input))
                                            throw new InvalidOperationException("Missing Regex.Match input");
                                        string pattern;
                                        if (!TryGetString(parameters[1],out pattern))
                                            throw new InvalidOperationException("Missing Regex.Match pattern");
                                        // The returned Match is handled by the Match branch of
                                        // member access, so .Success, .Value, .Index and .Length
                                        // work on it.
                                        return Regex.Match(input, pattern);
                                    });
                            }
                        }
                        break;

                    // Thin wrappers over the Password helpers, with each argument checked to be a
                    // string first.
                    case "Password":
                        if (lookupInMethods)
                        {
                            switch (name)
                            {
                                case "ComputeHash":
                                    return new Method((object[] parameters) =>
                                    {
                                        if (parameters == null || parameters.Length != 1)
                                            throw new InvalidOperationException("Parameters missing");
                                        string password = parameters[0] as string;
                                        if (password == null)
                                            throw new InvalidOperationException("Missing Password.ComputeHash password");
                                        // Exactly one string argument is required.
                                        return Password.ComputeHash(password);
                                    });
                                case "VerifyHash":
                                    return new Method((object[] parameters) =>
                                    {
                                        if (parameters == null || parameters.Length != 2)
                                            throw new InvalidOperationException("Parameters missing");
                                        string password = parameters[0] as string;
                                        if (password == null)
                                            throw new InvalidOperationException("Missing Password.VerifyHash password");
                                        string hash = parameters[1] as string;
                                        if (hash == null)
                                            throw new InvalidOperationException("Missing Password.VerifyHash passwordHash");

                                        // Exactly two strings are required: the plain password and
                                        // the stored hash.
                                        return Password.VerifyHash(password, hash);
                                    });
                                case "GeneratePassword":
                                    return new Method((object[] parameters) =>
                                    {
                                        // The generated password always has length 7.
                                        return Password.GeneratePassword(7);
                                    });
                            }
                        }
                        break;

                    case "Math":
                        if (lookupInMethods)
                        {
                            switch (name)
                            {
                                case "Min":
                                    return new Method((object[] ps) =>
                                    {
                                        if (ps == null || ps.Length != 2)
                                            throw new InvalidOperationException("Parameters missing");
                                        // Min and Max return the original argument, not the
                                        // promoted value. For example, Min(1, 2.5m) returns int 1.
                                        // On a tie, Min and Max both return the first argument.
                                        return Expression.Compare(ps[0], ps[1]) > 0 ? ps[1] : ps[0];
                                    });
                                case "Max":
                                    return new Method((object[] ps) =>
                                    {
                                        if (ps == null || ps.Length != 2)
                                            throw new InvalidOperationException("Parameters missing");
                                        return Expression.Compare(ps[0], ps[1]) < 0 ? ps[1] : ps[0];
                                    });
                                case "Round":
                                    return new Method((object[] ps) =>
                                    {
                                        if (ps == null || (ps.Length != 1 && ps.Length != 2))
                                            throw new InvalidOperationException("Parameters missing");
                                        // The optional second argument gives the number of digits
                                        // to keep. For example, Math.Round(2.345m, 2) gives 2.34,
                                        // Math.Round(2.5) gives 2 and Math.Round(3.5) gives 4.
                                        int precision = ps.Length == 2 ? Convert.ToInt32(ps[1]) : 0;
                                        if (ps[0] is decimal)
                                        {
                                            decimal v = (decimal)ps[0];
                                            // Decimal input stays decimal. Everything else is
                                            // rounded as a double, and both use banker's rounding
                                            // (ToEven) by default.
                                            return Math.Round(v, precision);
                                        }
                                        return Math.Round(Convert.ToDouble(ps[0]), precision);
                                    });
                                case "Ceiling":
                                    return new Method((object[] ps) =>
                                    {
                                        if (ps == null || ps.Length != 1)
                                            throw new InvalidOperationException("Parameters missing");
                                        if (ps[0] is decimal)
                                        {
                                            decimal v = (decimal)ps[0];
                                            return Math.Ceiling(v);
                                        }
                                        // A non-decimal input always gives a double, so
                                        // Math.Ceiling(3) returns 3.0 as a double.
                                        return Math.Ceiling(Convert.ToDouble(ps[0]));
                                    });
                                case "Floor":
                                    return new Method((object[] ps) =>
                                    {
                                        if (ps == null || ps.Length != 1)
                                            throw new InvalidOperationException("Parameters missing");
                                        if (ps[0] is decimal)
                                        {
                                            decimal v = (decimal)ps[0];
                                            return Math.Floor(v);
                                        }
                                        return Math.Floor(Convert.ToDouble(ps[0]));
                                    });
                                case "Pow":
                                    return new Method((object[] ps) =>
                                    {
                                        if (ps == null || ps.Length != 2)
                                            throw new InvalidOperationException("Parameters missing");
                                        // Both arguments are converted to double, so the result is
                                        // always a double. For example, Math.Pow(2, 3) gives 8.0.
                                        return Math.Pow(Convert.ToDouble(ps[0]), Convert.ToDouble(ps[1]));
                                    });
                            }
                        }
                        break;
                    case "Uri":
                        if (lookupInMethods && name == "EscapeDataString")
                        {
                            return new Method((ps) =>
                            {
                                if (ps == null || ps.Length != 1)
                                    throw new InvalidOperationException("Parameters missing");
                                // The argument is cast, so a non-string value throws
                                // InvalidCastException and a null throws from
                                // Uri.EscapeDataString.
                                return Uri.EscapeDataString((string)ps[0]);
                            });
                        }
                        break;
                    // Only Validator.Create is known, and it takes the type name as a string.
                    case "Validator":
                        if (lookupInMethods && name == "Create")
                        {
                            return new Method((ps) =>
                            {
                                if (ps == null || ps.Length != 1)
                                    throw new InvalidOperationException("Parameters missing");
                                // The validator type name must match a ValidatorType member
                                // exactly, with letter case included. Otherwise Enum.Parse throws.
                                return new Validator((ValidatorType)Enum.Parse(typeof(ValidatorType), (string)ps[0]));
                            });
                        }
                        break;

                    case "X509Certificate":
                        if (lookupInMethods && name == "Create")
                        {
                            return new Method((ps) =>
                            {
                                if (ps == null || ps.Length == 0 )
                                    throw new InvalidOperationException("Parameters missing");
                                // The first argument must already be a byte[], and the optional
                                // second one a string password.
                                byte [] data = (byte[])ps[0];
                                string pw = ps.Length >= 2 ? (string)ps[1] : null;
                                if(pw==null)
                                    return new X509Certificate2(data);
                                return new X509Certificate2(data, pw);
                            });
                        }
                        break;

                    // Location.Create takes a latitude and a longitude, each converted to double.
                    // Altitude and Accuracy are left at their defaults.
                    case "Location":
                        if (lookupInMethods && name == "Create")
                        {
                            return new Method(ps =>
                            {
                                if (ps == null || ps.Length != 2)
                                    throw new InvalidOperationException("Parameters missing");
                                return new Location
                                {
                                    Latitude = Convert.ToDouble(ps[0]),
                                    Longitude = Convert.ToDouble(ps[1]),
                                };
                            });
                        }
                        break;

                    // Any identifier outside the table lands here. For example, a misspelled
                    // variable used as typo.x throws "Unknown object: typo".
                    default:
                        await Task.CompletedTask.ConfigureAwait(false);
                        throw new Exception("Unknown object: " + objectName);
                }

                // The message depends on whether methods were searched, so member access reports
                // "Unknown property or method".
                if (lookupInMethods)
                    throw new Exception("Unknown property or method: " + objectName + "." + name);
                throw new Exception("Unknown property: " + objectName + "." + name);
            }

            /// <summary>
            /// Null counts as the empty string. Any other value that is not a string fails.
            /// </summary>
            internal static bool TryGetString(object o, out string s) {
                s = o as string;
                if (o == null)
                    s = "";
                return s != null;
            }
        }
        /// <summary>
        /// Public, so callers can recognise the plain [ null failure by its message.
        /// </summary>
        public const string ExceptionIndexerNullObject = "Object is null at []";

        /// <summary>
        /// Gives the stored Content text, or null when Content is not a simple property.
        /// </summary>
        public string GetSimpleContent()
        {
            return GetSimpleProperty("Content")?.SerializedValue;
        }

        /// <summary>
        /// Shows the expression text itself as the header. With includeType, the activity name is
        /// put in parentheses in front of it.
        /// </summary>
        public override string GetHeaderText(Runtime.MobileHost mh, bool includeType)
        {
            string dataSource = GetSimpleContent();
            if (dataSource == null)
                return null;

            if (!includeType)
                return dataSource;

            return "(" + GetActivityName(mh) + ") " + dataSource;
        }

        public static void Validate(string content)
        {
            // Leading and trailing whitespace is removed so that the length check only catches
            // text the parser left unread inside the expression.
            content = content.Trim();

            // Syntax errors throw from here. A valid text is also cached for later execution.
            ExtendedResult r = ParseContentExtended(content);


            // For example, if the parser stops after the first character of a three-character
            // text, this throws "Parsed only 1 characters".
            if (r.ParsedContentLength != content.Length)
                throw new Exception(string.Format("Parsed only {0} characters", r.ParsedContentLength));
        }

        public static string EscapeIdentifier(string name)
        {
            // Russian and other alpha-numeric characters are allowed according to Unicode guidelines
            if (string.IsNullOrEmpty(name) || Regex.IsMatch(name, RegexIdPattern))
                return name;
            // Each escape below is one that ParseText decodes, so quoting and then parsing gives
            // back the name. For example, "a`b" becomes "`a\`b`", which ParseText decodes back to
            // a`b.
            StringBuilder sb = new StringBuilder(name);
            // The backslash is escaped first, so backslashes added by the later replacements are
            // not doubled.
            sb.Replace(@"\", @"\\");
            sb.Replace("\t", @"\t");
            sb.Replace("\r", @"\r");
            sb.Replace("\n", @"\n");
            sb.Replace("`", @"\`");
            // The backquotes make the name a quoted identifier. VisitTerminal looks it up as a
            // variable, and otherwise as a built-in object.
            sb.Insert(0, '`');
            sb.Append('`');
            return sb.ToString();
        }

        /// <summary>
        /// The escapes are decoded in one pass from left to right, so input such as \\n is decoded
        /// as a backslash followed by n, not as a newline. The text must start and end with the
        /// same quote character.
        /// </summary>
        public static string ParseText(string t)
        {
            // An empty string throws IndexOutOfRangeException here, before any quote check.
            char quote = t[0];
            if (quote == '\'' || quote == '"' || quote == '`')
            {
                // A single quote character alone passes this check, and the loop below then
                // returns an empty string.
                if (!t.EndsWith(string.Format("{0}", quote)))
                    throw new InvalidOperationException("String not terminated");

                StringBuilder sb = new StringBuilder(t.Length);
                // Remove start and end quotes
                for (int i = 1; i < t.Length - 1; i++)
                {
                    char c = t[i];
                    // A backslash just before the closing quote has nothing to escape and is kept
                    // as written. For example, 'a\' gives a followed by a backslash.
                    if (c == '\\' && i + 1 < t.Length - 1)
                    {
                        char n = t[++i];
                        if (n == 't')
                            c = '\t';
                        else if (n == 'r')
                            c = '\r';
                        else if (n == 'n')
                            c = '\n';
                        else if (n == quote || n == '\\')
                            c = n;
                        else
                        {
                            // An unknown escape keeps its backslash, so '\d+' stays \d+ and
                            // regular expression patterns pass through intact.
                            sb.Append('\\');
                            c = n;
                        }
                    }
                    sb.Append(c);
                }

                return sb.ToString();
            }
            // Text that does not start with one of the three quote characters is rejected.
            throw new InvalidOperationException("Parse text error: " + t);
        }
    }
}
