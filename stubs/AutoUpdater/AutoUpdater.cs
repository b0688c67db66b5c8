// TODO(issue 3): stand-in for TelteBexAutoUpdater.exe.
namespace AutoUpdater
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 1;
        }
    }
}
