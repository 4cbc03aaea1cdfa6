/*
 * Encodes request variables and datasets as SSV or XML text, and decodes either format of response
 * into one Response shape of variables and datasets. In SSV, records are split by RS and fields by
 * US, with a lone NullMark field standing for null. A dataset header record is followed by its
 * column record and then its data records, and an empty record ends the dataset. RequestBuilder
 * collects variables and datasets in call order and renders them only in Build. Parse picks the
 * XML or SSV reader from the first non-space character, and both readers keep a row-type value at
 * index 0 of each row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace HiraClient
{
    /// <summary>NexacroPlatform SSV/XML 없이 Dataset/Variable 한 벌을 만들고, 응답을 해석하는 클래스.</summary>
    public static class Ssv
    {
        public const char RS = '\u001E';  // 레코드 구분
        public const char US = '\u001F';  // 필드 구분
        /// <summary>
        /// A field consisting of this single character is read back as null, and BuildSsv writes it
        /// for a null value.
        /// </summary>
        public const char NullMark = '\u0003'; // SSV에서 null 셀을 표시하는 값

        public enum Format
        {
            Xml = 0,
            Ssv = 1,
        }

        // ---------------- 응답 해석 ----------------
        public sealed class Column
        {
            public required string Name { get; init; }
            public string Type { get; init; } = "STRING";
            public int Size { get; init; } = 256;
            /// <summary>
            /// This text is what BuildSsv writes as a column header; for example, Name "ID" with
            /// defaults becomes "ID:STRING(256)", which ParseSsv splits back into name, type and
            /// size.
            /// </summary>
            public override string ToString() => $"{Name}:{Type}({Size})";
        }

        public sealed class DatasetOut
        {
            public required string Name { get; init; }
            public List<Column> Columns { get; } = new();
            /// <summary>각 행은 [_RowType_] + Columns 순서대로 들어 있다(NexacroPlatform 응답 형식).</summary>
            public List<string?[]> Rows { get; } = new();

            /// <summary>
            /// Case-insensitive linear search returning the column position, or -1; with duplicate
            /// names the first match wins.
            /// </summary>
            public int IndexOf(string column)
            {
                for (int i = 0; i < Columns.Count; i++)
                    if (string.Equals(Columns[i].Name, column, StringComparison.OrdinalIgnoreCase)) return i;
                return -1;
            }

            public string? Value(string?[] row, string column)
            {
                int i = IndexOf(column);
                // Column i sits at row index i + 1 because index 0 holds the row type; a short row
                // or unknown column gives null instead of throwing.
                return (i >= 0 && i + 1 < row.Length) ? row[i + 1] : null;
            }
        }

        /// <summary>응답 본문(XML이든 SSV든)을 같은 모양으로 해석한 결과.</summary>
        public sealed class Response
        {
            public required string Raw { get; init; }
            public Dictionary<string, string?> Variables { get; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, DatasetOut> Datasets { get; } = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Read from variables, so they are null when the server sent no such variable or the
            /// body failed to parse.
            /// </summary>
            public string? ErrorCode => Variables.TryGetValue("ErrorCode", out var v) ? v : null;
            public string? ErrorMsg => Variables.TryGetValue("ErrorMsg", out var v) ? v : null;
        }

        /// <summary>본문 첫 글자(앞 공백 제외)가 &lt;면 XML, 아니면 SSV.</summary>
        public static Response Parse(string body)
        {
            // A null or empty body yields a Response with no variables or datasets.
            if (string.IsNullOrEmpty(body)) return new Response { Raw = body };
            return body.TrimStart().StartsWith("<", StringComparison.Ordinal) ? ParseXml(body) : ParseSsv(body);
        }

        private static Response ParseXml(string body)
        {
            var r = new Response { Raw = body };
            XDocument doc;
            // Malformed XML is not an error to the caller: the Response comes back with only Raw
            // set.
            try { doc = XDocument.Parse(body.TrimStart()); }
            catch (System.Xml.XmlException) { return r; }
            var root = doc.Root;
            if (root == null) return r;

            foreach (var p in root.Descendants().Where(e => e.Name.LocalName == "Parameter"))
            {
                var id = p.Attribute("id")?.Value;
                if (id != null) r.Variables[id] = p.Value;
            }
            // Datasets, unlike parameters, are only looked for as direct children of the root; a
            // missing id is stored under "(unnamed)".
            foreach (var ds in root.Elements().Where(e => e.Name.LocalName == "Dataset"))
            {
                var name = ds.Attribute("id")?.Value ?? "(unnamed)";
                var d = new DatasetOut { Name = name };
                foreach (var c in ds.Descendants().Where(e => e.Name.LocalName == "Column"))
                    d.Columns.Add(new Column
                    {
                        Name = c.Attribute("id")?.Value!,
                        Type = c.Attribute("type")?.Value ?? "STRING",
                        Size = int.TryParse(c.Attribute("size")?.Value, out var n) ? n : 256,
                    });
                foreach (var row in ds.Descendants().Where(e => e.Name.LocalName == "Row"))
                {
                    // The XML form carries no row type, so every row gets "N" at index 0 to match
                    // the SSV layout.
                    var vals = new string?[d.Columns.Count + 1];
                    vals[0] = "N";
                    foreach (var col in row.Elements().Where(e => e.Name.LocalName == "Col"))
                    {
                        var id = col.Attribute("id")?.Value;
                        // Cells are placed by column id, not position; a Col whose id matches no
                        // declared column is dropped, and absent cells stay null.
                        int i = d.IndexOf(id!);
                        if (i >= 0) vals[i + 1] = col.Value;
                    }
                    d.Rows.Add(vals);
                }
                r.Datasets[name] = d;
            }
            return r;
        }

        private static Response ParseSsv(string body)
        {
            var r = new Response { Raw = body };
            // Splitting on RS turns a doubled separator into an empty record, which is how the end
            // of a dataset is detected below.
            var records = body.Split(RS);
            DatasetOut? current = null;
            bool expectColumns = false;
            foreach (var rec in records)
            {
                // An empty record closes the current dataset, so later name=value records become
                // variables again.
                if (rec.Length == 0) { current = null; expectColumns = false; continue; }
                if (rec.StartsWith("Dataset:", StringComparison.Ordinal))
                {
                    var name = rec.Substring("Dataset:".Length).Trim();
                    current = new DatasetOut { Name = name };
                    r.Datasets[name] = current;
                    expectColumns = true;
                    continue;
                }
                if (current == null)
                {
                    if (rec.StartsWith("SSV:", StringComparison.Ordinal)) continue;
                    int eq = rec.IndexOf('=');
                    if (eq > 0)
                    {
                        var key = rec.Substring(0, eq);
                        int colon = key.IndexOf(':');
                        // A typed key keeps only its name; for example, "ErrorCode:int=-1" stores
                        // "-1" under "ErrorCode". Only the first '=' splits, so the value may
                        // contain more, and records with no '=' or a leading '=' are dropped.
                        if (colon > 0) key = key.Substring(0, colon);
                        r.Variables[key] = rec.Substring(eq + 1);
                    }
                    continue;
                }

                var fields = rec.Split(US);
                // The first record after a dataset header is always taken as its column list,
                // whatever it contains.
                if (expectColumns)
                {
                    for (int i = 1; i < fields.Length; i++) // 0번은 _RowType_
                    {
                        var f = fields[i];
                        int colon = f.IndexOf(':');
                        var cname = colon < 0 ? f : f.Substring(0, colon);
                        var type = "STRING";
                        int size = 256;
                        if (colon >= 0)
                        {
                            var rest = f.Substring(colon + 1);
                            int p = rest.IndexOf('(');
                            if (p >= 0)
                            {
                                type = rest.Substring(0, p);
                                int q = rest.IndexOf(')', p);
                                // Size stays 256 unless a parenthesised integer follows the type;
                                // for example, "AMT:INT(16)" gives type INT and size 16, while
                                // "X:INT" keeps 256.
                                if (q > p && int.TryParse(rest.Substring(p + 1, q - p - 1), out var sz)) size = sz;
                            }
                            else type = rest;
                        }
                        current.Columns.Add(new Column { Name = cname, Type = type, Size = size });
                    }
                    expectColumns = false;
                    continue;
                }

                // Row fields, including the row type at index 0, are stored as split; only the
                // null marker is converted, and a row may be shorter or longer than the column
                // list.
                for (int i = 0; i < fields.Length; i++)
                    if (fields[i].Length == 1 && fields[i][0] == NullMark) fields[i] = null!;
                current.Rows.Add(fields);
            }
            return r;
        }

        // ---------------- 읽을 수 있는 형태로 풀어서 보기 ----------------
        public static string Visualize(string? s, int max = 4000)
        {
            if (s == null) return "(null)";
            // Truncation happens before the separators are replaced, so max counts raw characters
            // and the result can be longer than max.
            string body = s.Length > max ? s.Substring(0, max) + "\n…(생략)" : s;
            return body.Replace(RS.ToString(), "[RS]\n").Replace(US.ToString(), "[US]").Replace(NullMark.ToString(), "[NUL]");
        }

        // ---------------- 보내는 쪽: NexacroPlatform의 Dataset/Variable을 만드는 빌더 ----------------
        public sealed class RequestBuilder
        {
            private readonly List<(string Name, string? Value)> _variables = new();
            private readonly List<(string Name, List<Column> Columns, List<string?[]> Rows)> _datasets = new();

            /// <summary>
            /// A null value is stored as an empty string, so XML output writes an empty element and
            /// SSV writes nothing after '='.
            /// </summary>
            public RequestBuilder Variable(string key, string? value) { _variables.Add((key, value ?? string.Empty)); return this; }

            public RequestBuilder DefaultEnvironment()
            {
                Variable("JSESSIONID", "");
                Variable("BIZINTERSESSION", "");
                Variable("browserType", "IE");
                Variable("osVersion", "Windows 10");
                Variable("navigatorName", "IE");
                Variable("navigatorVersion", "11");
                return this;
            }

            /// <summary>행이 여러 개 들어갈 수 있는 Dataset(LGN010M_V1 같은 쪽).</summary>
            public RequestBuilder Dataset(string name, IEnumerable<Column> columns, IEnumerable<string?[]> rows)
            {
                _datasets.Add((name, columns.ToList(), rows.ToList()));
                return this;
            }

            /// <summary>행이 1개뿐인 Dataset(_DS_GNO, LGN020T_V1).</summary>
            public RequestBuilder SingleRowDataset(string name, params (string Col, string? Value)[] fields)
            {
                var cols = fields.Select(f => new Column { Name = f.Col }).ToList();
                var values = fields.Select(f => f.Value).ToArray();
                return Dataset(name, cols, new[] { values });
            }

            public string Build(Format format) => format == Format.Ssv ? BuildSsv() : BuildXml();

            private string BuildSsv()
            {
                var sb = new StringBuilder();
                // Variables are written before any dataset, each as name=value followed by RS.
                sb.Append("SSV:utf-8").Append(RS);
                foreach (var (name, value) in _variables)
                    sb.Append(name).Append('=').Append(value).Append(RS);
                foreach (var (name, cols, rows) in _datasets)
                {
                    sb.Append("Dataset:").Append(name).Append(RS);
                    // The header record starts with _RowType_ and lists each column through
                    // Column.ToString, so type and size travel with the name.
                    sb.Append("_RowType_"); foreach (var c in cols) sb.Append(US).Append(c);
                    sb.Append(RS);
                    foreach (var row in rows)
                    {
                        sb.Append('N');
                        for (int i = 0; i < cols.Count; i++)
                        {
                            var v = i < row.Length ? row[i] : null;
                            // A missing or null cell becomes the NullMark field; values beyond the
                            // column count are not written.
                            sb.Append(US).Append(v ?? NullMark.ToString());
                        }
                        sb.Append(RS);
                    }
                    sb.Append(RS); // 구분자 1개로는 다음 Dataset 구분이 안 되므로 한 번 더 넣는다
                }
                return sb.ToString();
            }

            private string BuildXml()
            {
                var sb = new StringBuilder();
                sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
                sb.Append("<Root xmlns=\"http://www.nexacroplatform.com/platform/dataset\">\n");
                sb.Append("  <Parameters>\n");
                foreach (var (name, value) in _variables)
                    sb.Append("    <Parameter id=\"").Append(Esc(name)).Append("\">").Append(Esc(value)).Append("</Parameter>\n");
                sb.Append("  </Parameters>\n");
                foreach (var (name, cols, rows) in _datasets)
                {
                    sb.Append("  <Dataset id=\"").Append(Esc(name)).Append("\">\n");
                    sb.Append("    <ColumnInfo>\n");
                    foreach (var c in cols)
                        sb.Append("      <Column id=\"").Append(Esc(c.Name)).Append("\" type=\"").Append(c.Type).Append("\" size=\"").Append(c.Size).Append("\"/>\n");
                    sb.Append("    </ColumnInfo>\n");
                    sb.Append("    <Rows>\n");
                    foreach (var row in rows)
                    {
                        sb.Append("      <Row>\n");
                        for (int i = 0; i < cols.Count; i++)
                        {
                            var v = i < row.Length ? row[i] : null;
                            // Null cells are left out entirely, and ParseXml reads an absent Col
                            // back as null.
                            if (v == null) continue;
                            sb.Append("        <Col id=\"").Append(Esc(cols[i].Name)).Append("\">").Append(Esc(v)).Append("</Col>\n");
                        }
                        sb.Append("      </Row>\n");
                    }
                    sb.Append("    </Rows>\n");
                    sb.Append("  </Dataset>\n");
                }
                sb.Append("</Root>");
                return sb.ToString();
            }

            /// <summary>
            /// Escapes &amp;, &lt;, &gt; and double quotes for attributes and text; &amp; goes
            /// first so the entities added afterwards are not escaped again.
            /// </summary>
            private static string Esc(string? s) => string.IsNullOrEmpty(s) ? string.Empty
                : s!.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}
