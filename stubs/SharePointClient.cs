// Replacement for the SharePoint Online client object model (Microsoft.SharePointOnline.CSOM),
// which no registry serves: a small working SharePoint Online kept in local files. A site is one
// JSON file, named after the host of the site URL, in the folder that SHAREPOINT_STUB_DIR names
// (the current folder when it is unset). Sign-in is not rebuilt: any credentials are accepted.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.SharePoint.Client
{
    public enum FieldType
    {
        Integer = 1,
        Text = 2,
        Note = 3,
        DateTime = 4,
        Counter = 5,
        Choice = 6,
        Lookup = 7,
        Boolean = 8,
        Number = 9,
        Currency = 10,
        URL = 11,
        Computed = 12,
        Guid = 14,
        MultiChoice = 15,
        Attachments = 19,
        User = 20,
        Recurrence = 21,
        CrossProjectLink = 22,
        AllDayEvent = 29
    }

    public class SharePointOnlineCredentials
    {
        public SharePointOnlineCredentials(string userName, SecureString password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public SecureString Password { get; }
    }

    // queues what is asked of the site and carries it out against the site file in ExecuteQuery
    public class ClientContext
    {
        readonly string url;
        readonly List<Action> pending = new List<Action>();
        string path;

        public ClientContext(string url)
        {
            this.url = url;
            Web = new Web(this);
        }

        public Web Web { get; }
        public SharePointOnlineCredentials Credentials { get; set; }
        internal string Url => url;
        internal JsonObject Site { get; private set; }

        /// <summary>
        /// Only collections are loaded, and each retrieval's result replaces their items. Load on
        /// any other object does nothing, unlike CSOM, which fetches that object's properties.
        /// </summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals)
        {
            pending.Add(() =>
            {
                if (clientObject is IClientObjectCollection collection)
                {
                    collection.Fill();
                    foreach (Expression<Func<T, object>> retrieval in retrievals)
                        collection.Keep((IEnumerable)retrieval.Compile()(clientObject));
                }
            });
        }

        public void ExecuteQuery()
        {
            if (Site == null)
            {
                path = Path.Combine(Environment.GetEnvironmentVariable("SHAREPOINT_STUB_DIR") ?? ".", new Uri(url).Host + ".json");
                Site = JsonNode.Parse(File.ReadAllText(path)).AsObject();
            }
            List<Action> actions = pending.ToList();
            pending.Clear();
            foreach (Action action in actions)
                action();
        }

        internal void Enqueue(Action action) => pending.Add(action);

        internal void Save() => File.WriteAllText(path, Site.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

        internal static int NextId(JsonArray array, string key) => array.Select(n => (int)n[key]).DefaultIfEmpty(0).Max() + 1;
    }

    public class Web
    {
        readonly ClientContext context;

        internal Web(ClientContext context)
        {
            this.context = context;
            Lists = new ListCollection(context);
        }

        public ListCollection Lists { get; }

        // the site user whose LoginName or Title is the name; a new site user when there is none
        public User EnsureUser(string logonName)
        {
            // Any name that matches no user becomes a new user and is saved to the site file.
            // SharePoint instead throws when it cannot resolve the name to an account.
            User user = new User();
            context.Enqueue(() =>
            {
                JsonArray users = context.Site["Users"].AsArray();
                JsonNode data = users.FirstOrDefault(u => (string)u["LoginName"] == logonName || (string)u["Title"] == logonName);
                if (data == null)
                {
                    data = new JsonObject { ["Id"] = ClientContext.NextId(users, "Id"), ["LoginName"] = logonName, ["Title"] = logonName };
                    users.Add(data);
                    context.Save();
                }
                user.Id = (int)data["Id"];
                user.Title = (string)data["Title"];
            });
            return user;
        }
    }

    public class User
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }

    public class ListCollection
    {
        readonly ClientContext context;

        internal ListCollection(ClientContext context)
        {
            this.context = context;
        }

        public List GetByTitle(string title) => new List(context, title);
    }

    public class List
    {
        readonly ClientContext context;
        readonly string title;

        internal List(ClientContext context, string title)
        {
            this.context = context;
            this.title = title;
            Fields = new FieldCollection(() => AllFields());
        }

        public FieldCollection Fields { get; }

        /// <summary>
        /// Returns the lookup fields of every list whose LookupList equals this list's title, as
        /// Field objects. CSOM instead gives a RelatedFieldCollection of RelatedField objects.
        /// </summary>
        public FieldCollection GetRelatedFields() => new FieldCollection(() =>
            context.Site["Lists"].AsArray().SelectMany(l => l["Fields"].Deserialize<List<Field>>()).Where(f => f.FieldTypeKind == FieldType.Lookup && f.LookupList == title));

        /// <summary>
        /// The CamlQuery is ignored and every item of the list is returned, unlike CSOM, which
        /// applies the query's view XML.
        /// </summary>
        public ListItemCollection GetItems(CamlQuery query) => new ListItemCollection(() =>
            Data()["Items"].AsArray().Select(i => new ListItem(this, i.AsObject().ToDictionary(v => v.Key, v => Read(v.Value, TypeOf(v.Key))))));

        /// <summary>
        /// The creation information is ignored. The item reaches the site file only when Update's
        /// queued save runs in ExecuteQuery.
        /// </summary>
        public ListItem AddItem(ListItemCreationInformation parameters) => new ListItem(this, new Dictionary<string, object>());

        JsonObject Data() => context.Site["Lists"].AsArray().FirstOrDefault(l => (string)l["Title"] == title)?.AsObject()
            ?? throw new InvalidOperationException("List '" + title + "' does not exist at site with URL '" + context.Url + "'.");

        List<Field> AllFields() => Data()["Fields"].Deserialize<List<Field>>();

        string TypeOf(string internalName) => AllFields().FirstOrDefault(f => f.InternalName == internalName)?.TypeAsString;

        JsonArray Items() => Data()["Items"].AsArray();

        internal void Enqueue(Action action) => context.Enqueue(action);

        // writes the values set on the item into the site file; a new item gets the next free ID
        internal void Save(ListItem item)
        {
            JsonObject data = Items().FirstOrDefault(i => item.FieldValues.ContainsKey("ID") && (int)i["ID"] == (int)item.FieldValues["ID"])?.AsObject();
            if (data == null)
            {
                item.FieldValues["ID"] = ClientContext.NextId(Items(), "ID");
                data = new JsonObject { ["ID"] = (int)item.FieldValues["ID"] };
                Items().Add(data);
            }
            foreach (string name in item.SetNames)
                data[name] = Write(item.FieldValues[name], TypeOf(name));
            context.Save();
        }

        internal void Delete(ListItem item)
        {
            Items().Remove(Items().Single(i => (int)i["ID"] == (int)item.FieldValues["ID"]));
            context.Save();
        }

        static object Read(JsonNode node, string type)
        {
            switch (node)
            {
                case null:
                    return null;
                case JsonArray array:
                    return type == "UserMulti" ? array.Deserialize<FieldUserValue[]>() : (object)array.Deserialize<string[]>();
                case JsonObject value when value.ContainsKey("Url"):
                    return value.Deserialize<FieldUrlValue>();
                case JsonObject value:
                    return type == "User" ? value.Deserialize<FieldUserValue>() : value.Deserialize<FieldLookupValue>();
            }
            switch (type)
            {
                case "Counter":
                case "Integer":
                    return (int)node;
                case "Number":
                case "Currency":
                    return (double)node;
                case "Boolean":
                    return (bool)node;
                case "DateTime":
                    return DateTime.Parse((string)node, CultureInfo.InvariantCulture);
            }
            return node.ToString();
        }

        static JsonNode Write(object value, string type)
        {
            if (value is User user)
                value = new FieldUserValue { LookupId = user.Id, LookupValue = user.Title };
            if (value is FieldUserValue single && type == "UserMulti")
                value = new[] { single };
            switch (type)
            {
                case "Counter":
                case "Integer":
                    value = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    break;
                case "Number":
                case "Currency":
                    value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    break;
                case "Boolean":
                    value = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                    break;
                case "DateTime":
                    value = Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("s");
                    break;
            }
            return value == null ? null : JsonSerializer.SerializeToNode(value, value.GetType());
        }
    }

    internal interface IClientObjectCollection
    {
        void Fill();
        void Keep(IEnumerable kept);
    }

    public class ClientObjectCollection<T> : IEnumerable<T>, IClientObjectCollection
    {
        readonly Func<IEnumerable<T>> fetch;

        internal ClientObjectCollection(Func<IEnumerable<T>> fetch)
        {
            this.fetch = fetch;
        }

        protected List<T> Items { get; private set; } = new List<T>();

        void IClientObjectCollection.Fill() => Items = fetch().ToList();

        void IClientObjectCollection.Keep(IEnumerable kept) => Items = kept.Cast<T>().ToList();

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        internal FieldCollection(Func<IEnumerable<Field>> fetch) : base(fetch) { }
    }

    public class Field
    {
        string entityPropertyName;

        public string InternalName { get; set; }
        public string Title { get; set; }
        public string TypeAsString { get; set; }
        public bool Hidden { get; set; }
        public bool ReadOnlyField { get; set; }
        public string Group { get; set; } = "";
        public string LookupList { get; set; }

        public string EntityPropertyName
        {
            get { return entityPropertyName ?? InternalName; }
            set { entityPropertyName = value; }
        }

        // UserMulti is a User field and LookupMulti a Lookup field
        public FieldType FieldTypeKind
        {
            get
            {
                Enum.TryParse(TypeAsString == "UserMulti" || TypeAsString == "LookupMulti" ? TypeAsString.Substring(0, TypeAsString.Length - 5) : TypeAsString, out FieldType kind);
                return kind;
            }
        }
    }

    public class CamlQuery
    {
        public static CamlQuery CreateAllItemsQuery() => new CamlQuery();
    }

    public class ListItemCreationInformation { }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        internal ListItemCollection(Func<IEnumerable<ListItem>> fetch) : base(fetch) { }

        /// <summary>
        /// Searches only the items already filled by ExecuteQuery and throws when the ID is absent.
        /// In CSOM, GetById gives an item that a later request loads from the server.
        /// </summary>
        public ListItem GetById(int id) => Items.Single(i => (int)i.FieldValues["ID"] == id);
    }

    public class ListItem
    {
        readonly List list;

        internal ListItem(List list, Dictionary<string, object> fieldValues)
        {
            this.list = list;
            FieldValues = fieldValues;
        }

        public Dictionary<string, object> FieldValues { get; }
        internal HashSet<string> SetNames { get; } = new HashSet<string>();

        public object this[string fieldName]
        {
            get { return FieldValues.TryGetValue(fieldName, out object value) ? value : null; }
            set
            {
                FieldValues[fieldName] = value;
                SetNames.Add(fieldName);
            }
        }

        public void Update() => list.Enqueue(() => list.Save(this));

        public void DeleteObject() => list.Enqueue(() => list.Delete(this));
    }

    public class FieldLookupValue
    {
        public int LookupId { get; set; }
        public string LookupValue { get; set; }
    }

    public class FieldUserValue : FieldLookupValue { }

    public class FieldUrlValue
    {
        public string Url { get; set; }
        public string Description { get; set; }
    }
}
