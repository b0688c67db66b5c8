// TODO(issue 5): stand-in for 7z.exe.
namespace SevenZipExe
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 1;
        }
    }
}
