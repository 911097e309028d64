// UACS エージェントサーバーのスタンドイン (代替実装) の起動プログラムです。製品のエージェントサーバーではありません。
using System;
using System.Net;
using System.Threading;

namespace Welbetor.IA.iPCS.UACS.AgentServerStub
{
    /// <summary>
    /// スタンドインを指定したアドレス・ポートで起動し、Enter または Ctrl+C で終了します。
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var address = args.Length > 0 ? IPAddress.Parse(args[0]) : IPAddress.Loopback;
            var port = args.Length > 1 ? int.Parse(args[1]) : 8733;
            using (var server = new AgentServer(address, port))
            using (var stop = new ManualResetEventSlim())
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                server.Start();
                Console.WriteLine("UACS agent server stand-in listening on {0}:{1}. Press Enter or Ctrl+C to stop.", address, server.Port);
                new Thread(() => { if (Console.ReadLine() != null) { stop.Set(); } }) { IsBackground = true }.Start();
                stop.Wait();
            }
        }
    }
}
