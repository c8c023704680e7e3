// Stand-in for a Dynamics 365 organization: an in-memory table store that answers
// the organization service calls the plug-ins make. Not Dynamics itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Stubs
{
    public class Organization : IOrganizationService, IOrganizationServiceFactory
    {
        public const string Version = "9.2.0.0";

        private static readonly Dictionary<string, ConditionOperator> Operators = new Dictionary<string, ConditionOperator>
        {
            { "eq", ConditionOperator.Equal },
            { "like", ConditionOperator.Like },
            { "not-null", ConditionOperator.NotNull },
        };

        private readonly List<Entity> records = new List<Entity>();

        public Organization(string name, Guid id)
        {
            Name = name;
            Id = id;
        }

        public string Name { get; }

        public Guid Id { get; }

        // Root <organization name="…" id="GUID">, one element per record named after its table,
        // one element per column; type="bool", "int" or "option", else a string.
        public static Organization Load(string path)
        {
            XElement root = XDocument.Load(path).Root;
            var organization = new Organization((string)root.Attribute("name"), (Guid)root.Attribute("id"));
            foreach (XElement element in root.Elements())
            {
                var record = new Entity(element.Name.LocalName);
                foreach (XElement column in element.Elements())
                    record[column.Name.LocalName] = Read(column);
                organization.Create(record);
            }
            return organization;
        }

        private static object Read(XElement column)
        {
            switch ((string)column.Attribute("type"))
            {
                case "bool": return (bool)column;
                case "int": return (int)column;
                case "option": return new OptionSetValue((int)column);
                default: return column.Value;
            }
        }

        /// <summary>
        /// userId is ignored and the organization itself is returned, unlike Dynamics, which gives
        /// a service that acts as that user.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return this;
        }

        public Guid Create(Entity entity)
        {
            Entity record = Copy(entity);
            // A new Id is always assigned, even when the entity already has one, whereas Dynamics
            // keeps an Id that the caller set.
            record.Id = Guid.NewGuid();
            records.Add(record);
            return record.Id;
        }

        public void Update(Entity entity)
        {
            Entity record = records.Single(r => r.LogicalName == entity.LogicalName && r.Id == entity.Id);
            foreach (KeyValuePair<string, object> column in entity.Attributes)
                record[column.Key] = column.Value;
        }

        /// <summary>
        /// The ColumnSet, the orders, the filter operator and any nested filters are ignored.
        /// Top-level conditions are always combined with AND, and every column of each match comes
        /// back in creation order, unlike Dynamics.
        /// </summary>
        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            QueryExpression expression = ToQueryExpression(query);
            var result = new EntityCollection { EntityName = expression.EntityName };
            foreach (Entity record in records.Where(r => r.LogicalName == expression.EntityName && expression.Criteria.Conditions.All(c => Meets(r, c))))
                result.Entities.Add(Copy(record));
            return result;
        }

        /// <summary>
        /// Only version and FetchXML-conversion requests are answered, and the version is the fixed
        /// constant rather than the organization's own.
        /// </summary>
        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (request is RetrieveVersionRequest)
            {
                var response = new RetrieveVersionResponse();
                response.Results["Version"] = Version;
                return response;
            }
            var fetchRequest = request as FetchXmlToQueryExpressionRequest;
            if (fetchRequest != null)
            {
                var response = new FetchXmlToQueryExpressionResponse();
                response.Results["Query"] = ToQueryExpression(fetchRequest.FetchXml);
                return response;
            }
            throw new NotSupportedException(request.RequestName);
        }

        public static QueryExpression ToQueryExpression(QueryBase query)
        {
            var fetch = query as FetchExpression;
            return fetch != null ? ToQueryExpression(fetch.Query) : (QueryExpression)query;
        }

        public static QueryExpression ToQueryExpression(string fetchXml)
        {
            XElement entity = XDocument.Parse(fetchXml).Root.Element("entity");
            var query = new QueryExpression((string)entity.Attribute("name"));
            query.ColumnSet = entity.Element("all-attributes") != null
                ? new ColumnSet(true)
                : new ColumnSet(entity.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray());
            foreach (XElement condition in entity.Elements("filter").Elements("condition"))
                query.Criteria.AddCondition((string)condition.Attribute("attribute"), Operators[(string)condition.Attribute("operator")], condition.Attributes("value").Select(v => (object)v.Value).ToArray());
            foreach (XElement order in entity.Elements("order"))
                query.AddOrder((string)order.Attribute("attribute"), (bool?)order.Attribute("descending") == true ? OrderType.Descending : OrderType.Ascending);
            return query;
        }

        private static bool Meets(Entity record, ConditionExpression condition)
        {
            object value;
            if (!record.Attributes.TryGetValue(condition.AttributeName, out value) || value == null)
                return false;
            if (condition.Operator == ConditionOperator.NotNull)
                return true;
            string text = value is OptionSetValue ? ((OptionSetValue)value).Value.ToString() : Convert.ToString(value);
            string wanted = Convert.ToString(condition.Values[0]);
            switch (condition.Operator)
            {
                case ConditionOperator.Equal:
                    return string.Equals(text, wanted, StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.Like:
                    return Regex.IsMatch(text, "^" + Regex.Escape(wanted).Replace("%", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                default:
                    throw new NotSupportedException(condition.Operator.ToString());
            }
        }

        private static Entity Copy(Entity entity)
        {
            var copy = new Entity(entity.LogicalName, entity.Id);
            foreach (KeyValuePair<string, object> column in entity.Attributes)
                copy[column.Key] = column.Value;
            return copy;
        }

        /// <summary>
        /// Retrieve, Delete, Associate and Disassociate only throw here, while in Dynamics they
        /// carry out the operation.
        /// </summary>
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) { throw new NotSupportedException(); }

        public void Delete(string entityName, Guid id) { throw new NotSupportedException(); }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
    }
}
