/*
 * Exercises the option store, the culture-filtered UI configuration readers and the translation
 * tables against the config and language databases. Each test seeds rows through the shared base
 * class and sets Program.Culture before reading, because the readers under test filter by it.
 * Names and cultures get a Short() suffix so that rows from other runs cannot match. The
 * translation test must store its rows before calling BuildLanguageTables, since the lookups read
 * the tables that call builds.
 */
using System.Collections.Generic;
using System.Linq;
using MT5.Model;
using ProgramMain;
using UxDto;
using Xunit;

namespace BLL.Tests
{
    /// <summary>Options, UI configuration tables and translation (config and language databases).</summary>
    public class ConfigTests : TestBase
    {
        [Fact]
        public void Options_AreSavedReadSetAndListedPerCulture()
        {
            // The suffixes make the culture and names unique, so the counts and lists below see
            // only this test's rows.
            string culture = "o" + Short(), name = "opt" + Short(), enumName = "E" + Short();
            Program.Culture = culture;
            var options = new Options();

            // Saving the same name twice overwrites it, so GetValue returns "2" and not "1".
            options.Save(new dtoOption { Name = name, Category = "General", Value = "1" });
            options.Save(new dtoOption { Name = name, Category = "General", Value = "2" });
            Assert.Equal("2", options.GetValue(name));
            // With the third argument true, Value and DefaultValue both end up as "3".
            options.SetValue(name, "3", true);
            Assert.Equal(new[] { "3", "3" }, new[] { options.Get(name).Value, options.Get(name).DefaultValue });
            // Utils.SetOption goes through the uxDto layer but updates the same stored option,
            // which reads back as "4".
            Utils.SetOption(new uxDtoOption { Name = name, Category = "General", Value = "4" });
            Assert.Equal("4", Utils.GetOption(name).Value);
            // Four writes under one name and culture must leave exactly one UserOption row.
            using (var dal = new ConfigDAL<UserOption>())
                Assert.Equal(1, dal.Table.Count(o => o.Name == name && o.Lang == culture));
            string added = "add" + Short();
            // An option that is not stored yet is created with every descriptive field. The row
            // read back also carries the current culture as Lang.
            Utils.SetOption(new uxDtoOption { Name = added, DisplayName = "Added", Category = "General", DataType = "int", Icon = "i.png", ToolTip = "tip", DisplayOrder = 3 });
            uxDtoOption got = Utils.GetOption(added);
            Assert.Equal(new[] { "Added", "int", "i.png", "tip", culture, "3" }, new[] { got.DisplayName, got.DataType, got.Icon, got.ToolTip, got.Lang, got.DisplayOrder.ToString() });

            // GetAll: DisplayOrder > 0 only, highest first, with the values of the option's enum.
            Seed(new Enumeration { Name = enumName, Value = "A", EnumType = "user", DisplayOrder = 1 },
                 new Enumeration { Name = enumName, Value = "B", EnumType = "user", DisplayOrder = 2 });
            // All three rows are in the current culture. "hidden" has DisplayOrder 0 and must be
            // left out, and "low" points at the enumeration seeded just above.
            Seed(new UserOption { Name = "low", Lang = culture, DisplayOrder = 1, EnumType = enumName },
                 new UserOption { Name = "high", Lang = culture, DisplayOrder = 5 },
                 new UserOption { Name = "hidden", Lang = culture, DisplayOrder = 0 });
            // GetAll reads in the current culture, which now holds the option saved under name,
            // the added one and these three.
            List<dtoOption> all = options.GetAll();
            // The order is high (5), added (3), low (1). The option saved under name and "hidden"
            // are not listed.
            Assert.Equal(new[] { "high", added, "low" }, all.Select(o => o.Name));
            // The third entry is "low", and its EnumList holds the enum's values. Sorting keeps
            // the check independent of the stored order.
            Assert.Equal(new[] { "A", "B" }, all[2].EnumList.OrderBy(v => v));

            // A fresh culture has no rows, so GetValue falls back to an empty string and GetAll to
            // an empty list.
            Program.Culture = "o" + Short();
            Assert.Equal("", options.GetValue(name));
            Assert.Empty(options.GetAll());
        }

