// Stand-in for the PLM host: the server-side types of Aras.Server.Core and Aras.Server.Security.
// Identities come from the store: the user's own through Alias items (source_id the User,
// related_id the Identity), then every Identity that has one of them as member through Member items
// (source_id the group Identity, related_id the member Identity), plus those granted at run time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.IOM;

namespace Aras.Server.Core
{
    public class IOMConnection : IServerConnection
    {
        public CallContext CCO;
        internal Innovator inn;

        /// <summary>The name the store was opened with; for a file, its name without folder and extension.</summary>
        public string GetDatabaseName() => inn.DatabaseName;
    }

    public class CallContext
    {
        public Aras.Server.Security.Permissions Permissions;
    }

    public class InnovatorServerException : Exception
    {
        public InnovatorServerException(string message) : base(message) { }
        public InnovatorServerException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>Writes this exception into the document as the fault of an answer.</summary>
        public void ToSoapFault(XmlDocument faultDocument) =>
            faultDocument.LoadXml(Innovator.FaultDom("1", Message, InnerException?.Message ?? "", GetType().FullName).OuterXml);
    }

    public class ItemNotFoundException : InnovatorServerException
    {
        public ItemNotFoundException(string message) : base(message) { }
    }

    public class PropertiesAreNotUniqueException : InnovatorServerException
    {
        public PropertiesAreNotUniqueException(string message) : base(message) { }
    }
}

namespace Aras.Server.Security
{
    public class Identity
    {
        public string Id;

        /// <summary>The Identity item of that name in the current store; null when there is none.</summary>
        public static Identity GetByName(string name)
        {
            Item query = Innovator.Current.newItem("Identity", "get");
            query.setProperty("name", name);
            Item found = query.apply();
            return found.isError() ? null : new Identity { Id = found.getItemByIndex(0).getID() };
        }
    }

    public class Permissions
    {
        internal Innovator inn;
        readonly HashSet<string> granted = new HashSet<string>();

        /// <summary>The ids of the user's identities, each in single quotes, separated by commas.</summary>
        public string IdentitiesList
        {
            get
            {
                var ids = new HashSet<string>(inn.store.Query("SELECT related_id FROM innovator.[ALIAS] WHERE source_id = @p0", inn.getUserID())
                    .Where(r => r.ContainsKey("related_id")).Select(r => r["related_id"]).Concat(granted));
                var open = new Queue<string>(ids);
                while (open.Count > 0)
                    foreach (var group in inn.store.Query("SELECT source_id FROM innovator.[MEMBER] WHERE related_id = @p0", open.Dequeue()))
                        if (group.ContainsKey("source_id") && ids.Add(group["source_id"]))
                            open.Enqueue(group["source_id"]);
                return string.Join(",", ids.Select(id => "'" + id + "'"));
            }
        }

        public bool IdentityListHasId(string identitiesList, string identityId) => (identitiesList ?? "").Contains("'" + identityId + "'");
        public void GrantIdentity(Identity identity) => granted.Add(identity.Id);
        public void RevokeIdentity(Identity identity) => granted.Remove(identity.Id);
    }
}
