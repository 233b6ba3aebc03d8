/*
 * Runs the real installer end to end against the bundled MySQL 5.5 server and checks what it
 * leaves behind: the rewritten my.ini, the install log and the created database. Install builds a
 * throwaway copy of the install folder, runs Program.Main on it and stops the server in a finally
 * block. The three tests differ only in the SQL script and the password argument they pass.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MySql.Data.MySqlClient;
using Xunit;

namespace inserterDb.Tests
{
    /// <summary>
    /// Each test installs into a fresh folder through the example's start, so starts the server
    /// MySQL2 on port 3307 with a datadir of its own, and stops it again.
    /// </summary>
    public class InstallTests
    {
        const string Server = "Data Source=localhost;Port=3307;User Id=root;Password=;Pooling=false;";

        static string[] Install(string script, params string[] arguments)
        {
            // The trailing slash lets the relative paths below be joined by plain concatenation.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/";
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*", SearchOption.AllDirectories)
                .Where(f => f.Contains("/DBInit/") || f.Contains("/MySQL Server 5.5/")))
            {
                // Keeps each file's path relative to the test output folder, so DBInit and MySQL
                // Server 5.5 keep their layout under dir.
                string to = dir + file.Substring(AppDomain.CurrentDomain.BaseDirectory.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            if (script != null)
            {
                File.WriteAllText(dir + "DBInit/yourDB.sql", script);
            }
            try
            {
                // Catching the exception lets the file checks run and the server still be stopped
                // when the installer throws.
                Exception error = Record.Exception(() => Program.Main(new[] { dir }.Concat(arguments).ToArray()));
                string ini = File.ReadAllText(dir + "MySQL Server 5.5/my.ini");
                Assert.DoesNotContain("%BaseDir%", ini);
                Assert.Contains("datadir=\"" + dir + "MySQL Server 5.5/data/\"", ini);
                string[] log = File.ReadAllLines(dir + "Install_log.txt");
                // Success must end the log with the success line and leave a reachable yourDB
                // containing t_image. A failure must be a MySqlException whose message ends the
                // log.
                if (error == null)
                {
                    Assert.EndsWith("安装成功！", log.Last());
                    using (MySqlConnection conn = new MySqlConnection(Server + "Database=yourDB;"))
                    {
                        conn.Open();
                        new MySqlCommand("select count(*) from t_image", conn).ExecuteScalar();
                    }
                }
                else
                {
                    Assert.IsType<MySqlException>(error);
                    Assert.EndsWith("数据库创建失败！" + error.Message, log.Last());
                }
                return log;
            }
            finally
            {
                // Stopping even after a failed assertion frees port 3307 for the next test.
                Stop();
            }
        }

        static void Stop()
        {
            try
            {
                using (MySqlConnection conn = new MySqlConnection(Server))
                {
                    conn.Open();
                    new MySqlCommand("shutdown", conn).ExecuteNonQuery();
                }
                // Polls every 200 ms, for about 20 s at most. Once the server is gone, Open
                // throws, and the catch ends the wait. If no server was running, the first Open
                // throws and nothing happens.
                for (int i = 0; i < 100; i++)
                {
                    using (MySqlConnection conn = new MySqlConnection(Server))
                    {
                        conn.Open();
                    }
                    Thread.Sleep(200);
                }
            }
            catch (MySqlException)
            {
            }
        }

        static int IndexOf(string[] log, string step)
        {
            return Array.FindIndex(log, line => line.EndsWith(step));
        }

        [Fact]
        public void InstallConfiguresStartsAndCreatesTheDatabase()
        {
            string[] log = Install(null);
            // Each InRange asserts that the step was logged and came before the next one:
            // connected, then initialized, then created.
            Assert.InRange(IndexOf(log, "连接成功！"), 0, IndexOf(log, "数据库初始化完成！") - 1);
            Assert.InRange(IndexOf(log, "数据库初始化完成！"), 0, IndexOf(log, "数据库创建OK！") - 1);
        }

        [Fact]
        public void AFailingScriptIsLoggedAndFailsInstall()
        {
            string[] log = Install("this is not sql;");
            Assert.Contains(log, line => line.Contains("SQL syntax"));
            Assert.Equal(-1, IndexOf(log, "数据库创建OK！"));
        }

        [Fact]
        public void TheRootPasswordComesFromTheSetup()
        {
            // The extra argument becomes the password, while the test server's root has an empty
            // one, so the connection fails.
            string[] log = Install(null, "not-the-root-password");
            Assert.Contains(log, line => line.Contains("连接失败！"));
        }
    }
}
