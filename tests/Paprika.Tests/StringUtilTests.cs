using Paprika.Utils;
using Xunit;

namespace Paprika.Tests
{
    /// <summary>
    /// Every importer and the editor clean imported text with CleanControlChars; the recipe list
    /// sorts by prep and cook time with MinutesFromTimeString.
    /// </summary>
    public class StringUtilTests
    {
        [Fact]
        public void ControlCharactersGoButTabsAndLineBreaksStay()
        {
            Assert.Equal("1 cup\tflour\r\nsalt", "1 cup\u0001\tflour\u000B\r\n\u001Fsalt\u007F".CleanControlChars());
        }

        [Fact]
        public void TimeStringsWithDecimalHoursOrMinutesGiveTheirMinutes()
        {
            Assert.Equal(90, StringUtil.MinutesFromTimeString("1.5 hours"));
            Assert.Equal(2.5, StringUtil.MinutesFromTimeString("2.5 min"));
            Assert.Equal(90, StringUtil.MinutesFromTimeString("1 hr. 30 min."));
        }
    }
}
