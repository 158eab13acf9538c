// Stand-in for the PLM host: the item store behind Aras.IOM.Innovator. It keeps the items in SQLite
// and carries out AML on them.
// - One table per item type, named as the host names it (upper case, spaces to underscores), in a
//   database attached as schema "innovator"; one column per property, added when it first appears.
//   The system properties are columns from the start; a table that SQL names before any item of its
//   type exists is created empty, as every type has its table in the host.
// - Columns have no declared type: a value that is a plain integer ("0", "12", not "012") is stored
//   as an integer, any other value as text, and an empty value as NULL. So `IS_RELEASED = 0`,
//   MAX(GENERATION) and BETWEEN on numbers work as on the host's typed columns.
// - The bookkeeping table [$item] maps each id to its item type, for related_id and other item
//   properties whose type the AML does not name.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using Mono.Data.Sqlite;

namespace Aras.IOM
{
    /// <summary>An error of the store, answered as a fault with code, string, detail and source.</summary>
    internal class AmlFault : Exception
    {
        public readonly string Code, Detail;

        public AmlFault(string code, string text, string detail, string source) : base(text)
        {
            Code = code;
            Detail = detail;
            Source = source;
        }

        public static AmlFault NotFound(string type) => new AmlFault("0", "No items of type '" + type + "' found.",
            "No items of type '" + type + "' found using the criteria.", "Aras.Server.Core.ItemNotFoundException");
    }

    internal class Store
    {
        static readonly string[] SystemColumns = { "id", "config_id", "generation", "is_current", "major_rev", "is_released", "state",
            "locked_by_id", "created_by_id", "created_on", "modified_on", "keyed_name", "classification", "source_id", "related_id" };
        static readonly string[] Actions = { "get", "add", "edit", "update", "delete", "purge", "lock", "unlock", "promoteItem", "version", "GetItemRepeatConfig" };
        static readonly Regex IdText = new Regex("^[0-9A-F]{32}$");
        static readonly Regex IntText = new Regex("^(0|-?[1-9][0-9]{0,17})$");

        readonly SqliteConnection db;
        readonly Dictionary<string, KeyValuePair<string, MethodInfo>> methods = new Dictionary<string, KeyValuePair<string, MethodInfo>>();
        // While a GetItemRepeatConfig runs: the ids whose relationships are being repeated, so a cycle ends.
        bool repeat;
        readonly HashSet<string> repeating = new HashSet<string>();
        // The Innovator over this store, for the Methods that a get runs on its relationships.
        Innovator owner;
        internal string UserId;

        /// <summary>Opens the SQLite file, or a fresh store in memory when file is null.</summary>
        internal Store(string file)
        {
            db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            Query("ATTACH DATABASE @p0 AS innovator", file ?? ":memory:");
            Query("PRAGMA innovator.synchronous = OFF");
            Query("CREATE TABLE IF NOT EXISTS innovator.[$item] (id PRIMARY KEY, type)");
        }

        internal static bool IsAction(string action) => action == "" || Actions.Contains(action);
        internal static string Table(string type) => type.ToUpperInvariant().Replace(' ', '_');
        internal static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        static string NewId() => Guid.NewGuid().ToString("N").ToUpperInvariant();
        static object Typed(string value) => value == null ? DBNull.Value : IntText.IsMatch(value) ? (object)long.Parse(value) : value;

        static string Text(object value) => value is long l ? l.ToString(CultureInfo.InvariantCulture)
            : value is double d ? d.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);

        // ---- SQL ----

