/*
 * Checks that a string written with SetRegValue is read back by GetRegValue with and without a
 * default, and that a missing name gives the default, or null from the overload without one.
 */
using Xunit;

namespace DBOp.Tests
{
    // Settings kept under HKEY_CURRENT_USER (Mono's own registry).
    public class RegeditTests
    {
        private const string strSubKey = @"Software\DBOp.Tests";

        [Fact]
        public void SetValueIsReadBack()
        {
            Pub_Oper_Regedit.SetRegValue("Server", "127.0.0.1", strSubKey);
            Assert.Equal("127.0.0.1", Pub_Oper_Regedit.GetRegValue("Server", "none", strSubKey));
            Assert.Equal("127.0.0.1", Pub_Oper_Regedit.GetRegValue("Server", strSubKey));
        }

        [Fact]
        public void MissingValueGivesDefaultOrNull()
        {
            Assert.Equal("none", Pub_Oper_Regedit.GetRegValue("Missing", "none", strSubKey));
            Assert.Null(Pub_Oper_Regedit.GetRegValue("Missing", strSubKey));
        }
    }
}
