/*
 * Drives the real window on a folder holding the proxy without a backup. It checks that the
 * status, a refused Apply and the report all show Detect's message, and that no file changes.
 */
using System;
using Xunit;

namespace TrYama.Tests
{
    public class WindowTests : GameFolder
    {
        [Fact]
        public void WindowShowsStateLogsRefusalAndReport()
        {
            Exe(dir, Install.STEAM_TIMESTAMP, Install.STEAM_IMAGE_SIZE);
            Put("bink2w64.dll", Proxy);
            string before = Files(), message = Install.Detect(dir).Message;
            using (var form = new MainForm())
            {
                // PerformClick does nothing on a control that cannot be selected, so the form must
                // be shown first.
                form.Show();
                form.Folder.Text = dir;
                Assert.Equal(message, form.Status.Text);
                form.ApplyButton.PerformClick();
                Assert.Equal(message + Environment.NewLine, form.Log.Text);
                Assert.Equal(before, Files());
                form.ReportButton.PerformClick();
                Assert.Contains("klasor: " + dir, form.Log.Text);
                Assert.Contains("durum: uygun degil | " + message, form.Log.Text);
            }
        }
    }
}
