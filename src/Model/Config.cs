/*
 * Entity rows of the configuration and translation databases, reached through ConfigDAL and
 * LanguageDAL. Each has an int Id, which Entity Framework Core takes as the key by convention.
 * Several rows carry a Lang column, so one table holds rows for every culture. Only UserOption has
 * behaviour: it fills itself from a dtoOption and stamps the current culture.
 */
using BLL;
using ProgramMain;

namespace MT5.Model
{
    /// <summary>
    /// A user option of one culture (Lang).
    /// </summary>
    public class UserOption
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Rows with the same Name but different cultures are separate rows; Set fills this column
        /// from Program.Culture.
        /// </summary>
        public string Lang { get; set; }
        public string Value { get; set; }
        public string DefaultValue { get; set; }
        public string DisplayName { get; set; }
        public string Category { get; set; }
        public string DataType { get; set; }
        public string EnumType { get; set; }
        public string Icon { get; set; }
        public int? DisplayOrder { get; set; }
        public string ToolTip { get; set; }

        /// <summary>
        /// Copies the dto's fields; the row belongs to the current culture.
        /// </summary>
        public UserOption Set(dtoOption option)
        {
            Program.Mapper.Map(option, this);
            // Lang is assigned after the mapping so that Program.Culture wins over any Lang the
            // dto carries. With Culture "en", the row is saved as an English row even when the dto
            // came from another culture's row.
            Lang = Program.Culture;
            return this;
        }
    }

    public class Enumeration
    {
        public int Id { get; set; }
        /// <summary>
        /// ImportMt5Functions.LoadEnumsFromFileSystem treats Name and Value together as the
        /// identity: an imported row first removes every stored row with the same pair.
        /// </summary>
        public string Name { get; set; }
        public string Value { get; set; }
        public string EnumType { get; set; }
        public string UserValue { get; set; }
        /// <summary>
        /// This is non-nullable, unlike the int? DisplayOrder of Language, TreeView and UserOption,
        /// so an imported object that lacks it is stored with 0.
        /// </summary>
        public int DisplayOrder { get; set; }
    }

    /// <summary>
    /// Panel, DrawingPadNode and DrawingPadNodeRow carry only their key here.
    /// </summary>
    public class Panel
    {
        public int Id { get; set; }
    }

    public class TreeView
    {
        public int Id { get; set; }
        public string GroupName { get; set; }
        public string MenuNames { get; set; }
        public string ImageName { get; set; }
        public int? DisplayOrder { get; set; }
        public string ToolTip { get; set; }
        public string Lang { get; set; }
        public string NonDisplayName { get; set; }
    }

    public class DrawingPadNode
    {
        public int Id { get; set; }
    }

    public class DrawingPadNodeRow
    {
        public int Id { get; set; }
    }

    public class HowTo
    {
        public int Id { get; set; }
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

    public class WelcomeIcon
    {
        public int Id { get; set; }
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

    public class Command
    {
        public int Id { get; set; }
        public string Lang { get; set; }
    }

    public class Context
    {
        public int Id { get; set; }
        public string Lang { get; set; }
    }

    public class ToolBox
    {
        public int Id { get; set; }
        public string Lang { get; set; }
    }

    public class Language
    {
        public int Id { get; set; }
        /// <summary>
        /// BLL.Language.GetIndex matches this column exactly, after ordering the rows by
        /// DisplayOrder.
        /// </summary>
        public string Name { get; set; }
        public string Icon { get; set; }
        public int? DisplayOrder { get; set; }
        public string Lang { get; set; }
    }

    public class Translation
    {
        public int Id { get; set; }
        public string Culture { get; set; }
        public string OriginalText { get; set; }
        public string TranslatedText { get; set; }
    }
}
