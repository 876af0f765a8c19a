/*
 * Starts a private Xvfb display for each test instance, launches X clients on it, applies named
 * profiles through the client and checks which processes each profile's application shutdown ends.
 * Every process started through Run is recorded so that Dispose can kill the ones still running.
 * DISPLAY is set in the constructor and cleared on disposal. The two profiles must be applied in
 * order, because the second needs the clock to have survived the first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using PRIRETIA.ACE.APM.Foundation;
using Xunit;

namespace PRIRETIA.ACE.APM.Server.Tests
{
    /// <summary>
    /// Runs on an Xvfb of its own, with xclock and xterm, whose windows the user32 stand-in finds; the
    /// pointer rests at the screen's centre, on xterm, so xterm is the application in focus.
    /// </summary>
    public class ShutdownApplicationsTests : HostFixture
    {
        /// <summary>
        /// Holds each process started by Run, Xvfb included.
        /// </summary>
        private readonly List<Process> Processes_ = new List<Process>();

        public ShutdownApplicationsTests()
        {
            // The display number is drawn from 100 to 199, giving for example ":137".
            string display = ":" + new Random().Next(100, 200);
            Run("Xvfb", display + " -screen 0 1024x768x24");
            Environment.SetEnvironmentVariable("DISPLAY", display);
            // Gives Xvfb time to come up before any client connects to the display.
            Thread.Sleep(1000);
        }

        public override void Dispose()
        {
            base.Dispose();
            Processes_.ForEach(p => { if (!p.HasExited) p.Kill(); });
            Environment.SetEnvironmentVariable("DISPLAY", null);
        }

        private Process Run(string file, string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
            Processes_.Add(process);
            return process;
        }

        private Process Terminal()
        {
            Process terminal = Run("xterm", "-geometry 80x24+400+300 -e sleep 60");
            // Waits so the terminal window is mapped before a shutdown looks for it.
            Thread.Sleep(2000);
            return terminal;
        }

        private void Apply(string name, ApplicationsShutdown shutdown)
        {
            Client.CreateNamedProfile(new NamedProfileDescriptor { Name = name, ApplicationsShutdown = shutdown });
            Client.ApplyNamedProfile(name);
        }

        [Fact]
        public void ApplyingAProfileClosesTheWindowsOfOtherApplications()
        {
            Start();
            Process clock = Run("xclock", "-geometry +0+0");
            Process terminal = Terminal();

            Apply("Quiet", new ApplicationsShutdown
            {
                ApplicationsShutdownExempts = new Dictionary<string, ApplicationShutdownExempt> { { "xclock", new ApplicationShutdownExempt { FileName = "xclock" } } }
            });
            // xterm is not exempt, so Quiet must close it within five seconds, while exempt xclock
            // keeps running.
            Assert.True(terminal.WaitForExit(5000));
            Assert.False(clock.HasExited);

            terminal = Terminal();
            // With no exemptions xclock is closed, but the new terminal holds the focus and is
            // ignored.
            Apply("Focus", new ApplicationsShutdown { IgnoreApplicationInFocus = true, ApplicationsShutdownExempts = new Dictionary<string, ApplicationShutdownExempt>() });
            Assert.True(clock.WaitForExit(5000));
            Assert.False(terminal.HasExited);
        }
    }
}
