/*
 * Reads and writes user option rows through ConfigDAL<UserOption>, matching each one by name and
 * the current Program.Culture, so one name can hold a separate row per language. Each method opens
 * its own context and disposes it, and writes are committed by SaveChanges before disposal. The
 * listing methods return options with a positive DisplayOrder, highest first. For options that
 * have an EnumType, they then load the allowed values from Enumeration rows in a second context.
 */
using MT5.Model;
using ProgramMain;
using System;
using System.Collections.Generic;
using System.Linq;
using UxDto;

namespace BLL
{
    public class Options
    {
        public Options()
        {

        }

        /// <summary>
        /// Returns an empty string, not null, when no row matches.
        /// </summary>
        public string GetValue(string name)
        {
            string s = "";
            using (var dao = new ConfigDAL<UserOption>())
            {
                var o = dao.Table.Where(c => c.Name == name && c.Lang == Program.Culture).FirstOrDefault();
                if (o != null)
                    s = o.Value;
            }
            return s;
        }

        /// <summary>
        /// Changes only an existing row; when none matches, nothing is added and SaveChanges runs
        /// with no pending changes.
        /// </summary>
        public void SetValue(string name, string value, bool setDefault = false)
        {
            using (var dao = new ConfigDAL<UserOption>())
            {
                var o = dao.Table.Where(c => c.Name == name && c.Lang == Program.Culture).FirstOrDefault();
                if (o != null)
                {
                    o.Value = value;
                    if (setDefault)
                        o.DefaultValue = value;
                }
                dao.SaveChanges();
            }
        }

        /// <summary>
        /// Copies the dto onto the matching row, or creates a new UserOption from it and adds it,
        /// then saves.
        /// </summary>
        public void Save(dtoOption dto)
        {
            using (var dao = new ConfigDAL<UserOption>())
            {
                var o = dao.Table.Where(c => c.Name == dto.Name && c.Lang == Program.Culture).FirstOrDefault();

                if (o != null)
                {
                    o.Set(dto);
                }
                else
                {
                    o = new UserOption().Set(dto);
                    dao.Table.Add(o);
                }
                dao.SaveChanges();
            }
        }

        /// <summary>
        /// Unlike the single-item Save, entries with no matching row are skipped rather than
        /// inserted. The updates are committed together by one SaveChanges.
        /// </summary>
        public void Save(List<dtoOption> dtoList)
        {
            using (var dao = new ConfigDAL<UserOption>())
            {
                foreach (var dto in dtoList)
                {
                    var o = dao.Table.Where(c => c.Name == dto.Name && c.Lang == Program.Culture).FirstOrDefault();

                    if (o != null)
                    {
                        o.Set(dto);
                    }
                            
                }
                dao.SaveChanges();
            }
        }

        /// <summary>
        /// Returns null when the option is missing.
        /// </summary>
        public dtoOption Get(string name)
        {
            dtoOption dto = null;
            using (var dao = new ConfigDAL<UserOption>())
            {
                var o = dao.Table.Where(c => c.Name == name && c.Lang == Program.Culture).FirstOrDefault();

                if (o != null)
                {
                    dto = new dtoOption().Set(o);
                }
            }
            return dto;
        }

        /// <summary>
        /// Options with DisplayOrder 0 or below are left out, so orders 5, 2 and 0 yield the 5 and
        /// then the 2.
        /// </summary>
        public List<dtoOption> GetAll()
        {
            var list = new List<dtoOption>();
            try
            {
                using (var dao = new ConfigDAL<UserOption>())
                {
                    list = dao.Table.Where(o => o.DisplayOrder > 0
                        && o.Lang == Program.Culture).OrderByDescending(o => o.DisplayOrder).ToList().
                        ConvertAll(new Converter<UserOption, dtoOption>(x => new dtoOption().Set(x)));
                }
                // EnumList receives the Value of every Enumeration whose Name equals the option's
                // EnumType, with one query per option.
                using (var dao = new ConfigDAL<Enumeration>())
                {
                    foreach (var dto in list)
                    {
                        if (!string.IsNullOrEmpty(dto.EnumType))
                            dto.EnumList = dao.Table.Where(i => i.Name == dto.EnumType)
                                .Select(i => i.Value).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                // The caller gets an empty list if the first query fails, or options with only
                // some EnumLists filled if a later lookup fails.
                Utils.Log(ex);
            }
            return list;
        }

        /// <summary>
        /// Uses the same selection, order and enum filling as GetAll, but fills uxDtoOption objects
        /// through Utils.Set.
        /// </summary>
        public static List<uxDtoOption> GetAllUxDto()
        {
            var list = new List<uxDtoOption>();
            try
            {
                using (var dao = new ConfigDAL<UserOption>())
                {
                    foreach (var o in dao.Table.Where(o => o.DisplayOrder > 0
                        && o.Lang == Program.Culture).OrderByDescending(o => o.DisplayOrder).ToList())
                    {
                        var dto = new uxDtoOption();
                        Utils.Set(o, ref dto);
                        list.Add(dto);
                    }
                }
                using (var dao = new ConfigDAL<Enumeration>())
                {
                    foreach (var dto in list)
                    {
                        if (!string.IsNullOrEmpty(dto.EnumType))
                            dto.EnumList = dao.Table.Where(i => i.Name == dto.EnumType)
                                .Select(i => i.Value).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Log(ex);
            }
            return list;
        }


    }
}
