/*
 * Keeps in-memory lists of UI elements keyed by tree name, each created on first use. It also
 * declares the parameter data type enum.
 */
using System.Collections.Generic;
using UxDto;

namespace Shell.Classes.Tree
{
    /// <summary>
    /// The nodes of the shell's trees, per tree name.
    /// </summary>
    public static class TreeUtil
    {
        private static readonly Dictionary<string, List<uxDtoElement>> m_trees = new Dictionary<string, List<uxDtoElement>>();

        public static List<uxDtoElement> GetNodes(string treeName)
        {
            // Unknown names get an empty list. The live list is returned, so changes a caller
            // makes to it change the stored tree.
            if (!m_trees.ContainsKey(treeName))
                m_trees[treeName] = new List<uxDtoElement>();
            return m_trees[treeName];
        }

        public static void AddTreeNode(uxDtoElement element, string treeName)
        {
            // No check for duplicates, so the same element can be added twice.
            GetNodes(treeName).Add(element);
        }

        public static void RemoveFromTree(uxDtoElement element, string treeName)
        {
            // Matches on ElementGuid, so this removes every entry with that guid, including
            // separate instances.
            GetNodes(treeName).RemoveAll(e => e.ElementGuid == element.ElementGuid);
        }
    }
}

namespace PlatformEnum
{
    public enum ParamterDataType
    {
        INT,
        STRING,
        BOOL,
        COLOR,
        DATETIME,
        DOUBLE,
        UNDEFINED
    }
}
