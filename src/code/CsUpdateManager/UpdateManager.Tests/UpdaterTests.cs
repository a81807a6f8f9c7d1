/*
 * Runs the update jobs end to end against an update site built in a temp folder. Serve writes the
 * site's version.txt and app.txt and records the installed version and site path in
 * update_client.txt beside the DLL. Installed reads back that version plus the installed app.txt,
 * so each test can see what an update changed. The constructor clears files left by earlier tests
 * before each test. Each test then checks the reported result, the files and the command lines the
 * manager logs.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Telranor
{
    /// <summary>
    /// The update jobs, run by the wyUpdate.exe stand-in beside the DLL against a local update site.
    /// </summary>
    public class UpdaterTests : UpdateManagerTest
    {
        private static readonly string ClientFile  = Path.Combine( Dir, "update_client.txt" );

        public UpdaterTests()
        {
            // This makes the manager find the updater and its files through the DLL's folder, not
            // the current directory.
            Directory.SetCurrentDirectory( Path.GetTempPath() ); // a program seldom runs from the DLL's folder
            // File.Delete ignores absent files, so each test starts with no client file, no
            // installed app and no updater logs.
            foreach ( string file in new[] { ClientFile, "app.txt", "wyUpdateLog.txt", "wyUpdateServiceLog.txt" } )
                File.Delete( Path.Combine( Dir, file ) );
        }

        // The installed version in update_client.txt, and a site offering another version with its app.txt.
        private static void Serve( string installed, string offered )
        {
            // A new folder on each call keeps files from an earlier Serve out of the new site.
            string site     = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText( Path.Combine( site, "version.txt" ), offered + "\n" );
            File.WriteAllText( Path.Combine( site, "app.txt" ), "app " + offered );
            // Line one is the installed version, line two the site folder.
            File.WriteAllText( ClientFile, installed + "\n" + site + "\n" );
        }

        private static string Installed()
        {
            // After an update from 1.0 to 2.0 this gives "2.0 app 2.0", the new version line plus
            // the copied app.txt.
            return File.ReadAllLines( ClientFile )[0] + " " + File.ReadAllText( Path.Combine( Dir, "app.txt" ) );
        }

        [Fact]
        public void JustCheckReportsWhatTheSiteOffersAndInstallsNothing()
        {
            // With no client file the check reports Error, yet the call still returns true because
            // the job was started.
            Assert.True( _manager.JustCheckForUpdates() );
            Assert.Equal( UpdateCheckResult.Error, Result() );

            Serve( "1.0", "2.0" );
            Assert.True( _manager.JustCheckForUpdates() );
            // A second call while the first is still running returns false and logs the
            // in-progress message checked at the end of this test.
            Assert.False( _manager.JustCheckForUpdates() );
            Assert.Equal( UpdateCheckResult.NewUpdate, Result() );
            // A check alone leaves the installed version unchanged and installs no app.txt.
            Assert.Equal( "1.0", File.ReadAllLines( ClientFile )[0] );
            Assert.False( File.Exists( Path.Combine( Dir, "app.txt" ) ) );

            Serve( "2.0", "2.0" );
            Assert.True( _manager.JustCheckForUpdates() );
            Assert.Equal( UpdateCheckResult.NoUpdate, Result() );
            Assert.Contains( "Cannot run background process (another process in progress)!", Log );
        }

        [Fact]
        public void JustCheckWithoutTheUpdaterBesideTheDllIsAnException()
        {
            string updater  = Path.Combine( Dir, "wyUpdate.exe" );
            string away     = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString() );
            Serve( "1.0", "2.0" );
            // With the updater moved away the process cannot start, which is reported as Exception
            // rather than Error. The finally block puts the updater back for later tests.
            File.Move( updater, away );
            try
            {
                Assert.True( _manager.JustCheckForUpdates() );
                Assert.Equal( UpdateCheckResult.Exception, Result() );
            }
            finally
            {
                File.Move( away, updater );
            }
        }

        [Fact]
        public void CheckForUpdatesAndUpdateInstallsTheNewVersion()
        {
            Serve( "1.0", "2.0" );

            Assert.True( _manager.CheckForUpdatesAndUpdate() );

            Assert.Equal( UpdateCheckResult.NewUpdate, Result() );
            Assert.Equal( "2.0 app 2.0", Installed() );
            // Outside service mode, a single run without /justcheck both checks and installs.
            Assert.Contains( "Command Line: /quickcheck /noerr", Log );
        }

        [Fact]
        public void ServiceModeChecksThenUpdatesFromTheService()
        {
            _manager.SetServiceMode( true );
            Serve( "1.0", "2.0" );

            Assert.True( _manager.CheckForUpdatesAndUpdate() );

            Assert.Equal( UpdateCheckResult.NewUpdate, Result() );
            Assert.Equal( "2.0 app 2.0", Installed() );
            // In service mode the check runs with /justcheck, and a separate /fromservice run does
            // the install. These are exactly the two command lines logged.
            Assert.Equal( new[] { "Command Line: /quickcheck /justcheck /noerr", "Command Line: /fromservice" },
                          Log.Where( message => message.StartsWith( "Command Line:" ) ) );

            Serve( "2.0", "3.0" );
            // UpdateService on its own also installs, here moving 2.0 to 3.0.
            Assert.True( _manager.UpdateService() );
            Assert.Equal( UpdateCheckResult.NewUpdate, Result() );
            Assert.Equal( "3.0 app 3.0", Installed() );
        }

        [Fact]
        public void StartUpdatesAndSchedulesTheNextCheckForTheNextUpdateTime()
        {
            DateTime now    = DateTime.Now;
            // A zero random delay makes the scheduled time exact, so the log text can be
            // predicted.
            _manager.SetRandomMinuteDelay( 0 );
            _manager.SetUpdateTime( now.AddMinutes( 1 ) );
            // A time one minute ahead is scheduled for today.
            Assert.Contains( "Next update check scheduled for: " + now.AddMinutes( 1 ), Log );
            // A time equal to now counts as already passed, so the check is scheduled for the same
            // time tomorrow.
            _manager.SetUpdateTime( now );
            Assert.Contains( "Next update check scheduled for: " + now.AddDays( 1 ), Log );

            Serve( "1.0", "2.0" );
            _manager.Start();

            Assert.Equal( UpdateCheckResult.NewUpdate, Result() );
            Assert.Equal( "2.0 app 2.0", Installed() );
            // Two schedule messages come from the SetUpdateTime calls, and the third is logged
            // after the update that Start runs.
            Assert.Equal( 3, Log.Count( message => message.StartsWith( "Next update check scheduled for: " ) ) );

            _manager.Stop();
            Assert.Contains( "Update check timer stopped.", Log );
        }

        [Fact]
        public void ProxySettingsArePassedToTheUpdaterWithoutShowingThePassword()
        {
            _manager.LoadSettings( WriteFile( "<settings><use_proxy>YES</use_proxy><proxy_server>proxy:8080</proxy_server>"
                                            + "<proxy_user>bob</proxy_user><proxy_pass>s3cret</proxy_pass></settings>" ) );
            Serve( "1.0", "1.0" );

            Assert.True( _manager.JustCheckForUpdates() );

            Assert.Equal( UpdateCheckResult.NoUpdate, Result() );
            // Proxy arguments come after the check flags, in the order server, password, user,
            // with the password logged as four asterisks.
            Assert.Contains( "Command Line: /quickcheck /justcheck /noerr -proxy:\"proxy:8080\" -proxyp:\"****\" -proxyu:\"bob\"", Log );
            Assert.DoesNotContain( Log, message => message.Contains( "s3cret" ) );
        }

        [Fact]
        public void EnabledLoggingLeavesTheUpdaterLogBesideTheDll()
        {
            // With logging on, a check writes wyUpdateLog.txt and UpdateService writes
            // wyUpdateServiceLog.txt, both beside the DLL.
            _manager.EnableLogging( true );
            Serve( "1.0", "2.0" );

            Assert.True( _manager.JustCheckForUpdates() );
            Assert.Equal( UpdateCheckResult.NewUpdate, Result() );
            Assert.Contains( "version 2.0 is available", File.ReadAllText( Path.Combine( Dir, "wyUpdateLog.txt" ) ) );

            Assert.True( _manager.UpdateService() );
            Assert.Equal( UpdateCheckResult.NewUpdate, Result() );
            Assert.Contains( "updated from version 1.0 to 2.0", File.ReadAllText( Path.Combine( Dir, "wyUpdateServiceLog.txt" ) ) );
        }
    }
}
