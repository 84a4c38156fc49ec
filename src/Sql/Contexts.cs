/*
 * Defines three Entity Framework Core contexts over SQLite, each reading its connection string
 * from the config file by name. PlatformContext holds elements and the child rows keyed by their
 * guid, ConfigContext holds the UI configuration tables, and LanguageContext holds translations.
 * Constructing any of them calls EnsureCreated. PlatformContext's SaveChanges removes the child
 * rows of deleted elements itself, repeating until no newly deleted element remains.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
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
            // m_connectionName must be assigned before this call, because EnsureCreated makes the
            // context configure itself through OnConfiguring. EnsureCreated leaves a database that
            // already has tables as it is, so model changes do not alter existing files.
            Database.EnsureCreated();
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // For a name missing from the config file, the indexer returns null and this line
            // throws.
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
            // Element is keyed by its guid. Each child table below points back through its own
            // required ElementGuid column.
            modelBuilder.Entity<Element>().HasKey(e => e.ElementGuid);
            modelBuilder.Entity<Element>().HasMany(e => e.Dependencies).WithOne().HasForeignKey(d => d.ElementGuid).IsRequired();
            modelBuilder.Entity<Element>().HasMany(e => e.DisplayInfoes).WithOne().HasForeignKey(d => d.ElementGuid).IsRequired();
            modelBuilder.Entity<Element>().HasMany(e => e.Conditions).WithOne().HasForeignKey(d => d.ElementGuid).IsRequired();
            modelBuilder.Entity<Element>().HasMany(e => e.Messages).WithOne().HasForeignKey(d => d.ElementGuid).IsRequired();
            // Managers is the only collection that also has a navigation back to its Element.
            modelBuilder.Entity<Element>().HasMany(e => e.Managers).WithOne(m => m.Element).HasForeignKey(d => d.ElementGuid).IsRequired();
            // A one-to-one link in which the Tag row carries the foreign key.
            modelBuilder.Entity<Element>().HasOne(e => e.Tag).WithOne().HasForeignKey<Tag>(t => t.ElementGuid).IsRequired();
            // Parameters are Variable rows whose FunctionParameterGuid holds the function's guid.
            // The key is not required, so a Variable need not belong to a function.
            modelBuilder.Entity<Function>().HasMany(f => f.Parameters).WithOne().HasForeignKey(v => v.FunctionParameterGuid);
            // Each Variable owns at most one Offset row, keyed by the variable's ElementGuid.
            modelBuilder.Entity<Variable>().HasOne(v => v.Offset).WithOne().HasForeignKey<Offset>(o => o.ElementGuid).IsRequired();
        }

        /// <summary>
        /// A deleted element takes its child rows, and a function its parameter rows, with it, as
        /// the database's cascade would (it is opened with Foreign Keys=False).
        /// </summary>
        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            // Elements already cascaded, so a later pass does not process them again.
            var done = new HashSet<Element>();
            List<Element> deleted;
            // Removing a function's parameters marks more Elements as Deleted, so the scan
            // repeats. For example, deleting a function marks its parameter variables; the next
            // pass removes each variable's Offset and other rows; a third pass finds nothing and
            // ends. ToList materializes the list because RemoveRange changes the tracker during
            // the loop.
            while ((deleted = ChangeTracker.Entries<Element>().Where(e => e.State == EntityState.Deleted && !done.Contains(e.Entity)).Select(e => e.Entity).ToList()).Count > 0)
                foreach (Element element in deleted)
                {
                    // Each Set query reads matching rows from the database, and RemoveRange marks
                    // the loaded rows for deletion.
                    string guid = element.ElementGuid;
                    done.Add(element);
                    RemoveRange(Set<Dependency>().Where(r => r.ElementGuid == guid));
                    RemoveRange(Set<Condition>().Where(r => r.ElementGuid == guid));
                    RemoveRange(Set<Manager>().Where(r => r.ElementGuid == guid));
                    RemoveRange(Set<DisplayInfo>().Where(r => r.ElementGuid == guid));
                    RemoveRange(Set<Message>().Where(r => r.ElementGuid == guid));
                    RemoveRange(Set<Tag>().Where(r => r.ElementGuid == guid));
                    RemoveRange(Set<Offset>().Where(r => r.ElementGuid == guid));
                    // Only a function has parameter rows to remove.
                    if (element is Function)
                        RemoveRange(Set<Variable>().Where(v => v.FunctionParameterGuid == guid));
                }
            // The cascaded deletions and the caller's own changes are written in this single save.
            // The parameterless SaveChanges also routes through this overload.
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }
    }

    public class ConfigContext : SqliteContext
    {
        public ConfigContext() : base("ConfigDb")
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Every entity type here relies on Entity Framework conventions for its table and key.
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
            // The only table in the language database.
            modelBuilder.Entity<Translation>();
        }
    }
}
