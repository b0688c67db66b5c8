// TODO(issue 4): stand-in for the product's scene readers.
namespace SceneAnalyser
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 1;
        }
    }
}
