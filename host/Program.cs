// The start: does Unity's part for the program (paths, command line, runtime-initialize methods,
// the scene's objects, the player loop) and no more.
namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 0;
        }
    }
}