        [Fact]
        public void UiConfiguration_IsReadAndFilteredByCulture()
        {
            // There are two cultures so the filters can be told apart: culture is the current one
            // and other is foreign.
            string culture = "u" + Short(), other = "v" + Short(), group = "grp" + Short();
            Program.Culture = culture;

            // Panels and drawing-pad nodes and rows are seeded with default values. Only their ids
            // are looked for in what the readers return.
            var panel = Seed(new Panel())[0];
            var node = Seed(new DrawingPadNode())[0];
            var row = Seed(new DrawingPadNodeRow())[0];
            Seed(new MT5.Model.TreeView { GroupName = group, MenuNames = "a;b", DisplayOrder = 2, Lang = culture });
            Assert.Contains(Utils.GetPanels(), p => p.Id == panel.Id);
            Assert.Contains(Utils.GetDrawingPadNodes(), n => n.Id == node.Id);
            Assert.Contains(Utils.GetDrawingPadNodeRows(), r => r.Id == row.Id);
            // The group name is unique to this run, so it alone identifies the seeded tree view,
            // together with its other fields.
            Assert.Contains(Utils.GetTreeViews(), t => t.GroupName == group && t.MenuNames == "a;b" && t.DisplayOrder == 2);

            // HowTos come back in the current culture, sorted by DisplayOrder ascending. "foreign"
            // is dropped even though its order is the lowest.
            Seed(new HowTo { Title = "second", DisplayOrder = 2, Lang = culture },
                 new HowTo { Title = "first", DisplayOrder = 1, Lang = culture },
                 new HowTo { Title = "foreign", DisplayOrder = 0, Lang = other });
            Assert.Equal(new[] { "first", "second" }, Utils.GetHowTos().Select(h => h.Title));
            Seed(new WelcomeIcon { Name = "mine", Lang = culture, ElementGuid = "g1" }, new WelcomeIcon { Name = "foreign", Lang = other });
            // Assert.Single shows that the foreign icon is filtered out and only this culture's
            // row remains.
            Assert.Equal("g1", Assert.Single(Utils.GetWelcomeIcons()).ElementGuid);

            // The same culture rule is checked for commands, contexts and tool-box items.
            ByCulture(l => new Command { Lang = l }, c => c.Id, culture, other, c => Utils.GetCommands(c).Select(x => x.Id));
            ByCulture(l => new Context { Lang = l }, c => c.Id, culture, other, c => Utils.GetContexts(c).Select(x => x.Id));
            ByCulture(l => new ToolBox { Lang = l }, c => c.Id, culture, other, c => Utils.GetToolBox(c).Select(x => x.Id));
        }

        /// <summary>Every row without a culture, the culture's rows with one.</summary>
        private static void ByCulture<T>(System.Func<string, T> row, System.Func<T, int> id, string culture, string other, System.Func<string, IEnumerable<int>> get) where T : class
        {
            // One row is seeded in culture and one in other, in that order, so ids[0] is the
            // current culture's row.
            var ids = Seed(row(culture), row(other)).Select(id).ToList();
            // Asking for culture yields exactly that first row.
            Assert.Equal(ids.Take(1), get(culture));
            // Asking with an empty culture must return both seeded ids among its rows.
            Assert.Subset(new HashSet<int>(get("")), new HashSet<int>(ids));
        }

        [Fact]
        public void Translation_TablesTranslateAndLanguagesAreFound()
        {
            // BuildLanguageTables adds a language once per process, so the codes are new ones; they
            // sort before every stored language so their flag indexes are 0 and 1.
            string code = "t" + Short(), code2 = "t" + Short(), text = "Hello " + Short();
            // min is the lowest stored DisplayOrder, or 0 when there is none. The new languages go
            // two and one below it.
            int min;
            using (var dal = new ConfigDAL<MT5.Model.Language>())
                min = dal.Table.Select(l => l.DisplayOrder).ToList().Min() ?? 0;
            Seed(new MT5.Model.Language { Lang = code, Name = "N" + code, DisplayOrder = min - 2 },
                 new MT5.Model.Language { Lang = code2, Name = "N" + code2, DisplayOrder = min - 1 });
            // A language needs one row per English text; texts are paired in OriginalText order.
            using (var dal = new LanguageDAL<Translation>())
            {
                // The test text is stored and saved first so that the query below includes it.
                dal.Table.Add(new Translation { Culture = "en", OriginalText = text, TranslatedText = text });
                dal.SaveChanges();
                // Every English text gets a row in code: "Hallo" for the test text, and the
                // English text unchanged for the others. code2 gets no rows.
                foreach (string en in dal.Table.Where(t => t.Culture == "en").Select(t => t.OriginalText).ToList())
                    dal.Table.Add(new Translation { Culture = code, OriginalText = en, TranslatedText = en == text ? "Hallo" : en });
                dal.SaveChanges();
            }

            // This runs only after the rows are stored, since the lookups below read the tables it
            // builds.
            Utils.BuildLanguageTables();
            // code translates the text, "en" returns it as it is, and code2, which has no rows,
            // also returns the untranslated text.
            Assert.Equal("Hallo", Utils._T(text, code));
            Assert.Equal(text, Utils._T(text, "en"));
            Assert.Equal(text, Utils._T(text, code2));
            Program.Culture = code;
            // Without a culture argument, the translation uses Program.Culture.
            Assert.Equal("Hallo", Utils._T(text));

            uxDtoLanguage l2 = Utils.GetLanguage(code2);
            Assert.Equal(new[] { code2, "N" + code2 }, new[] { l2.Lang, l2.Name });
            // Image indexes follow DisplayOrder, so the two new languages, which sort first, get 0
            // and 1.
            Assert.Equal(new[] { 0, 1 }, new[] { Utils.GetLanguage(code).ImageIndex, l2.ImageIndex });
        }
    }
}
