/*
 * Keeps a list of QEMU virtual machine definitions (ISO path, memory, cores, disk size) in a
 * Windows Forms window, stores them as pipe-separated lines in a text file beside the executable,
 * and starts a selected one. The constructor builds the controls and then loads the file, which
 * fills both the vmConfigs dictionary and the list box. Adding a VM writes the whole dictionary
 * back and refreshes the list. Launching checks for the QEMU executable and, when it is absent,
 * downloads and runs a silent installer; on first launch it creates a qcow2 disk in a per-VM
 * folder, then starts QEMU booting from the ISO. All of this runs on the UI thread, so status text
 * is pushed out with Application.DoEvents.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;

namespace QLabLauncher
{
    /// <summary>
    /// Holds one VM's settings; the field defaults match the text box defaults and the fallbacks
    /// used when the form's numbers fail to parse.
    /// </summary>
    public class VMSettings
    {
        public string Name;
        public string ISO;
        public int RAM = 4096;
        public int CPU = 2;
        public int DiskSize = 40; // GB
    }

    public class MainForm : Form
    {
        private ListBox lbVMs;
        private Button btnAddVM;
        private Button btnLaunchVM;
        private Button btnBrowseISO;
        private TextBox txtISO;
        private TextBox txtRAM;
        private TextBox txtCPU;
        private TextBox txtDisk;
        private Label lblStatus;

        private string configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VMsConfig.txt");
        /// <summary>
        /// Keyed by VM name, which is also the list box text and the disk folder name, so adding a
        /// VM under an existing name replaces the earlier entry.
        /// </summary>
        private Dictionary<string, VMSettings> vmConfigs = new Dictionary<string, VMSettings>();
        /// <summary>
        /// Environment variables override both values; the disk step looks for qemu-img.exe in the
        /// same folder as this executable.
        /// </summary>
        private string qemuPath = Environment.GetEnvironmentVariable("QEMU_PATH") ?? @"C:\Program Files\qemu\qemu-system-x86_64.exe";
        private string qemuDownloadURL = Environment.GetEnvironmentVariable("QEMU_DOWNLOAD_URL") ?? "https://qemu.weilnetz.de/w64/qemu-w64-setup-20250210.exe";

        public MainForm()
        {
            Text = "Q-Lab";
            Size = new Size(700, 400);
            Font = new Font("Segoe UI", 10);
            BackColor = Color.FromArgb(15,32,64);

            // Controls must exist before loading, because LoadVMConfigs ends by filling lbVMs.
            InitializeControls();
            LoadVMConfigs();
        }

        private void InitializeControls()
        {
            lbVMs = new ListBox { Left = 10, Top = 10, Width = 250, Height = 300, BackColor = Color.FromArgb(20,40,70), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(lbVMs);

            Label lblISO = new Label { Text = "ISO:", Left = 270, Top = 10, ForeColor = Color.White };
            txtISO = new TextBox { Left = 270, Top = 30, Width = 300, BackColor = Color.FromArgb(20,40,70), ForeColor = Color.White };
            btnBrowseISO = new Button { Text = "Browse", Left = 580, Top = 28, Width = 80, BackColor = Color.FromArgb(40,80,150), ForeColor = Color.White };
            btnBrowseISO.Click += BtnBrowseISO_Click;

            Label lblRAM = new Label { Text = "RAM (MB):", Left = 270, Top = 70, ForeColor = Color.White };
            txtRAM = new TextBox { Left = 270, Top = 90, Width = 100, Text = "4096", BackColor = Color.FromArgb(20,40,70), ForeColor = Color.White };

            Label lblCPU = new Label { Text = "CPU Cores:", Left = 270, Top = 130, ForeColor = Color.White };
            txtCPU = new TextBox { Left = 270, Top = 150, Width = 100, Text = "2", BackColor = Color.FromArgb(20,40,70), ForeColor = Color.White };

            Label lblDisk = new Label { Text = "Disk Size (GB):", Left = 270, Top = 190, ForeColor = Color.White };
            txtDisk = new TextBox { Left = 270, Top = 210, Width = 100, Text = "40", BackColor = Color.FromArgb(20,40,70), ForeColor = Color.White };

            btnAddVM = new Button { Text = "Add VM", Left = 270, Top = 250, Width = 150, BackColor = Color.FromArgb(40,80,150), ForeColor = Color.White };
            btnAddVM.Click += BtnAddVM_Click;

            btnLaunchVM = new Button { Text = "Launch VM", Left = 430, Top = 250, Width = 150, BackColor = Color.FromArgb(40,80,150), ForeColor = Color.White };
            btnLaunchVM.Click += BtnLaunchVM_Click;

            lblStatus = new Label { Left = 270, Top = 300, Width = 400, ForeColor = Color.White };

            Controls.Add(lblISO); Controls.Add(txtISO); Controls.Add(btnBrowseISO);
            Controls.Add(lblRAM); Controls.Add(txtRAM);
            Controls.Add(lblCPU); Controls.Add(txtCPU);
            Controls.Add(lblDisk); Controls.Add(txtDisk);
            Controls.Add(btnAddVM); Controls.Add(btnLaunchVM);
            Controls.Add(lblStatus);
        }

        private void BtnBrowseISO_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog { Filter = "ISO files (*.iso)|*.iso" };
            if (ofd.ShowDialog() == DialogResult.OK) txtISO.Text = ofd.FileName;
        }

        private void BtnAddVM_Click(object sender, EventArgs e)
        {
            // The ISO is checked before the name prompt, so no dialog appears for a missing file.
            if (string.IsNullOrWhiteSpace(txtISO.Text) || !File.Exists(txtISO.Text))
            {
                MessageBox.Show("Select a valid ISO!"); return;
            }

            string name = ShowInputDialog("Enter VM Name:");
            if (string.IsNullOrWhiteSpace(name)) { MessageBox.Show("VM Name required!"); return; }
            // The name becomes a folder under the base directory and the first field of a
            // pipe-separated line, so file-name-illegal characters and '|' are rejected; a '|'
            // would change the field count and the line would be dropped on the next load.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains("|")) { MessageBox.Show("Invalid characters in VM Name!"); return; }

            // Text that is not an integer falls back to the default, e.g. RAM "4 GB" gives 4096.
            VMSettings vm = new VMSettings
            {
                Name = name,
                ISO = txtISO.Text,
                RAM = int.TryParse(txtRAM.Text, out int r) ? r : 4096,
                CPU = int.TryParse(txtCPU.Text, out int c) ? c : 2,
                DiskSize = int.TryParse(txtDisk.Text, out int d) ? d : 40
            };
            // SaveVMConfigs rewrites the whole file from the dictionary, and LoadVMList rebuilds
            // the list so a replaced name shows once.
            vmConfigs[vm.Name] = vm;
            SaveVMConfigs();
            LoadVMList();
        }

        private void BtnLaunchVM_Click(object sender, EventArgs e)
        {
            if (lbVMs.SelectedItem == null) return;
            // List items are the dictionary keys, so the selected text looks the settings up
            // directly.
            string name = lbVMs.SelectedItem.ToString();
            VMSettings vm = vmConfigs[name];

            lblStatus.Text = "Checking QEMU...";
            // Lets the label repaint before the blocking work that follows.
            Application.DoEvents();

            if (!File.Exists(qemuPath))
            {
                try { DownloadQEMU(); }
                catch (Exception ex) { lblStatus.Text = "QEMU install failed: " + ex.Message; return; }
                // The installer can finish without placing the executable at qemuPath, for example
                // when QEMU_PATH points elsewhere, so existence is checked again.
                if (!File.Exists(qemuPath)) { lblStatus.Text = "QEMU not found at " + qemuPath; return; }
            }

            // The folder, and the disk inside it, persist across launches, so the disk is only
            // created the first time.
            string vmDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, vm.Name);
            if (!Directory.Exists(vmDir)) Directory.CreateDirectory(vmDir);
            string diskFile = Path.Combine(vmDir, "disk.qcow2");

            // Create virtual disk if it doesn't exist
            if (!File.Exists(diskFile))
            {
                lblStatus.Text = "Creating virtual disk...";
                Application.DoEvents();

                Process qemuImg = new Process();
                qemuImg.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(qemuPath), "qemu-img.exe");
                // With DiskSize 40 this runs create -f qcow2 "<vmDir>\disk.qcow2" 40G; WaitForExit
                // keeps QEMU from starting before the disk file exists.
                qemuImg.StartInfo.Arguments = $"create -f qcow2 \"{diskFile}\" {vm.DiskSize}G";
                qemuImg.StartInfo.UseShellExecute = false;
                qemuImg.Start();
                qemuImg.WaitForExit();
                qemuImg.Dispose();
            }

            lblStatus.Text = "Launching VM...";
            Application.DoEvents();

            Process proc = new Process();
            proc.StartInfo.FileName = qemuPath;
            // With RAM 4096 and CPU 2 this gives -m 4096 -smp 2; the ISO is attached as CD-ROM,
            // the disk as the first hard disk, and -boot d boots from the CD-ROM.
            proc.StartInfo.Arguments = $"-m {vm.RAM} -smp {vm.CPU} -cdrom \"{vm.ISO}\" -hda \"{diskFile}\" -boot d";
            proc.StartInfo.UseShellExecute = true;
            proc.Start();
            // Disposing releases only the process handle; QEMU keeps running and the form does not
            // wait for it.
            proc.Dispose();

            lblStatus.Text = "VM Launched!";
        }

        private void DownloadQEMU()
        {
            lblStatus.Text = "Downloading QEMU...";
            Application.DoEvents();

            // A fresh GUID-named folder keeps each download apart from earlier ones.
            string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            string tempFile = Path.Combine(tempDir, "qemu-setup.exe");
            using (System.Net.WebClient wc = new System.Net.WebClient())
            {
                // DownloadFile blocks until finished; any exception reaches BtnLaunchVM_Click,
                // which shows its message in the status label.
                wc.DownloadFile(qemuDownloadURL, tempFile);
            }

            lblStatus.Text = "Installing QEMU...";
            Application.DoEvents();

            Process installer = new Process();
            installer.StartInfo.FileName = tempFile;
            installer.StartInfo.Arguments = "/S"; // silent install
            installer.Start();
            // Waiting lets the caller's existence check see the installer's result.
            installer.WaitForExit();
            installer.Dispose();

            lblStatus.Text = "QEMU installed!";
            Application.DoEvents();
        }

        private void LoadVMConfigs()
        {
            vmConfigs.Clear();
            if (!File.Exists(configFile)) return;

            string[] lines = File.ReadAllLines(configFile);
            foreach (string line in lines)
            {
                string[] parts = line.Split('|');
                // Lines without exactly five fields are skipped; for a repeated name the later
                // line wins.
                if (parts.Length != 5) continue;

                VMSettings vm = new VMSettings
                {
                    Name = parts[0],
                    ISO = parts[1],
                    RAM = int.Parse(parts[2]),
                    CPU = int.Parse(parts[3]),
                    DiskSize = int.Parse(parts[4])
                };
                vmConfigs[vm.Name] = vm;
            }
            LoadVMList();
        }

        private void SaveVMConfigs()
        {
            List<string> lines = new List<string>();
            foreach (var vm in vmConfigs.Values)
                lines.Add($"{vm.Name}|{vm.ISO}|{vm.RAM}|{vm.CPU}|{vm.DiskSize}");

            // Writes in dictionary enumeration order, in the same five-field layout LoadVMConfigs
            // splits.
            File.WriteAllLines(configFile, lines);
        }

        private void LoadVMList()
        {
            lbVMs.Items.Clear();
            foreach (var vm in vmConfigs.Values)
                lbVMs.Items.Add(vm.Name);
        }

        private string ShowInputDialog(string prompt)
        {
            Form inputForm = new Form { Width = 400, Height = 150, Text = prompt, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen };
            TextBox txt = new TextBox { Left = 50, Top = 20, Width = 300 };
            Button btnOK = new Button { Text = "OK", Left = 150, Width = 100, Top = 50, DialogResult = DialogResult.OK };
            inputForm.Controls.Add(txt); inputForm.Controls.Add(btnOK);
            inputForm.AcceptButton = btnOK;
            // The using disposes the dialog once ShowDialog returns; closing it without OK yields
            // "", which BtnAddVM_Click treats as a missing name.
            using (inputForm) return inputForm.ShowDialog() == DialogResult.OK ? txt.Text : "";
        }
    }
}
