/*
 * Tests storing and looking up systems and their elements in the platform database through the
 * static Utils API. Each test makes fresh systems with NewSystem and fills them with functions,
 * variables, logic, start elements and managers from the TestBase helpers. It then checks what the
 * lookups return and, through Count and Rows, how many rows remain in each table. Guids of a
 * second system are kept aside to prove that saves, copies and deletes touch only the intended
 * system. Several checks depend on earlier steps of the same test, such as the selected system in
 * Globals.Active or the order of two saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MT5.Model;
using ProgramMain;
using UxDto;
using Xunit;

namespace BLL.Tests
{
    /// <summary>Systems and their elements in the platform database.</summary>
    public class StoreTests : TestBase
    {
        /// <summary>
        /// Follows one system through creation, saving functions with parameters and dependencies,
        /// managers, replacement by name and copying from another system, then through every lookup
        /// by guid, name and system.
        /// </summary>
        [Fact]
        public void Systems_ElementsAreSavedAndFoundAgain()
        {
            string s = Short();
            // GetEntryFunction may return null at this point, in which case a new system is
            // expected to return void.
            uxDtoFunction entry = Utils.GetEntryFunction();
            uxDtoFunction other = NewSystem("OtherSys" + s), sys = NewSystem("MySys" + s);
            // A system is a function DTO of type "system" that is its own system: SystemGuid
            // equals its ElementGuid and SystemName its Name.
            Assert.Equal(new[] { "system", sys.ElementGuid, sys.Name }, new[] { sys.Type, sys.SystemGuid, sys.SystemName });
            Assert.Equal(entry?.ReturnType ?? "void", Utils.NewSystem("x").ReturnType);
            // After the NewSystem calls an entry function exists, with a positive bEntryPoint.
            Assert.True(Utils.GetEntryFunction().bEntryPoint > 0);

            // fnA also exists in the other system, so the name lookups further down have to pick
            // by system.
            uxDtoFunction fnOther = Fn(other, "fnA"), fnC = Fn(other, "fnC", "int k");
            Utils.Save(fnOther);
            Utils.Save(fnC);
            uxDtoFunction fn = Fn(sys, "fnA", "int p1", "double p2");
            fn.Dependencies.Add(new uxDtoDependency { Name = "include", Data = "#include <x.mqh>" });
            Utils.Save(fn);
            // GetSystem reads a function back by its guid, with its parameters and dependencies
            // attached.
            uxDtoFunction stored = Utils.GetSystem(fn.ElementGuid);
            Assert.Equal(new[] { "p1", "p2" }, stored.Parameters.Select(p => p.Name).OrderBy(n => n));
            // Parameters are also found through their FunctionParameterGuid, which Fn set to the
            // function's guid.
            Assert.Equal(new[] { "p1", "p2" }, Utils.GetVariablesByFunctionParameterGuid(fn.ElementGuid).Select(p => p.Name).OrderBy(n => n));
            Assert.Equal("#include <x.mqh>", Assert.Single(stored.Dependencies).Data);

            uxDtoVariable v = Var(sys, "vLots", "double", "0.1");
            Utils.Save(v);
            var logic = new uxDtoLogic(sys.Name, "Signal") { ElementGuid = G(), SystemGuid = sys.ElementGuid };
            Utils.Save(logic);
            var start = new uxDtoElement { ElementGuid = G(), Name = "Start", Type = "start", SystemGuid = sys.ElementGuid, SystemName = sys.Name };
            Utils.Save(start);
            // Both managers belong to the same logic element; the second save replaces the first,
            // so only m2 is listed for the system.
            Utils.Save(new uxDtoManager { ElementGuid = logic.ElementGuid, Name = "m1" });
            Utils.Save(new uxDtoManager { ElementGuid = logic.ElementGuid, Name = "m2" });
            Assert.Equal("m2", Assert.Single(Utils.GetManagers(sys.ElementGuid)).Name);

            // SaveFunction replaces a function of the same name and system, keeping its guid, and
            // the rows of the old one go with it.
            uxDtoFunction fnB = Fn(sys, "fnB", "int a"), fnB2 = Fn(sys, "fnB", "int a", "int b");
            // Both versions start without a guid, so SaveFunction can match the second to the
            // first only by name and system; the ref argument hands back the guid it stored under.
            fnB.ElementGuid = fnB2.ElementGuid = null;
            foreach (uxDtoFunction f in new[] { fnB, fnB2 })
            {
                // Each version brings its own tag and display info, yet only one of each is
                // expected afterwards.
                f.Tag = new uxDtoTag { Name = "t" };
                f.DisplayInfoes.Add(new uxDtoDisplayInfo { TreeviewName = "functions" });
            }
            Utils.SaveFunction(ref fnB);
            Utils.SaveFunction(ref fnB2);
            Assert.Equal(fnB.ElementGuid, fnB2.ElementGuid);
            Assert.Equal(new[] { "a", "b" }, Utils.GetSystem(fnB.ElementGuid).Parameters.Select(p => p.Name).OrderBy(n => n));
            // One row each in Function, Tag and DisplayInfo under the kept guid shows the rows of
            // the first version were replaced and not added to.
            Assert.Equal(new[] { 1, 1, 1 }, new[] { Count<Function>(f => f.ElementGuid == fnB.ElementGuid),
                Count<Tag>(t => t.ElementGuid == fnB.ElementGuid), Count<DisplayInfo>(d => d.ElementGuid == fnB.ElementGuid) });

            // SaveAsToSystem: a user-owned copy under a new guid, its parameters relinked.
            uxDtoFunction copy = Utils.GetSystem(fnC.ElementGuid);
            // The copy's display infoes get the menu paths "Copies" and then the system name, as
            // checked below.
            Utils.SaveAsToSystem(ref copy, sys, "functions", "Copies", 3);
            Assert.NotEqual(fnC.ElementGuid, copy.ElementGuid);
            Assert.Equal(new[] { sys.ElementGuid, sys.Name, "user" }, new[] { copy.SystemGuid, copy.SystemName, copy.Author });
            // The single copied parameter points at the copy through FunctionParameterGuid and
            // gets a guid of its own.
            Assert.Equal(copy.ElementGuid, Assert.Single(copy.Parameters).FunctionParameterGuid);
            Assert.NotEqual(fnC.Parameters[0].ElementGuid, copy.Parameters[0].ElementGuid);
            Assert.Equal(new[] { "Copies", sys.Name }, copy.DisplayInfoes.Select(d => d.TreeviewMenuPath));
            // Saving the copy leaves the source function where it was, in the other system.
            Utils.Save(copy);
            Assert.Equal(other.ElementGuid, Utils.GetSystem(fnC.ElementGuid).SystemGuid);

            // Found again by guid, by name (system names have capitals) and by system.
            Globals.Active.SelectedSystem = sys;
            // "FNA" finds the fnA of sys and not the one in the other system, so case is ignored
            // but the system is not.
            Assert.Equal(fn.ElementGuid, Utils.GetFunctionByName("FNA", sys.Name).ElementGuid);
            Assert.Equal(logic.ElementGuid, Utils.GetLogicByName("signal").ElementGuid);
            Assert.Equal(start.ElementGuid, Utils.GetElementByName("start", sys.Name).ElementGuid);
            Assert.Equal(v.ElementGuid, Utils.GetVariableByName("VLOTS").ElementGuid);
            // vLots exists only in sys.
            Assert.Null(Utils.GetVariableByName("vLots", other.Name));
            // GetUxElement returns the DTO subtype matching the element's type, and null for a
            // guid that is not stored.
            Assert.IsType<uxDtoFunction>(Utils.GetUxElement(fn.ElementGuid));
            Assert.IsType<uxDtoLogic>(Utils.GetUxElement(logic.ElementGuid));
            var uxVariable = Assert.IsType<uxDtoVariable>(Utils.GetUxElement(v.ElementGuid));
            Assert.Equal(new[] { "vLots", "0.1", "double" }, new[] { uxVariable.Name, uxVariable.Value, uxVariable.DataType });
            Assert.Null(Utils.GetUxElement(G()));

            // The system itself is listed among its functions, next to fnA, fnB and the copy fnC.
            Assert.Equal(Sorted("fnA", "fnB", "fnC", sys.Name), Sorted(Utils.GetFunctions(sys.ElementGuid).Select(f => f.Name).ToArray()));
            Assert.Equal(new[] { "vLots" }, Utils.GetVariables(sys.ElementGuid).Where(x => x.VarType != "parameter").Select(x => x.Name));
            // The filter drops every variable row except vLots, which removes the parameter
            // variables saved with the functions.
            Assert.Equal(Sorted("Signal", "Start", "fnA", "fnB", "fnC", sys.Name, "vLots"),
                Sorted(Utils.GetElements(sys.ElementGuid).Where(e => e.Type != "variable" || e.Name == "vLots").Select(e => e.Name).ToArray()));
            Assert.Equal("Signal", Assert.Single(Utils.GetSystemElements(sys.ElementGuid, "logic")).Name);
            // An empty type filter lists as many elements as GetElements does.
            Assert.Equal(Utils.GetElements(sys.ElementGuid).Count, Utils.GetSystemElements(sys.ElementGuid, "").Count);
        }

        /// <summary>
        /// GetNextName appends the next free number to a base name. Two calls without saving give 1
        /// and then 2, and a stored element ending in 3 makes the next call give 4. GetLatestSystem
        /// orders systems by their TimeStamp.
        /// </summary>
        [Fact]
        public void Systems_NextNamesAndLatestSystems()
        {
            string b = "Nm" + Short();
            Assert.Equal(b + "1", Utils.GetNextName(b));
            Assert.Equal(b + "2", Utils.GetNextName(b));
            Utils.Save(new uxDtoElement { ElementGuid = G(), Name = b + "3", Type = "start" });
            Assert.Equal(b + "4", Utils.GetNextName(b));
            // Called without a name, NewSystem picks one that starts with "system".
            Assert.StartsWith("system", Utils.NewSystem().Name);

            // Newer than every stored system, newest first, as many as asked for.
            DateTime stamp;
            // The stamp lies one day past the newest stored TimeStamp, or past now on an empty
            // table, so the six systems below are the latest whatever earlier runs left; ToList
            // moves the strings into memory before they are parsed.
            using (var dal = new PlatformDAL<Function>())
                stamp = dal.Table.Where(f => f.TimeStamp != null).Select(f => f.TimeStamp).ToList().Select(t => DateTime.Parse(t)).DefaultIfEmpty(DateTime.Now).Max().AddDays(1);
            var mine = new List<string>();
            for (int i = 0; i < 6; i++)
            {
                uxDtoFunction sys = Utils.NewSystem(b + "Sys" + i);
                // Each system is one second later than the one before, written in the string
                // format the stamps are parsed from.
                sys.TimeStamp = stamp.AddSeconds(i).ToString("yyyy-MM-dd HH:mm:ss");
                Utils.Save(sys);
                // Inserting at 0 keeps the list newest first, the order GetLatestSystem is
                // expected to return.
                mine.Insert(0, sys.ElementGuid);
            }
            Assert.Equal(mine, Utils.GetLatestSystem(6).Select(x => x.ElementGuid));
            // A smaller count returns the first entries in the same order.
            Assert.Equal(mine.Take(2), Utils.GetLatestSystem(2).Select(x => x.ElementGuid));
        }

        /// <summary>
        /// Only elements of the referenced variable's own system are named. The logic element in
        /// the other system also depends on vLots but is not listed.
        /// </summary>
        [Fact]
        public void GetReferences_NamesTheElementsOfTheSystemThatDependOnIt()
        {
            uxDtoFunction sys = NewSystem("Ref" + Short()), other = NewSystem("Ref" + Short());
            uxDtoVariable v = Var(sys, "vLots");
            Utils.Save(v);
            foreach (var (owner, name) in new[] { (sys, "UsesLots"), (other, "Outsider") })
                Utils.Save(new uxDtoLogic(owner.Name, name)
                {
                    ElementGuid = G(), SystemGuid = owner.ElementGuid,
                    Dependencies = { new uxDtoDependency { DependencyGuid = v.ElementGuid, Name = "vLots" } },
                });
            var lone = Var(sys, "vLone");
            Utils.Save(lone);

            // The exact text: a referenced variable gives one line ending in a newline, and an
            // unreferenced one gives a sentence with no trailing newline.
            Assert.Equal("vLots is referenced by UsesLots." + NL, Utils.GetReferences(v.ElementGuid));
            Assert.Equal("vLone is not referenced.", Utils.GetReferences(lone.ElementGuid));
        }

        /// <summary>The element rows and the child rows of these elements.</summary>
        private static int Rows(params string[] g)
        {
            // Every table is matched by ElementGuid against the same list, so zero means none of
            // the guids has a row left anywhere.
            return Count<Element>(e => g.Contains(e.ElementGuid)) + Count<Dependency>(d => g.Contains(d.ElementGuid)) + Count<Condition>(c => g.Contains(c.ElementGuid))
                + Count<Manager>(m => g.Contains(m.ElementGuid)) + Count<DisplayInfo>(d => g.Contains(d.ElementGuid)) + Count<Message>(m => g.Contains(m.ElementGuid))
                + Count<Tag>(t => g.Contains(t.ElementGuid)) + Count<Offset>(o => g.Contains(o.ElementGuid));
        }

        /// <summary>
        /// Deletes one variable, one logic element and one function, then the whole system, and
        /// checks that the other system keeps all of its rows.
        /// </summary>
        [Fact]
        public void DeleteElementAndDeleteSystem_LeaveNothingOfTheSystem()
        {
            uxDtoFunction sys = NewSystem("Del" + Short()), other = NewSystem("Keep" + Short());
            uxDtoFunction fn = Fn(sys, "fnDel", "int a"), fn2 = Fn(sys, "fnKeep", "int b", "int c"), fnOther = Fn(other, "fnOther", "int d");
            // Parameters as ParseFunctionPrototypeFromCode makes them carry no system guid.
            fn2.Parameters.ForEach(p => p.SystemGuid = null);
            foreach (var f in new[] { fn, fn2, fnOther })
            {
                // Every function gets one row each in the dependency, tag, display info and
                // message tables.
                f.Dependencies.Add(new uxDtoDependency { Name = "include", Data = "#include <d.mqh>" });
                f.Tag = new uxDtoTag { Name = "t" };
                f.DisplayInfoes.Add(new uxDtoDisplayInfo { TreeviewName = "functions" });
                f.Messages.Add(new uxDtoMessage { Text = "hi" });
                Utils.Save(f);
            }
            uxDtoVariable v = Var(sys, "vDel"), v2 = Var(sys, "vKeep");
            Utils.Save(v);
            Utils.Save(v2);
            // Each logic element depends on vKeep and has two conditions; one manager per element
            // is added below.
            Func<uxDtoFunction, string, uxDtoLogic> logicOf = (owner, name) => new uxDtoLogic(owner.Name, name)
            {
                ElementGuid = G(), SystemGuid = owner.ElementGuid,
                Dependencies = { new uxDtoDependency { DependencyGuid = v2.ElementGuid, Name = "vKeep" } },
                Conditions = { new uxDtoCondition { LeftOperand = "a", Operator = "EQUAL_TO", RightOperand = "1" }, new uxDtoCondition { LeftOperand = "b" } },
            };
            uxDtoLogic logic = logicOf(sys, "lDel"), gone = logicOf(sys, "lGone"), otherLogic = logicOf(other, "lOther");
            foreach (var l in new[] { logic, gone, otherLogic })
            {
                Utils.Save(l);
                Utils.Save(new uxDtoManager { ElementGuid = l.ElementGuid, Name = "m" });
            }
            // Rows of the other system that must survive: the system, its function, that
            // function's parameter and its logic element.
            string[] others = new[] { other.ElementGuid, fnOther.ElementGuid, fnOther.Parameters[0].ElementGuid, otherLogic.ElementGuid };

            Utils.DeleteElement(v);
            Assert.Null(Utils.GetVariable(v.ElementGuid));
            Utils.DeleteElement(gone);
            // The delete receives a DTO carrying only the guid, and the function's parameter rows
            // still go with it.
            Utils.DeleteElement(new uxDtoFunction { ElementGuid = fn.ElementGuid });
            Assert.Null(Utils.GetSystem(fn.ElementGuid));
            Assert.Equal(0, Rows(v.ElementGuid, gone.ElementGuid, fn.ElementGuid, fn.Parameters[0].ElementGuid));
            Assert.NotNull(Utils.GetSystem(fn2.ElementGuid));

            Assert.Equal(0, Utils.DeleteSystem(sys.ElementGuid));
            // fn2's parameters have no system guid, so they are listed by their own guids and also
            // checked through FunctionParameterGuid.
            var guids = new[] { sys.ElementGuid, fn2.ElementGuid, v2.ElementGuid, logic.ElementGuid }.Concat(fn2.Parameters.Select(p => p.ElementGuid)).ToArray();
            Assert.Equal(0, Count<Element>(e => e.SystemGuid == sys.ElementGuid) + Rows(guids));
            Assert.Equal(0, Count<Variable>(x => x.FunctionParameterGuid == fn2.ElementGuid));
            // 12 matches the system's element row 1, fnOther's element, dependency, tag, display
            // info and message 5, its parameter 1, and otherLogic's element, dependency, two
            // conditions and manager 5.
            Assert.Equal(12, Rows(others));
        }

        /// <summary>
        /// CreateExterns brings VtsSystem externs into the loaded system once, even when called
        /// twice. UpdateExterns then changes, adds or deletes externs according to the DTOs it is
        /// given.
        /// </summary>
        [Fact]
        public void Externs_AreCreatedListedUpdatedAndDeleted()
        {
            string name = "ext" + Short();
            // An extern stored under the VtsSystem guid and name, the source CreateExterns is
            // expected to copy from.
            Utils.Save(new uxDtoVariable { ElementGuid = G(), Name = name, Type = "variable", VarType = "extern", DataType = "int", Value = "1", SystemName = "VtsSystem", SystemGuid = "VtsSystem" });
            uxDtoFunction sys = NewSystem("Ext" + Short());
            Utils.Save(Var(sys, "plain"));
            // CreateExterns takes no system argument, so the loaded system decides where the
            // externs go.
            Program.ShellService.LoadSystem(sys.ElementGuid);

            Utils.CreateExterns();
            Utils.CreateExterns();
            uxDtoVariable ext = Assert.Single(Utils.GetExterns(sys.ElementGuid), x => x.Name == name);
            // The copy keeps the value but is owned by "user" and carries the loaded system's
            // name.
            Assert.Equal(new[] { "1", "user", sys.Name }, new[] { ext.Value, ext.Author, ext.SystemName });

            ext.Value = "7";
            ext.bOnInputList = true;
            uxDtoVariable added = Var(sys, "added" + Short(), "double", "2.5", "extern");
            // The list mixes a stored extern with changed fields and one that is not stored yet;
            // both end up in GetExterns.
            Utils.UpdateExterns(new List<uxDtoVariable> { ext, added });
            List<uxDtoVariable> list = Utils.GetExterns(sys.ElementGuid);
            Assert.Equal("7", list.Single(x => x.Name == name).Value);
            Assert.True(list.Single(x => x.Name == name).bOnInputList);
            Assert.Equal("2.5", list.Single(x => x.Name == added.Name).Value);
            // A plain variable of the system is not an extern.
            Assert.DoesNotContain(list, x => x.Name == "plain");

            // DeleteFromModel marks the extern for removal on the next UpdateExterns.
            ext.DeleteFromModel = true;
            Utils.UpdateExterns(new List<uxDtoVariable> { ext });
            // Only names from this test are compared, since the system may hold other externs
            // copied from VtsSystem.
            Assert.Equal(new[] { added.Name }, Utils.GetExterns(sys.ElementGuid).Select(x => x.Name).Where(n => n == name || n == added.Name));
        }

        /// <summary>
        /// Clone returns a separate copy with the new guid written into the element and into the
        /// ElementGuid of every child row, leaving the original untouched.
        /// </summary>
        [Fact]
        public void Clone_IsASeparateCopyUnderTheNewGuid()
        {
            uxDtoFunction f = Fn(null, "fnClone", "int a");
            string old = f.ElementGuid, g = G();
            f.Tag = new uxDtoTag { ElementGuid = old, Name = "t" };
            f.Dependencies.Add(new uxDtoDependency { ElementGuid = old, Name = "d" });
            f.Managers.Add(new uxDtoManager { ElementGuid = old });
            f.DisplayInfoes.Add(new uxDtoDisplayInfo { ElementGuid = old });
            f.Messages.Add(new uxDtoMessage { ElementGuid = old });
            f.Conditions.Add(new uxDtoCondition { ElementGuid = old });
            // Reads the owning guid of the element and of each of its six kinds of child row.
            Func<uxDtoFunction, IEnumerable<string>> owners = x => new[] { x.ElementGuid, x.Tag.ElementGuid, x.Dependencies[0].ElementGuid,
                x.Managers[0].ElementGuid, x.DisplayInfoes[0].ElementGuid, x.Messages[0].ElementGuid, x.Conditions[0].ElementGuid };

            uxDtoFunction c = Utils.Clone(f, g);
            Assert.NotSame(f, c);
            Assert.All(owners(c), x => Assert.Equal(g, x));
            Assert.All(owners(f), x => Assert.Equal(old, x));
            Assert.Equal(new[] { "fnClone", "t", "d" }, new[] { c.Name, c.Tag.Name, c.Dependencies[0].Name });
            // Renaming the clone's parameter leaves the original's name, so parameters are copied
            // and not shared.
            c.Parameters[0].Name = "b";
            Assert.Equal("a", f.Parameters[0].Name);
        }
    }
}
