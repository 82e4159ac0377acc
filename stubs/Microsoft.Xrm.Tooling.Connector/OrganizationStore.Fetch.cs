// Stand-in for a Dynamics CRM organisation: FetchXML over the records of the organisation file.
// Handles what the project's queries use: attribute/all-attributes, filter (and/or, nested), condition (eq ne
// like null not-null in ge lt), link-entity (inner/outer, alias, nested), order, paging (count/page), distinct and
// the aggregate countcolumn (with distinct).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;

namespace Microsoft.Xrm.Tooling.Connector
{
    public partial class OrganizationStore
    {
        /// <summary>One result row: the main record and the linked records by alias.</summary>
        private class Row
        {
            public Entity Main;
            public Dictionary<string, Entity> Linked = new Dictionary<string, Entity>();
        }

        private EntityCollection Fetch(string fetchXml)
        {
            XElement fetch = XElement.Parse(fetchXml);
            XElement entity = fetch.Element("entity");
            EntityDefinition def = Definition((string)entity.Attribute("name"));
            IEnumerable<Row> rows = def.Records.Values.Select(r => new Row { Main = r });
            rows = Join(rows, entity, null).Where(row => entity.Elements("filter").All(f => Matches(row.Main, f)));
            // Only order elements directly under entity are applied; orders inside a link-entity
            // are ignored here.
            foreach (XElement order in entity.Elements("order").Reverse())
            {
                string attr = (string)order.Attribute("attribute");
                bool descending = (bool?)order.Attribute("descending") ?? false;
                List<Row> list = rows.ToList();
                rows = descending ? list.OrderByDescending(r => Comparable(r.Main.GetAttributeValue<object>(attr)), Comparer.Instance)
                    : list.OrderBy(r => Comparable(r.Main.GetAttributeValue<object>(attr)), Comparer.Instance);
            }
            var result = new EntityCollection { EntityName = def.Name };
            if ((bool?)fetch.Attribute("aggregate") ?? false)
            {
                result.Entities.Add(Aggregate(rows.ToList(), entity, def));
                return result;
            }
            if ((string)fetch.Attribute("distinct") == "true")
                rows = rows.GroupBy(r => r.Main.Id).Select(g => g.First());
            List<Entity> all = rows.Select(r => Project(r, entity, def)).ToList();
            int count = (int?)fetch.Attribute("count") ?? 5000;
            int page = Math.Max((int?)fetch.Attribute("page") ?? 1, 1);
            result.Entities.AddRange(all.Skip((page - 1) * count).Take(count));
            result.MoreRecords = all.Count > page * count;
            // The cookie holds only the page number and is not read back; paging follows the page
            // attribute alone.
            result.PagingCookie = "<cookie page=\"" + page + "\" />";
            // The total is always filled in; a real server gives -1 unless the query sets
            // returntotalrecordcount.
            result.TotalRecordCount = all.Count;
            return result;
        }

        /// <summary>Joins the link-entities below an entity element onto the rows.</summary>
        private IEnumerable<Row> Join(IEnumerable<Row> rows, XElement parent, string parentAlias)
        {
            foreach (XElement link in parent.Elements("link-entity"))
            {
                EntityDefinition linked = Definition((string)link.Attribute("name"));
                string alias = (string)link.Attribute("alias") ?? linked.Name;
                string from = (string)link.Attribute("from") ?? linked.PrimaryId;
                string to = (string)link.Attribute("to") ?? Definition((string)parent.Attribute("name")).PrimaryId;
                bool outer = (string)link.Attribute("link-type") == "outer";
                List<Row> input = rows.ToList();
                var output = new List<Row>();
                foreach (Row row in input)
                {
                    Entity source = parentAlias == null ? row.Main : row.Linked[parentAlias];
                    object key = source == null ? null : Comparable(source.GetAttributeValue<object>(to));
                    List<Entity> matches = key == null ? new List<Entity>()
                        : linked.Records.Values.Where(r => Equals(Comparable(r.GetAttributeValue<object>(from)), key)
                            && link.Elements("filter").All(f => Matches(r, f))).ToList();
                    foreach (Entity match in matches)
                    {
                        var joined = new Row { Main = row.Main, Linked = new Dictionary<string, Entity>(row.Linked) };
                        joined.Linked[alias] = match;
                        output.AddRange(Join(new[] { joined }, link, alias));
                    }
                    if (matches.Count == 0 && outer)
                    {
                        row.Linked[alias] = null;
                        output.Add(row);
                    }
                }
                rows = output;
            }
            return rows;
        }

        private Entity Project(Row row, XElement entity, EntityDefinition def)
        {
            bool all = entity.Element("all-attributes") != null;
            var columns = all ? null : new Microsoft.Xrm.Sdk.Query.ColumnSet(entity.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray());
            Entity result = Copy(row.Main, columns);
            result[def.PrimaryId] = row.Main.Id;
            AddLinked(result, row, entity);
            return result;
        }

