// Stand-in for the CRM 2013 FetchXml engine: runs a fetch against the in-memory organization.
// It reads attributes with aliases, all-attributes, filters and/or, the usual condition operators,
// link-entities (inner and outer) whose columns come back as AliasedValue "alias.attribute",
// orders, top, and the paging attributes page, count and paging-cookie.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;

namespace CrmHost
{
    public class FetchXmlQuery
    {
        private const int DefaultPageSize = 5000;

        private readonly CrmServer _server;
        private readonly XElement _fetch;
        private readonly Guid _userId;

        /// <summary>
        /// One row of the result: the record of the main entity and, by alias, the records that
        /// the link-entities joined to it (null where an outer link found none).
        /// </summary>
        private class Row
        {
            public Entity Main;
            public Dictionary<string, Entity> Links = new Dictionary<string, Entity>();
        }

        public FetchXmlQuery(CrmServer server, string fetchXml, Guid userId)
        {
            _server = server;
            _fetch = XDocument.Parse(fetchXml).Root;
            _userId = userId;
        }

        public EntityCollection Execute()
        {
            var entityElement = _fetch.Element("entity");
            var entityName = entityElement.Attribute("name").Value;
            var rows = _server.Records(entityName)
                .Where(e => entityElement.Elements("filter").All(f => Matches(e, f)))
                .Select(e => new Row { Main = e })
                .ToList();
            var linkNumber = 0;
            var links = new List<Tuple<XElement, string>>();
            foreach (var link in entityElement.Elements("link-entity"))
            {
                rows = Join(rows, link, null, links, ref linkNumber);
            }

            IEnumerable<Row> ordered = rows;
            // Only order elements directly under the entity are read, and they always sort by the
            // main record, so an order inside a link-entity, which the platform honours, is
            // ignored in this stub.
            foreach (var order in entityElement.Elements("order").Reverse())
            {
                var attribute = order.Attribute("attribute").Value;
                var descending = order.Attribute("descending") != null && order.Attribute("descending").Value == "true";
                ordered = descending
                    ? ordered.OrderByDescending(r => OrganizationService.Comparable(Value(r.Main, attribute)))
                    : ordered.OrderBy(r => OrganizationService.Comparable(Value(r.Main, attribute)));
            }
            var all = ordered.ToList();
            // Other attributes of the fetch element, such as aggregate and distinct, are not read
            // here, whereas the platform groups rows or drops duplicate rows for them.
            if (_fetch.Attribute("top") != null)
            {
                all = all.Take(int.Parse(_fetch.Attribute("top").Value)).ToList();
            }

            // The paging-cookie attribute of the fetch is never read here, so page and count alone
            // pick the slice, while the platform uses a given cookie to go on after the last
            // record it names.
            var page = _fetch.Attribute("page") != null ? int.Parse(_fetch.Attribute("page").Value) : 1;
            var count = _fetch.Attribute("count") != null ? int.Parse(_fetch.Attribute("count").Value) : DefaultPageSize;
            if (count <= 0)
            {
                count = DefaultPageSize;
            }
            var result = new EntityCollection { EntityName = entityName };
            result.Entities.AddRange(all.Skip((page - 1) * count).Take(count).Select(r => ToEntity(r, entityElement, links)));
            result.MoreRecords = all.Count > page * count;
            // The cookie written here holds only the page number, while the platform's also
            // carries the first and last record ids of the page.
            result.PagingCookie = result.MoreRecords ? string.Format("<cookie page=\"{0}\" />", page) : null;
            return result;
        }

        /// <summary>
        /// Joins a link-entity to the rows: "from" is the linked entity's attribute, "to" the
        /// parent's. An inner link drops the rows it finds nothing for; each match makes a row.
        /// </summary>
        private List<Row> Join(List<Row> rows, XElement link, string parentAlias, List<Tuple<XElement, string>> links, ref int linkNumber)
        {
            var name = link.Attribute("name").Value;
            linkNumber++;
            var alias = link.Attribute("alias") != null ? link.Attribute("alias").Value : name + linkNumber;
            links.Add(new Tuple<XElement, string>(link, alias));
            var from = link.Attribute("from").Value;
            var to = link.Attribute("to").Value;
            var outer = link.Attribute("link-type") != null && link.Attribute("link-type").Value == "outer";
            var candidates = _server.Records(name).Where(e => link.Elements("filter").All(f => Matches(e, f))).ToList();

            var joined = new List<Row>();
            foreach (var row in rows)
            {
                var parent = parentAlias == null ? row.Main : row.Links[parentAlias];
                var key = parent == null ? null : OrganizationService.Comparable(Value(parent, to));
                var matches = key == null ? new List<Entity>() : candidates.Where(c => Value(c, from) != null && OrganizationService.Compare(OrganizationService.Comparable(Value(c, from)), key) == 0).ToList();
                if (matches.Count == 0 && outer)
                {
                    matches.Add(null);
                }
                foreach (var match in matches)
                {
                    var newRow = new Row { Main = row.Main, Links = new Dictionary<string, Entity>(row.Links) };
                    newRow.Links[alias] = match;
                    joined.Add(newRow);
                }
            }
            foreach (var nested in link.Elements("link-entity"))
            {
                joined = Join(joined, nested, alias, links, ref linkNumber);
            }
            return joined;
        }

