// Stand-in for Telegram's Bot API server: its HTML parse mode, turning b, i, u, s, code, pre and a
// tags into plain text with entities, and refusing unknown or unbalanced tags as the server does.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace BotApiServer
{
    internal static class Html
    {
        /// <summary>
        /// Unlike the Bot API, which also takes tg-spoiler, span class="tg-spoiler", tg-emoji and
        /// blockquote, this table makes those tags fail as unsupported.
        /// </summary>
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>
        {
            ["b"] = "bold", ["strong"] = "bold", ["i"] = "italic", ["em"] = "italic", ["u"] = "underline", ["ins"] = "underline",
            ["s"] = "strikethrough", ["strike"] = "strikethrough", ["del"] = "strikethrough", ["code"] = "code", ["pre"] = "pre", ["a"] = "text_link",
        };

        public static string Parse(string html, JArray entities)
        {
            var text = new StringBuilder();
            var open = new Stack<KeyValuePair<string, JObject>>();
            var found = new List<JObject>();
            int i = 0;
            while (i < html.Length)
            {
                if (html[i] == '<')
                {
                    int end = html.IndexOf('>', i);
                    if (end < 0) throw Fail("can't find end of the tag");
                    string tag = html.Substring(i + 1, end - i - 1).Trim();
                    i = end + 1;
                    string name = tag.TrimStart('/').Split(' ')[0].ToLowerInvariant();
                    if (tag.StartsWith("/"))
                    {
                        if (open.Count == 0 || open.Peek().Key != name) throw Fail($"unmatched end tag \"{name}\"");
                        JObject entity = open.Pop().Value;
                        entity["length"] = text.Length - (int)entity["offset"];
                        found.Add(entity);
                    }
                    else
                    {
                        if (!Types.ContainsKey(name)) throw Fail($"unsupported start tag \"{name}\"");
                        var entity = new JObject { ["type"] = Types[name], ["offset"] = text.Length };
                        if (name == "a") entity["url"] = WebUtility.HtmlDecode(Regex.Match(tag, "href=\"([^\"]*)\"").Groups[1].Value);
                        open.Push(new KeyValuePair<string, JObject>(name, entity));
                    }
                }
                else if (html[i] == '&')
                {
                    int end = html.IndexOf(';', i);
                    if (end < 0) throw Fail("unclosed character entity");
                    // Every entity WebUtility knows is decoded here. The Bot API supports only
                    // numeric entities and &lt;, &gt;, &amp; and &quot;.
                    text.Append(WebUtility.HtmlDecode(html.Substring(i, end - i + 1)));
                    i = end + 1;
                }
                else
                {
                    text.Append(html[i++]);
                }
            }
            if (open.Count > 0) throw Fail($"can't find end tag corresponding to start tag \"{open.Peek().Key}\"");
            foreach (JObject entity in found.OrderBy(e => (int)e["offset"])) entities.Add(entity);
            return text.ToString();
        }

        private static System.Exception Fail(string reason) => new System.Exception("can't parse entities: " + reason);
    }
}
