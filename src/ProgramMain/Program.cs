/*
 * Holds the process-wide state the business layer reads: culture and platform strings, one
 * ShellService, and the selected system kept in Globals.Active. ShellService.LoadSystem replaces
 * that selection with the stored system that Utils.GetSystem returns. SelectedSystemGuid and
 * SelectedSystemName read through the selection, so both are null until a system is loaded. Log
 * appends timestamped lines to a file next to the executable. Mapper builds a single AutoMapper
 * configuration on first use, mapping model entities to the uxDto types and to the dto types, and
 * back where a reverse map is declared.
 */
using System;
using System.IO;
using AutoMapper;
using BLL;
using MT5.Model;
using UxDto;

namespace ProgramMain
{
    /// <summary>
    /// The program's state that the business layer reads. The selected system is
    /// Globals.Active.SelectedSystem; a system is its own system, so its guid is its ElementGuid.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Null until the first read of Mapper, which then caches the built mapper here.
        /// </summary>
        private static IMapper m_mapper;

        public static string Culture { get; set; } = "en";
        public static string Platform { get; set; } = "mt5";
        public static ShellService ShellService { get; } = new ShellService();

        public static string SelectedSystemGuid
        {
            // The null-conditional gives null instead of throwing while no system is selected.
            get { return Globals.Active.SelectedSystem?.ElementGuid; }
        }

        public static string SelectedSystemName
        {
            get { return Globals.Active.SelectedSystem?.Name; }
        }

        /// <summary>
        /// Timestamped lines, in BLL.log beside the program.
        /// </summary>
        public static string LogFile
        {
            // BaseDirectory is the folder the program was loaded from, so the log does not move
            // when the working directory changes.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BLL.log"); }
        }

        public static void Log(string text)
        {
            // Each call opens the file, appends to it and closes it, and creates the file if it is
            // missing. The prefix is local time to the millisecond, then one space, then the text.
            // IO failures propagate to the caller.
            File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
        }

        public static void Log(Exception ex)
        {
            // Exception.ToString includes the type, message, stack trace and any inner exceptions.
            Log(ex.ToString());
        }

        public static IMapper Mapper
        {
            get
            {
                // The first read runs Configure and builds the mapper, and every later read
                // returns that same instance.
                if (m_mapper == null)
                    m_mapper = new MapperConfiguration(Configure).CreateMapper();
                return m_mapper;
            }
        }

        private static void Configure(IMapperConfigurationExpression cfg)
        {
            // Flags are "true"/"false" text in Variable and int? in Function.
            cfg.CreateMap<string, bool>().ConvertUsing(s => Utils.Convert(s));
            // bool.ToString gives "True" or "False", so lowercasing makes the text "true" or
            // "false".
            cfg.CreateMap<bool, string>().ConvertUsing(b => b.ToString().ToLower());
            cfg.CreateMap<int?, bool>().ConvertUsing(i => Utils.Convert(i));
            cfg.CreateMap<bool, int?>().ConvertUsing(b => Utils.Convert(b));

            // The configuration-table entities map one way only, to their UI dtos.
            cfg.CreateMap<Panel, uxDtoPanel>();
            cfg.CreateMap<MT5.Model.TreeView, uxDtoTreeView>();
            cfg.CreateMap<DrawingPadNode, uxDtoDrawingPadNode>();
            cfg.CreateMap<DrawingPadNodeRow, uxDtoDrawingPadNodeRow>();
            cfg.CreateMap<Command, uxDtoCommand>();
            cfg.CreateMap<Context, uxDtoContext>();
            cfg.CreateMap<ToolBox, uxDtoToolBox>();
            cfg.CreateMap<UserOption, dtoOption>();
            cfg.CreateMap<dtoOption, UserOption>();
            cfg.CreateMap<dtoOption, uxDtoOption>().ReverseMap();

            // Include makes a map to uxDtoElement whose source is really a Function or Variable
            // produce a uxDtoFunction or uxDtoVariable, so the derived fields survive.
            cfg.CreateMap<Element, uxDtoElement>().Include<Function, uxDtoFunction>().Include<Variable, uxDtoVariable>();
            cfg.CreateMap<Function, uxDtoFunction>();
            cfg.CreateMap<Variable, uxDtoVariable>();
            // uxDtoLogic and uxDtoLoop are narrower views; their members are filled by matching
            // names on Element and Function.
            cfg.CreateMap<Element, uxDtoLogic>();
            cfg.CreateMap<Function, uxDtoLoop>();
            cfg.CreateMap<uxDtoElement, Element>();
            // Mapping a dto onto a Function leaves the entity's Parameters as they were.
            cfg.CreateMap<uxDtoFunction, Function>().ForMember(f => f.Parameters, o => o.Ignore());
            cfg.CreateMap<uxDtoVariable, Variable>();
            cfg.CreateMap<Dependency, uxDtoDependency>().ReverseMap();
            cfg.CreateMap<Condition, uxDtoCondition>().ReverseMap();
            cfg.CreateMap<Manager, uxDtoManager>().ReverseMap();
            cfg.CreateMap<DisplayInfo, uxDtoDisplayInfo>().ReverseMap();
            cfg.CreateMap<Message, uxDtoMessage>().ReverseMap();
            // A stored tag keeps its element; a new one takes it from the element it is set on.
            cfg.CreateMap<Tag, uxDtoTag>().ReverseMap().ForMember(t => t.ElementGuid, o => o.Ignore());

            // The flowchart XML writes every element's version, so no dto element's is null.
            cfg.ForAllMaps((map, m) =>
            {
                // ForAllMaps is applied when the configuration is built, so the maps declared
                // below it are covered too. That includes dtoElement and every type derived from
                // it.
                if (typeof(dtoElement).IsAssignableFrom(map.DestinationType))
                    m.ForMember("Version", o => o.NullSubstitute(""));
            });
            // Element and Function map only toward the dto types, while Variable maps both ways.
            cfg.CreateMap<Element, dtoElement>();
            cfg.CreateMap<Function, dtoFunction>();
            cfg.CreateMap<Variable, dtoVariable>();
            cfg.CreateMap<dtoVariable, Variable>();
            cfg.CreateMap<Dependency, dtoDependency>().ReverseMap();
            cfg.CreateMap<Condition, dtoCondition>().ReverseMap();
            // These pairs convert between the dto and uxDto forms directly, without going through
            // an entity.
            cfg.CreateMap<dtoFunction, uxDtoFunction>().ReverseMap();
            cfg.CreateMap<dtoVariable, uxDtoVariable>().ReverseMap();
            cfg.CreateMap<dtoDependency, uxDtoDependency>().ReverseMap();
            cfg.CreateMap<dtoCondition, uxDtoCondition>().ReverseMap();
        }
    }

    /// <summary>
    /// One ActiveState instance for the whole process.
    /// </summary>
    public static class Globals
    {
        public static ActiveState Active { get; } = new ActiveState();
    }

    /// <summary>
    /// What the shell has open.
    /// </summary>
    public class ActiveState
    {
        /// <summary>
        /// Null until ShellService.LoadSystem sets it.
        /// </summary>
        public uxDtoFunction SelectedSystem { get; set; }
    }

    public class ShellService
    {
        /// <summary>
        /// Makes the stored system with this guid the active one.
        /// </summary>
        public void LoadSystem(string systemGuid)
        {
            // Whatever GetSystem returns replaces the previous selection outright.
            Globals.Active.SelectedSystem = Utils.GetSystem(systemGuid);
        }
    }
}
