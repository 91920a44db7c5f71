/*
 * Runs a notification-area menu that starts and stops configured child processes, keeps their
 * redirected output and manages a per-user Run registry entry. Main sets up Windows Forms and runs
 * TrayContext. Its constructor reads services.json beside the executable into ServiceConfig
 * entries and builds one checkable item per entry. Checking an item starts a process and stores it
 * and its output buffer under the entry's name. Unchecking, exiting or the process's own Exited
 * event removes both. The output window polls those shared dictionaries, so only entries that are
 * currently running appear in it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;
using Microsoft.Win32;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}

namespace SvcTray
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new TrayContext());
        }
    }

	/// <summary>
	/// Filled from services.json by property name. A type of "cmd" runs target as a shell command;
	/// any other type launches target as an executable. name keys every per-service dictionary, so
	/// two entries with the same name share one slot.
	/// </summary>
	public class ServiceConfig
	{
		public string type { get; set; } = "";
		public string target { get; set; } = "";
		public string name { get; set; } = "";
	}

	public class TrayContext : ApplicationContext
	{
		private NotifyIcon trayIcon;
		private ContextMenuStrip trayMenu;
		private const string AutoStartKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
		private const string AutoStartName = "ServiceTrayTool";

		// Win32 API for graceful console Ctrl+C
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool AttachConsole(uint dwProcessId);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool FreeConsole();

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool SetConsoleCtrlHandler(IntPtr handlerRoutine, bool add);

		public static bool IsRunAsAdmin()
		{
			var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}
        private List<ServiceConfig> services = new();
        /// <summary>
        /// All three dictionaries are keyed by ServiceConfig.name, and runningProcesses and
        /// processOutputs are always added to and removed from together.
        /// </summary>
        private Dictionary<string, ToolStripMenuItem> serviceMenuItems = new();
        private Dictionary<string, Process> runningProcesses = new();
        private Dictionary<string, StringBuilder> processOutputs = new();

        public TrayContext()
        {
			// If the file is missing, services stays empty and the menu holds only the fixed
			// items. A file holding JSON null also ends up as an empty list through the fallback.
			string configPath = Path.Combine(AppContext.BaseDirectory, "services.json");
			if (File.Exists(configPath))
			{
				string json = File.ReadAllText(configPath);
				services = JsonSerializer.Deserialize<List<ServiceConfig>>(json)
						   ?? new List<ServiceConfig>();
			}
			
			trayIcon = new NotifyIcon();
			trayIcon.Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "icon.ico"));
			trayIcon.Text = "SvcTray";
			trayIcon.Visible = true;

			trayMenu = new ContextMenuStrip();

			foreach (var s in services)
			{
				var item = new ToolStripMenuItem(s.name);
				// CheckOnClick flips Checked before Click is raised, so OnServiceToggle reads the
				// new state to choose between start and stop.
				item.CheckOnClick = true;
				item.Checked = false; // Always false at startup
				item.Tag = s;
				item.Click += OnServiceToggle;
				trayMenu.Items.Add(item);
				serviceMenuItems[s.name] = item;
			}

			trayMenu.Items.Add("-");
			var viewOutputItem = new ToolStripMenuItem("查看输出");
			viewOutputItem.Click += OnViewOutput;
			trayMenu.Items.Add(viewOutputItem);
			// The elevation item is added only when the tray is not already running as an
			// administrator.
			if (!IsRunAsAdmin())
			{
				var restartAdminItem = new ToolStripMenuItem("以管理员身份重启");
				restartAdminItem.Click += OnRestartAsAdmin;
				trayMenu.Items.Add(restartAdminItem);
			}
			var autoStartItem = new ToolStripMenuItem("开机自启");
			autoStartItem.CheckOnClick = true;
			// The check reflects only whether the Run value exists, not which path it stores.
			autoStartItem.Checked = IsAutoStartEnabled();
			autoStartItem.Click += OnAutoStartToggle;
			trayMenu.Items.Add(autoStartItem);

			var openConfigItem = new ToolStripMenuItem("打开配置文件");
			openConfigItem.Click += OnOpenConfig;
			trayMenu.Items.Add(openConfigItem);

			trayMenu.Items.Add("退出", null, OnExitClicked); 

			trayIcon.ContextMenuStrip = trayMenu; 
		}

		/// <summary>
		/// Processes are stopped one after another. Each console process that TrySendCtrlC can
		/// attach to costs up to 5 seconds, so three such services delay exit by about 15 seconds.
		/// </summary>
		private void OnExitClicked(object? sender, EventArgs e)
		{
			// Terminate all running processes before exiting (try graceful Ctrl+C, then kill)
			foreach (var kvp in runningProcesses)
			{
				try
				{
					if (!kvp.Value.HasExited)
					{
						if (!TrySendCtrlC(kvp.Value))
						{
							kvp.Value.Kill(true);
						}
					}
				}
				catch
				{
					// Ignore errors if process already exited
				}
			}
			runningProcesses.Clear();

			trayIcon.Visible = false;
			Application.Exit();
		}

		/// <summary>
		/// Asks the shell to start a second copy through the "runas" verb, then exits this
		/// instance; a declined prompt is swallowed by the catch, and this instance keeps running.
		/// </summary>
		private void OnRestartAsAdmin(object? sender, EventArgs e)
		{
			String exe = Environment.ProcessPath ?? string.Empty;
			if (string.IsNullOrEmpty(exe))
			{
				return;
			}
			var psi = new ProcessStartInfo(exe)
			{
				Verb = "runas",
				UseShellExecute = true
			};
			try
			{
				Process.Start(psi);
				Application.Exit();
			}
			catch
			{
				// ignore errors/cancel
			}
		}

		private bool IsAutoStartEnabled()
		{
			using var rk = Registry.CurrentUser.OpenSubKey(AutoStartKey, writable: false);
			// A missing Run subkey yields null and counts as disabled.
			return rk?.GetValue(AutoStartName) != null;
		}

		private void OnAutoStartToggle(object? sender, EventArgs e)
		{
			if (sender is not ToolStripMenuItem item) return;
			// CreateSubKey opens the Run key for writing, creating it if needed; the stored value
			// is this executable's path, so it starts at login.
			using var rk = Registry.CurrentUser.CreateSubKey(AutoStartKey);
			if (item.Checked)
			{
				String exe = Environment.ProcessPath ?? String.Empty;
				if (!String.IsNullOrEmpty(exe))
				{
					rk.SetValue(AutoStartName, exe);
				}
			}
			else
			{
				rk.DeleteValue(AutoStartName, throwOnMissingValue: false);
			}
		}
		private void OnViewOutput(object? sender, EventArgs e)
		{
			// Each click opens a separate modeless window with its own 500 ms timer.
			var form = new Form
			{
				Text = "运行输出",
				Width = 720,
				Height = 480,
				StartPosition = FormStartPosition.CenterScreen
			};

			var textBox = new TextBox
			{
				Dock = DockStyle.Fill,
				Multiline = true,
				ReadOnly = true,
				ScrollBars = ScrollBars.Both,
				Font = new Font("Consolas", 9),
				WordWrap = false
			};

			form.Controls.Add(textBox);

			// Update textBox content from processOutputs
			var timer = new System.Windows.Forms.Timer { Interval = 500 };
			// Rebuilds the whole text on every tick from runningProcesses' names, so a stopped or
			// exited service's output vanishes from the window.
			timer.Tick += (s, args) =>
			{
				var sb = new StringBuilder();
				foreach (var name in runningProcesses.Keys)
				{
					sb.AppendLine($"===== {name} =====");
					if (processOutputs.TryGetValue(name, out var output))
					{
						lock (output) sb.Append(output);
					}
					sb.AppendLine();
				}
				textBox.Text = sb.ToString();
			};

			// Fills the box once right away so it isn't blank for the first interval, and only
			// then starts polling.
			form.Shown += (s, args) =>
			{
				// Initial update
				var sb = new StringBuilder();
				foreach (var name in runningProcesses.Keys)
				{
					sb.AppendLine($"===== {name} =====");
					if (processOutputs.TryGetValue(name, out var output))
					{
						lock (output) sb.Append(output);
					}
					sb.AppendLine();
				}
				textBox.Text = sb.ToString();

				timer.Start();
			};

			// Stopping the timer keeps ticks from writing into the closed window's text box.
			form.FormClosed += (s, args) =>
			{
				timer.Stop();
			};

			form.Show();
		}

		private void OnOpenConfig(object? sender, EventArgs e)
		{
			string configPath = Path.Combine(AppContext.BaseDirectory, "services.json");
			// Writing an empty array gives the shell a valid file to open. Edits only take effect
			// after a restart, because the constructor reads the file once.
			if (!File.Exists(configPath))
			{
				File.WriteAllText(configPath, "[]");
			}
			Process.Start(new ProcessStartInfo(configPath) { UseShellExecute = true });
		}

		private void OnServiceToggle(object? sender, EventArgs e)
		{
			if (sender is not ToolStripMenuItem item) return;

			var config = item.Tag as ServiceConfig;
			if (config == null) return;

			// For "cmd" the target text follows -Command in pwsh.exe's arguments; otherwise target
			// is launched directly with no arguments.
			if (item.Checked) {
				var proc = new Process();
				if (config.type == "cmd") {
					proc.StartInfo.FileName = "pwsh.exe";
					proc.StartInfo.Arguments = "-NoProfile -Command \"" + config.target + "\"";
					proc.StartInfo.CreateNoWindow = true;
				} else {
					proc.StartInfo.FileName = config.target;
				}
				// Redirection requires UseShellExecute to be false. Both streams append to one
				// buffer, so stdout and stderr lines interleave in arrival order.
				proc.StartInfo.UseShellExecute = false;
				proc.StartInfo.RedirectStandardOutput = true;
				proc.StartInfo.RedirectStandardError = true;
				var output = new StringBuilder();
				// The two streams are read on pool threads, so the buffer is locked while in use.
				proc.OutputDataReceived += (s, args) => {
					if (args.Data != null) lock (output) output.AppendLine(args.Data);
				};
				proc.ErrorDataReceived += (s, args) => {
					if (args.Data != null) lock (output) output.AppendLine(args.Data);
				};
				// Exited is raised only when EnableRaisingEvents is true, on a pool thread; the menu
				// and the dictionaries belong to the UI thread, so the handler runs there.
				proc.EnableRaisingEvents = true;
				proc.Exited += (s, args) => {
					trayMenu.BeginInvoke(new Action(() => OnProcessExited(config.name)));
				};
				try {
					proc.Start();
				} catch {
					// A target that can't be started leaves nothing running, so the item is unchecked.
					item.Checked = false;
					return;
				}
				proc.BeginOutputReadLine();
				proc.BeginErrorReadLine();
				// Registration happens after Start, so a launch that throws leaves nothing
				// recorded.
				runningProcesses[config.name] = proc;
				processOutputs[config.name] = output;
			} else {
				// If the process has already exited, OnProcessExited has removed it and nothing
				// happens here.
				if (runningProcesses.TryGetValue(config.name, out var proc)) {
					if (!TrySendCtrlC(proc)) {
						proc.Kill(true);
					}
					runningProcesses.Remove(config.name);
					processOutputs.Remove(config.name);
					proc.Dispose();
				}
			}
		}

	private bool TrySendCtrlC(Process process)
	{
		// Attach to the process console (requires that the process is a console app)
		if (!AttachConsole((uint)process.Id))
		{
			// Cannot attach (e.g., GUI app or no console) -> fallback
			return false;
		}

		// Prevent the current application from handling the Ctrl+C event
		SetConsoleCtrlHandler(IntPtr.Zero, true);

		// Send Ctrl+C signal to the entire console process group
		GenerateConsoleCtrlEvent(0, 0); // CTRL_C_EVENT = 0

		// Wait for the process to exit gracefully
		Thread.Sleep(5000);

		// Detach from console and restore handler
		SetConsoleCtrlHandler(IntPtr.Zero, false);
		// Detaching matters because AttachConsole fails while this process is still attached to
		// another console, which would break the next stop request.
		FreeConsole();

		// When this is false, callers fall back to Kill(true), which also ends the process's
		// children. The 5-second sleep above blocks the UI thread for that whole time.
		return process.HasExited; // false if process is still alive -> fallback needed
	}

		/// <summary>
		/// Run on the UI thread for each process's Exited event. It unchecks the item so the next
		/// click starts the service again, then drops its process and output entries.
		/// </summary>
		private void OnProcessExited(string serviceName)
		{
			if (serviceMenuItems.TryGetValue(serviceName, out var item))
			{
				item.Checked = false;
			}
			runningProcesses.Remove(serviceName);
			processOutputs.Remove(serviceName);
		}
	}
}
