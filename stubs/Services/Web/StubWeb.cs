// Stand-in web services: what the stand-in guide, Last.fm, Twitter and ad hosts share (their data
// files, answers, form fields and the small images they make).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarmeVik.Stubs.Services
{
    /// <summary>
    /// Hosts call Load once for their JSON data from a StubData folder beside the assembly, which
    /// falls back to the app's base directory when no such folder is there. They gather request
    /// fields with Fields and serialise answers with ToJson. Send or Text then fills in the status,
    /// a reason phrase, the content type and a no-cache header. Png and Gif build small one-colour
    /// images in memory, and Colour gives each name a steady hue for them.
    /// </summary>
    static class StubWeb
    {
        static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions
        {
            IncludeFields = true, PropertyNameCaseInsensitive = true, AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip
        };
        static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static readonly JsonSerializerOptions AsciiOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.Default };

        /// <summary>Reads StubData/name (beside this assembly).</summary>
        public static T Load<T>(string name)
        {
            string dir = Path.Combine(Path.GetDirectoryName(typeof(StubWeb).Assembly.Location) ?? AppContext.BaseDirectory, "StubData");
            if (!Directory.Exists(dir))
                dir = Path.Combine(AppContext.BaseDirectory, "StubData");
            return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(dir, name)), ReadOptions);
        }

        public static void Send(StubResponse response, int status, string type, byte[] body)
        {
            response.Status = status;
            switch (status)
            {
                case 200: response.Reason = "OK"; break;
                case 302: response.Reason = "Found"; break;
                case 400: response.Reason = "Bad Request"; break;
                case 404: response.Reason = "Not Found"; break;
                // Any other status, such as the 403 that TwitterHost sends, gets the reason
                // "Error" here rather than its standard HTTP phrase (403 is "Forbidden").
                default: response.Reason = "Error"; break;
            }
            response.Headers["Content-Type"] = type;
            response.Headers["Cache-Control"] = "no-cache";
            response.Body = body;
        }

        public static void Text(StubResponse response, int status, string type, string text)
        {
            Send(response, status, type + "; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// JSON text; ascii escapes all but plain ASCII (\u00e5), since the app's loader decodes its
        /// read buffers one at a time and would split a UTF-8 character.
        /// </summary>
        public static string ToJson(JsonNode node, bool ascii = true)
        {
            return node.ToJsonString(ascii ? AsciiOptions : WriteOptions);
        }

        /// <summary>The query, with the fields of a posted form added.</summary>
        public static Dictionary<string, string> Fields(StubRequest request)
        {
            var fields = new Dictionary<string, string>(request.Query);
            if (request.Body != null && request.Body.Length > 0)
            {
                foreach (string pair in Encoding.UTF8.GetString(request.Body).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0)
                        fields[Unescape(pair.Substring(0, eq)).ToLowerInvariant()] = Unescape(pair.Substring(eq + 1));
                }
            }
            return fields;
        }

        static string Unescape(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }

        public static string Get(this Dictionary<string, string> fields, string key)
        {
            string value;
            return fields.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>A steady colour for a name, so each logo or picture looks its own.</summary>
        public static int Colour(string name)
        {
            int h = 17;
            foreach (char c in name)
                h = h * 31 + c;
            return (h & 0x7f7f7f) | 0x303030;
        }

        /// <summary>A plain RGB PNG of one colour.</summary>
        public static byte[] Png(int width, int height, int rgb)
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                byte[] row = new byte[1 + width * 3];
                for (int x = 0; x < width; x++)
                {
                    row[1 + x * 3] = (byte)(rgb >> 16);
                    row[2 + x * 3] = (byte)(rgb >> 8);
                    row[3 + x * 3] = (byte)rgb;
                }
                for (int y = 0; y < height; y++)
                    z.Write(row, 0, row.Length);
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, width);
            BigEndian(ihdr, 4, height);
            ihdr[8] = 8;   // bit depth
            ihdr[9] = 2;   // RGB
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= i < 8 ? head[i] : data[i - 8];
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            var tail = new byte[4];
            BigEndian(tail, 0, (int)~crc);
            s.Write(tail, 0, 4);
        }

        static void BigEndian(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        /// <summary>A GIF of one pixel per frame, one frame per colour (up to four); several frames loop.</summary>
        public static byte[] Gif(params int[] colours)
        {
            var s = new MemoryStream();
            s.Write(Encoding.ASCII.GetBytes("GIF89a"), 0, 6);
            int size = colours.Length > 2 ? 4 : 2;
            s.Write(new byte[] { 1, 0, 1, 0, (byte)(size == 4 ? 0x81 : 0x80), 0, 0 }, 0, 7);
            for (int i = 0; i < size; i++)
            {
                int c = i < colours.Length ? colours[i] : 0;
                s.Write(new byte[] { (byte)(c >> 16), (byte)(c >> 8), (byte)c }, 0, 3);
            }
            if (colours.Length > 1)
            {
                s.Write(new byte[] { 0x21, 0xFF, 11 }, 0, 3);
                s.Write(Encoding.ASCII.GetBytes("NETSCAPE2.0"), 0, 11);
                s.Write(new byte[] { 3, 1, 0, 0, 0 }, 0, 5);
            }
            for (int i = 0; i < colours.Length; i++)
            {
                // graphic control (half a second), image descriptor, then LZW codes clear, i, end
                s.Write(new byte[] { 0x21, 0xF9, 4, 0, 50, 0, 0, 0 }, 0, 8);
                s.Write(new byte[] { 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0 }, 0, 10);
                s.Write(new byte[] { 2, 2, (byte)(0x44 | (i << 3)), 1, 0 }, 0, 5);
            }
            s.WriteByte(0x3B);
            return s.ToArray();
        }
    }
}
