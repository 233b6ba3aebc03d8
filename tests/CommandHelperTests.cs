using System.Diagnostics;
using Xunit;

namespace inserterDb.Tests
{
    public class CommandHelperTests
    {
        [Fact]
        public void ExecuteReturnsWhatTheCommandPrinted()
        {
            Assert.Equal("through cmd\n", CommandHelper.Execute("echo through cmd", 0));
            Assert.Equal("directly\n", CommandHelper.Execute("echo", "directly", 0));
        }

        [Fact]
        public void ExecuteErrorPaths()
        {
            Assert.Equal("", CommandHelper.Execute("", 0));
            Assert.Equal("", CommandHelper.Execute("echo", "", 0));
            ProcessStartInfo start = new ProcessStartInfo("no-such-program", "x") { UseShellExecute = false };
            string message = Record.Exception(() => Process.Start(start)).Message;
            Assert.Equal(message, CommandHelper.Execute("no-such-program", "x", 0));
        }
    }
}
