// Stand-in for Telegram's Bot API server: the plain HTTP/1.1 it reads and writes (Content-Length or
// chunked bodies, Expect: 100-continue), and the request fields of a query string, a JSON body, a
// url-encoded form or a multipart upload.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace BotApiServer
{
    internal class Upload
    {
        public string FileName;
        public byte[] Data;
    }

    internal class Request
    {
        public string Method;
        public string Path;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
        public Dictionary<string, JToken> Fields = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Upload> Files = new Dictionary<string, Upload>(StringComparer.OrdinalIgnoreCase);

        public JToken Field(string name) => Fields.TryGetValue(name, out JToken value) && value.Type != JTokenType.Null ? value : null;
        public string Text(string name) => Field(name)?.ToString();
        public long Number(string name) => long.TryParse(Text(name), out long value) ? value : 0;

        /// <summary>A file part by its field name, or the part a field names as attach://name.</summary>
        public Upload File(string name)
        {
            // A field holding a file_id or an HTTP URL gives null here, so sending it fails. The
            // Bot API instead resends the stored file or downloads the URL.
            if (Files.TryGetValue(name, out Upload upload)) return upload;
            string attach = Text(name);
            if (attach != null && attach.StartsWith("attach://") && Files.TryGetValue(attach.Substring(9), out upload)) return upload;
            return null;
        }
    }

    internal static class Http
    {
        private static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n') bytes.Add((byte)b);
            if (b < 0 && bytes.Count == 0) return null;
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        private static byte[] ReadExactly(Stream stream, long count)
        {
            var data = new byte[count];
            int done = 0, n;
            while (done < count && (n = stream.Read(data, done, (int)count - done)) > 0) done += n;
            if (done < count) throw new EndOfStreamException();
            return data;
        }

        /// <summary>The next request on the stream, or null when the peer has closed it.</summary>
        public static Request Read(Stream stream)
        {
            string line = ReadLine(stream);
            while (line == "") line = ReadLine(stream);
            if (line == null) return null;
            string[] first = line.Split(' ');
            var request = new Request { Method = first[0] };
            string target = first.Length > 1 ? first[1] : "/";
            if (target.StartsWith("https://") || target.StartsWith("http://")) target = new Uri(target).PathAndQuery;
            int q = target.IndexOf('?');
            request.Path = Uri.UnescapeDataString(q < 0 ? target : target.Substring(0, q));
            if (q >= 0) AddForm(request, target.Substring(q + 1));

            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            if (request.Method == "CONNECT") return request;

            if (request.Headers.TryGetValue("Expect", out string expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                WriteRaw(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            if (request.Headers.TryGetValue("Transfer-Encoding", out string encoding) && encoding.Contains("chunked"))
            {
                var body = new MemoryStream();
                long size;
                while ((size = Convert.ToInt64(ReadLine(stream).Split(';')[0].Trim(), 16)) > 0)
                {
                    body.Write(ReadExactly(stream, size), 0, (int)size);
                    ReadLine(stream);
                }
                while (!string.IsNullOrEmpty(ReadLine(stream))) { }
                request.Body = body.ToArray();
            }
            else if (request.Headers.TryGetValue("Content-Length", out string length))
            {
                request.Body = ReadExactly(stream, long.Parse(length));
            }

            request.Headers.TryGetValue("Content-Type", out string type);
            type = type ?? "";
            if (type.StartsWith("application/json") && request.Body.Length > 0)
            {
                foreach (var property in JObject.Parse(Encoding.UTF8.GetString(request.Body)).Properties())
                    request.Fields[property.Name] = property.Value;
            }
            // The users' side takes its fields from the query string alone: its body is a file.
            else if (type.StartsWith("application/x-www-form-urlencoded") && !request.Path.StartsWith("/user/"))
            {
                AddForm(request, Encoding.UTF8.GetString(request.Body));
            }
            else if (type.StartsWith("multipart/form-data"))
            {
                AddMultipart(request, Regex.Match(type, "boundary=\"?([^\";]+)\"?").Groups[1].Value);
            }
            return request;
        }

        private static void AddForm(Request request, string form)
        {
            foreach (string pair in form.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string name = Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
                string value = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                request.Fields[name] = Value(value);
            }
        }

        /// <summary>Objects and arrays sent as text (reply_markup, reply_parameters) are read as JSON.</summary>
        private static JToken Value(string text)
        {
            string trimmed = text.Trim();
            if (trimmed.StartsWith("{") || trimmed.StartsWith("["))
            {
                try { return JToken.Parse(trimmed); } catch { }
            }
            return new JValue(text);
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        private static void AddMultipart(Request request, string boundary)
        {
            byte[] mark = Encoding.ASCII.GetBytes("--" + boundary);
            byte[] blank = Encoding.ASCII.GetBytes("\r\n\r\n");
            byte[] body = request.Body;
            int pos = IndexOf(body, mark, 0);
            while (pos >= 0 && pos + mark.Length + 2 <= body.Length && body[pos + mark.Length] != '-')
            {
                int headStart = pos + mark.Length + 2;
                int headEnd = IndexOf(body, blank, headStart);
                int next = IndexOf(body, mark, headEnd + 4);
                if (headEnd < 0 || next < 0) break;
                string head = Encoding.UTF8.GetString(body, headStart, headEnd - headStart);
                byte[] data = body.Skip(headEnd + 4).Take(next - 2 - (headEnd + 4)).ToArray();
                string name = Regex.Match(head, "(?<![\\w*])name=\"?([^\";\r\n]*)\"?").Groups[1].Value;
                Match file = Regex.Match(head, "filename\\*=utf-8''([^;\r\n]+)", RegexOptions.IgnoreCase);
                string fileName = file.Success ? Uri.UnescapeDataString(file.Groups[1].Value) : null;
                file = Regex.Match(head, "(?<![\\w*])filename=\"?([^\";\r\n]*)\"?");
                if (fileName == null && file.Success) fileName = file.Groups[1].Value;
                if (fileName != null)
                    request.Files[name] = new Upload { FileName = fileName, Data = data };
                else
                    request.Fields[name] = Value(Encoding.UTF8.GetString(data));
                pos = next;
            }
        }

        public static void WriteRaw(Stream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        public static void Write(Stream stream, int code, string contentType, byte[] body)
        {
            WriteRaw(stream, $"HTTP/1.1 {code} {(code == 200 ? "OK" : "Error")}\r\nContent-Type: {contentType}\r\nContent-Length: {body.Length}\r\nConnection: keep-alive\r\n\r\n");
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }
    }
}
