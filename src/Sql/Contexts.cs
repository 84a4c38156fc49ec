using System.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using MT5.Model;

namespace MT5.Sql
{
    /// <summary>
    /// A SQLite database whose connection string the application's config file names; its schema
    /// is created on first use. Navigations read after the context is gone stay unloaded.
    /// </summary>
    public abstract class SqliteContext : DbContext
    {
        private readonly string m_connectionName;

        protected SqliteContext(string connectionName)
        {
            m_connectionName = connectionName;
            Database.EnsureCreated();
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite(ConfigurationManager.ConnectionStrings[m_connectionName].ConnectionString)
                .ConfigureWarnings(w => w.Ignore(CoreEventId.LazyLoadOnDisposedContextWarning));
        }
    }

    public class PlatformContext : SqliteContext
    {
        public PlatformContext() : base("PlatformDb")
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Element>().HasKey(e => e.ElementGuid);
            modelBuilder.Entity<Element>().HasMany(e => e.Dependencies).WithOne().HasForeignKey(d => d.ElementGuid).IsRequired();
            modelBuilder.Entity<Element>().HasMany(e => e.DisplayInfoes).WithOne().HasForeignKey(d => d.ElementGuid).IsRequired();
            modelBuilder.Entity<Element>().HasMany(e => e.Conditions).WithOne().HasForeignKey(d => d.ElementGuid).IsRequired();
            modelBuilder.Entity<Element>().HasMany(e => e.Messages).WithOne().HasForeignKey(d => d.ElementGuid).IsRequired();
            modelBuilder.Entity<Element>().HasMany(e => e.Managers).WithOne(m => m.Element).HasForeignKey(d => d.ElementGuid).IsRequired();
            modelBuilder.Entity<Element>().HasOne(e => e.Tag).WithOne().HasForeignKey<Tag>(t => t.ElementGuid).IsRequired();
            modelBuilder.Entity<Function>().HasMany(f => f.Parameters).WithOne().HasForeignKey(v => v.FunctionParameterGuid);
            modelBuilder.Entity<Variable>().HasOne(v => v.Offset).WithOne().HasForeignKey<Offset>(o => o.ElementGuid).IsRequired();
        }
    }

    public class ConfigContext : SqliteContext
    {
        public ConfigContext() : base("ConfigDb")
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<UserOption>();
            modelBuilder.Entity<Enumeration>();
            modelBuilder.Entity<Panel>();
            modelBuilder.Entity<MT5.Model.TreeView>();
            modelBuilder.Entity<DrawingPadNode>();
            modelBuilder.Entity<DrawingPadNodeRow>();
            modelBuilder.Entity<HowTo>();
            modelBuilder.Entity<WelcomeIcon>();
            modelBuilder.Entity<Command>();
            modelBuilder.Entity<Context>();
            modelBuilder.Entity<ToolBox>();
            modelBuilder.Entity<Language>();
        }
    }

    public class LanguageContext : SqliteContext
    {
        public LanguageContext() : base("LanguageDb")
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Translation>();
        }
    }
}