        private Entity ToEntity(Row row, XElement entityElement, List<Tuple<XElement, string>> links)
        {
            var entity = new Entity(row.Main.LogicalName) { Id = row.Main.Id };
            entity[CrmServer.PrimaryIdAttribute(entity.LogicalName)] = row.Main.Id;
            var allMain = entityElement.Element("all-attributes") != null;
            foreach (var attribute in allMain ? row.Main.Attributes.Select(a => a.Key) : entityElement.Elements("attribute").Select(a => a.Attribute("name").Value))
            {
                var element = entityElement.Elements("attribute").FirstOrDefault(a => a.Attribute("name").Value == attribute);
                var value = _server.Named(Value(row.Main, attribute));
                if (value == null)
                {
                    continue;
                }
                if (element != null && element.Attribute("alias") != null)
                {
                    entity[element.Attribute("alias").Value] = new AliasedValue(row.Main.LogicalName, attribute, value);
                }
                else
                {
                    entity[attribute] = value;
                }
            }
            foreach (var link in links)
            {
                var linked = row.Links[link.Item2];
                if (linked == null)
                {
                    continue;
                }
                var names = link.Item1.Element("all-attributes") != null
                    ? linked.Attributes.Select(a => a.Key).ToList()
                    : link.Item1.Elements("attribute").Select(a => a.Attribute("name").Value).ToList();
                foreach (var attribute in names)
                {
                    var element = link.Item1.Elements("attribute").FirstOrDefault(a => a.Attribute("name").Value == attribute);
                    var value = _server.Named(Value(linked, attribute));
                    if (value == null)
                    {
                        continue;
                    }
                    var key = element != null && element.Attribute("alias") != null ? element.Attribute("alias").Value : link.Item2 + "." + attribute;
                    entity[key] = new AliasedValue(linked.LogicalName, attribute, value);
                }
            }
            return entity;
        }

        private static object Value(Entity entity, string attribute)
        {
            if (attribute == CrmServer.PrimaryIdAttribute(entity.LogicalName))
            {
                return entity.Id;
            }
            return entity.Contains(attribute) ? entity[attribute] : null;
        }

        #region Filters

        private bool Matches(Entity entity, XElement filter)
        {
            var results = filter.Elements("condition").Select(c => MatchesCondition(entity, c)).Concat(filter.Elements("filter").Select(f => Matches(entity, f))).ToList();
            if (results.Count == 0)
            {
                return true;
            }
            var or = filter.Attribute("type") != null && filter.Attribute("type").Value == "or";
            return or ? results.Any(r => r) : results.All(r => r);
        }

        private bool MatchesCondition(Entity entity, XElement condition)
        {
            var value = OrganizationService.Comparable(Value(entity, condition.Attribute("attribute").Value));
            var op = condition.Attribute("operator").Value;
            var values = condition.Elements("value").Select(v => (object)v.Value).ToList();
            if (condition.Attribute("value") != null)
            {
                values.Insert(0, condition.Attribute("value").Value);
            }
            switch (op)
            {
                case "eq":
                    return value != null && OrganizationService.Compare(value, values[0]) == 0;
                case "ne":
                case "neq":
                    return value == null || OrganizationService.Compare(value, values[0]) != 0;
                case "gt":
                    return value != null && OrganizationService.Compare(value, values[0]) > 0;
                case "ge":
                    return value != null && OrganizationService.Compare(value, values[0]) >= 0;
                case "lt":
                    return value != null && OrganizationService.Compare(value, values[0]) < 0;
                case "le":
                    return value != null && OrganizationService.Compare(value, values[0]) <= 0;
                case "in":
                    return value != null && values.Any(v => OrganizationService.Compare(value, v) == 0);
                case "not-in":
                    return value == null || values.All(v => OrganizationService.Compare(value, v) != 0);
                case "null":
                    return value == null;
                case "not-null":
                    return value != null;
                case "like":
                    return value != null && Like(value.ToString(), (string)values[0]);
                case "not-like":
                    return value == null || !Like(value.ToString(), (string)values[0]);
                case "begins-with":
                    return value != null && Like(value.ToString(), values[0] + "%");
                case "ends-with":
                    return value != null && Like(value.ToString(), "%" + values[0]);
                case "eq-userid":
                    return value is Guid && (Guid)value == _userId;
                case "ne-userid":
                    return !(value is Guid) || (Guid)value != _userId;
                case "on":
                    return value is DateTime && ((DateTime)value).Date == DateTime.Parse((string)values[0], System.Globalization.CultureInfo.InvariantCulture).Date;
                case "on-or-after":
                    return value is DateTime && ((DateTime)value).Date >= DateTime.Parse((string)values[0], System.Globalization.CultureInfo.InvariantCulture).Date;
                case "on-or-before":
                    return value is DateTime && ((DateTime)value).Date <= DateTime.Parse((string)values[0], System.Globalization.CultureInfo.InvariantCulture).Date;
                default:
                    // Operators outside this switch fault in this stub, while the platform also
                    // answers others, such as last-x-days and this-month.
                    throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = "The stand-in does not answer the operator " + op }, "The stand-in does not answer the operator " + op);
            }
        }

        /// <summary>
        /// The platform's like: % stands for any text, _ for one character, without case.
        /// </summary>
        private static bool Like(string text, string pattern)
        {
            var regex = "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(text, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        #endregion
    }
}
