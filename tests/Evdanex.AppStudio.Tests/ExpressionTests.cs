/*
 * Checks the expression language and the JSON workflows built on it.
 * Expression.ExecuteContentAsync evaluates a text against an optional dictionary of variables, and
 * StringInterpolation fills the {…} sections of a text. MobileHost.ExecuteWorkflowAsync runs a
 * JSON tree of activities whose conditions and contents are expressions in that language. Records
 * come from CreateRecord and are passed in as the variable di, so a bracket access without a start
 * reads that record. Each test builds its own host and variables and does not depend on another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    public class ExpressionTests
    {
        private static Task<object> EvalAsync(string content, Dictionary<string, object> variables = null)
        {
            // The variables may be null, which the default argument gives for tests that need
            // none.
            return Expression.ExecuteContentAsync(content, variables);
        }

        /// <summary>
        /// A record of an object Task with Title (text) and Count (integer), not stored anywhere.
        /// </summary>
        private static DataItem CreateRecord()
        {
            var mo = new MobileObject
            {
                Name = "Task",
                Properties =
                {
                    new MobileObjectProperty { Name = "Id", Type = MobileObjectType.Integer, IsPrimaryKey = true },
                    new MobileObjectProperty { Name = "Title", Type = MobileObjectType.Text },
                    new MobileObjectProperty { Name = "Count", Type = MobileObjectType.Integer },
                },
            };
            // A record built straight from the object, with no service or host behind it.
            return new DataItem { MobileObject = mo };
        }

        [Fact]
        public async Task ArithmeticFollowsPrecedenceAndTypes()
        {
            Assert.Equal(7, await EvalAsync("1 + 2 * 3"));
            Assert.Equal(9, await EvalAsync("(1 + 2) * 3"));
            // Left to right within a level; unary minus binds tighter than *.
            Assert.Equal(5, await EvalAsync("10 - 3 - 2"));
            // Read as (-2) * 2, giving -4.
            Assert.Equal(-4, await EvalAsync("-2 * 2"));
            // A fraction is decimal, a suffix picks the type, a long literal stays long, a cast
            // truncates.
            Assert.Equal(3.5m, await EvalAsync("1.5 + 2"));
            // The d suffix makes the division a double one, so 5 / 2 gives 2.5, not the integer
            // result 2.
            Assert.Equal(2.5d, await EvalAsync("5d / 2"));
            // 3000000000 is above int.MaxValue, 2147483647, so the literal is a long.
            Assert.Equal(3000000000L, await EvalAsync("3000000000"));
            // The cast drops the fraction, so 2.9 becomes 2, not 3.
            Assert.Equal(2, await EvalAsync("(int)2.9"));
        }

        [Fact]
        public async Task StringsConcatenateInEitherQuote()
        {
            // Evaluated left to right: 'a' + "b" gives "ab", then the number is appended as text.
            Assert.Equal("ab1", await EvalAsync("'a' + \"b\" + 1"));
            Assert.Equal("it's", await EvalAsync("'it\\'s'"));
            // Joined with text, null adds nothing.
            Assert.Equal("x", await EvalAsync("null + 'x'"));
            // A back-quoted name is a variable whose name is no identifier.
            Assert.Equal("v!", await EvalAsync("`my var` + '!'", new Dictionary<string, object> { ["my var"] = "v" }));
        }

        [Fact]
        public async Task AnEscapedBackslashBeforeNStaysABackslash()
        {
            // The converted literal has to keep the backslashes before n and t as backslashes, not
            // turn them into a new line or a tab.
            Assert.Equal(@"C:\new\table", await EvalAsync(MobileAction.StringToExpression(@"C:\new\table")));
        }

        [Fact]
        public async Task ComparisonLogicAndNullCoalescing()
        {
            Assert.Equal(true, await EvalAsync("2 > 1 && 'x' == 'x'"));
            Assert.Equal(false, await EvalAsync("!(1 <= 2) || 1 != 1"));
            // The integer 3 and the decimal 3.0 compare as numbers, so >= holds.
            Assert.Equal("yes", await EvalAsync("3 >= 3.0 ? 'yes' : 'no'"));
            // An unknown name and null fall through ??; a value, even 0, stops it.
            Assert.Equal("default", await EvalAsync("missing ?? null ?? 'default'"));
            // n holds 0, which is not null, so ?? stops there and 5 is not used.
            Assert.Equal(0, await EvalAsync("n ?? 5", new Dictionary<string, object> { ["n"] = 0 }));
            // ?. and ?[ end the chain at null instead of failing.
            var vars = new Dictionary<string, object> { ["s"] = null };
            Assert.Null(await EvalAsync("s?.Length", vars));
            Assert.Null(await EvalAsync("s?[0]", vars));
        }

        [Fact]
        public async Task EqualNumbersOfOtherTypesAreEqual()
        {
            Assert.Equal(true, await EvalAsync("2 == 2d"));
            // The long 2L and the integer literal 2 compare as equal numbers.
            Assert.Equal(true, await EvalAsync("n == 2", new Dictionary<string, object> { ["n"] = 2L }));
            Assert.Equal(false, await EvalAsync("2 != 2.0d"));
        }

        [Fact]
        public async Task MemberAccessAndMethodCallOnRecordValue()
        {
            var di = CreateRecord();
            await di.SetValueAsync("Title", "hello");
            await di.SetValueAsync("Count", 2);
            var vars = new Dictionary<string, object> { ["di"] = di };

            Assert.Equal("HELLO", await EvalAsync("di['Title'].ToUpper()", vars));
            // Without a start the chain begins at the default record di.
            Assert.Equal("ell20", await EvalAsync("['Title'].Substring(1, 3) + ['Count'] * 10", vars));
            Assert.Equal("Task", await EvalAsync("di.ObjectName", vars));
        }

        [Fact]
        public async Task AScannedContactCardGivesItsWebAddress()
        {
            var vars = new Dictionary<string, object> { ["b"] = new Runtime.Model.Barcode { Text = "MECARD:N:Doe,John;URL:https://example.com;;" } };
            // The URL field of the MECARD text is the value of Contact_Website.
            Assert.Equal("https://example.com", await EvalAsync("b.Contact_Website", vars));
        }

        [Fact]
        public async Task SyntaxErrorIsReported()
        {
            await Assert.ThrowsAsync<MobileException>(() => EvalAsync("1 +"));
            await Assert.ThrowsAsync<MobileException>(() => EvalAsync("(1 + 2"));
            // The parser stops where the expression ends; Validate rejects the text left over.
            Assert.Throws<Exception>(() => Expression.Validate("1 2"));
            // Whitespace around the text and a back-quoted name pass validation.
            Expression.Validate(" `my var` + 1 ");
        }

        [Fact]
        public async Task InterpolationEvaluatesTheExpressionInBraces()
        {
            // Each {…} is parsed out of the rest of the text, which the expression grammar does
            // not read, even where it would not lex ("'s").
            Assert.Equal("Sum: 3, it's x", await StringInterpolation.ExecuteContentAsync("Sum: {1 + 2}, it's {'x'}"));
        }

        [Fact]
        public async Task InterpolationPrintsSingleLetterDateTokensAndDoubledBraces()
        {
            var now = DateTime.Now;
            // The expected text is built from DateTime.Now without padding, so d, M and H are day,
            // month and hour.
            Assert.Equal($"{now.Day}.{now.Month} {now.Hour}", await StringInterpolation.ExecuteContentAsync("{d}.{M} {H}"));
            // A doubled opening brace does not start an expression, and the text comes back as
            // written.
            Assert.Equal("a {{b}", await StringInterpolation.ExecuteContentAsync("a {{b}"));
        }

        [Fact]
        public async Task WorkflowOfSequenceIfWhileAndSetterUpdatesRecord()
        {
            var di = CreateRecord();
            await di.SetValueAsync("Count", 0);
            // Trace: Count starts at 0, and the loop runs three times, taking Count to 1, 2, 3 and
            // Title from null to "x", "xx", "xxx". Then Count == 3 picks Then, giving "three:xxx".
            // The Setter's Name is the variable to update, and each $ key names a property.
            var json = @"{""Type"":""Sequence"",""Activities"":[
                {""Type"":""While"",""Condition"":""['Count'] < 3"",""Activities"":[
                    {""Type"":""Setter"",""Name"":""di"",
                     ""$Count"":{""Type"":""Expression"",""Content"":""['Count'] + 1""},
                     ""$Title"":{""Type"":""Expression"",""Content"":""(['Title'] ?? '') + 'x'""}}]},
                {""Type"":""If"",""Condition"":""['Count'] == 3"",
                 ""Then"":{""Type"":""Expression"",""Content"":""'three:' + ['Title']""},
                 ""Else"":""other""}]}";

            // The record is passed as di, the variable the Setter's Name and the bracket accesses
            // refer to.
            var result = await new MobileHost().ExecuteWorkflowAsync(json, new Dictionary<string, object> { ["di"] = di });

            Assert.Equal("three:xxx", result);
            Assert.Equal(3, await di.GetIntegerAsync("Count"));
            Assert.Equal("xxx", await di.GetStringAsync("Title"));
        }

        [Fact]
        public async Task IteratorRunsEachScannedBarcodeWithItsOwnValue()
        {
            // Each pass waits before it reads its barcode, so the next barcode arrives meanwhile.
            var scans = new Subject<Barcode>();
            var seen = new List<string>();
            var vars = new Dictionary<string, object>
            {
                ["scans"] = scans,
                ["wait"] = new Expression.Method(async _ => await Task.Delay(50)),
                ["log"] = new Expression.Method(p => seen.Add(((Barcode)p[0]).Text)),
            };
            var run = new MobileHost().ExecuteWorkflowAsync(@"{""Type"":""Iterator"",""Name"":""b"",""Source"":""scans"",
                ""Activities"":[{""Type"":""Expression"",""Content"":""wait()""},{""Type"":""Expression"",""Content"":""log(b)""}]}", vars);
            // A Subject does not replay, so the test waits until the workflow has subscribed
            // before sending; IsCompleted ends the loop if the workflow finished before
            // subscribing.
            while (!scans.HasObservers && !run.IsCompleted)
                await Task.Delay(10);

            scans.OnNext(new Barcode { Text = "1" });
            scans.OnNext(new Barcode { Text = "2" });
            scans.OnCompleted();
            await run;

            // The second barcode arrives during the first pass's delay, yet each pass logs its own
            // value, in order.
            Assert.Equal(new[] { "1", "2" }, seen);
        }

        [Fact]
        public async Task TryCatchHandsTheErrorToTheFirstMatchingCatch()
        {
            // The first Catch names another exception type and is passed over; the second, with
            // no type, matches. Both read the error from the variable of the TryCatch's Name.
            var json = @"{""Type"":""Sequence"",""Activities"":[
                {""Type"":""TryCatch"",""Name"":""error"",
                 ""Try"":{""Type"":""Expression"",""Content"":""1 / 0""},
                 ""Catch"":[
                    {""Type"":""Catch"",""Name"":""error"",""ExceptionType"":""System.ArgumentException"",
                     ""Activities"":{""Type"":""Expression"",""Content"":""'wrong'"",""Result"":""handledBy""}},
                    {""Type"":""Catch"",""Name"":""error"",
                     ""Activities"":{""Type"":""Expression"",""Content"":""'caught: ' + (error != null)"",""Result"":""handledBy""}}]},
                {""Type"":""Expression"",""Content"":""handledBy""}]}";

            // The division by zero is not an ArgumentException, so the first Catch is skipped and
            // the second sets handledBy, which the last activity returns.
            Assert.Equal("caught: True", await new MobileHost().ExecuteWorkflowAsync(json));

            // An error no Catch matches goes on to the caller.
            var unhandled = @"{""Type"":""TryCatch"",""Name"":""error"",
                ""Try"":{""Type"":""Expression"",""Content"":""1 / 0""},
                ""Catch"":{""Type"":""Catch"",""Name"":""error"",""ExceptionType"":""System.ArgumentException""}}";
            // The only Catch wants ArgumentException, so the division error leaves the workflow.
            await Assert.ThrowsAnyAsync<Exception>(() => new MobileHost().ExecuteWorkflowAsync(unhandled));
        }

        [Fact]
        public async Task TextSplitsAndParsesTemplates()
        {
            var parsed = (IList)await new MobileHost().ExecuteWorkflowAsync(
                @"{""Type"":""Text"",""Text"":""Anna, 30 years"",""ParseTemplate"":""{Name}, {Age} years""}");
            var items = parsed.Cast<ParseTemplateItem>().ToList();
            // The template splits "Anna, 30 years" at ", " and " years", giving Name=Anna and
            // Age=30.
            Assert.Equal(new[] { "Name=Anna", "Age=30" }, items.Select(i => i.ToString()));

            var split = (IList)await new MobileHost().ExecuteWorkflowAsync(@"{""Type"":""Text"",""Text"":""a;b;;c"",""Split"":"";""}");
            // The empty piece between the two semicolons is kept as "".
            Assert.Equal(new object[] { "a", "b", "", "c" }, split.Cast<object>());
        }

        [Fact]
        public async Task ValidatorChecksPolishNumbersAndEan()
        {
            // PESEL: the month carries the century, the tenth digit the sex.
            Assert.Equal(new DateTime(1944, 5, 14), await EvalAsync("Validator.Create('Pesel').GetDateOfBirth('44051401359')"));
            // In PESEL a month from 21 to 32 means the 2000s, so month 27 is July 2002; the tenth
            // digit, 6, is even, which marks a woman.
            Assert.Equal(new DateTime(2002, 7, 14), await EvalAsync("Validator.Create('Pesel').GetDateOfBirth('02271409867')"));
            Assert.Equal(true, await EvalAsync("Validator.Create('Pesel').GetIsFemale('02271409867')"));
            Assert.Equal(false, await EvalAsync("Validator.Create('Pesel').Validate('44051401358')"));
            // NIP may be written with separators; EAN-13 by its check digit.
            Assert.Equal(true, await EvalAsync("Validator.Create('Nip').Validate('123-456-32-18')"));
            Assert.Equal(false, await EvalAsync("Validator.Create('Nip').Validate('1234563217')"));
            // Worked case for EAN-13: the odd-place digits of the first twelve sum to 20, the
            // even-place ones to 23, and 20 + 3·23 = 89, so the check digit is 10 − 9 = 1; a final
            // 2 fails.
            Assert.Equal(true, await EvalAsync("Validator.Create('Ean13').Validate('4006381333931')"));
            Assert.Equal(false, await EvalAsync("Validator.Create('Ean13').Validate('4006381333932')"));
        }
    }
}
