/*
 * Drives MainForm through its private handlers by reflection, answering each modal dialog from a
 * timer, and checks the saved VM list and the QEMU launch. Every test rewrites VMsConfig.txt in
 * the base directory and some set process-wide environment variables, so parallel runs are turned
 * off. The launch test scans /proc to find and kill the started QEMU, so it needs Linux with
 * qemu-system-x86_64 and qemu-img on the path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QLabLauncher.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Reaches MainForm's private fields and click handlers, which the tests use by name.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private static readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string configFile = Path.Combine(baseDir, "VMsConfig.txt");

        /// <summary>
        /// An unknown field name makes GetField return null, so GetValue fails with a
        /// NullReferenceException.
        /// </summary>
        private static T Get<T>(object form, string field)
        {
            return (T)form.GetType().GetField(field, Private).GetValue(form);
        }

        private static string[] Listed(MainForm form)
        {
            return Get<ListBox>(form, "lbVMs").Items.Cast<string>().ToArray();
        }

        // Clicks the button by its handler; each modal dialog that opens meanwhile is handed to the next answer.
        private static void Click(MainForm form, string handler, params Action<Form>[] answers)
        {
            // Answers are used in the order dialogs open; answered keeps a dialog from being
            // handled twice while it is still closing.
            Queue<Action<Form>> left = new Queue<Action<Form>>(answers);
            List<Form> answered = new List<Form>();
            // A Windows Forms timer ticks on the UI thread, so it keeps firing inside the modal
            // loop that blocks the handler.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            Exception error = null;
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && !answered.Contains(f));
                if (dialog == null) return;
                answered.Add(dialog);
                try
                {
                    if (left.Count == 0) throw new InvalidOperationException("Unexpected dialog: " + dialog.Text);
                    left.Dequeue()(dialog);
                }
                catch (Exception ex)
                {
                    // Only the first failure is kept, and the dialog is closed so the blocked
                    // handler can return and the error be rethrown.
                    error = error ?? ex;
                    dialog.Close();
                }
            };
            timer.Start();
            typeof(MainForm).GetMethod(handler, Private).Invoke(form, new object[] { null, EventArgs.Empty });
            timer.Stop();
            if (error != null) throw error;
            // Fails if the handler opened fewer dialogs than answers were given.
            Assert.Empty(left);
        }

        private static Action<Form> Answer(string text, string button)
        {
            return dialog =>
            {
                Control[] controls = dialog.Controls.Cast<Control>().ToArray();
                // Fills the first text box or editable combo box, which covers both an input
                // prompt and the file name box of an open-file dialog.
                controls.First(c => c is TextBox || c is ComboBox box && box.DropDownStyle == ComboBoxStyle.DropDown).Text = text;
                controls.OfType<Button>().First(b => b.Text == button).PerformClick();
            };
        }

        private static Action<Form> Message(string text)
        {
            return dialog =>
            {
                // Checks the text held in the message dialog's private msgbox_text field.
                Assert.Equal(text, Get<string>(dialog, "msgbox_text"));
                dialog.Close();
            };
        }

        private static string NewISO()
        {
            // The N format gives 32 hex digits without hyphens, so each call makes a new file.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".iso");
            File.WriteAllBytes(file, new byte[2048]);
            return file;
        }

        [Fact]
        public void StartListsTheSavedVMsAndSkipsLinesWithoutFiveFields()
        {
            // The middle line has two fields instead of five and must not be listed.
            File.WriteAllLines(configFile, new[] { "Debian|/isos/debian.iso|2048|2|20", "broken|line", "Alpine|/isos/alpine.iso|512|1|4" });
            Assert.Equal(new[] { "Debian", "Alpine" }, Listed(new MainForm()));
        }

        [Fact]
        public void BrowseFillsTheISOFieldWithTheChosenFile()
        {
            string iso = NewISO();
            MainForm form = new MainForm();
            Click(form, "BtnBrowseISO_Click", Answer(iso, "Open"));
            Assert.Equal(iso, Get<TextBox>(form, "txtISO").Text);
        }

        [Fact]
        public void AddVMSavesTheVMWithNumberFallbacksAndRejectsMistakes()
        {
            File.WriteAllText(configFile, "");
            string iso = NewISO();
            MainForm form = new MainForm();
            Get<TextBox>(form, "txtISO").Text = iso;
            Get<TextBox>(form, "txtRAM").Text = "512";
            // A CPU count that is not a number falls back to 2, as the saved line shows, while RAM
            // 512 and disk 8 are kept.
            Get<TextBox>(form, "txtCPU").Text = "x";
            Get<TextBox>(form, "txtDisk").Text = "8";
            Click(form, "BtnAddVM_Click", Answer("Test VM", "OK"));
            string[] saved = { "Test VM|" + iso + "|512|2|8" };
            Assert.Equal(saved, File.ReadAllLines(configFile));
            Assert.Equal(new[] { "Test VM" }, Listed(form));
            // A fresh form reads the VM back from the file.
            Assert.Equal(new[] { "Test VM" }, Listed(new MainForm()));

            // An empty name shows a message; an unreadable ISO path then fails before any name
            // prompt, and neither call changes the file.
            Click(form, "BtnAddVM_Click", Answer("", "OK"), Message("VM Name required!"));
            Get<TextBox>(form, "txtISO").Text = iso + ".missing";
            Click(form, "BtnAddVM_Click", Message("Select a valid ISO!"));
            Assert.Equal(saved, File.ReadAllLines(configFile));
        }

        // Waits for the qemu-system-x86_64 process that runs this disk, checks its arguments and ends it.
        private static void EndQemu(string arguments, string diskFile)
        {
            // Up to 50 rounds of 100 ms, about five seconds.
            for (int tries = 0; tries < 50; tries++)
            {
                foreach (string dir in Directory.GetDirectories("/proc"))
                {
                    string cmdline;
                    // Arguments in cmdline are NUL-separated; a process that exits mid-scan makes
                    // the read throw, and it is skipped.
                    try { cmdline = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ').Trim(); }
                    catch (IOException) { continue; }
                    if (!cmdline.StartsWith("qemu-system-x86_64 ") || !cmdline.Contains(diskFile)) continue;
                    // Killed before the assertion so a mismatch doesn't leave QEMU running.
                    Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
                    Assert.Equal("qemu-system-x86_64 " + arguments, cmdline);
                    return;
                }
                Thread.Sleep(100);
            }
            Assert.Fail("QEMU did not start");
        }

        // Launches the only listed VM in a new window with these settings and returns the status it ends on.
        private static string Launch(string qemuPath, string downloadURL)
        {
            // Set before the form is made and the handler runs.
            Environment.SetEnvironmentVariable("QEMU_PATH", qemuPath);
            Environment.SetEnvironmentVariable("QEMU_DOWNLOAD_URL", downloadURL);
            MainForm form = new MainForm();
            Get<ListBox>(form, "lbVMs").SelectedIndex = 0;
            Click(form, "BtnLaunchVM_Click");
            return Get<Label>(form, "lblStatus").Text;
        }

        [Fact]
        public void LaunchVMInstallsQEMUCreatesTheDiskOnceAndStartsTheVM()
        {
            string qemuDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string qemuPath = Path.Combine(qemuDir, "qemu-system-x86_64.exe");
            string setup = new Uri(Path.Combine(baseDir, "qemu-setup.exe")).AbsoluteUri;
            string missing = new Uri(Path.Combine(qemuDir, "missing.exe")).AbsoluteUri;
            string iso = NewISO();
            string vmDir = Path.Combine(baseDir, "Launch VM");
            string diskFile = Path.Combine(vmDir, "disk.qcow2");
            // RAM 64 and one CPU come from the saved line below.
            string arguments = "-m 64 -smp 1 -cdrom " + iso + " -hda " + diskFile + " -boot d";
            // Removing the VM folder makes the launch create the disk afresh.
            if (Directory.Exists(vmDir)) Directory.Delete(vmDir, true);
            File.WriteAllLines(configFile, new[] { "Launch VM|" + iso + "|64|1|2" });

            MainForm form = new MainForm();
            // With nothing selected the handler leaves the status empty.
            Click(form, "BtnLaunchVM_Click");
            Assert.Equal("", Get<Label>(form, "lblStatus").Text);

            Assert.StartsWith("QEMU install failed: ", Launch(qemuPath, missing));
            string elsewhere = Path.Combine(qemuDir, "elsewhere", "qemu.exe");
            // The installer writes qemu-system-x86_64.exe and qemu-img.exe into the elsewhere
            // folder, so qemu.exe still doesn't exist.
            Assert.Equal("QEMU not found at " + elsewhere, Launch(elsewhere, setup));
            Assert.False(Directory.Exists(vmDir));

            Assert.Equal("VM Launched!", Launch(qemuPath, setup));
            Assert.True(File.Exists(Path.Combine(qemuDir, "qemu-img.exe")));
            byte[] header = File.ReadAllBytes(diskFile).Take(32).ToArray();
            Assert.Equal(new byte[] { (byte)'Q', (byte)'F', (byte)'I', 0xfb }, header.Take(4));
            // Bytes 24 to 31 of a qcow2 header hold the size big-endian; the saved 2 GB gives 2 <<
            // 30 = 2147483648.
            Assert.Equal(2L << 30, header.Skip(24).Aggregate(0L, (size, b) => size << 8 | b));
            EndQemu(arguments, diskFile);

            DateTime diskWritten = File.GetLastWriteTimeUtc(diskFile);
            // QEMU is already installed, so the unreachable URL isn't needed, and the unchanged
            // write time shows the disk is reused.
            Assert.Equal("VM Launched!", Launch(qemuPath, missing));
            Assert.Equal(diskWritten, File.GetLastWriteTimeUtc(diskFile));
            EndQemu(arguments, diskFile);
        }
    }
}
