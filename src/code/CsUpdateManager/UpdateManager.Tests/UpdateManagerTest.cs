/*
 * Base for the test classes. It gives each test a new UpdateManager and records what its two
 * events report. The handlers can run on other threads, so log messages go into a locked list and
 * results into a BlockingCollection. Result() waits up to 30 seconds for the next result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Xunit;

// The tests share update_client.txt, the settings and wyUpdate.exe in the output folder.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Telranor
{
    /// <summary>
    /// An UpdateManager used as a program uses it, with what its two events report.
    /// </summary>
    public abstract class UpdateManagerTest
    {
        /// <summary>
        /// This is the folder holding the UpdateManager assembly, where the tests look for the
        /// settings, client and updater files.
        /// </summary>
        protected static readonly string Dir  = Path.GetDirectoryName( typeof(UpdateManager).Assembly.Location );

        protected UpdateManager _manager      = new UpdateManager();

        private List<string> _log             = new List<string>();
        private BlockingCollection<UpdateCheckResult> _results = new BlockingCollection<UpdateCheckResult>();

        protected UpdateManagerTest()
        {
            _manager.UpdateLogEvent    += ( sender, e ) => { lock ( _log ) _log.Add( e.Message ); };
            _manager.UpdateCheckEvent  += ( sender, e ) => _results.Add( e.Result );
        }

        protected string[] Log
        {
            // The copy is taken under the lock, so asserts iterate a snapshot while handlers may
            // still be adding messages.
            get { lock ( _log ) return _log.ToArray(); }
        }

        protected UpdateCheckResult Result()
        {
            // TryTake removes the result, so each call consumes exactly one event. A test
            // expecting two outcomes calls Result() twice.
            Assert.True( _results.TryTake( out UpdateCheckResult result, TimeSpan.FromSeconds( 30 ) ), "no UpdateCheckEvent" );
            return result;
        }

        protected static string WriteFile( string contents )
        {
            // GetTempFileName creates an empty, uniquely named file, which WriteAllText then
            // overwrites. The file is not deleted afterwards.
            string path     = Path.GetTempFileName();
            File.WriteAllText( path, contents );
            return path;
        }
    }
}
