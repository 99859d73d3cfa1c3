// Stand-in for the SQL Server profile store that the site's web.config used: Mono's own
// SqliteProfileProvider is internal, keys profiles by IsAnonymous too and cannot delete them.
// This store keeps each profile property's serialized value in the Profiles table of the site's
// SQLite database, found by user name alone. Members that nothing calls throw NotSupportedException.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Web.Profile;
using ims.DAL;

namespace ims.stubs
{
    public class ProfileStore : ProfileProvider
    {
        public override string ApplicationName { get; set; }

        public override void Initialize(string name, NameValueCollection config)
        {
            // Every attribute of the web.config entry is ignored here and the application name is
            // always "/". SqlProfileProvider reads applicationName and connectionStringName from
            // that entry and throws a ProviderException when the connection string name is
            // missing.
            base.Initialize(name ?? "ProfileStore", new NameValueCollection());
            ApplicationName = "/";
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            DataTable dt = Comm.Query("SELECT PropertyName, StringValue, BinaryValue FROM Profiles WHERE UserName = @p0", (string)context["UserName"]);
            SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                SettingsPropertyValue value = new SettingsPropertyValue(property);
                foreach (DataRow row in dt.Rows)
                {
                    if ((string)row["PropertyName"] == property.Name)
                    {
                        value.SerializedValue = row["BinaryValue"] is DBNull ? row["StringValue"] as string : row["BinaryValue"];
                        value.Deserialized = false;
                        value.IsDirty = false;
                    }
                }
                values.Add(value);
            }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            string user = (string)context["UserName"];
            foreach (SettingsPropertyValue value in collection)
            {
                if (!value.IsDirty)
                    continue;
                object serialized = value.SerializedValue;
                Comm.Execute("INSERT OR REPLACE INTO Profiles (UserName, PropertyName, StringValue, BinaryValue) VALUES (@p0, @p1, @p2, @p3)",
                    user, value.Name, serialized as string, serialized as byte[]);
            }
        }

        public override int DeleteProfiles(string[] usernames)
        {
            int count = 0;
            foreach (string user in usernames)
                count += Comm.Execute("DELETE FROM Profiles WHERE UserName = @p0", user) > 0 ? 1 : 0;
            return count;
        }

        public override int DeleteProfiles(ProfileInfoCollection profiles)
        {
            throw new NotSupportedException();
        }

        public override int DeleteInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
        {
            throw new NotSupportedException();
        }

        public override int GetNumberOfInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
        {
            throw new NotSupportedException();
        }

        public override ProfileInfoCollection GetAllProfiles(ProfileAuthenticationOption authenticationOption, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override ProfileInfoCollection GetAllInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override ProfileInfoCollection FindProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override ProfileInfoCollection FindInactiveProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }
    }
}
