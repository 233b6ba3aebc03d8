/*
 * Runs real shell commands through both forms of CommandHelper.Execute: a whole command line, or a
 * program plus its arguments. The tests check that the printed text comes back unchanged, that
 * large output does not stall, and that failures come back as text rather than exceptions.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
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
        public async Task ExecuteReadsMoreThanThePipeHolds()
        {
            string lines = string.Concat(Enumerable.Range(1, 20000).Select(i => i + "\n"));
            // seq 20000 prints 108,894 bytes, more than a pipe buffer holds, so each form must
            // drain output while the process is still running.
            Task<string[]> both = Task.WhenAll(Task.Run(() => CommandHelper.Execute("seq 20000", 0)),
                Task.Run(() => CommandHelper.Execute("seq", "20000", 0)));
            // If the output stalls, the 30-second delay finishes first and the assertion fails, so
            // the test run does not hang.
            Assert.Same(both, await Task.WhenAny(both, Task.Delay(30000)));
            Assert.Equal(new[] { lines, lines }, await both);
        }

        [Fact]
        public void ExecuteErrorPaths()
        {
            Assert.Equal("", CommandHelper.Execute("", 0));
            Assert.Equal("", CommandHelper.Execute("echo", "", 0));
            ProcessStartInfo start = new ProcessStartInfo("no-such-program", "x") { UseShellExecute = false };
            string message = Record.Exception(() => Process.Start(start)).Message;
            // A program that cannot start yields the same message that Process.Start throws for
            // it.
            Assert.Equal(message, CommandHelper.Execute("no-such-program", "x", 0));
        }
    }
}
