using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// Gives a text: the translation of tid in the user's language, or the value of Text. With
    /// Split the text is cut at that separator into a list; with ParseTemplate the fields of the
    /// template are read out of Text into a list of ParseTemplateItem. ResultType "text/html"
    /// turns a plain text into HTML.
    /// </summary>
    [ActivityCategory(ActivityCategory.SimpleValue)]
    public class Text : Activity
    {
        public const string ResultTypePlain = "text/plain";
        public const string ResultTypeHtml = "text/html";

        private const string PropertyNameText = "Text";
        private const string PropertyNameSplit = "Split";
        private const string PropertyNameParseTemplate = "ParseTemplate";

        /// <summary>
        /// A field of a parse template: {Name}.
        /// </summary>
        private static readonly Regex TemplateFieldRegex = new Regex(@"\{([^{}]+)\}", RegexOptions.CultureInvariant);

        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[]
            {
                new ActivityBinding(nameof(tid), 0, int.MaxValue, false, false, false, false),
                new ActivityBinding(PropertyNameText, 0, int.MaxValue, false, false, false, false),
                new ActivityBinding(nameof(ResultType), 0, int.MaxValue, false, false, false, false),
                new ActivityBinding(PropertyNameSplit, 0, int.MaxValue, false, false, false, false),
                new ActivityBinding(PropertyNameParseTemplate, 0, int.MaxValue, false, false, false, false),
            });
        }

        /// <summary>
        /// The translation id, as stored.
        /// </summary>
        public string tid => GetSimpleProperty(nameof(tid))?.SerializedValue;

        /// <summary>
        /// "text/plain" (the default) or "text/html".
        /// </summary>
        public string ResultType => GetSimpleProperty(nameof(ResultType))?.SerializedValue ?? ResultTypePlain;

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            string text;
            if (ContainsActivityBinding(PropertyNameText))
            {
                text = (await ExecuteAsync(PropertyNameText, context).ConfigureAwait(false))?.ToString();
            }
            else
            {
                var id = await GetStringAsync(context, nameof(tid)).ConfigureAwait(false);
                text = id != null ? context.MobileHost.Translator[id] : null;
            }

            if (ContainsActivityBinding(PropertyNameParseTemplate))
            {
                var template = (await ExecuteAsync(PropertyNameParseTemplate, context).ConfigureAwait(false))?.ToString();
                return Parse(template, text);
            }

            if (ContainsActivityBinding(PropertyNameSplit))
            {
                var separator = (await ExecuteAsync(PropertyNameSplit, context).ConfigureAwait(false))?.ToString();
                if (text == null)
                    return new List<string>();
                if (string.IsNullOrEmpty(separator))
                    return new List<string> { text };
                return text.Split(new[] { separator }, StringSplitOptions.None).ToList();
            }

            var resultType = (await ExecuteAsync(nameof(ResultType), context).ConfigureAwait(false))?.ToString() ?? ResultTypePlain;
            switch (resultType)
            {
                case ResultTypePlain:
                    return text;

                case ResultTypeHtml:
                    return text == null ? null : ConvertTextToHtml(text, false);

                default:
                    throw new InvalidOperationException("Unknown ResultType: " + resultType);
            }
        }

        /// <summary>
        /// Reads the fields of the template out of the text: "{Name}, {Age} years" applied to
        /// "Anna, 30 years" gives Name = "Anna" and Age = "30". The template must match the whole
        /// text; when it does not (or either is null) there are no items.
        /// </summary>
        private static List<ParseTemplateItem> Parse(string template, string text)
        {
            var items = new List<ParseTemplateItem>();
            if (template == null || text == null)
                return items;

            var names = new List<string>();
            var pattern = new StringBuilder("^");
            int last = 0;
            foreach (Match m in TemplateFieldRegex.Matches(template))
            {
                pattern.Append(Regex.Escape(template.Substring(last, m.Index - last)));
                pattern.Append("(.*?)");
                names.Add(m.Groups[1].Value.Trim());
                last = m.Index + m.Length;
            }
            pattern.Append(Regex.Escape(template.Substring(last)));
            pattern.Append('$');

            var match = Regex.Match(text, pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant);
            if (!match.Success)
                return items;

            for (int i = 0; i < names.Count; i++)
            {
                items.Add(new ParseTemplateItem { Name = names[i], Value = match.Groups[i + 1].Value });
            }
            return items;
        }

        /// <summary>
        /// Plain text as HTML: the text encoded, its lines joined by &lt;br/&gt; in one paragraph.
        /// As a document (for a browser) it is wrapped in html/body with the UTF-8 charset.
        /// </summary>
        public static string ConvertTextToHtml(string text, bool isDocument)
        {
            var sb = new StringBuilder();
            if (isDocument)
                sb.Append("<html><HEAD><meta http-equiv='Content-Type' content='text/html;charset=UTF-8'></HEAD><body>");

            var lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            sb.Append("<p>");
            sb.Append(string.Join("<br/>", lines.Select(WebUtility.HtmlEncode)));
            sb.Append("</p>");

            if (isDocument)
                sb.Append("</body></html>");
            return sb.ToString();
        }
    }
}
