using System.Collections;
using System.Configuration.Install;
using System.IO;

namespace inserterDb
{
    /// <summary>
    /// Does the setup host's part: hands Installer1 the install folder, ending with a separator,
    /// as targetdir, and the root password, where one is given after it, as password, and runs
    /// Install.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Installer1 installer = new Installer1();
            installer.Context = new InstallContext();
            installer.Context.Parameters["targetdir"] = Path.GetFullPath(args[0]).TrimEnd('/') + "/";
            if (args.Length > 1)
            {
                installer.Context.Parameters["password"] = args[1];
            }
            installer.Install(new Hashtable());
        }
    }
}