        private static void AddLinked(Entity result, Row row, XElement parent)
        {
            foreach (XElement link in parent.Elements("link-entity"))
            {
                string name = (string)link.Attribute("name");
                string alias = (string)link.Attribute("alias") ?? name;
                row.Linked.TryGetValue(alias, out Entity linked);
                if (linked == null)
                    continue;
                bool all = link.Element("all-attributes") != null;
                foreach (KeyValuePair<string, object> v in linked.Attributes)
                {
                    XElement attr = link.Elements("attribute").FirstOrDefault(a => (string)a.Attribute("name") == v.Key);
                    if (all || attr != null)
                        result[(string)attr?.Attribute("alias") ?? alias + "." + v.Key] = new AliasedValue(name, v.Key, v.Value);
                }
                AddLinked(result, row, link);
            }
        }

        private Entity Aggregate(List<Row> rows, XElement entity, EntityDefinition def)
        {
            var result = new Entity(def.Name);
            foreach (XElement a in entity.Elements("attribute"))
            {
                // Of the FetchXML aggregates only countcolumn works here; count, sum, avg, min,
                // max and groupby attributes throw a fault.
                if ((string)a.Attribute("aggregate") != "countcolumn")
                    throw NotSupported("The aggregate " + (string)a.Attribute("aggregate"));
                string name = (string)a.Attribute("name");
                IEnumerable<object> present = rows.Select(r => r.Main.GetAttributeValue<object>(name)).Where(v => v != null).Select(Comparable);
                int value = ((bool?)a.Attribute("distinct") ?? false) ? present.Distinct().Count() : present.Count();
                result[(string)a.Attribute("alias") ?? name] = new AliasedValue(def.Name, name, value);
            }
            return result;
        }

        private bool Matches(Entity record, XElement filter)
        {
            IEnumerable<bool> results = filter.Elements().Where(e => e.Name == "condition" || e.Name == "filter")
                .Select(e => e.Name == "filter" ? Matches(record, e) : Condition(record, e));
            List<bool> list = results.ToList();
            return (string)filter.Attribute("type") == "or" ? list.Count == 0 || list.Contains(true) : !list.Contains(false);
        }

        private bool Condition(Entity record, XElement condition)
        {
            // The condition's entityname attribute is not read, so each condition tests the record
            // of its own filter's entity.
            object value = Comparable(record?.GetAttributeValue<object>((string)condition.Attribute("attribute")));
            string op = (string)condition.Attribute("operator");
            List<string> values = condition.Elements("value").Select(v => v.Value).ToList();
            if (condition.Attribute("value") != null)
                values.Insert(0, (string)condition.Attribute("value"));
            values = EntityNameValues(record, (string)condition.Attribute("attribute"), values);
            switch (op)
            {
                case "null": return value == null;
                case "not-null": return value != null;
            }
            if (value == null)
                return false;
            switch (op)
            {
                case "eq": return Compare(value, values[0]) == 0;
                case "ne": return Compare(value, values[0]) != 0;
                case "in": return values.Any(v => Compare(value, v) == 0);
                case "ge": return Compare(value, values[0]) >= 0;
                case "lt": return Compare(value, values[0]) < 0;
                case "like":
                    string pattern = "^" + Regex.Replace(values[0], @"\[(.)\]|%|_|[^\[%_]+", m => m.Groups[1].Success ? Regex.Escape(m.Groups[1].Value) : m.Value == "%" ? ".*" : m.Value == "_" ? "." : Regex.Escape(m.Value)) + "$";
                    return Regex.IsMatch(value.ToString(), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // Other operators, such as gt, le, not-like, on or between, throw a fault here,
                // though a real server accepts them.
                default: throw NotSupported("The condition operator " + op);
            }
        }

        /// <summary>A record value as a plain comparable value (ids for lookups, numbers for option sets).</summary>
        private static object Comparable(object value)
        {
            switch (value)
            {
                case EntityReference r: return r.Id;
                case OptionSetValue o: return o.Value;
                case Money m: return m.Value;
                case AliasedValue a: return Comparable(a.Value);
                case string s: return s.Length == 0 ? null : s;
                default: return value;
            }
        }

        /// <summary>Compares a record value with a condition's text, read as the value's type.</summary>
        private static int Compare(object value, string text)
        {
            switch (value)
            {
                case Guid g: return g.CompareTo(new Guid(text.Trim('{', '}')));
                case bool b: return b.CompareTo(text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase));
                case DateTime d:
                    return d.ToUniversalTime().CompareTo(DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal));
                case int i: return ((decimal)i).CompareTo(decimal.Parse(text, CultureInfo.InvariantCulture));
                case long l: return ((decimal)l).CompareTo(decimal.Parse(text, CultureInfo.InvariantCulture));
                case decimal m: return m.CompareTo(decimal.Parse(text, CultureInfo.InvariantCulture));
                case double f: return f.CompareTo(double.Parse(text, CultureInfo.InvariantCulture));
                default: return string.Compare(value.ToString(), text, StringComparison.OrdinalIgnoreCase);
            }
        }

        private class Comparer : IComparer<object>
        {
            public static readonly Comparer Instance = new Comparer();

            public int Compare(object x, object y)
            {
                if (x == null || y == null)
                    return x == null ? (y == null ? 0 : -1) : 1;
                if (x is string || y is string)
                    return string.Compare(x.ToString(), y.ToString(), StringComparison.OrdinalIgnoreCase);
                return ((IComparable)x).CompareTo(y);
            }
        }
    }
}
