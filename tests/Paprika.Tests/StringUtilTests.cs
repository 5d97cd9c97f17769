using Paprika.Utils;
using Xunit;

namespace Paprika.Tests
{
    /// <summary>
    /// Every importer and the editor clean imported text with CleanControlChars.
    /// </summary>
    public class StringUtilTests
    {
        [Fact]
        public void ControlCharactersGoButTabsAndLineBreaksStay()
        {
            Assert.Equal("1 cup\tflour\r\nsalt", "1 cup\u0001\tflour\u000B\r\n\u001Fsalt\u007F".CleanControlChars());
        }
    }
}
