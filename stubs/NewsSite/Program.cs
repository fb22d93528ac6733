// Starts the news-site stand-in on the port that the first argument names, until it is stopped.
using System;
using System.Threading;

namespace NewsSite
{
    static class Program
    {
        static void Main(string[] args)
        {
            using (new Site(int.Parse(args[0]), Console.Out))
            {
                Console.WriteLine("News site stand-in on port " + args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
