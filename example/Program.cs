using System;
using System.Threading;
using HYPLUGIN;

/// <summary>
/// Does the host's part: opens the link from the port and baud given, then runs one job per word
/// and prints what the drive last said.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        Saveset.Port2 = args[0];
        Saveset.Baud2 = args[1];
        Serial_Port.Main();
        for (int i = 2; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "test": Serial_Port.connectest(); break;
                case "cw": Serial_Port.CWsend(); break;
                case "ccw": Serial_Port.CWWsend(); break;
                case "stop": Serial_Port.STOP(); break;
                case "amps": Saveset.AmpCB = true; break;
                case "pause": Serial_Port.xontinue(); break;
                case "close": Serial_Port.close(); break;
                default: Serial_Port.Freq(args[i]); break;
            }
            Thread.Sleep(1000);
            Console.WriteLine(args[i] + ": HYset=" + Saveset.HYset + " Func=" + Saveset.Func);
        }
    }
}
