using System;
using Microsoft.EntityFrameworkCore;
using MT5.Sql;

namespace MT5.Model
{
    /// <summary>
    /// One table of a database, through a context of its own that lives as long as this object.
    /// </summary>
    public abstract class Dal<TContext, T> : IDisposable where TContext : DbContext, new() where T : class
    {
        private readonly TContext m_context = new TContext();

        public DbSet<T> Table
        {
            get { return m_context.Set<T>(); }
        }

        public int SaveChanges()
        {
            return m_context.SaveChanges();
        }

        public void Dispose()
        {
            m_context.Dispose();
        }
    }

    /// <summary>
    /// Elements, functions, variables and their child rows.
    /// </summary>
    public class PlatformDAL<T> : Dal<PlatformContext, T> where T : class
    {
        public void AddAndSave(T item)
        {
            Table.Add(item);
            SaveChanges();
        }
    }

    /// <summary>
    /// Options, enumerations, UI tables and languages.
    /// </summary>
    public class ConfigDAL<T> : Dal<ConfigContext, T> where T : class
    {
    }

    /// <summary>
    /// Translations.
    /// </summary>
    public class LanguageDAL<T> : Dal<LanguageContext, T> where T : class
    {
    }
}
