using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using CALBEREL.Atlas.Data;

namespace CALBEREL.Atlas.EfDataModel
{
    /// <summary>The federation settings row of the main database (Entity Framework 6).</summary>
    [Table("FederationSettings")]
    public class EfFederationSettings
    {
        [Key]
        public int ID { get; set; }
        public string CertificateThumbprint { get; set; }
        public string FQDN { get; set; }
        public string LocalHost { get; set; }
        public int? LocalHostPort { get; set; }
        public string LocalHostProtocol { get; set; }
        public bool FederationActivation { get; set; }
        public bool OpenFederationActivation { get; set; }
        public bool StaticRouteActivation { get; set; }
    }

    /// <summary>A static route to a federation partner (Entity Framework 6).</summary>
    [Table("FederationEndPoints")]
    public class EfEndPoints
    {
        [Key]
        public int ID { get; set; }
        public string HostName { get; set; }
        public string IP { get; set; }
        public int? Port { get; set; }
        public string Protocol { get; set; }
        public bool IsActive { get; set; }
        public string Remarks { get; set; }
    }

    /// <summary>The server's Entity Framework 6 model of the main database (the tables the modules read this way).</summary>
    public class EfDbContext : DbContext
    {
        static EfDbContext()
        {
            // The tables belong to the server's schema: the model never creates or migrates them.
            Database.SetInitializer<EfDbContext>(null);
        }

        private EfDbContext(System.Data.Common.DbConnection a_connection, bool a_ownsConnection)
            : base(a_connection, a_ownsConnection) { }

        public static EfDbContext Create(ATDataConnection a_connection, bool a_ownsConnection)
        {
            return new EfDbContext(new System.Data.SqlClient.SqlConnection(a_connection.ConnectionString), a_ownsConnection);
        }

        public virtual DbSet<EfFederationSettings> FederationSettings { get; set; }
        public virtual DbSet<EfEndPoints> EndPoints { get; set; }
    }
}
