/*
 * Plain property classes that the UI exchanges with the business layer, filled by AutoMapper
 * through matching member names. uxDtoFunction and uxDtoVariable extend uxDtoElement and add their
 * own columns. uxDtoLogic and uxDtoLoop extend it as narrower views built from Element and
 * Function. Child rows of an element travel as lists whose items carry the owner's ElementGuid.
 * The remaining classes mirror the configuration tables and expose only the columns the UI reads.
 */
using System;
using System.Collections.Generic;

namespace UxDto
{
    /// <summary>
    /// An element as the UI sees it. The element family is [Serializable] for Utils.Clone and is
    /// read from the JSON files of function and system archives.
    /// </summary>
    [Serializable]
    public class uxDtoElement
    {
        /// <summary>
        /// Child rows refer back to their owner through this value.
        /// </summary>
        public string ElementGuid { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string SystemName { get; set; }
        /// <summary>
        /// The guid of the system that owns this element.
        /// </summary>
        public string SystemGuid { get; set; }
        public string Author { get; set; }
        public string Platform { get; set; }
        public string Comment { get; set; }
        public string Version { get; set; }
        public bool bReadOnly { get; set; }
        /// <summary>
        /// Unlike the lists below, this has no initializer and stays null when there is no tag.
        /// </summary>
        public uxDtoTag Tag { get; set; }
        /// <summary>
        /// Each child list starts empty rather than null, so a new dto can be appended to straight
        /// away.
        /// </summary>
        public List<uxDtoDependency> Dependencies { get; set; } = new List<uxDtoDependency>();
        public List<uxDtoManager> Managers { get; set; } = new List<uxDtoManager>();
        public List<uxDtoDisplayInfo> DisplayInfoes { get; set; } = new List<uxDtoDisplayInfo>();
        public List<uxDtoMessage> Messages { get; set; } = new List<uxDtoMessage>();
        public List<uxDtoCondition> Conditions { get; set; } = new List<uxDtoCondition>();
    }

    [Serializable]
    public class uxDtoFunction : uxDtoElement
    {
        /// <summary>
        /// Filled when mapping from an entity, and ignored when mapping back onto a Function.
        /// </summary>
        public List<uxDtoVariable> Parameters { get; set; } = new List<uxDtoVariable>();
        public string FunctionTypeType { get; set; }
        public string ReturnType { get; set; }
        public string LibraryFunctionName { get; set; }
        public string TimeStamp { get; set; }
        /// <summary>
        /// An int? here, whereas the flags on uxDtoVariable are bool; the mapper converts between
        /// the two forms.
        /// </summary>
        public int? bEntryPoint { get; set; }
        public string Code { get; set; }
        public string CodeType { get; set; }
        public byte[] DrawingXml { get; set; }
    }

    [Serializable]
    public class uxDtoVariable : uxDtoElement
    {
        /// <summary>
        /// Holds the guid of the function whose Parameters include this variable.
        /// </summary>
        public string FunctionParameterGuid { get; set; }
        public string Value { get; set; }
        public string DefaultValue { get; set; }
        public string DataType { get; set; }
        public string VarType { get; set; }
        public string EnumName { get; set; }
        public int DisplayOrder { get; set; }
        public bool DeleteFromModel { get; set; }
        /// <summary>
        /// Converted from the "true"/"false" text stored on Variable.
        /// </summary>
        public bool bOnInputList { get; set; }
        public bool bOnOpenTradeList { get; set; }
    }

    [Serializable]
    public class uxDtoLogic : uxDtoElement
    {
        /// <summary>
        /// Declaring the other constructor removes the implicit parameterless one, so this one is
        /// needed for the mapper and deserializers to create the type.
        /// </summary>
        public uxDtoLogic()
        {
        }

        public uxDtoLogic(string systemName, string name)
        {
            SystemName = systemName;
            Name = name;
            // Only this constructor sets Type; the parameterless path keeps whatever value is
            // mapped in.
            Type = "logic";
        }
    }

    /// <summary>
    /// A loop is stored as a function; Code is its loop statement.
    /// </summary>
    [Serializable]
    public class uxDtoLoop : uxDtoElement
    {
        public string Code { get; set; }
    }

