using System;
using System.Linq;
using BLL;
using UxDto;
using Xunit;

namespace BLL.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void SaveAndGet()
        {
            var f = new uxDtoFunction { ElementGuid = Guid.NewGuid().ToString(), Name = "fnA", Type = "function", SystemName = "S", SystemGuid = "sg" };
            f.Parameters.Add(new uxDtoVariable { ElementGuid = Guid.NewGuid().ToString(), Name = "p1", DataType = "int" });
            f.Parameters.Add(new uxDtoVariable { ElementGuid = Guid.NewGuid().ToString(), Name = "p2", DataType = "double" });
            f.Dependencies.Add(new uxDtoDependency { Name = "include", Data = "#include <x.mqh>" });
            Utils.Save(f);
            var g = Utils.GetSystem(f.ElementGuid);
            Assert.Equal(2, g.Parameters.Count);
            Assert.Single(g.Dependencies);
            g.Parameters.RemoveAt(0);
            Utils.Save(g);
            Assert.Single(Utils.GetSystem(f.ElementGuid).Parameters);
        }
    }
}
