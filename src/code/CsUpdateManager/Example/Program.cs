/*
 * Runs one update job chosen by the first argument and prints everything the manager reports. Both
 * event handlers are attached before settings load, so the settings report also reaches the
 * console. For check, update and service, the job call returns before its outcome arrives, and
 * Main waits until UpdateCheckEvent signals the AutoResetEvent. For start, the manager runs on its
 * own until a line is read from the console, and then it is stopped.
 */
using System;
using System.Threading;

namespace Telranor
{
    /// <summary>
    /// Example of a program that keeps itself up to date with the update manager:
    /// Example &lt;check|update|service|start&gt; [settings file]
    /// </summary>
    class Program
    {
        static int Main( string[] args )
        {
            string command                  = args.Length > 0 ? args[0] : "";

            // Array.IndexOf gives -1 for any other word, including the empty string used when no
            // argument is given, so the program prints usage and exits with 1.
            if ( Array.IndexOf( new[] { "check", "update", "service", "start" }, command ) < 0 )
            {
                Console.WriteLine( "Usage: Example <check|update|service|start> [settings file]" );
                return 1;
            }

            UpdateManager updateManager     = new UpdateManager();
            // It starts unsignalled, so the WaitOne at the end blocks until the check handler
            // calls Set.
            AutoResetEvent resultReceived   = new AutoResetEvent( false );

            updateManager.UpdateLogEvent    += ( sender, e ) => Console.WriteLine( e.Message );
            updateManager.UpdateCheckEvent  += ( sender, e ) =>
            {
                Console.WriteLine( "Update check result: " + e.Result );
                resultReceived.Set();
            };

            // The optional second argument is a settings file path. Without it, LoadSettings uses
            // its own default location. Its bool result is ignored here.
            if ( args.Length > 1 )
                updateManager.LoadSettings( args[1] );
            else
                updateManager.LoadSettings();

            switch ( command )
            {
                case "check":
                    updateManager.JustCheckForUpdates();
                    break;

                case "update":
                    updateManager.CheckForUpdatesAndUpdate();
                    break;

                case "service":
                    updateManager.UpdateService();
                    break;

                // Only "start" gets here, because of the check above. This path returns without
                // waiting on resultReceived.
                default:
                    updateManager.Start();
                    Console.ReadLine();
                    updateManager.Stop();
                    return 0;
            }

            resultReceived.WaitOne();
            return 0;
        }
    }
}
