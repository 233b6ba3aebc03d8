/*
 * Sets up a bundled MySQL server and its database during a Windows setup run, driven by the
 * setup's targetdir and password parameters. Install first rewrites my.ini under the target
 * folder, then registers and starts the MySQL2 service through CommandHelper, and then checks that
 * root can connect on port 3307. It then runs the DBInit SQL script and confirms that the t_image
 * table answers. Every step writes a timestamped line to a log file beside the install. The order
 * matters, because the schema step needs the service that the earlier step starts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using MySql.Data.MySqlClient;
using System.Threading;
namespace inserterDb{
    /// <summary>
    /// RunInstaller(true) lets the System.Configuration.Install tooling find this class and run its
    /// Install override.
    /// </summary>
    [RunInstaller(true)]
    public class Installer1 : Installer{
        protected override void Dispose(bool disposing){
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region 组件设计器生成的代码
        private System.ComponentModel.IContainer components = null;

        // 组件设计器所必需的方法
        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
           components=new System.ComponentModel.Container();
        }
        #endregion
        public Installer1()
        {
            InitializeComponent();
        }
 
        /// <summary>
        /// 自定义安装方法
        /// </summary>
        /// <param name="stateSaver"></param>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // The base install runs first. MySQL is then configured and started before the schema
            // script, since CreatDataBase needs the server to answer on port 3307.
            base.Install(stateSaver);
            InsertMySql();
            CreatDataBase();

            this.Log("安装成功！");
        }
        /// <summary>
        /// 设置mysql
        /// </summary>
        protected void InsertMySql()
        {
            // targetdir comes from the installer context parameters, and the MySQL folder with its
            // my.ini is expected beneath it.
            string Path_basedir = this.Context.Parameters["targetdir"];
            string path = Path_basedir + "\\MySQL Server 5.5\\";
            string text = System.IO.File.ReadAllText(path+"my.ini");
            // Backslashes become forward slashes before the substitution, so a targetdir of
            // C:\App\ becomes C:/App/, and every %BaseDir% in my.ini takes that value.
            text = text.Replace("%BaseDir%", Path_basedir.Replace("\\","/"));
            System.IO.File.WriteAllText(path + "my.ini", text);

            Log("创建win服务……");
            
            #region 通过 cmd 注册服务
            // Registers mysqld as a Windows service named MySQL2 that uses the rewritten my.ini. A
            // timeout of 0 waits until the command exits, and its output or exception message is
            // logged.
            string result = CommandHelper.Execute(path + "bin\\mysqld.exe", " install MySQL2 --defaults-file=\"" + path + "my.ini\"", 0);
            
            Log(result);
            // The fixed pauses here and after net start give the service time to register and come
            // up before the next step, since nothing polls its state.
            Thread.Sleep(3000);
            #endregion
         
            Log("使用net start启动服务");
            #region 通过 cmd 启服务
            string cmdServer = "net start MySQL2";
            // This overload goes through cmd /C and returns an empty string on failure, so the log
            // then gets a line with only a timestamp.
            string afterinstall = CommandHelper.Execute(cmdServer, 0);
            Log(afterinstall);
            Log("启动服务完成!");
            Thread.Sleep(5000);
            #endregion
            
            #region 连接数据库
            
            // No database is named here because the database does not exist yet; this only checks
            // that the server answers as root, with the password the setup passes as the password
            // parameter (empty when it passes none, as the bundled server's root has).
            string conn_str = "Data Source=" + "'" + "localhost" + "'" + ";" +        // 数据源地址
                              "Port=" + "'" + "3307" + "'" + ";" +               // 端口号
                              "Database=" + "'" + "" + "'" + ";" +     // 数据库名或者服务名
                              "User Id=" + "'" + "root" + "'" + ";" +                 // 账号名称
                              "Password=" + "'" + this.Context.Parameters["password"] + "'" + ";";
            MySqlConnection connect = new MySqlConnection(conn_str);
            // A failed connection is only logged here, and Install still goes on to CreatDataBase,
            // whose own connection failure is logged and thrown.
            try
            {
                connect.Open();
                 connect.Close();
                 Log("连接成功！");
             }
             catch (Exception e)
            {
                Log("连接失败！" + e.Message);
            }
            #endregion
            
        }
      
        /// <summary>
        /// 数据库初始化
        /// </summary>
        protected void CreatDataBase(){
            string Path_basedir = this.Context.Parameters["targetdir"];
            string conn_str = "Data Source=" + "'" + "localhost" + "'" + ";" +        // 数据源地址
                              "Port=" + "'" + "3307" + "'" + ";" +               // 端口号
                              "Database=" + "'" + "{0}" + "'" + ";" +     // 数据库名或者服务名
                              "User Id=" + "'" + "root" + "'" + ";" +                 // 账号名称
                              "Password=" + "'" + "{1}" + "'" + ";";

            // The {0} slot is filled with an empty string so the script runs without a default
            // database; the script itself creates the database. {1} takes the password, as above.
            MySqlConnection connect = new MySqlConnection(string.Format(conn_str, "", this.Context.Parameters["password"]));
           // The script is read outside the try, so a missing DBInit\yourDB.sql throws straight
           // out of Install with no log entry.
           FileInfo file = new FileInfo(Path_basedir +"\\DBInit\\yourDB.sql");
            string script;
            using (StreamReader reader = file.OpenText()) { script = reader.ReadToEnd(); }//sql文件结构
            try{
                // The whole file's text is handed over as one script and runs over connect.
                MySqlScript myscript = new MySqlScript(connect);
                myscript.Query = script;
                myscript.Execute();
                Log("数据库初始化完成！");

                // A second connection, this time into yourDB, counts the rows of t_image. The
                // count is discarded; the query only serves to throw when the script did not
                // create that table.
                using (MySqlConnection conn = new MySqlConnection(string.Format(conn_str, "yourDB", this.Context.Parameters["password"]))) {
                    conn.Open();
                    MySqlCommand mysqlCommand = new MySqlCommand("select count(*) from t_image", conn);
                    mysqlCommand.ExecuteScalar();
                    conn.Close();
                }
                Log("数据库创建OK！");
            }
            catch (Exception e){
                // Script or check failures are logged and thrown on, so Install fails without
                // logging success.
                Log("数据库创建失败！"+e.Message);
                throw;
            }
        }
        /// <summary>
        /// 写日记方法
        /// </summary>
        /// <param name="line"></param>
        protected void Log(string line){
            string path_target = this.Context.Parameters["targetdir"];
            // The file name is joined to targetdir with no separator added, so the log lands
            // inside that folder only when targetdir ends with one.
            string path_file = path_target + "Install_log.txt";
            if (File.Exists(path_file))
            {
                // Each call adds one line, stamped in local time as [yyyy-MM-dd HH:mm:ss] and
                // followed by the message. The else branch creates the file on first use.
                File.AppendAllLines(path_file, new string[] { DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss] ")+line});
            }
            else
            {
                File.WriteAllLines(path_file, new string[] { DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss] ")+line});
            }
        }
    }
    /// <summary>
    /// CMD命令控制
    /// </summary>
    public class CommandHelper{
        /// <summary>
        /// Runs command through cmd.exe /C and returns its standard output. A null or empty command
        /// returns an empty string without starting a process, and so does any exception, which is
        /// swallowed.
        /// </summary>
        public static string Execute(string command, int seconds){
            string output = ""; //输出字符串
            if (command != null && !command.Equals(""))
            {
                Process process = new Process();//创建进程对象
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = "cmd.exe";//设定需要执行的命令
                startInfo.Arguments = "/C " + command;//“/C”表示执行完命令后马上退出
                startInfo.UseShellExecute = false;//不使用系统外壳程序启动
                startInfo.RedirectStandardInput = false;//不重定向输入
                startInfo.RedirectStandardOutput = true; //重定向输出
                startInfo.CreateNoWindow = true;//不创建窗口
                process.StartInfo = startInfo;
                try
                {
                    if (process.Start())//开始进程
                    {
                        // Output is read to its end before the wait, so a command that writes more
                        // than the pipe holds does not block.
                        output = process.StandardOutput.ReadToEnd();//读取进程的输出
                        // seconds goes to WaitForExit as milliseconds, so 3000 waits up to three
                        // seconds, while 0 waits with no limit. Either way the output has already
                        // been read in full by then.
                        if (seconds == 0)
                        {
                            process.WaitForExit();//这里无限等待进程结束
                        }
                        else
                        {
                            process.WaitForExit(seconds); //等待进程结束，等待时间为指定的毫秒
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    if (process != null)
                        process.Close();
                }
            }
            return output;
        }
      
        /// <summary>
        /// Starts fileName directly with command as its arguments, with no shell in between. The
        /// null or empty check applies to the arguments, so an empty command runs nothing and
        /// returns an empty string.
        /// </summary>
        public static string Execute(string fileName, string command, int seconds){
            string output = ""; //输出字符串
            if (command != null && !command.Equals(""))
            {
                Process process = new Process();//创建进程对象
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = fileName;//设定需要执行的命令
                startInfo.Arguments = command;
               
                startInfo.UseShellExecute = false;//不使用系统外壳程序启动
                startInfo.RedirectStandardInput = false;//不重定向输入
                startInfo.RedirectStandardOutput = true; //重定向输出
                startInfo.CreateNoWindow = true;//不创建窗口
                process.StartInfo = startInfo;
                try
                {
                    if (process.Start())//开始进程
                    {
                        output = process.StandardOutput.ReadToEnd();//读取进程的输出
                        if (seconds == 0)
                        {
                            process.WaitForExit();//这里无限等待进程结束
                        }
                        else
                        {
                            process.WaitForExit(seconds); //等待进程结束，等待时间为指定的毫秒
                        }
                    }
                }
                catch(Exception e)
                {
                    // Unlike the cmd overload, a failure to start or read returns the exception
                    // message, which the caller logs as if it were output. Close in finally still
                    // runs.
                    return e.Message;
                }
                finally
                {
                    if (process != null)
                        process.Close();
                }
            }
            return output;
        }
    }
}
