/*
 * Holds the synchronization settings and reads them from an XML file through XmlSerializer, with
 * one public property per element. Load opens the file and deserializes it; a missing file or
 * malformed XML throws out of Load. Elements absent from the file leave their properties at
 * default values, including null lists, which the engine's setters accept as given. The three
 * small classes describe the proxy, one LDAP-to-Norvinix group pairing and one attribute-to-field
 * mapping.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Xml.Serialization;

namespace LdapSynchronizationEngine
{
    public class EngineConfig
    {
        public string LdapServer { get; set; }
        public int LdapPort { get; set; }
        public string LdapLogin { get; set; }
        public string LdapPassword { get; set; }
        /// <summary>
        /// AuthenticationTypes is a flags enum, which XmlSerializer reads as space-separated member
        /// names.
        /// </summary>
        public AuthenticationTypes LdapAuthType { get; set; }
        public bool LdapSsl { get; set; }
        public bool LdapGC { get; set; }
        public string LdapBaseDN { get; set; }
        public string NorvinixServer { get; set; }
        public string NorvinixLogin { get; set; }
        public string NorvinixPassword { get; set; }
        public ProxySettings NorvinixProxySettings { get; set; }
        public List<NorvinixLdapRelation> NorvinixLdapRelations { get; set; }
        public List<MappingItem> Mapping { get; set; }

        public static EngineConfig Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (EngineConfig)new XmlSerializer(typeof(EngineConfig)).Deserialize(stream);
            }
        }
    }

    public class ProxySettings
    {
        public string Address { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }

    public class NorvinixLdapRelation
    {
        public string LdapGroup { get; set; }
        public string NorvinixGroup { get; set; }
    }

    public class MappingItem
    {
        public string LdapAttribute { get; set; }
        public string NorvinixField { get; set; }
    }
}
