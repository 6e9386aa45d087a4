using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace LinkBuilder.Tests
{
    public class CommandLineTests
    {
        // The parser is found by its class name in the tool's assembly and used through its public calls.
        static dynamic NewParser(char optionSign)
        {
            Type type = Assembly.LoadFrom(LinkBuilderTests.Exe).GetTypes().Single(t => t.Name == "CommandLine");
            return Activator.CreateInstance(type, optionSign);
        }

        [Fact]
        public void ParsesExecutableTasksAndOptions()
        {
            dynamic parser = NewParser('-');

            parser.Parse("\"C:\\Program Files\\tool.exe\" t1 t2 -Out a.txt \"b c.txt\"");
            Assert.Equal(@"C:\Program Files\tool.exe", (string)parser.ExecutablePath);
            Assert.Equal(new[] { "t1", "t2" }, (IList<string>)parser.GetOptionParameters(""));
            Assert.True((bool)parser.HasOption("OUT"));
            Assert.Equal(new[] { "a.txt", "b c.txt" }, (IList<string>)parser.GetOptionParameters("out"));
            Assert.Null((IList<string>)parser.GetOptionParameters("missing"));

            // A second line replaces the first; an empty quoted token is an empty parameter.
            parser.Parse("app.exe \"\" x");
            Assert.Equal("app.exe", (string)parser.ExecutablePath);
            Assert.Equal(new[] { "", "x" }, (IList<string>)parser.Arguments);
            Assert.False((bool)parser.HasOption("out"));
        }
    }
}
