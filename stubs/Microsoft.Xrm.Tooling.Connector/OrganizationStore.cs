// Stand-in for a Dynamics CRM organisation (the CRM server can't run here): a small organisation kept in an
// XML file. The file is read again when it changed and written after each change, so every process that names
// it shares one organisation. Format:
//   <organisation name=".." uniquename=".." id="guid" version="9.1.0.0">
//     <entity name="account" typecode="1" primaryid="accountid" primaryname="name">
//       <attribute name="telephone1" type="String" />            (type: an AttributeTypeCode name;
//       <attribute name="parentaccountid" type="Lookup" target="account" />  lookups name their target)
//       <record id="guid"><name>Müller GmbH</name><telephone1>089 1234</telephone1></record>
//     </entity>
//   </organisation>
// A record value takes its type from the entity's attribute definition, else from its own type="..", else String;
// lookups may carry entity="..". Users are systemuser records, the organisation an organization record.
// A record left without modifiedon gets the file's time, without statecode (where defined) 0 (active).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Tooling.Connector
{
    /// <summary>An attribute definition: logical name, type and (lookups) target entity.</summary>
    public class AttributeDefinition
    {
        public string Name;
        public AttributeTypeCode Type;
        public string Target;
    }

    /// <summary>An entity definition with its attribute definitions and its records.</summary>
    public class EntityDefinition
    {
        public string Name;
        public int TypeCode;
        public string PrimaryId;
        public string PrimaryName;
        public Dictionary<string, AttributeDefinition> Attributes = new Dictionary<string, AttributeDefinition>();
        public Dictionary<Guid, Entity> Records = new Dictionary<Guid, Entity>();
    }

    public partial class OrganizationStore
    {
        private static readonly Dictionary<string, OrganizationStore> Stores = new Dictionary<string, OrganizationStore>();
        private readonly string _path;
        private DateTime _loaded;

        public string Name { get; private set; }
        public string UniqueName { get; private set; }
        public Guid OrganizationId { get; private set; }
        public string Version { get; private set; }
        public Dictionary<string, EntityDefinition> Entities { get; private set; }

        private OrganizationStore(string path)
        {
            _path = path;
            Load();
        }

        /// <summary>One store per file in a process.</summary>
        public static OrganizationStore Open(string path)
        {
            string full = Path.GetFullPath(path);
            lock (Stores)
            {
                if (!Stores.TryGetValue(full, out OrganizationStore store))
                    Stores[full] = store = new OrganizationStore(full);
                return store;
            }
        }

        /// <summary>
        /// Only the message is set; ErrorCode stays 0, while a real organisation fault carries a
        /// specific code.
        /// </summary>
        public static FaultException<OrganizationServiceFault> Fault(string message)
            => new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));

        public static FaultException<OrganizationServiceFault> NotSupported(string what)
            => Fault(what + " is not supported by the stand-in");

        #region file

        private void Load()
        {
            XElement root = XDocument.Load(_path).Root;
            Name = (string)root.Attribute("name");
            UniqueName = (string)root.Attribute("uniquename") ?? Name;
            OrganizationId = (Guid)root.Attribute("id");
            Version = (string)root.Attribute("version");
            var entities = new Dictionary<string, EntityDefinition>();
            foreach (XElement e in root.Elements("entity"))
            {
                var def = new EntityDefinition
                {
                    Name = (string)e.Attribute("name"),
                    TypeCode = (int)e.Attribute("typecode"),
                    PrimaryId = (string)e.Attribute("primaryid") ?? (string)e.Attribute("name") + "id",
                    PrimaryName = (string)e.Attribute("primaryname"),
                };
                foreach (XElement a in e.Elements("attribute"))
                {
                    var attr = new AttributeDefinition { Name = (string)a.Attribute("name"), Target = (string)a.Attribute("target") };
                    attr.Type = (AttributeTypeCode)Enum.Parse(typeof(AttributeTypeCode), (string)a.Attribute("type"), true);
                    def.Attributes[attr.Name] = attr;
                }
                foreach (XElement r in e.Elements("record"))
                {
                    var record = new Entity(def.Name, (Guid)r.Attribute("id"));
                    record[def.PrimaryId] = record.Id;
                    foreach (XElement v in r.Elements())
                        record[v.Name.LocalName] = ParseValue(def, v);
                    // Hand-written records may leave out what the CRM always sets.
                    if (!record.Contains("modifiedon"))
                        record["modifiedon"] = record.Contains("createdon") ? record["createdon"] : File.GetLastWriteTimeUtc(_path);
                    if (!record.Contains("statecode") && def.Attributes.ContainsKey("statecode"))
                        record["statecode"] = new OptionSetValue(0);
                    def.Records[record.Id] = record;
                }
                entities[def.Name] = def;
            }
            Entities = entities;
            _loaded = File.GetLastWriteTimeUtc(_path);
        }

        private void Save()
        {
            var root = new XElement("organisation",
                new XAttribute("name", Name), new XAttribute("uniquename", UniqueName),
                new XAttribute("id", OrganizationId), new XAttribute("version", Version));
            foreach (EntityDefinition def in Entities.Values)
            {
                var e = new XElement("entity", new XAttribute("name", def.Name), new XAttribute("typecode", def.TypeCode),
                    new XAttribute("primaryid", def.PrimaryId));
                if (def.PrimaryName != null)
                    e.Add(new XAttribute("primaryname", def.PrimaryName));
                foreach (AttributeDefinition a in def.Attributes.Values)
                    e.Add(new XElement("attribute", new XAttribute("name", a.Name), new XAttribute("type", a.Type),
                        a.Target == null ? null : new XAttribute("target", a.Target)));
                foreach (Entity record in def.Records.Values)
                {
                    var r = new XElement("record", new XAttribute("id", record.Id));
                    foreach (KeyValuePair<string, object> v in record.Attributes)
                        if (v.Key != def.PrimaryId && v.Value != null)
                            r.Add(FormatValue(def, v.Key, v.Value));
                    e.Add(r);
                }
                root.Add(e);
            }
            string temp = _path + ".tmp";
            new XDocument(root).Save(temp);
            File.Replace(temp, _path, null);
            _loaded = File.GetLastWriteTimeUtc(_path);
        }

        /// <summary>Runs an action on the current state of the file; a change is written back.</summary>
        private T Access<T>(bool change, Func<T> action)
        {
            lock (this)
            {
                if (File.GetLastWriteTimeUtc(_path) != _loaded)
                    Load();
                T result = action();
                if (change)
                    Save();
                return result;
            }
        }

        private static object ParseValue(EntityDefinition def, XElement v)
        {
            string type = (string)v.Attribute("type");
            def.Attributes.TryGetValue(v.Name.LocalName, out AttributeDefinition attr);
            AttributeTypeCode code = type != null ? (AttributeTypeCode)Enum.Parse(typeof(AttributeTypeCode), type, true)
                : attr?.Type ?? AttributeTypeCode.String;
            string text = v.Value;
            switch (code)
            {
                case AttributeTypeCode.Integer: return int.Parse(text, CultureInfo.InvariantCulture);
                case AttributeTypeCode.BigInt: return long.Parse(text, CultureInfo.InvariantCulture);
                case AttributeTypeCode.Boolean: return text == "1" || bool.Parse(text);
                case AttributeTypeCode.DateTime: return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                case AttributeTypeCode.Decimal: return decimal.Parse(text, CultureInfo.InvariantCulture);
                case AttributeTypeCode.Double: return double.Parse(text, CultureInfo.InvariantCulture);
                case AttributeTypeCode.Money: return new Money(decimal.Parse(text, CultureInfo.InvariantCulture));
                case AttributeTypeCode.Picklist:
                case AttributeTypeCode.State:
                case AttributeTypeCode.Status: return new OptionSetValue(int.Parse(text, CultureInfo.InvariantCulture));
                case AttributeTypeCode.Uniqueidentifier: return new Guid(text);
                case AttributeTypeCode.Lookup:
                case AttributeTypeCode.Customer:
                case AttributeTypeCode.Owner:
                    return new EntityReference((string)v.Attribute("entity") ?? attr?.Target ?? "systemuser", new Guid(text));
                default: return text;
            }
        }

        private static XElement FormatValue(EntityDefinition def, string name, object value)
        {
            var v = new XElement(name);
            AttributeTypeCode code;
            switch (value)
            {
                case int i: code = AttributeTypeCode.Integer; v.Value = i.ToString(CultureInfo.InvariantCulture); break;
                case long l: code = AttributeTypeCode.BigInt; v.Value = l.ToString(CultureInfo.InvariantCulture); break;
                case bool b: code = AttributeTypeCode.Boolean; v.Value = b ? "true" : "false"; break;
                case DateTime d: code = AttributeTypeCode.DateTime; v.Value = d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture); break;
                case decimal m: code = AttributeTypeCode.Decimal; v.Value = m.ToString(CultureInfo.InvariantCulture); break;
                case double f: code = AttributeTypeCode.Double; v.Value = f.ToString("R", CultureInfo.InvariantCulture); break;
                case Money money: code = AttributeTypeCode.Money; v.Value = money.Value.ToString(CultureInfo.InvariantCulture); break;
                case OptionSetValue o: code = AttributeTypeCode.Picklist; v.Value = o.Value.ToString(CultureInfo.InvariantCulture); break;
                case Guid g: code = AttributeTypeCode.Uniqueidentifier; v.Value = g.ToString(); break;
                case EntityReference r:
                    code = AttributeTypeCode.Lookup;
                    v.Value = r.Id.ToString();
                    v.Add(new XAttribute("entity", r.LogicalName));
                    break;
                default: code = AttributeTypeCode.String; v.Value = value.ToString(); break;
            }
            def.Attributes.TryGetValue(name, out AttributeDefinition attr);
            AttributeTypeCode declared = attr?.Type ?? AttributeTypeCode.String;
            bool sameKind = declared == code || (value is OptionSetValue && (declared == AttributeTypeCode.State || declared == AttributeTypeCode.Status))
                || (value is EntityReference && (declared == AttributeTypeCode.Customer || declared == AttributeTypeCode.Owner))
                || (value is string && (declared == AttributeTypeCode.Memo || declared == AttributeTypeCode.EntityName));
            if (!sameKind)
                v.Add(new XAttribute("type", code));
            return v;
        }

        #endregion

        #region records

        public EntityDefinition Definition(string entityName)
        {
            if (entityName == null || !Entities.TryGetValue(entityName, out EntityDefinition def))
                throw Fault("Could not find entity with name '" + entityName + "'");
            return def;
        }

        /// <summary>The enabled systemuser whose domainname or internalemailaddress is the user name, else the first enabled user.</summary>
        public Guid FindUser(string userName)
        {
            return Access(false, () =>
            {
                IEnumerable<Entity> users = Definition("systemuser").Records.Values.Where(u => !(u.GetAttributeValue<bool?>("isdisabled") ?? false));
                // With no user name the first enabled user is taken, and no password is checked
                // anywhere, so any such connection logs in.
                Entity user = string.IsNullOrEmpty(userName) ? users.FirstOrDefault()
                    : users.FirstOrDefault(u => string.Equals(u.GetAttributeValue<string>("domainname"), userName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(u.GetAttributeValue<string>("internalemailaddress"), userName, StringComparison.OrdinalIgnoreCase));
                return user?.Id ?? Guid.Empty;
            });
        }

        private Entity Find(string entityName, Guid id)
        {
            if (!Definition(entityName).Records.TryGetValue(id, out Entity record))
                throw Fault(entityName + " With Id = " + id + " Does Not Exist");
            return record;
        }

        /// <summary>
        /// Copies carry no FormattedValues, so neither Retrieve nor FetchXML results get the
        /// display texts a real organisation adds for option sets, lookups, dates and money.
        /// </summary>
        private static Entity Copy(Entity record, ColumnSet columns)
        {
            var copy = new Entity(record.LogicalName, record.Id);
            foreach (KeyValuePair<string, object> v in record.Attributes)
                if (columns == null || columns.AllColumns || columns.Columns.Contains(v.Key))
                    copy[v.Key] = v.Value;
            return copy;
        }

        /// <summary>
        /// No privileges of the actor are checked on create, update or delete, unlike a real
        /// organisation.
        /// </summary>
        public Guid Create(Entity entity, Guid actor)
        {
            return Access(true, () =>
            {
                EntityDefinition def = Definition(entity.LogicalName);
                Guid id = entity.Id != Guid.Empty ? entity.Id
                    : entity.Contains(def.PrimaryId) ? (Guid)entity[def.PrimaryId] : Guid.NewGuid();
                if (def.Records.ContainsKey(id))
                    throw Fault("Cannot insert duplicate key: " + entity.LogicalName + " " + id);
                var record = new Entity(def.Name, id);
                record[def.PrimaryId] = id;
                // Only statecode gets a default; statuscode stays unset unless the caller gives
                // it, whereas a real organisation sets the default status of the state.
                if (def.Attributes.ContainsKey("statecode"))
                    record["statecode"] = new OptionSetValue(0);
                if (def.Attributes.ContainsKey("ownerid"))
                    record["ownerid"] = new EntityReference("systemuser", actor);
                record["createdon"] = record["modifiedon"] = DateTime.UtcNow;
                record["createdby"] = record["modifiedby"] = new EntityReference("systemuser", actor);
                // Attribute names are not checked against the definition, so an unknown or
                // misspelled attribute is stored, where a real organisation rejects it with a
                // fault.
                SetValues(def, record, entity);
                def.Records[id] = record;
                return id;
            });
        }

        /// <summary>Copies the given values onto the record; a value set to null is cleared, as the CRM returns no empty attributes.</summary>
        private static void SetValues(EntityDefinition def, Entity record, Entity values)
        {
            foreach (KeyValuePair<string, object> v in values.Attributes)
                if (v.Value == null)
                    record.Attributes.Remove(v.Key);
                else if (v.Key != def.PrimaryId)
                    record[v.Key] = v.Value;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
            => Access(false, () => Copy(Find(entityName, id), columnSet));

        public void Update(Entity entity, Guid actor)
        {
            Access(true, () =>
            {
                EntityDefinition def = Definition(entity.LogicalName);
                Guid id = entity.Id != Guid.Empty ? entity.Id : entity.Contains(def.PrimaryId) ? (Guid)entity[def.PrimaryId] : Guid.Empty;
                Entity record = Find(entity.LogicalName, id);
                SetValues(def, record, entity);
                record["modifiedon"] = DateTime.UtcNow;
                record["modifiedby"] = new EntityReference("systemuser", actor);
                return true;
            });
        }

        public void Delete(string entityName, Guid id)
        {
            Access(true, () =>
            {
                Find(entityName, id);
                // No cascade runs: records that refer to the deleted one keep their lookups,
                // unlike a real organisation, which applies each relationship's cascade rules.
                return Definition(entityName).Records.Remove(id);
            });
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            if (query is FetchExpression fetch)
                return Access(false, () => Fetch(fetch.Query));
            // QueryExpression and QueryByAttribute, which a real organisation runs, throw a fault
            // here; only FetchXML is evaluated.
            throw NotSupported(query?.GetType().Name ?? "A null query");
        }

        #endregion

        #region requests

        public OrganizationResponse Execute(OrganizationRequest request, Guid actor)
        {
            var response = new OrganizationResponse { ResponseName = request.RequestName };
            switch (request.RequestName)
            {
                case "WhoAmI":
                    response = new WhoAmIResponse();
                    response.Results["UserId"] = actor;
                    // The business unit is always Guid.Empty here, not the user's business unit.
                    response.Results["BusinessUnitId"] = Guid.Empty;
                    response.Results["OrganizationId"] = OrganizationId;
                    break;
                case "RetrieveVersion":
                    response = new RetrieveVersionResponse();
                    response.Results["Version"] = Version;
                    break;
                case "RetrieveEntity":
                case "RetrieveAllEntities":
                case "ExportSolution":
                case "AddSolutionComponent":
                case "RemoveSolutionComponent":
                case "PublishXml":
                case "PublishAllXml":
                case "RetrieveDependentComponents":
                    response = ExecuteConfigurator(request);
                    break;
                case "Create":
                    response = new CreateResponse();
                    response.Results["id"] = Create((Entity)request["Target"], actor);
                    break;
                case "Retrieve":
                    var target = (EntityReference)request["Target"];
                    response = new RetrieveResponse();
                    response.Results["Entity"] = Retrieve(target.LogicalName, target.Id, (ColumnSet)request["ColumnSet"]);
                    break;
                case "RetrieveMultiple":
                    response = new RetrieveMultipleResponse();
                    response.Results["EntityCollection"] = RetrieveMultiple((QueryBase)request["Query"]);
                    break;
                case "Update":
                    Update((Entity)request["Target"], actor);
                    response = new UpdateResponse();
                    break;
                case "Delete":
                    var deleted = (EntityReference)request["Target"];
                    Delete(deleted.LogicalName, deleted.Id);
                    response = new DeleteResponse();
                    break;
                default:
                    // Any request not listed, such as Assign, SetState or ExecuteMultiple, throws
                    // a fault here though a real organisation handles it.
                    throw NotSupported("The request " + request.RequestName);
            }
            response.ResponseName = request.RequestName;
            return response;
        }

        private static void Set(object target, string property, object value)
            => target.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .SetValue(target, value);

        /// <summary>The SDK's metadata classes set these members internally; the stand-in fills them the same way.</summary>
        private static EntityMetadata Metadata(EntityDefinition def)
        {
            var metadata = new EntityMetadata { LogicalName = def.Name };
            Set(metadata, nameof(EntityMetadata.ObjectTypeCode), (int?)def.TypeCode);
            Set(metadata, nameof(EntityMetadata.PrimaryIdAttribute), def.PrimaryId);
            Set(metadata, nameof(EntityMetadata.PrimaryNameAttribute), def.PrimaryName);
            var attributes = new List<AttributeMetadata>();
            if (!def.Attributes.ContainsKey(def.PrimaryId))
                attributes.Add(AttributeMetadataOf(def.Name, new AttributeDefinition { Name = def.PrimaryId, Type = AttributeTypeCode.Uniqueidentifier }));
            attributes.AddRange(def.Attributes.Values.Select(a => AttributeMetadataOf(def.Name, a)));
            Set(metadata, nameof(EntityMetadata.Attributes), attributes.ToArray());
            return metadata;
        }

        private static AttributeMetadata AttributeMetadataOf(string entityName, AttributeDefinition a)
        {
            AttributeMetadata m;
            switch (a.Type)
            {
                case AttributeTypeCode.String: m = new StringAttributeMetadata(); break;
                case AttributeTypeCode.Memo: m = new MemoAttributeMetadata(); break;
                case AttributeTypeCode.Integer: m = new IntegerAttributeMetadata(); break;
                case AttributeTypeCode.Boolean: m = new BooleanAttributeMetadata(); break;
                case AttributeTypeCode.DateTime: m = new DateTimeAttributeMetadata(); break;
                case AttributeTypeCode.Picklist: m = new PicklistAttributeMetadata(); break;
                case AttributeTypeCode.State: m = new StateAttributeMetadata(); break;
                case AttributeTypeCode.Status: m = new StatusAttributeMetadata(); break;
                case AttributeTypeCode.Lookup:
                case AttributeTypeCode.Customer:
                case AttributeTypeCode.Owner:
                    var lookup = new LookupAttributeMetadata();
                    lookup.Targets = a.Target == null ? new string[0] : a.Target.Split(',');
                    m = lookup;
                    break;
                // Money, Decimal, Double, BigInt, Uniqueidentifier, EntityName and other unlisted
                // types get the plain base class here, not the typed metadata class a real
                // organisation returns, and picklist, state and status metadata carry no option
                // set.
                default: m = new AttributeMetadata(); break;
            }
            m.LogicalName = a.Name;
            m.SchemaName = a.Name;
            Set(m, nameof(AttributeMetadata.AttributeType), (AttributeTypeCode?)a.Type);
            Set(m, nameof(AttributeMetadata.EntityLogicalName), entityName);
            return m;
        }

        #endregion
    }
}