    [Serializable]
    public class uxDtoDependency
    {
        public string ElementGuid { get; set; }
        public string DependencyGuid { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Data { get; set; }
    }

    [Serializable]
    public class uxDtoManager
    {
        public string ElementGuid { get; set; }
        public string Name { get; set; }
    }

    [Serializable]
    public class uxDtoCondition
    {
        public string ElementGuid { get; set; }
        public string LeftOperand { get; set; }
        public string RightOperand { get; set; }
        public string Operator { get; set; }
        public string NextOperation { get; set; }
        /// <summary>
        /// Whole counts, copied as they are stored.
        /// </summary>
        public int NumOpenParenthesis { get; set; }
        public int NumCloseParenthesis { get; set; }
    }

    [Serializable]
    public class uxDtoDisplayInfo
    {
        public string ElementGuid { get; set; }
        public string TreeviewName { get; set; }
        public string TreeviewMenuPath { get; set; }
        public int IconIndexMedium { get; set; }
        public int DisplayOrder { get; set; }
    }

    [Serializable]
    public class uxDtoMessage
    {
        public string ElementGuid { get; set; }
        public string Text { get; set; }
        public string Position { get; set; }
    }

    [Serializable]
    public class uxDtoTag
    {
        public string ElementGuid { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The tag a drawing node carries for its element.
    /// </summary>
    public class uxDtoTagType
    {
        public string ElementGuid { get; set; }
    }

    /// <summary>
    /// Mapped both ways to and from dtoOption.
    /// </summary>
    public class uxDtoOption
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Category { get; set; }
        public string DataType { get; set; }
        public string Value { get; set; }
        public string EnumType { get; set; }
        public string Icon { get; set; }
        public int DisplayOrder { get; set; }
        public string Lang { get; set; }
        public string ToolTip { get; set; }
        public string DefaultValue { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null unless something assigns it.
        /// </summary>
        public List<string> EnumList { get; set; }
    }

    /// <summary>
    /// Filled from the TreeView configuration entity.
    /// </summary>
    public class uxDtoTreeView
    {
        public string GroupName { get; set; }
        public string MenuNames { get; set; }
        public string ImageName { get; set; }
        public int DisplayOrder { get; set; }
        public string ToolTip { get; set; }
        public string Lang { get; set; }
        public string NonDisplayName { get; set; }
    }

    public class uxDtoHowTo
    {
        public string Title { get; set; }
        public string Tag { get; set; }
        public string ToolTip { get; set; }
        public string Type { get; set; }
        public string Link { get; set; }
        public string HelpLink { get; set; }
        public int DisplayOrder { get; set; }
        public string Image { get; set; }
        public string Lang { get; set; }
    }

    public class uxDtoWelcomeIcon
    {
        public string IconType { get; set; }
        public string DisplayName { get; set; }
        public string Name { get; set; }
        public string Image { get; set; }
        public string IconText { get; set; }
        public string ToolTipCaption { get; set; }
        public string ToolTipText { get; set; }
        public string Position { get; set; }
        public string SystemType { get; set; }
        public string ElementGuid { get; set; }
        public string Lang { get; set; }
    }

    public class uxDtoLanguage
    {
        public string Name { get; set; }
        public string Icon { get; set; }
        public int DisplayOrder { get; set; }
        public string Lang { get; set; }
        public int ImageIndex { get; set; }
    }

    /// <summary>
    /// Mapping from the Panel entity copies only Id, because the dto declares no other members.
    /// </summary>
    public class uxDtoPanel
    {
        public int Id { get; set; }
    }

    public class uxDtoDrawingPadNode
    {
        public int Id { get; set; }
    }

    public class uxDtoDrawingPadNodeRow
    {
        public int Id { get; set; }
    }

    /// <summary>
    /// Commands, contexts and toolboxes carry only Id and Lang, so mapping drops any other entity
    /// columns.
    /// </summary>
    public class uxDtoCommand
    {
        public int Id { get; set; }
        public string Lang { get; set; }
    }

    public class uxDtoContext
    {
        public int Id { get; set; }
        public string Lang { get; set; }
    }

    public class uxDtoToolBox
    {
        public int Id { get; set; }
        public string Lang { get; set; }
    }
}
