// Stands in for the maker's user lookup COM library (LANDETRO.UserLookups), which looks users up in Active Directory or LDAP.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace LANDETRO.UserLookups
{
    public enum SearchTypeEnum
    {
        STRING_SMTP_USER,
        CEA_USER
    }

    public class QueryStateEnum
    {
        public enum QueryStateValues
        {
            QUERYSTATE_CONNECT = 1
        }
    }

    public interface IGFIDB
    {
        void Open(int state, string connectionString);
        void Close();
    }

    public interface IGFIUserLocator
    {
        IGFIUser FindUser(SearchTypeEnum searchType, string value);
    }

    public interface IGFIUser
    {
        void Open();
        object GetProp(string name);
    }

    /// <summary>
    /// The user directory: the users of the file of the DirectoryUsersFile setting (relative to the process's base folder),
    /// &lt;users&gt;&lt;user mail="…" displayName="…" cn="…" legacyExchangeDN="…"/&gt;…&lt;/users&gt;, as the directory's export gives them.
    /// A user is found by SMTP address (mail) or by Exchange address (legacyExchangeDN).
    /// </summary>
    public class LANDETROUserDBClass : IGFIDB, IGFIUserLocator
    {
        private XElement _users;

        public void Open(int state, string connectionString)
        {
            string file = ConfigurationManager.AppSettings["DirectoryUsersFile"];
            if (string.IsNullOrEmpty(file))
                throw new ConfigurationErrorsException("The setting DirectoryUsersFile is missing");
            _users = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file));
        }

        public void Close()
        {
            _users = null;
        }

        public IGFIUser FindUser(SearchTypeEnum searchType, string value)
        {
            if (_users == null)
                throw new InvalidOperationException("The directory is not open");
            string attribute = searchType == SearchTypeEnum.STRING_SMTP_USER ? "mail" : "legacyExchangeDN";
            XElement user = _users.Elements("user").FirstOrDefault(u => string.Equals((string)u.Attribute(attribute), value, StringComparison.OrdinalIgnoreCase));
            return user == null ? null : new DirectoryUser(user);
        }

        private class DirectoryUser : IGFIUser
        {
            private readonly XElement _user;

            public DirectoryUser(XElement user)
            {
                _user = user;
            }

            public void Open()
            {
            }

            public object GetProp(string name)
            {
                XAttribute value = _user.Attribute(name);
                if (value == null)
                    throw new ArgumentException("The user has no property " + name, "name");
                return value.Value;
            }
        }
    }
}
