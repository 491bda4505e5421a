/*
 * Builds a string from a template. The Content binding gives the template, and in Expression mode
 * it is first evaluated, with the result's text used as the template. Tokenize splits the template
 * into plain text, [Property] references shown as a data item's display values, and {Function}
 * parts. A function part is a date/time format code, a current-user field or an expression. The
 * data item comes from the Source binding when one exists, else from the "di" variable. Validate
 * walks the same tokens but only checks function parts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model.Activities {
    [ActivityCategory(ActivityCategory.Data)]
    [ActivityCategory(ActivityCategory.SimpleValue)]
    public class StringInterpolation : Activity {
        public static readonly string[] DateTimeFunctions = new string[] { "yyyy", "yy", "MM", "M", "dd", "d", "HH", "H", "hh", "h", "mm", "m", "ss", "s" };

        public const string PropertyNameContentType = "ContentType";
        public const string ContentTypeInterpolation = "Interpolation";
        public const string ContentTypeExpression = "Expression";

        public string ContentType {
            // With no stored value the mode is Interpolation.
            get { return GetSimpleProperty(PropertyNameContentType)?.SerializedValue ?? ContentTypeInterpolation; }
            set { SetSimpleProperty(PropertyNameContentType, value, MobileObjectType.Text); }
        }

        public string Source => GetSimpleProperty(nameof(Source))?.SerializedValue;
        public string Content => GetSimpleProperty(nameof(Content))?.SerializedValue;

        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings() {
            return base.OnGetDefaultActivityBindings().Union(new[] {
                new ActivityBinding("Source", 0, Int32.MaxValue, false, false, false, false),
                new ActivityBinding("Content", 0, Int32.MaxValue, true, false, false, false),
                new ActivityBinding(PropertyNameContentType, 0, Int32.MaxValue, false, false, true, false)
            });
        }

        protected override async Task<object> OnExecuteAsync(ActivityContext context) {
            // A null or non-string Content result ends the activity with null.
            var content = await ExecuteAsync("Content", context).ConfigureAwait(false) as string;
            if (content == null) {
                return null;
            }
            // The stored ContentType counts only when IsSimpleProperty reports Content as simple;
            // in every other case the content is interpolated as is.
            var contentType = IsSimpleProperty("Content") ? ContentType : ContentTypeInterpolation;
            switch (contentType) {
                case ContentTypeExpression:
                    // In Expression mode the evaluated result's string form becomes the template,
                    // and a null result makes the activity return null.
                    var result = await Expression.ExecuteContentExtendedAsync(content, context).ConfigureAwait(false);
                    content = result.Result?.ToString();
                    if (content == null) {
                        return null;
                    }
                    break;
                case ContentTypeInterpolation:
                    // Nothing, just continue
                    break;
                default:
                    // Any other stored mode value throws, naming that value.
                    throw new IndexOutOfRangeException($"Unknown {nameof(ContentType)}: {contentType}");
            }
            // When a Source binding exists its result must be a DataItem, or an error quoting the
            // content is raised. Otherwise the "di" variable is used, and if it is null, property
            // tokens add nothing.
            var hasSource = ContainsActivityBinding("Source");
            var di = await GetObjectSourceAsync(context, "Source", false).ConfigureAwait(false) as DataItem;
            if (hasSource) {
                if (di == null) {
                    throw MobileException.CreateError($"Missing 'Source' in '{content}'");
                }
            } else {
                di = await context.GetValueAsync("di").ConfigureAwait(false) as DataItem;
            }
            try {
                return await ExecuteContentAsync(content, context, di).ConfigureAwait(false);
            } catch (Exception ex) {
                // Any failure is rethrown as a MobileException that keeps only the message and
                // adds the content; the original exception type is not kept.
                throw MobileException.CreateError($"{nameof(StringInterpolation)}: {ex.Message}, Content = {content}");
            }
        }

        private enum TokenType {
            Text,
            Property,
            Function
        }
        /// <summary>
        /// Entry point without a data item: a null context is replaced by a new ActivityContext,
        /// and property tokens therefore add nothing.
        /// </summary>
        public static Task<string> ExecuteContentAsync(string content, ActivityContext context = null) {
            if (context == null) {
                context = new ActivityContext();
            }
            return ExecuteContentAsync(content, context, null);
        }
        private static async Task<string> ExecuteContentAsync(string content, ActivityContext context, DataItem di) {
            // The time is read once, so every date/time token in one template sees the same
            // instant; for example, "{HH}:{mm}" cannot mix hours and minutes from two moments.
            var dt = DateTime.Now;
            var sb = new StringBuilder();
            // Tokenize always gets true here, so [ ... ] is always parsed as a property reference,
            // even when di is null.
            foreach (var token in Tokenize(content, true)) {
                switch (token.TokenType) {
                    case TokenType.Text:
                        sb.Append(token.Data);
                        break;
                    case TokenType.Property:
                        if (di != null) {
                            var displayValue = await di.GetDisplayValueAsync(token.Data).ConfigureAwait(false);
                            // A null display value adds nothing, so that reference disappears from
                            // the output.
                            if (displayValue != null) {
                                sb.Append(displayValue);
                            }
                        }
                        break;
                    case TokenType.Function:
                        sb.Append(await GetTextFunctionAsync(context, token.Data, dt, di).ConfigureAwait(false));
                        break;
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Only function tokens are checked, through Expression.Validate; text and property tokens
        /// are accepted as they are.
        /// </summary>
        public static void Validate(string content) {
            foreach (var token in Tokenize(content, true)) {
                switch (token.TokenType) {
                    case TokenType.Text:
                        break;
                    case TokenType.Property:
                        break;
                    case TokenType.Function:
                        Expression.Validate(token.Data);
                        break;
                }
            }
        }
        private static async Task<string> GetTextFunctionAsync(ActivityContext context, string name, DateTime dt, DataItem di) {
            if (DateTimeFunctions.Contains(name)) {
                // A one-character custom format needs a "%" prefix; otherwise DateTime.ToString
                // reads it as a standard format. For example, "d" would give the short date, while
                // "%d" gives the day of the month.
                return dt.ToString(name.Length == 1 ? "%" + name : name);
            }
            switch (name) {
                case "CurrentUser.Name":
                    // These three names are matched before expression evaluation, so they never
                    // reach the expression engine.
                    return (await context.MobileHost.GetCurrentUserAsync().ConfigureAwait(false)).Name;
                case "CurrentUser.FullName":
                    return (await context.MobileHost.GetCurrentUserAsync().ConfigureAwait(false)).FullName;
                case "CurrentUser.ExternalName":
                    return (await context.MobileHost.GetCurrentUserAsync().ConfigureAwait(false)).ExternalName;
                default:
                    Expression.ExtendedResult exres;
                    // With a data item, the expression sees the context's variables with "di" set
                    // to this item, replacing any "di" entry in the returned dictionary. Without
                    // one, the context is passed directly.
                    if (di != null) {
                        var vars = context.GetAllVariables();
                        vars["di"] = di;
                        exres = await Expression.ExecuteContentExtendedAsync(name, vars, context.MobileHost).ConfigureAwait(false);
                    }  else {
                        exres = await Expression.ExecuteContentExtendedAsync(name, context).ConfigureAwait(false);
                    }
                    // A null result adds an empty string.
                    return exres.Result?.ToString() ?? "";
            }
        }
        private class Token {
            public TokenType TokenType { get; set; }
            public string Data { get; set; }
            public int RawDataLength { get; set; }
            /// <summary>
            /// Reads one token that starts at chars[i]. RawDataLength counts the source characters
            /// it consumed, and Tokenize advances by that count. A '[' opens a property when
            /// hasDataItem is set, a '{' opens a function, and any other character starts text.
            /// </summary>
            internal Token(string chars, int i, bool hasDataItem) {
                var c = chars[i];
                switch (c) {
                    case '[':
                        if (hasDataItem) {
                            TokenType = TokenType.Property;
                        } else {
                            TokenType = TokenType.Text;
                        }
                        break;
                    case '{':
                        TokenType = TokenType.Function;
                        break;
                    default:
                        TokenType = TokenType.Text;
                        break;
                }
                RawDataLength = 1;
                if (TokenType != TokenType.Text) {
                    // A doubled "[[" or "{{" becomes a text token holding both characters
                    // unchanged. For example, "{{x" gives the text "{{" and then the text "x".
                    if (chars.Length > i + 1 && chars[i + 1] == c) {
                        TokenType = TokenType.Text;
                        Data = new string(c, 2);
                        RawDataLength = 2;
                        return;
                    } else if (TokenType == TokenType.Function) {
                        // The parser measures the braced part starting at i, and
                        // ParsedContentLength includes both braces. For example, "{yyyy}" has
                        // length 6, which gives Data "yyyy" and RawDataLength 6.
                        var exres = Expression.ParseContentExtended(chars.Substring(i));
                        Data = chars.Substring(i + 1, exres.ParsedContentLength - 2); // Strip first and second { }
                        RawDataLength = exres.ParsedContentLength;
                        return;
                    }
                }
                var sb = new StringBuilder();
                // A text token keeps its first character, while a property token drops the opening
                // '['.
                if (TokenType == TokenType.Text) {
                    sb.Append(c);
                }
                var isInside = true;
                i++;
                // A text token stops before the next '{' (or '[' when hasDataItem is set) without
                // consuming it, so that character starts the next token. In a property, "]]" adds
                // one ']' and consumes two characters, and a single ']' ends the token. For
                // example, "[a]]b]" gives Data "a]b" and RawDataLength 6. An unclosed "[abc" runs
                // to the end and gives "abc".
                for (; isInside && i < chars.Length; i++) {
                    c = chars[i];
                    switch (TokenType) {
                        case TokenType.Text:
                            if (c == '[' && hasDataItem || c == '{') {
                                isInside = false;
                            } else {
                                sb.Append(c);
                                RawDataLength++;
                            }
                            break;
                        case TokenType.Property:
                            if (c == ']') {
                                if (i + 1 < chars.Length && chars[i + 1] == c) {
                                    sb.Append(c);
                                    RawDataLength++;
                                    i++;
                                } else {
                                    isInside = false;
                                }
                            } else {
                                sb.Append(c);
                            }
                            RawDataLength++;
                            break;
                    }
                }
                Data = sb.ToString();
            }
        }
        /// <summary>
        /// Each token advances the position by its RawDataLength, so an empty template gives an
        /// empty list.
        /// </summary>
        private static List<Token> Tokenize(string simpleScript, bool hasDataItem) {
            var tokens = new List<Token>();
            for (var i = 0; i < simpleScript.Length;) {
                var t = new Token(simpleScript, i, hasDataItem);
                tokens.Add(t);
                i += t.RawDataLength;
            }
            return tokens;
        }
    }
}
