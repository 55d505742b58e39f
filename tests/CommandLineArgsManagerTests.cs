/*
 * Tests that Map fills a settings object's properties from switches and throws on a value that
 * does not convert to the property's type.
 */
using System;
using Xunit;

namespace Utilities.Tests
{
    public class CommandLineArgsManagerTests
    {
        private class Settings
        {
            public bool Verbose { get; set; }
            public int Count { get; set; }
            public string Name { get; set; }
            public DayOfWeek Day { get; set; }
        }

        [Fact]
        public void Map_SetsSwitchesValuesAndEnums_AndSkipsTheValueOfAnUnknownSwitch()
        {
            var settings = new Settings();

            // /VERBOSE sets Verbose, so names match without regard to case, and the bare bool
            // switch becomes true; "ignored" must not be read as a switch or as the value of /Day.
            new CommandLineArgsManager().Map(new[] { "/VERBOSE", "/Count", "3", "/Unknown", "ignored", "/Day", "Friday", "/Name", "x" }, settings);

            Assert.True(settings.Verbose);
            Assert.Equal(3, settings.Count);
            Assert.Equal(DayOfWeek.Friday, settings.Day);
            Assert.Equal("x", settings.Name);
        }

        [Fact]
        public void Map_ThrowsOnAValueThatDoesNotConvert()
        {
            Assert.Throws<FormatException>(() => new CommandLineArgsManager().Map(new[] { "/Count", "three" }, new Settings()));
        }
    }
}