        /// <summary>Runs SQL with the arguments @p0, @p1 …; answers the rows, column names in lower case.</summary>
        internal List<Dictionary<string, string>> Query(string sql, params object[] args)
        {
            for (int tries = 0; ; tries++)
            {
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    for (int i = 0; i < args.Length; i++)
                        cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
                    try
                    {
                        var rows = new List<Dictionary<string, string>>();
                        using (var reader = cmd.ExecuteReader())
                            while (reader.Read())
                            {
                                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    string name = reader.GetName(i).ToLowerInvariant();
                                    if (!reader.IsDBNull(i) && !row.ContainsKey(name))
                                        row[name] = Text(reader.GetValue(i));
                                }
                                rows.Add(row);
                            }
                        return rows;
                    }
                    catch (SqliteException e)
                    {
                        Match missing = Regex.Match(e.Message, @"no such table: (?:\w+\.)?([^\s.]+)");
                        if (!missing.Success || tries > 50)
                            throw;
                        EnsureTable(missing.Groups[1].Value);
                    }
                }
            }
        }

        static string Arg(List<object> args, string value)
        {
            args.Add(Typed(value));
            return "@p" + (args.Count - 1);
        }

        HashSet<string> Columns(string table)
        {
            var names = Query("PRAGMA innovator.table_info([" + table + "])").Select(r => r["name"]).ToList();
            return names.Count == 0 ? null : new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        }

        void EnsureTable(string table) =>
            Query("CREATE TABLE IF NOT EXISTS innovator.[" + table + "] (" + string.Join(", ", SystemColumns.Select(c => c == "id" ? "id PRIMARY KEY" : c)) + ")");

        void EnsureColumns(string table, IEnumerable<string> names)
        {
            EnsureTable(table);
            var cols = Columns(table);
            foreach (string name in names.Where(n => !cols.Contains(n)))
                Query("ALTER TABLE innovator.[" + table + "] ADD COLUMN [" + name + "]");
        }

        IEnumerable<string> Tables() =>
            Query("SELECT name FROM innovator.sqlite_master WHERE type = 'table' AND name <> '$item'").Select(r => r["name"]).ToList();

        internal string TypeOf(string id) => Query("SELECT type FROM innovator.[$item] WHERE id = @p0", id).Select(r => r["type"]).FirstOrDefault();

        Dictionary<string, string> Row(string table, string id) =>
            Columns(table) == null ? null : Query("SELECT * FROM innovator.[" + table + "] WHERE id = @p0", id).FirstOrDefault();

        void Insert(string type, Dictionary<string, string> row)
        {
            string table = Table(type);
            EnsureColumns(table, row.Keys);
            var args = new List<object>();
            string values = string.Join(", ", row.Values.Select(v => Arg(args, v)));
            Query("INSERT INTO innovator.[" + table + "] ([" + string.Join("], [", row.Keys) + "]) VALUES (" + values + ")", args.ToArray());
            Query("INSERT OR REPLACE INTO innovator.[$item] (id, type) VALUES (@p0, @p1)", row["id"], type);
        }

        void Update(string table, string id, Dictionary<string, string> values)
        {
            EnsureColumns(table, values.Keys);
            var args = new List<object>();
            string set = string.Join(", ", values.Select(kv => "[" + kv.Key + "] = " + Arg(args, kv.Value)));
            Query("UPDATE innovator.[" + table + "] SET " + set + " WHERE id = " + Arg(args, id), args.ToArray());
        }

        // ---- AML ----

        static IEnumerable<XmlElement> Elements(XmlNode parent) => parent.ChildNodes.OfType<XmlElement>();
        static IEnumerable<XmlElement> Relationships(XmlElement q) => Elements(q).Where(e => e.Name == "Relationships").SelectMany(Elements);
        static XmlElement Nested(XmlElement property) => Elements(property).FirstOrDefault(e => e.Name == "Item");
        static bool IsProperty(XmlElement e) => e.Name != "Relationships" && e.Name != "and" && e.Name != "or" && e.Name != "not";
        static bool HasCriteria(XmlElement q) => q.HasAttribute("id") || q.HasAttribute("idlist") || q.HasAttribute("where") || Elements(q).Any(IsProperty);
        static IEnumerable<string> List(string text) => text.Split(',').Select(v => v.Trim().Trim('\'')).Where(v => v != "");

        static bool Mentions(XmlElement q, params string[] names) =>
            Elements(q).Any(e => names.Contains(e.Name.ToLowerInvariant()) || (e.Name == "and" || e.Name == "or" || e.Name == "not") && Mentions(e, names));

        static string KeyedName(Dictionary<string, string> row) =>
            new[] { "keyed_name", "item_number", "name", "login_name", "id" }.Select(k => row.TryGetValue(k, out var v) ? v : null).FirstOrDefault(v => !string.IsNullOrEmpty(v));

        /// <summary>Carries out one AML Item; answers the result Items, created in doc.</summary>
        internal List<XmlElement> Execute(XmlElement q, XmlDocument doc, Innovator inn)
        {
            string type = q.GetAttribute("type"), action = q.GetAttribute("action");
            owner = inn ?? owner;
            if (!IsAction(action))
            {
                Item result = RunMethod(action, new Item { dom = q.OwnerDocument, node = q, inn = inn }, inn);
                if (result != null && result.isError())
                    throw new AmlFault(result.getErrorCode(), result.getErrorString(), result.getErrorDetail(), result.getErrorSource());
                var items = result?.nodeList?.Cast<XmlElement>() ?? (result?.node != null ? new[] { result.node } : new XmlElement[0]);
                return items.Select(e => (XmlElement)doc.ImportNode(e, true)).ToList();
            }
            if (action == "" || action == "get" || action == "GetItemRepeatConfig")
            {
                repeat = action == "GetItemRepeatConfig";
                try
                {
                    var found = Get(q, doc, null);
                    return found.Count > 0 ? found : throw AmlFault.NotFound(type);
                }
                finally
                {
                    repeat = false;
                }
            }
            if (action == "add")
                return new List<XmlElement> { ById(type, Add(q, null), doc) };

            var ids = new List<string>();
            foreach (var row in Targets(q))
            {
                string id = row["id"], table = Table(type);
                string lockedBy = row.TryGetValue("locked_by_id", out var l) ? l : null;
                if (lockedBy != null && lockedBy != UserId)
                    throw new AmlFault("1", "Aras.Server.Core.ItemIsLockedBySomeoneElseException",
                        type + " '" + KeyedName(row) + "' is locked by another user.", "Aras.Server.Core.ItemIsLockedBySomeoneElseException");
                switch (action)
                {
                    case "edit":
                    case "update":
                        var values = Values(q);
                        values.Remove("id");
                        values["modified_on"] = Now();
                        if (!values.ContainsKey("keyed_name") && new[] { "item_number", "name", "login_name" }.Any(values.ContainsKey))
                            values["keyed_name"] = KeyedName(values.Concat(row.Where(kv => !values.ContainsKey(kv.Key) && kv.Key != "keyed_name")).ToDictionary(kv => kv.Key, kv => kv.Value));
                        Update(table, id, values);
                        foreach (XmlElement r in Relationships(q))
                            AddOrRun(r, id, inn);
                        break;
                    case "delete":
                    case "purge":
                        var generations = action == "purge" || !row.ContainsKey("config_id") ? new[] { id }
                            : Query("SELECT id FROM innovator.[" + table + "] WHERE config_id = @p0", row["config_id"]).Select(r => r["id"]).ToArray();
                        foreach (string generation in generations)
                            Delete(table, generation);
                        // Purging the current generation makes the newest one left current, as on the host.
                        if (action == "purge" && row.TryGetValue("is_current", out var current) && current == "1" && row.ContainsKey("config_id"))
                            Query("UPDATE innovator.[" + table + "] SET is_current = 1 WHERE config_id = @p0 AND generation = (SELECT MAX(generation) FROM innovator.[" + table + "] WHERE config_id = @p0)", row["config_id"]);
                        continue;
                    case "lock":
                    case "unlock":
                        Query("UPDATE innovator.[" + table + "] SET locked_by_id = @p0 WHERE id = @p1", action == "lock" ? UserId : null, id);
                        break;
                    case "promoteItem":
                        // As on the host, the item is released by the stored Life Cycle State of the target state.
                        string state = Values(q).TryGetValue("state", out var s) ? s : null;
                        var stateColumns = Columns(Table("Life Cycle State"));
                        string released = stateColumns == null || !stateColumns.Contains("name") ? "0"
                            : Query("SELECT is_released FROM innovator.[" + Table("Life Cycle State") + "] WHERE name = @p0", state).Select(r => r.TryGetValue("is_released", out var v) ? v : "0").FirstOrDefault() ?? "0";
                        Update(table, id, new Dictionary<string, string> { ["state"] = state, ["is_released"] = released, ["modified_on"] = Now() });
                        break;
                    case "version":
                        id = NewVersion(type, row, q, inn);
                        break;
                }
                ids.Add(id);
            }
            return ids.Select(id => ById(type, id, doc)).ToList();
        }

        /// <summary>The rows an action other than get and add works on: by id, idlist or where.</summary>
        List<Dictionary<string, string>> Targets(XmlElement q)
        {
            string type = q.GetAttribute("type"), table = Table(type);
            if (!q.HasAttribute("id") && !q.HasAttribute("idlist") && !q.HasAttribute("where"))
                throw new AmlFault("1", "The " + q.GetAttribute("action") + " of '" + type + "' names no id, idlist or where.", "", "Aras.Server.Core.InnovatorServerException");
            var args = new List<object>();
            var rows = Columns(table) == null ? new List<Dictionary<string, string>>() : Query(Select(q, false, args), args.ToArray());
            return rows.Count > 0 ? rows : throw AmlFault.NotFound(type);
        }

        /// <summary>
        /// The SELECT for a get: id, idlist, where and, with conditions, the property conditions. A condition
        /// on a property that no item of the type has yet (no column) is left out, as the host leaves out
        /// properties a type does not have.
        /// </summary>
        string Select(XmlElement q, bool conditions, List<object> args)
        {
            string table = Table(q.GetAttribute("type"));
            var cols = Columns(table);
            var where = new List<string>();
            if (q.HasAttribute("id"))
                where.Add("id = " + Arg(args, q.GetAttribute("id")));
            if (q.HasAttribute("idlist"))
                where.Add("id IN (" + string.Join(", ", List(q.GetAttribute("idlist")).Select(v => Arg(args, v))) + ")");
            if (q.HasAttribute("where"))
                where.Add("(" + q.GetAttribute("where") + ")");
            if (conditions)
            {
                where.Add(Conditions(q, cols, "AND", args));
                // A property holding a get with criteria keeps the rows whose value is one of its ids.
                foreach (XmlElement p in Elements(q).Where(e => IsProperty(e) && cols.Contains(e.Name)))
                    if (Nested(p) is XmlElement n && HasCriteria(n))
                        where.Add("[" + p.Name + "] IN (" + string.Join(", ", Ids(n).Select(v => Arg(args, v))) + ")");
                if (q.HasAttribute("classification"))
                    where.Add("classification = " + Arg(args, q.GetAttribute("classification")));
                // As in the host, a get without id and without a condition on id, generation or is_current
                // answers current generations only.
                if (!q.HasAttribute("id") && !q.HasAttribute("idlist") && !Mentions(q, "id", "generation", "is_current"))
                    where.Add("is_current = 1");
            }
            return "SELECT * FROM innovator.[" + table + "] WHERE " + (where.Count == 0 ? "1 = 1" : string.Join(" AND ", where));
        }

        static string Conditions(XmlElement parent, HashSet<string> cols, string joiner, List<object> args)
        {
            var parts = new List<string>();
            foreach (XmlElement e in Elements(parent))
            {
                if (e.Name == "and" || e.Name == "or")
                    parts.Add("(" + Conditions(e, cols, e.Name.ToUpperInvariant(), args) + ")");
                else if (e.Name == "not")
                    parts.Add("NOT (" + Conditions(e, cols, "AND", args) + ")");
                else if (e.Name != "Relationships" && Nested(e) == null && cols.Contains(e.Name))
                    parts.Add(Condition(e, "[" + e.Name + "]", args));
            }
            return parts.Count == 0 ? "1 = 1" : string.Join(" " + joiner + " ", parts);
        }

        static readonly Dictionary<string, string> Operators = new Dictionary<string, string>
        {
            ["eq"] = "=", ["ne"] = "<>", ["lt"] = "<", ["gt"] = ">", ["le"] = "<=", ["ge"] = ">=",
            ["like"] = "LIKE", ["not like"] = "NOT LIKE", ["is"] = "IS", ["is not"] = "IS NOT",
        };

        static string Condition(XmlElement e, string column, List<object> args)
        {
            string condition = e.GetAttribute("condition").ToLowerInvariant(), value = e.InnerText;
            switch (condition)
            {
                case "":
                    condition = "eq";
                    break;
                case "in":
                case "not in":
                    return column + " " + condition.ToUpperInvariant() + " (" + string.Join(", ", List(value).Select(v => Arg(args, v))) + ")";
                case "between":
                    string[] range = Regex.Split(value, @"\s+and\s+", RegexOptions.IgnoreCase);
                    return column + " BETWEEN " + Arg(args, range[0].Trim()) + " AND " + Arg(args, range.Length > 1 ? range[1].Trim() : "");
                case "is null":
                case "is not null":
                    return column + " " + condition.ToUpperInvariant();
            }
            if (!Operators.TryGetValue(condition, out var op))
                throw new AmlFault("1", "Unknown condition '" + condition + "'.", e.OuterXml, "Aras.Server.Core.InnovatorServerException");
            // An empty value is stored as NULL, so an empty eq or ne asks whether the property is empty.
            if (value == "" && (condition == "eq" || condition == "ne"))
                return column + (condition == "eq" ? " IS NULL" : " IS NOT NULL");
            if (condition.StartsWith("is") && value.Trim().ToLowerInvariant() == "null")
                return column + " " + op + " NULL";
            return column + " " + op + " " + Arg(args, op.EndsWith("LIKE") ? value.Replace('*', '%') : value);
        }

        List<string> Ids(XmlElement q)
        {
            var args = new List<object>();
            return Columns(Table(q.GetAttribute("type"))) == null ? new List<string>()
                : Query("SELECT id FROM (" + Select(q, true, args) + ")", args.ToArray()).Select(r => r["id"]).ToList();
        }

        /// <summary>A get: the matching rows as Items, with item properties and Relationships as asked.</summary>
        List<XmlElement> Get(XmlElement q, XmlDocument doc, string sourceId)
        {
            string type = q.GetAttribute("type"), table = Table(type);
            var cols = Columns(table);
            if (cols == null)
                return new List<XmlElement>();
            var args = new List<object>();
            string sql = Select(q, true, args);
            if (sourceId != null)
                sql += " AND source_id = " + Arg(args, sourceId);
            var order = q.GetAttribute("orderBy").Split(',').Select(o => o.Trim().Split(' '))
                .Where(o => o[0] != "" && cols.Contains(o[0])).Select(o => "[" + o[0] + "]" + (o.Last().ToLowerInvariant() == "desc" ? " DESC" : ""));
            if (order.Any())
                sql += " ORDER BY " + string.Join(", ", order);
            if (int.TryParse(q.GetAttribute("maxRecords"), out int max) && max > 0)
                sql += " LIMIT " + max;
            return Query(sql, args.ToArray()).Select(row => Element(q, type, row, doc)).ToList();
        }

        XmlElement ById(string type, string id, XmlDocument doc)
        {
            XmlElement q = doc.CreateElement("Item");
            q.SetAttribute("type", type);
            q.SetAttribute("id", id);
            return Get(q, doc, null).First();
        }

        XmlElement Element(XmlElement q, string type, Dictionary<string, string> row, XmlDocument doc)
        {
            XmlElement item = doc.CreateElement("Item");
            item.SetAttribute("type", type);
            item.SetAttribute("id", row["id"]);
            string select = Regex.Replace(q.GetAttribute("select"), @"\([^)]*\)", "");
            var selected = select == "" || select.Trim() == "*" ? null : new HashSet<string>(List(select.ToLowerInvariant()));
            // A select entry "prop(list)" brings the item that prop points to, with that select ("*": all of it).
            var expandSelect = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(q.GetAttribute("select"), @"([^,(]+)\(([^)]*)\)"))
                expandSelect[m.Groups[1].Value.Trim().ToLowerInvariant()] = m.Groups[2].Value.Trim();
            foreach (var column in row)
            {
                if (selected != null && column.Key != "id" && !selected.Contains(column.Key))
                    continue;
                XmlElement property = doc.CreateElement(XmlConvert.EncodeLocalName(column.Key));
                item.AppendChild(property);
                XmlElement nested = Elements(q).Where(e => e.Name.Equals(column.Key, StringComparison.OrdinalIgnoreCase)).Select(Nested).FirstOrDefault(n => n != null);
                if (nested == null && expandSelect.TryGetValue(column.Key, out string subSelect))
                {
                    nested = doc.CreateElement("Item");
                    nested.SetAttribute("related_expand", "0");
                    if (subSelect != "*")
                        nested.SetAttribute("select", subSelect);
                }
                if (nested == null && column.Key == "related_id" && q.GetAttribute("related_expand") != "0")
                {
                    nested = doc.CreateElement("Item");
                    nested.SetAttribute("related_expand", "0");
                }
                XmlElement expanded = nested == null ? null : Expand(nested, column.Value, doc);
                Describe(property, column.Key, column.Value);
                if (expanded != null)
                {
                    // As on the host, the property keeps its type and keyed_name and holds the Item instead of the id.
                    property.InnerText = "";
                    property.AppendChild(expanded);
                }
            }
            // GetItemRepeatConfig: a relationship with repeatTimes (0 = no limit) repeats its query on the item in repeatProp.
            if (repeat && int.TryParse(q.GetAttribute("repeatTimes"), out int times) && times != 1)
            {
                string repeatProp = q.GetAttribute("repeatProp") == "" ? "related_id" : q.GetAttribute("repeatProp");
                XmlElement target = item[repeatProp]?["Item"];
                if (target != null && repeating.Add(target.GetAttribute("id")))
                {
                    var again = (XmlElement)q.CloneNode(true);
                    again.SetAttribute("repeatTimes", times == 0 ? "0" : (times - 1).ToString(CultureInfo.InvariantCulture));
                    XmlElement relationships = target["Relationships"] ?? (XmlElement)target.AppendChild(doc.CreateElement("Relationships"));
                    foreach (XmlElement found in Get(again, doc, target.GetAttribute("id")))
                        relationships.AppendChild(found);
                    repeating.Remove(target.GetAttribute("id"));
                }
            }
            foreach (XmlElement r in Relationships(q).Where(r => r.GetAttribute("action") == "get" || r.GetAttribute("action") == "" || !IsAction(r.GetAttribute("action"))))
            {
                XmlElement relationships = item["Relationships"] ?? (XmlElement)item.AppendChild(doc.CreateElement("Relationships"));
                foreach (XmlElement found in IsAction(r.GetAttribute("action")) ? Get(r, doc, row["id"]) : RunOn(r, item, doc))
                    relationships.AppendChild(found);
            }
            return item;
        }

        /// <summary>A relationship query whose action is a Method, run as the host runs it: with the query as this and
        /// the item found as its source_id; the Items it answers are that item's relationships (none if it finds none).</summary>
        List<XmlElement> RunOn(XmlElement r, XmlElement source, XmlDocument doc)
        {
            var input = new XmlDocument();
            var self = (XmlElement)input.AppendChild(input.ImportNode(r, true));
            XmlElement sourceId = self["source_id"] ?? (XmlElement)self.AppendChild(input.CreateElement("source_id"));
            sourceId.InnerText = source.GetAttribute("id");
            sourceId.SetAttribute("type", source.GetAttribute("type"));
            bool outer = repeat;
            try
            {
                return Execute(self, doc, owner);
            }
            catch (AmlFault f) when (f.Code == "0")
            {
                return new List<XmlElement>();
            }
            finally
            {
                repeat = outer;
            }
        }

        /// <summary>The item an item property points to, got as the nested query asks.</summary>
        XmlElement Expand(XmlElement nested, string id, XmlDocument doc)
        {
            var q = (XmlElement)nested.CloneNode(true);
            if (q.GetAttribute("type") == "")
                q.SetAttribute("type", TypeOf(id) ?? "");
            if (q.GetAttribute("type") == "")
                return null;
            q.SetAttribute("id", id);
            return Get(q, doc, null).FirstOrDefault();
        }

        /// <summary>A property value; one that is the id of a stored item also carries its type, keyed_name and name.</summary>
        void Describe(XmlElement property, string name, string value)
        {
            property.InnerText = value;
            string type = name != "id" && name != "keyed_name" && IdText.IsMatch(value) ? TypeOf(value) : null;
            var row = type == null ? null : Row(Table(type), value);
            if (row == null)
                return;
            property.SetAttribute("type", type);
            property.SetAttribute("keyed_name", row.TryGetValue("keyed_name", out var k) ? k : "");
            if (row.TryGetValue("name", out var n))
                property.SetAttribute("name", n);
        }

        /// <summary>The property values of an add, update or version; a nested Item gives its id.</summary>
        Dictionary<string, string> Values(XmlElement q)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlElement p in Elements(q).Where(IsProperty))
            {
                XmlElement nested = Nested(p);
                string value = nested == null ? p.InnerText
                    : nested.HasAttribute("id") && (nested.GetAttribute("action") == "" || nested.GetAttribute("action") == "get") ? nested.GetAttribute("id")
                    : Execute(nested, new XmlDocument(), null).First().GetAttribute("id");
                values[p.Name.ToLowerInvariant()] = value == "" ? null : value;
            }
            return values;
        }

        string Add(XmlElement q, string sourceId)
        {
            string type = q.GetAttribute("type"), now = Now();
            var row = Values(q);
            string id = q.GetAttribute("id") != "" ? q.GetAttribute("id") : row.TryGetValue("id", out var given) && given != null ? given : NewId();
            row["id"] = id;
            var defaults = new Dictionary<string, string>
            {
                ["source_id"] = sourceId, ["config_id"] = id, ["generation"] = "1", ["is_current"] = "1", ["is_released"] = "0", ["major_rev"] = "A",
                ["created_by_id"] = UserId, ["created_on"] = now, ["modified_on"] = now, ["keyed_name"] = KeyedName(row),
            };
            foreach (var d in defaults.Where(d => d.Value != null && (!row.TryGetValue(d.Key, out var v) || v == null)))
                row[d.Key] = d.Value;
            Insert(type, row);
            foreach (XmlElement r in Relationships(q))
                AddOrRun(r, id, null);
            return id;
        }

        /// <summary>A relationship inside an add or update: an add gets the parent as source_id; others run as they are.</summary>
        void AddOrRun(XmlElement r, string parentId, Innovator inn)
        {
            string action = r.GetAttribute("action");
            if (action == "add")
                Add(r, parentId);
            else if (action != "" && action != "get")
                Execute(r, new XmlDocument(), inn);
        }

        /// <summary>Deletes a row with its relationships, the rows whose source_id it is.</summary>
        void Delete(string table, string id)
        {
            foreach (string t in Tables())
                foreach (var relationship in Query("SELECT id FROM innovator.[" + t + "] WHERE source_id = @p0", id))
                    Delete(t, relationship["id"]);
            Query("DELETE FROM innovator.[" + table + "] WHERE id = @p0", id);
            Query("DELETE FROM innovator.[$item] WHERE id = @p0", id);
        }

        /// <summary>The revision after rev in the host's default sequence A, B … Z, AA …; a number counts up.</summary>
        static string NextRevision(string rev) =>
            string.IsNullOrEmpty(rev) ? "A"
            : long.TryParse(rev, out long n) ? (n + 1).ToString(CultureInfo.InvariantCulture)
            : rev[rev.Length - 1] < 'Z' ? rev.Substring(0, rev.Length - 1) + (char)(rev[rev.Length - 1] + 1)
            : NextRevision(rev.Substring(0, rev.Length - 1)) + "A";

        /// <summary>A new generation with the same config_id, the given properties and copies of the relationships;
        /// of a released item, its next revision.</summary>
        string NewVersion(string type, Dictionary<string, string> old, XmlElement q, Innovator inn)
        {
            string table = Table(type), id = NewId(), now = Now();
            var row = new Dictionary<string, string>(old, StringComparer.OrdinalIgnoreCase);
            foreach (var value in Values(q))
                row[value.Key] = value.Value;
            string configId = old.TryGetValue("config_id", out var c) ? c : old["id"];
            string generation = Query("SELECT MAX(generation) AS g FROM innovator.[" + table + "] WHERE config_id = @p0", configId).First()["g"];
            row["id"] = id;
            row["config_id"] = configId;
            row["generation"] = (long.Parse(generation ?? "0") + 1).ToString(CultureInfo.InvariantCulture);
            row["is_current"] = "1";
            row["created_by_id"] = UserId;
            row["created_on"] = row["modified_on"] = now;
            if (old.TryGetValue("is_released", out var released) && released == "1")
            {
                // As on the host, a new version of a released item is the next revision, not released.
                row["major_rev"] = NextRevision(old.TryGetValue("major_rev", out var rev) ? rev : null);
                row["is_released"] = "0";
            }
            Query("UPDATE innovator.[" + table + "] SET is_current = 0, locked_by_id = NULL WHERE config_id = @p0", configId);
            Insert(type, row);
            CopyRelationships(old["id"], id);
            foreach (XmlElement r in Relationships(q))
                AddOrRun(r, id, inn);
            return id;
        }

        /// <summary>Copies the relationships of one item to another, each with copies of its own relationships.</summary>
        void CopyRelationships(string fromId, string toId)
        {
            foreach (string t in Tables())
                foreach (var relationship in Query("SELECT * FROM innovator.[" + t + "] WHERE source_id = @p0", fromId))
                {
                    string relationshipType = TypeOf(relationship["id"]), oldId = relationship["id"];
                    relationship["id"] = relationship["config_id"] = NewId();
                    relationship["source_id"] = toId;
                    Insert(relationshipType ?? t, relationship);
                    CopyRelationships(oldId, relationship["id"]);
                }
        }

        // ---- Server Methods ----

        /// <summary>Runs the Method item of that name: its method_code (C#) with the input Item as this.</summary>
        internal Item RunMethod(string name, Item input, Innovator inn)
        {
            var cols = Columns("METHOD");
            var found = cols == null || !cols.Contains("name") ? null
                : Query("SELECT method_code FROM innovator.[METHOD] WHERE name = @p0 AND is_current = 1", name).FirstOrDefault();
            if (found == null)
                return inn.Fault("1", "Aras.Server.Core.ItemNotFoundException", "No Method item named '" + name + "'.", "Aras.Server.Core.ItemNotFoundException");
            string code = found.TryGetValue("method_code", out var text) ? text : "";
            try
            {
                if (!methods.TryGetValue(name, out var method) || method.Key != code)
                    methods[name] = method = new KeyValuePair<string, MethodInfo>(code, Compile(name, code));
                var self = (Item)Activator.CreateInstance(method.Value.DeclaringType);
                self.dom = input.dom;
                self.node = input.node;
                self.nodeList = input.nodeList;
                self.inn = inn;
                return (Item)method.Value.Invoke(self, null);
            }
            catch (AmlFault f)
            {
                return inn.Fault(f.Code, f.Message, f.Detail, f.Source);
            }
            catch (TargetInvocationException e)
            {
                return inn.Fault("1", e.InnerException.Message, e.InnerException.ToString(), name);
            }
        }

        /// <summary>
        /// Compiles a Method's code as the body of Run() in a class deriving from Item, against the loaded
        /// assemblies; as the host's method configuration, it adds `using PwbServerAddin;` once the add-in is loaded.
        /// </summary>
        static MethodInfo Compile(string name, string code)
        {
            var loaded = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location != "")
                .GroupBy(a => a.GetName().Name).Select(g => g.First()).Where(a => a.GetName().Name != "mscorlib").ToList();
            string usings = "using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text; using System.Xml; using Aras.IOM;"
                + (loaded.Any(a => a.GetType("PwbServerAddin.PwbServerApi") != null) ? " using PwbServerAddin;" : "");
            string source = usings + "\npublic class ServerMethod : Aras.IOM.Item\n{\npublic Item Run()\n{\n" + code + "\n}\n}\n";
            var parameters = new CompilerParameters(loaded.Select(a => a.Location).ToArray()) { GenerateInMemory = true };
            CompilerResults compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            var errors = compiled.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).ToList();
            if (errors.Count > 0)
                throw new AmlFault("1", "The Method '" + name + "' does not compile.", string.Join("\n", errors.Select(e => "line " + (e.Line - 5) + ": " + e.ErrorText)), name);
            return compiled.CompiledAssembly.GetType("ServerMethod").GetMethod("Run");
        }
    }
}
