// Stand-in for the 3DEXPERIENCE platform: starts PlatformStandIn on the loopback port given on the command line.
using System;

namespace StandIn
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            var user = new StandInUser("jdoe", "jdoe-password", "John", "Doe");
            using (var platform = new PlatformStandIn("R1132100000001", user, new StandInUser("asmith", "asmith-password", "Ann", "Smith")))
            {
                platform.Start(port);
                Console.WriteLine($"3DEXPERIENCE platform stand-in listening on {platform.BaseUrl}");
                Console.WriteLine($"Compass URL: {platform.CompassUrl}");
                Console.WriteLine($"Tenant:      {platform.Tenant}");
                Console.WriteLine($"User:        {user.Login} / {user.Password}");
                Console.WriteLine("Press Ctrl+C to stop.");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
