/*
 * Entity Framework context exposing the three tables as DbSets, configured from the connection
 * string entry named mukatabatAppDBEntities.
 */
namespace MukatabatApp
{
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    
    public class mukatabatAppDBEntities : DbContext
    {
        public mukatabatAppDBEntities()
            : base("name=mukatabatAppDBEntities")
        {
        }
    
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Throwing here makes building the model from these classes fail, so the mapping must
            // come from the configured model metadata.
            throw new UnintentionalCodeFirstException();
        }
    
        public virtual DbSet<files_tbl> files_tbl { get; set; }
        public virtual DbSet<mukatabat_tbl> mukatabat_tbl { get; set; }
        public virtual DbSet<settings_tbl> settings_tbl { get; set; }
    }
}
