using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

// The jobs of ../shared/JOBS.md, run as the program runs itself: the window in this process, the worker as
// `mono ZALTELOR.exe --worker <job>`, on the stand-in machine of stubs/ in a scratch folder.
public class JobTests : IDisposable {
	static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
	static readonly Assembly Program = Assembly.Load("ZALTELOR");
	static readonly Type Main = Program.GetType("ZALTELOR");
	const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
	readonly string dir = Path.Combine(Path.GetTempPath(), "zaltelor-test-" + Guid.NewGuid());
	readonly string path = Environment.GetEnvironmentVariable("PATH");
	readonly List<string> boxes = new List<string>();

	public JobTests() {
		Directory.CreateDirectory(dir);
		Environment.CurrentDirectory = dir;
		Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + path);
	}
	public void Dispose() {
		Environment.SetEnvironmentVariable("PATH", path);
		Environment.CurrentDirectory = Root;
		Directory.Delete(dir, true);
	}

	static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);
	static object Call(string name, params object[] args) => Main.GetMethod(name, Any).Invoke(null, args);
	static string Disk(int n) => "\\\\.\\PhysicalDrive" + n;
	static void Pump(Func<bool> until, int seconds) {
		for (var w = Stopwatch.StartNew(); !until() && w.Elapsed.TotalSeconds < seconds; ) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
	}
	static Button Button(Form f, string text) => f.Controls[0].Controls.OfType<Button>().First(b => b.Text == text);

	// Opens the window as Main does and answers each message box from a timer, as a user presses OK.
	Form Window() {
		var f = (Form)Activator.CreateInstance(Main, true);
		f.Show();
		var t = new Timer { Interval = 100 };
		t.Tick += delegate {
			foreach (var m in Application.OpenForms.Cast<Form>().Where(m => m.GetType().Name == "MessageBoxForm").ToList()) { boxes.Add(Field<string>(m, "msgbox_text")); m.AcceptButton.PerformClick(); }
		};
		t.Start();
		f.Disposed += delegate { t.Dispose(); };
		return f;
	}
	string Image(string name, int bytes) {
		var data = new byte[bytes];
		new Random(bytes).NextBytes(data);
		File.WriteAllBytes(Path.Combine(dir, name), data);
		return Path.Combine(dir, name);
	}
	// The job file written by the program's own Write, run by the worker as the window launches it.
	(string Log, string Done) Worker(string image, int disk, string mode, string scheme, string label, bool bypass) {
		var j = Activator.CreateInstance(Program.GetType("Job"), true);
		var log = Path.Combine(dir, "job.log");
		foreach (var (k, v) in new (string, object)[] { ("Image", image), ("Disk", disk), ("Mode", mode), ("Scheme", scheme), ("Label", label), ("Bypass", bypass), ("Log", log), ("Done", log + ".done") })
			j.GetType().GetField(k).SetValue(j, v);
		Call("Write", log + ".job", j);
		using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + Main.Assembly.Location + "\" --worker \"" + log + ".job\"") { UseShellExecute = false })) Assert.True(p.WaitForExit(120000));
		return (File.ReadAllText(log), File.ReadAllText(log + ".done"));
	}

	[Fact]
	public void Job1_WindowOpensHeaderAnimatesAndScans() {
		using (var f = Window()) {
			var hero = Field<Panel>(f, "hero");
			Pump(() => Field<int>(hero, "Phase") > 3, 10);
			Assert.True(Field<int>(hero, "Phase") > 3);
			Assert.Equal(2, Field<ComboBox>(f, "disks").Items.Count);
			var log = Field<TextBox>(f, "log");
			Assert.True(log.Width > 600 && log.Height > 150, log.Size.ToString());
		}
	}

	[Fact]
	public void Job2_PickFillsImageAndWindowsNameSwitchesMode() {
		var iso = Image("Win11_WINDOWS_x64.iso", 10);
		// Mono's file dialog remembers its last folder here; once that scratch folder is gone, Open does nothing.
		File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono", "mwf_config"));
		using (var f = Window()) {
			var t = new Timer { Interval = 200 };
			// The file dialog's name box has the focus: the name is typed there and Open pressed.
			t.Tick += delegate { foreach (var d in Application.OpenForms.Cast<Form>().Where(d => d != f).ToList()) { d.ActiveControl.Text = iso; d.AcceptButton.PerformClick(); } };
			t.Start();
			Button(f, "AUSWÄHLEN").PerformClick();
			t.Dispose();
			Assert.Equal(iso, Field<TextBox>(f, "image").Text);
			Assert.Equal(1, Field<ComboBox>(f, "mode").SelectedIndex);
		}
	}

	[Fact]
	public void Job3_ScanListsOnlyPlainUsbSticksAndShowsAFailingScan() {
		using (var f = Window()) {
			var disks = Field<ComboBox>(f, "disks");
			Assert.Equal(new object[] { "1|SanDisk Ultra|57.3", "2|Intenso Rainbow Line|14.5" }, disks.Items.Cast<object>());
			Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
			Button(f, "↻  SCANNEN").PerformClick();
			Assert.Empty(disks.Items);
			Assert.StartsWith("USB-Erkennung fehlgeschlagen: ", Field<Label>(f, "status").Text);
		}
	}

	[DllImport("__Internal")] static extern int mono_runtime_set_main_args(int argc, string[] argv);

	[Fact]
	public void Job4_CreateRunsTheWorkerAndShowsItsLogAndResult() {
		var image = Image("debian.img", 9 << 20);
		var host = Environment.GetCommandLineArgs();
		// The window starts the worker as Application.ExecutablePath, which Mono takes from the command line:
		// this process is made to read as `mono ZALTELOR.exe`, the way a user starts the window.
		mono_runtime_set_main_args(1, new[] { Main.Assembly.Location });
		try {
			using (var f = Window()) {
				var status = Field<Label>(f, "status");
				Button(f, "BOOT-STICK ERSTELLEN").PerformClick();
				Assert.Equal(new[] { "ISO/IMG und Ziel-USB auswählen." }, boxes);
				Assert.False(Field<Timer>(f, "timer").Enabled);
				Field<TextBox>(f, "image").Text = image;
				Button(f, "BOOT-STICK ERSTELLEN").PerformClick();
				Pump(() => boxes.Count == 3, 120);
				Assert.Equal("ALLE Daten auf Datenträger 1 werden gelöscht. Fortfahren?", boxes[1]);
				Assert.Equal("Boot-Stick erfolgreich erstellt.", boxes[2]);
				Assert.Equal(boxes[2], status.Text);
				Assert.Contains("Geschrieben: 100%", Field<TextBox>(f, "log").Text);
				Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(Disk(1)));
			}
		} finally { mono_runtime_set_main_args(host.Length, host); }
	}

	[Fact]
	public void Job4_PollLeavesTheLogOpenToTheWorkersAppends() {
		using (var f = (Form)Activator.CreateInstance(Main, true)) {
			var log = Path.Combine(dir, "job.log");
			File.WriteAllText(log, "Geschrieben: 44%");
			f.GetType().GetField("logFile", Any).SetValue(f, log);
			Exception refused = null;
			int polls = 0, appends = 0;
			// The worker's append opens the log as File.AppendAllText does, while the window polls. Mono checks
			// shares against the log's first open handle only, so a reader is held around each append.
			var worker = new System.Threading.Thread(() => {
				try { for (; polls < 1000; appends++) using (new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) using (new FileStream(log, FileMode.Append, FileAccess.Write, FileShare.Read)) { } } catch (IOException e) { refused = e; }
			});
			worker.Start();
			Pump(() => appends > 0, 10);
			for (; polls < 1000 && refused == null; polls++) f.GetType().GetMethod("Poll", Any).Invoke(f, null);
			worker.Join();
			Assert.Null(refused);
			Assert.Equal("Geschrieben: 44%", Field<TextBox>(f, "log").Text);
		}
	}

	[Fact]
	public void Job5_RawWritesTheImageByteForByteAndRefusesTheSystemDisk() {
		var image = Image("debian.img", 9 << 20);
		var r = Worker(image, 1, "Raw", "GPT (UEFI)", "ZALTELOR", false);
		Assert.Equal("Boot-Stick erfolgreich erstellt.", r.Done);
		Assert.Equal(new[] { "Geschrieben: 44%", "Geschrieben: 88%", "Geschrieben: 100%" }, r.Log.Split('\n').Where(l => l.StartsWith("Geschrieben")));
		Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(Disk(1)));
		Assert.Equal("", File.ReadAllText("offline.txt").Trim());

		File.WriteAllText(Disk(0), "system");
		r = Worker(image, 0, "Raw", "GPT (UEFI)", "ZALTELOR", false);
		Assert.StartsWith("Fehler: ", r.Done);
		Assert.Contains("Ungültiger Zieldatenträger", r.Done);
		Assert.Equal("system", File.ReadAllText(Disk(0)));
	}

	[Fact]
	public void Job6_WindowsInstallerCopiesTheIsoWithAnswerFileAndDismounts() {
		var tree = Directory.CreateDirectory(Path.Combine(dir, "tree")).FullName;
		Directory.CreateDirectory(Path.Combine(tree, "sources"));
		File.WriteAllText(Path.Combine(tree, "setup.exe"), "setup");
		File.WriteAllText(Path.Combine(tree, "sources", "install.wim"), "wim");
		var iso = Path.Combine(dir, "Win 11.iso");
		Process.Start("xorriso", "-as mkisofs -quiet -J -R -o \"" + iso + "\" \"" + tree + "\"").WaitForExit();
		var r = Worker(iso, 1, "Windows", "MBR (Legacy)", "My Stick 2024", true);
		Assert.Equal("Boot-Stick erfolgreich erstellt.", r.Done);
		Assert.Contains("convert mbr", r.Log);
		// A 64 GB stick gets a 32000 MB partition, as diskpart formats no larger FAT32; MBR marks it active for BIOS.
		Assert.Contains("DISKPART> create partition primary size=32000", r.Log);
		Assert.Contains("DISKPART> active", r.Log);
		Assert.Equal(new[] { "E|1|My_Stick_20|" }, File.ReadAllLines("volumes.txt"));
		Assert.Equal("setup", File.ReadAllText("E:\\/setup.exe"));
		Assert.Equal("wim", File.ReadAllText("E:\\/sources/install.wim"));
		Assert.Contains("BypassTPMCheck", File.ReadAllText("E:\\/autounattend.xml"));
		Assert.False(Directory.Exists("D:\\"));
		// A GPT stick under 32000 MB takes the whole disk and has no active partition.
		Assert.Equal("Boot-Stick erfolgreich erstellt.", Worker(iso, 2, "Windows", "GPT (UEFI)", "ZALTELOR", false).Done);
	}

	[Fact]
	public void FatLabelDropsControlAndNonSpaceWhiteAndTakesNoLabel() {
		Assert.Equal("abc_d", Call("FatLabel", "a\tb\u0001c d"));
		Assert.Equal("", Call("FatLabel", new object[] { null }));
	}
}
