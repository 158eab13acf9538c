// Stand-in for the PLM host: the server-side types of Aras.Server.Core and Aras.Server.Security.
using System;
using System.Xml;
using Aras.IOM;

namespace Aras.Server.Core
{
    public class IOMConnection : IServerConnection
    {
        public CallContext CCO;
        public string GetDatabaseName() => null;
    }

    public class CallContext
    {
        public Aras.Server.Security.Permissions Permissions;
    }

    public class InnovatorServerException : Exception
    {
        public InnovatorServerException(string message) : base(message) { }
        public InnovatorServerException(string message, Exception innerException) : base(message, innerException) { }
        public void ToSoapFault(XmlDocument faultDocument) { }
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
        public static Identity GetByName(string name) => null;
    }

    public class Permissions
    {
        public string IdentitiesList;
        public bool IdentityListHasId(string identitiesList, string identityId) => false;
        public void GrantIdentity(Identity identity) { }
        public void RevokeIdentity(Identity identity) { }
    }
}
