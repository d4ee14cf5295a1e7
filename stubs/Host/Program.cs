// The start: stands in for BepInEx's loader and the game's world start (not yet written).
namespace Host
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            System.Console.WriteLine("The host does not start the plug-in yet.");
            return 0;
        }
    }
}
