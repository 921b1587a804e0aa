using System.Configuration;

namespace DynORM.ConfigExtensions
{
    /// <summary>
    /// The database a parameterless BLLAdaptiveMapper works on, from the application's
    /// configuration file:
    /// &lt;section name="databaseConfig" type="DynORM.ConfigExtensions.DatabaseConfigSection, DynORM" /&gt;
    /// and &lt;databaseConfig connectionString="..." DBMS="PostgreSQL" /&gt;, DBMS naming a DBMSTypes member.
    /// </summary>
    public class DatabaseConfigSection : ConfigurationSection
    {
        public const string SectionName = "databaseConfig";

        public static DatabaseConfigSection Settings
        {
            get { return (DatabaseConfigSection)ConfigurationManager.GetSection(SectionName); }
        }

        [ConfigurationProperty("connectionString", IsRequired = true)]
        public string ConnectionString
        {
            get { return (string)this["connectionString"]; }
            set { this["connectionString"] = value; }
        }

        [ConfigurationProperty("DBMS", IsRequired = true)]
        public string DBMS
        {
            get { return (string)this["DBMS"]; }
            set { this["DBMS"] = value; }
        }
    }
}
