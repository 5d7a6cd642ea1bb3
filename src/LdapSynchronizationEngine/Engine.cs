/*
 * Copies the members of configured LDAP groups into a Norvinix user list through a JSON HTTP API.
 * Callers must set the LDAP and Norvinix connection parameters, the relations and the mapping
 * before calling Synchronize, because it reads those fields directly and fails on null lists.
 * Synchronize first loads every existing Norvinix user keyed by login. For each relation it then
 * searches LDAP for people in the group and builds a field dictionary through the mapping. A user
 * is POSTed when the login is new, and PUT with merged values when any mapped field differs. All
 * HTTP calls go through Request, which adds Basic credentials, the proxy and JSON handling.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace LdapSynchronizationEngine
{
    public class Engine
    {
        /// <summary>
        /// Shared singleton: every setter changes the state that later Synchronize calls on the
        /// same instance read.
        /// </summary>
        public static Engine Instance { get; } = new Engine();

        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private string ldapPath;
        private string ldapLogin;
        private string ldapPassword;
        private AuthenticationTypes ldapAuthType;
        private string norvinixServer;
        private string norvinixLogin;
        private string norvinixPassword;
        private ProxySettings proxySettings;
        private List<NorvinixLdapRelation> relations;
        private List<MappingItem> mapping;

        public void SetLdapConnectionParams(string server, int port, string login, string password, AuthenticationTypes authType, bool ssl, bool gc, string baseDN)
        {
            this.ldapPath = $"{(gc ? "GC" : "LDAP")}://{server}:{port}/{baseDN}";
            this.ldapLogin = login;
            this.ldapPassword = password;
            // The SSL flag is ORed into the chosen auth type, so a type that already includes it
            // is unchanged.
            this.ldapAuthType = ssl ? authType | AuthenticationTypes.SecureSocketsLayer : authType;
        }

        public void SetNorvinixConnectionParams(string server, string login, string password, ProxySettings proxySettings)
        {
            this.norvinixServer = server.TrimEnd('/');
            this.norvinixLogin = login;
            this.norvinixPassword = password;
            this.proxySettings = proxySettings;
        }

        public void SetRelations(List<NorvinixLdapRelation> relations)
        {
            // The list is stored by reference, so later changes the caller makes to it are seen by
            // the next Synchronize.
            this.relations = relations;
        }

        public void SetMapping(List<MappingItem> mapping)
        {
            this.mapping = mapping;
        }

        public void Synchronize(Action<string> progress)
        {
            var existing = new Dictionary<string, Dictionary<string, object>>();
            // A null body makes Request issue a GET; users are keyed by their login as a string,
            // and when two share a login the later one wins.
            foreach (var user in Request<List<Dictionary<string, object>>>("GET", "api/users", null))
            {
                existing[Convert.ToString(user["login"])] = user;
            }

            using (var root = new DirectoryEntry(ldapPath, ldapLogin, ldapPassword, ldapAuthType))
            {
                foreach (var relation in relations)
                {
                    var filter = $"(&(objectClass=person)(memberOf={relation.LdapGroup}))";
                    // Only the mapped LDAP attributes are requested, across the whole subtree
                    // under the base DN.
                    using (var searcher = new DirectorySearcher(root, filter, mapping.Select(m => m.LdapAttribute).ToArray(), SearchScope.Subtree))
                    using (var results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            // Each NorvinixField takes the first value of its LDAP attribute, or
                            // "" when the entry lacks it, so multi-valued attributes keep only one
                            // value; the mapping must include a "login" field, or the lookup two
                            // lines down throws.
                            var user = mapping.ToDictionary(m => m.NorvinixField, m => result.Properties.Contains(m.LdapAttribute) ? result.Properties[m.LdapAttribute][0].ToString() : string.Empty);
                            // Set after the mapping, so this overrides any mapped "group" field.
                            user["group"] = relation.NorvinixGroup;
                            var login = user["login"];

                            // A created user is added to existing, so a person in two related
                            // groups is POSTed only once; the second relation compares against the
                            // POST response and may PUT the later group.
                            if (false == existing.TryGetValue(login, out var current))
                            {
                                existing[login] = Request<Dictionary<string, object>>("POST", "api/users", user);
                                progress($"User '{login}' created");
                            }
                            else if (user.Any(field => Convert.ToString(current.TryGetValue(field.Key, out var value) ? value : null) != field.Value))
                            {
                                // Reached only when some mapped value, compared as a string,
                                // differs from the stored one; a key the server record lacks
                                // counts as null and so differs even from "". Merging into current
                                // keeps the server's unmapped fields, such as id, in the PUT body.
                                foreach (var field in user)
                                {
                                    current[field.Key] = field.Value;
                                }
                                // The PUT response is ignored; existing already holds the merged
                                // record for later relations.
                                Request<Dictionary<string, object>>("PUT", $"api/users/{current["id"]}", current);
                                progress($"User '{login}' updated");
                            }
                        }

                        // Counts every LDAP match in the group, not only the users that were
                        // created or updated.
                        progress($"{results.Count} users in '{relation.LdapGroup}' synchronized to '{relation.NorvinixGroup}'");
                    }
                }
            }
        }

        /// <summary>
        /// Uses a new WebClient per call; any HTTP or network error surfaces as an exception and
        /// ends the whole Synchronize run. With a null body the method argument is ignored and a
        /// GET is sent.
        /// </summary>
        private T Request<T>(string method, string path, object body)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                // An empty proxy address sets Proxy to null, which means no proxy at all rather
                // than the system default.
                client.Proxy = string.IsNullOrEmpty(proxySettings?.Address) ? null : new WebProxy(proxySettings.Address) { Credentials = string.IsNullOrEmpty(proxySettings.Login) ? null : new NetworkCredential(proxySettings.Login, proxySettings.Password) };
                // The Basic header is built by hand, so credentials are sent on the first request
                // without waiting for a challenge.
                client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{norvinixLogin}:{norvinixPassword}"));
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                var url = $"{norvinixServer}/{path}";
                var response = body == null ? client.DownloadString(url) : client.UploadString(url, method, serializer.Serialize(body));
                return serializer.Deserialize<T>(response);
            }
        }
    }
}
