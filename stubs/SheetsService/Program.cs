// Starts the spreadsheet service stand-in: dotnet run --project stubs/SheetsService -- <root folder> <port>
using System;
using System.Threading;

namespace SheetsService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using var server = new SheetsServer(args[0], int.Parse(args[1]));
            Console.WriteLine("Spreadsheet service stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
