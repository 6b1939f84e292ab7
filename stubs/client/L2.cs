// Stand-in for the game client system/L2.exe: not the game. Started as "L2.exe IP=<address>", it
// connects to address:2106 (login) and address:7777 (game), sends a line on each, writes the answers
// into L2.log beside itself, keeps the game connection a few seconds and exits.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

static class L2
{
    static readonly string Log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "L2.log");

    static int Main(string[] args)
    {
        string address = args.First(arg => arg.StartsWith("IP=")).Substring(3);
        try
        {
            using (TcpClient login = new TcpClient(address, 2106))
                File.AppendAllText(Log, "2106 " + Exchange(login, "login") + "\n");
            using (TcpClient game = new TcpClient(address, 7777))
            {
                File.AppendAllText(Log, "7777 " + Exchange(game, "game") + "\n");
                Thread.Sleep(4000);
            }
            return 0;
        }
        catch (Exception ex)
        {
            File.AppendAllText(Log, ex.Message + "\n");
            return 1;
        }
    }

    static string Exchange(TcpClient connection, string line)
    {
        new StreamWriter(connection.GetStream()) { AutoFlush = true }.WriteLine(line);
        return new StreamReader(connection.GetStream()).ReadLine();
    }
}
