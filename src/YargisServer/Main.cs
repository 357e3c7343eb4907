/*
 * Entry point that parses the command line and picks one mode: print help, run as a Windows
 * service, install or uninstall that service, or run an interactive console host. The flags are
 * tested in a fixed order, so only the first one that matches takes effect. The console host
 * starts the game through GameService and then reads single keys until the service stops running.
 * The keys run Lua input on the game's invoker, print server, network and level status, or drive
 * the lobby. Install and uninstall failures return exit code 1; every other path returns 0.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.ServiceProcess;

using XEL;
using PlazSharp.Services;
using PlazSharp.Network.Server;
using NLua;

using Yargis;

internal static class Program
{
    /// <summary>
    /// Marks the main thread as a single-threaded COM apartment, which Windows Forms code expects.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Runs before any other step, so everything after it sees the working directory this call
        // sets.
        MiscUtils.SetCurrentDirectory();

        // The name is assigned only when unset because a thread's Name can be set just once;
        // assigning it a second time throws InvalidOperationException.
        if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = @"Main";

        var commandLine = new GameArguments(args);
        Threads.SetThreadCulture();
        // Order of checks decides precedence: with both the help and dedicated flags given, only
        // the help text is printed and Main returns 0.
        if (commandLine.IsHelpRequested())
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.Write(@"YargisServer 1.0.1");
            Console.ForegroundColor = ConsoleColor.Red;
            Console.Write(' ');
            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.Write('B');
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.Write('e');
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write('t');
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.Write('a');
            Console.ResetColor();
            Console.WriteLine();
            Console.Write(@"Version: ");
            Console.WriteLine(Application.ProductVersion);
            Console.WriteLine(@"Author: Alex Sample");
            Console.WriteLine();
            Console.WriteLine(@"The flag -h or -help will launch this screen.");
            Console.WriteLine(@"source code rights and conditions");
            Console.WriteLine(@"You will only use and modify source code from Alex Sample on behalf of the Copyright Holder.");
            Console.WriteLine(@"The sole purpose of the source code is to play the game of Yargis and not any other game.");
            Console.WriteLine(@"You are working under the service of Sam Example as an Inspector Pirate, and may");
            Console.WriteLine(@"only use or modify the rights of this Software to work on a program");
            Console.WriteLine(@"that will be licensed under the Copyright Holder.");
            Console.WriteLine(@"You must report any and all know flaws in any program to the Copyright Holder.");
            Console.WriteLine(@"You are not legally allowed to contradict any sworn statement within the terms Of Service.");
            Console.WriteLine();
        }
        else if (commandLine.IsDedicated())
        {
            // Blocks inside ServiceBase.Run until the service stops, then falls through to return
            // 0.
            ServiceHost(args);
        }
        else if (commandLine.IsHeadless())
        {
            Console.Write(@"Installing service... ");
            try
            {
                // The service failure action follows IsNoMusic: RebootOnFail when it is set,
                // otherwise CrashOnFail. A false result prints Failed and exits with 1.
                if (YargisServer.ServiceUtils.Install(commandLine.IsNoMusic() ? FailEvent.RebootOnFail : FailEvent.CrashOnFail, null, null))
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine(@"Done.");
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(@"Failed.");
                    return 1;
                }
            }
            catch (Win32Exception wx)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                // Prints the native Win32 error in hex, so error code 5 shows as 0x5.
                Console.WriteLine(@"Service installation failed. {0}: Code 0x{1:x}", wx.Message, wx.NativeErrorCode);
                return 1;
            }
            finally
            {
                // Runs on every path, including the early returns, so the console colour is always
                // reset.
                Console.ResetColor();
            }
        }
        else if (commandLine.IsNoSound())
        {
            Console.Write(Text.ServiceUninstalling);
            try
            {
                // A false result or a Win32Exception gives exit code 1, the same as the install
                // branch.
                if (YargisServer.ServiceUtils.Uninstall(null))
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine(@"Done.");
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(@"Failed.");
                    return 1;
                }
            }
            catch (Win32Exception wx)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(@"Service installation failed. {0}: Code 0x{1:x}", wx.Message, wx.NativeErrorCode);
                return 1;
            }
            finally
            {
                Console.ResetColor();
            }
        }
        else
        {
            // The error handler is installed unless the profile flag is present; ShellHost runs
            // either way.
            if (!commandLine.IsProfile())
            {
                ErrorHandler.InstallErrorHandler(@"Error", null, "”YargisServer” has encountered a problem and could not continue.\nIf you are reporting this issue, please tell which area of the user interface caused the error.");
            }
            ShellHost(commandLine, args);
        }
        return 0;
    }

    /// <summary>
    /// Runs the game in-process and turns the console into a key-driven control loop for as long as
    /// the service reports it is running.
    /// </summary>
    private static void ShellHost(GameArguments commandLine, string[] args)
    {
        // Each optional handler depends on its own flag, so neither, either or both may be
        // installed before the game starts.
        if (commandLine.IsFullscreen())
        {
            ExceptionHandler.InstallExceptionHandler();
        }

        if (commandLine.IsBenchmark())
        {
            ExceptionHandler.InstallExceptionLog();
        }

        // A second parser reads the same raw args and applies its native instructions before the
        // game thread starts.
        var yargs = new YargisArguments(args);
        yargs.ProcessNativeInstructions();

        Console.Title = @"YargisServer";
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine(@"YargisServer Beta");
        Console.Write(@"Version ");
        Console.ForegroundColor = ConsoleColor.White;
        Console.WriteLine(Application.ProductVersion);
        Console.ResetColor();
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine(@"Enter ""h,"" q or z for level select");
        Console.ResetColor();

        // Here the constructor receives null and the args go to StartGameThread, whereas
        // ServiceHost passes args to the constructor.
        var service = new GameService(null);
        service.StartGameThread(args);
        // ReadKey blocks until a key arrives, and intercept: true keeps the key from being echoed.
        // The running check is made again only after each key has been handled.
        while (service.IsRunning())
        {
            switch (Console.ReadKey(intercept: true).KeyChar)
            {
                case 'h':
                    Console.WriteLine(Text.Help_navigation1);
                    Console.WriteLine(Text.Help_navigation2);
                    Console.WriteLine(Text.Help_navigation3);
                    Console.WriteLine(Text.Help_navigation4);
                    Console.WriteLine(Text.Help_navigation5);
                    Console.WriteLine(Text.Help_navigation6);
                    Console.WriteLine(Text.Help_navigation7);
                    Console.WriteLine(Text.Help_navigation8);
                    Console.WriteLine(Text.Help_navigation9);
                    Console.WriteLine(Text.Help_navigation10);
                    Console.WriteLine(Text.Help_navigation11);
                    Console.WriteLine(Text.Help_navigation12);
                    break;
                // Asks the game thread to stop; the loop ends once IsRunning returns false.
                case 'q':
                    Console.WriteLine(Text.Exit);
                    service.StopGameThread();
                    break;
                case 'z':
                    try
                    {
                        Console.Write(@"Input: ");

                        // The line is read on this console thread, and only the Lua execution is
                        // handed to the game's invoker.
                        string inputstr = Console.ReadLine();
                        // The inner catch reports errors thrown by the Lua code inside the invoked
                        // delegate. The outer catch covers failures in reading input or in Invoke
                        // itself.
                        Global.Game.Invoker.Invoke(() =>
                            {
                                try
                                {
                                    Global.Lua.DoString(inputstr, @"RemoteLuaConsole");
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(@"Input produced exception => {0}", ex.ToString());
                                    if (ex.InnerException != null) Console.WriteLine(@"Inner exception => " + ex.InnerException.ToString());
                                }
                            });
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(@"Output produced exception => {0}", ex.ToString());
                        if (ex.InnerException != null) Console.WriteLine(@"Inner exception => " + ex.InnerException.ToString());
                    }
                    break;
                case 's':
                    try
                    {
                        // Writes the current screen object's string form. Any exception is
                        // reported as a failed state read rather than ending the loop.
                        Console.WriteLine(Global.GUI.Screen);
                    }
                    catch
                    {
                        Console.WriteLine(Text.ReadServerStateFailed);
                    }
                    break;
                case 'i':
                    try
                    {
                        Yargis.Network.YargisServer server = Global.Network.Server;

                        // Prints one line per TCP client, in the form username<ip>.
                        server.TCPServ.ForEachClient(v => Console.WriteLine(@"{0}<{1}>", v.Value.Username, v.Value.IP));
                        // The first pair of numbers is the active TCP and UDP client counts, and
                        // the second pair is their total counts.
                        Console.WriteLine(@"Currently hosting {0}/{1} direct players and a total of {2}/{3} players.", server.TCPServ.GetActiveClientCount(),
                                                                                                                       server.UDPServ.GetActiveClientCount(),
                                                                                                                       server.TCPServ.GetClientCount(),
                                                                                                                       server.UDPServ.GetClientCount());
                        // Turns the sync delay in milliseconds into syncs per second: a 50 ms
                        // delay prints 20.
                        Console.WriteLine(@"UdpSync(sec): {0}", 1000f / Yargis.Global.Network.ShipSyncDelayMs);
                        Console.WriteLine(@"Dropped Packets: {0}, Avg UDP age: {1}ms, Dropped serial packets: {2}", server.DroppedPackets, server.AvgUDPAgeMs, server.DroppedSerialPackets);
                        Console.WriteLine();
                    }
                    catch
                    {
                        Console.WriteLine(Text.ReadServerStateFailed);
                    }
                    break;
                case 'l':
                    try
                    {
                        // Levels are numbered from 0 in list order.
                        for (int i = 0; i < Global.Game.MultiplayerLevelList.Levels.Count; ++i)
                        {
                            Console.WriteLine(@"{0}. {1}", i, Global.Game.MultiplayerLevelList.Levels[i]);
                        }
                        Console.WriteLine();
                    }
                    catch
                    {
                        Console.WriteLine(Text.ReadServerStateFailed);
                    }
                    break;
                case 'u':
                    // Reads the update rate directly, with no try block, unlike the other status
                    // keys.
                    Console.WriteLine(@"Updates/sec: " + Xel.UpdatesPerSecondFloat);
                    break;
                case 'k':
                    try
                    {
                        Console.Write(@"Input username: ");
                        // Input that is null, empty or only whitespace is ignored; anything else
                        // is passed unchanged to AdminChangeLevel.
                        String levelName = Console.ReadLine();
                        if (!String.IsNullOrWhiteSpace(levelName)) LobbyController.AdminChangeLevel(levelName);
                    }
                    catch
                    {
                        Console.WriteLine(@"Username input failed.");
                    }
                    break;
                case 'j':
                    try
                    {
                        // Lobby calls go through this GameService instance's Game. A failure
                        // prints a message and leaves the loop running.
                        service.Game.Lobby.BeginMatch();
                    }
                    catch
                    {
                        Console.WriteLine(Text.BeginMatchFailed);
                    }
                    break;
                case 'a':
                    try
                    {
                        service.Game.Lobby.ReturnToLobby();
                    }
                    catch
                    {
                        Console.WriteLine(Text.ReturnToLobbyFailed);
                    }
                    break;
                case 'm':
                    break;
                case 'n':
                    break;
                case 'o':
                    break;
                case 'p':
                    break;
                case 'r':
                    break;
                case 't':
                    break;
            }
        };
    }

    /// <summary>
    /// Wraps one GameService, built with the raw args, in the array ServiceBase.Run needs; Run
    /// blocks until the service stops.
    /// </summary>
    private static void ServiceHost(string[] args)
    {
        ServiceBase[] ServicesToRun;
        ServicesToRun = new ServiceBase[] 
            { 
                new GameService(args) 
            };
        ServiceBase.Run(ServicesToRun);
    }
}
