// Stand-in for the Windows installer of an update package: it installs nothing, it only writes
// the arguments it was started with to installer-arguments.txt beside itself.
using System.IO;
using System.Reflection;

static class Setup
{
    static void Main(string[] args)
    {
        string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        File.WriteAllText(Path.Combine(folder, "installer-arguments.txt"), string.Join(" ", args));
    }
}
