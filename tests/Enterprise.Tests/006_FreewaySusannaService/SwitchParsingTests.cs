using System;
using WelsaLor.Utilities;
using Xunit;

namespace Enterprise.Tests.FreewaySusannaService
{
    /// <summary>
    /// The switches of FreewaySusannaService.exe as its Main hands them to CommandLineProcessor:
    /// -d/-debug, -i/-install, -u/-uninstall and -logtoconsole are on when given, -activate takes
    /// the next argument, anything else that starts with '-' or '/' ends the program.
    /// </summary>
    public class SwitchParsingTests
    {
        // The table of FreewaySusannaService.Program.Main.
        private static CommandLineProcessor Parse(params string[] args) => new CommandLineProcessor(args, new CommandArg[] {
            new() { shortName = "d", longName = "debug"},
            new() { shortName = "u", longName = "uninstall"},
            new() { shortName = "i", longName = "install"},
            new() { longName = "logtoconsole", defValue = false},
            new() { longName = "activate", type = ArgType.String, helpMessage = "Perform activation using the specified activation key" },
            new() { longName = "force", defValue = false, helpMessage = "Overwrite any existing registration data. Must be used with -activate" }
        });

        [Fact]
        public void Debug_runs_the_service_in_the_console_and_nothing_else()
        {
            var cs = Parse("-debug");

            Assert.True((bool)cs["debug"]);
            Assert.False((bool)cs["install"]);
            Assert.False((bool)cs["uninstall"]);
            Assert.Equal("", cs["activate"]);
        }

        [Theory]
        [InlineData("-d", "debug")]
        [InlineData("/i", "install")]
        [InlineData("-uninstall", "uninstall")]
        public void Short_and_long_names_with_either_prefix_set_their_switch(string arg, string name)
        {
            Assert.True((bool)Parse(arg)[name]);
        }

        [Fact]
        public void Activate_takes_the_next_argument_as_the_key()
        {
            var cs = Parse("-activate", "KEY-1", "-force");

            Assert.Equal("KEY-1", cs["activate"]);
            Assert.True((bool)cs["force"]);
            Assert.False((bool)cs["debug"]);
        }

        [Fact]
        public void Activate_without_a_key_fails()
        {
            Assert.Throws<IndexOutOfRangeException>(() => Parse("-activate"));
        }

        [Theory]
        [InlineData("-x")]
        [InlineData("-Debug")]
        [InlineData("--debug")]
        public void An_unknown_switch_ends_the_program(string arg)
        {
            Assert.Throws<InvalidProgramException>(() => Parse(arg));
        }

        [Fact]
        public void Arguments_that_are_not_switches_are_ignored()
        {
            var cs = Parse("service", "-d");

            Assert.True((bool)cs["debug"]);
            Assert.Equal("", cs["activate"]);
        }
    }
}
