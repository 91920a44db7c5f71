/*
 * One test a job of SvcTray, run as a user would: a TrayContext built from a services.json beside
 * the test assembly, its private menu reached by reflection and clicked with PerformClick. They share
 * that file, the registry and the console stand-in, so they run in one class, one after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using SvcTray;
using Xunit;

/// <summary>
/// Each test builds its own TrayContext through Tray, so the menu reflects whatever services.json
/// holds at the moment the constructor runs.
/// </summary>
public class TrayContextTests
{
	private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "services.json");

	/// <summary>
	/// Tray(null) deletes the file, while Tray() with no arguments passes an empty array and writes
	/// "[]"; these are two different starting states.
	/// </summary>
	private static TrayContext Tray(params ServiceConfig[]? services)
	{
		if (services == null)
			File.Delete(ConfigPath);
		else
			File.WriteAllText(ConfigPath, JsonSerializer.Serialize(services));
		return new TrayContext();
	}

	/// <summary>An "exe" service whose target is a shell script written beside the tests.</summary>
	private static ServiceConfig Script(string name, string body)
	{
		string path = Path.Combine(AppContext.BaseDirectory, name + ".sh");
		File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
		// WaitForExit makes sure the script is executable before any click can start it.
		Process.Start("chmod", "+x " + path).WaitForExit();
		return new ServiceConfig { type = "exe", target = path, name = name };
	}

	/// <summary>
	/// Reads a private instance field by name; T must match the field's type or the cast throws
	/// InvalidCastException.
	/// </summary>
	private static T Field<T>(TrayContext tray, string name) =>
		(T)typeof(TrayContext).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)!;

	/// <summary>
	/// Separators become "-", so the whole menu layout can be compared as one flat list of strings.
	/// </summary>
	private static List<string> Texts(TrayContext tray) =>
		Field<ContextMenuStrip>(tray, "trayMenu").Items.Cast<ToolStripItem>().Select(i => i is ToolStripSeparator ? "-" : i.Text).ToList();

	/// <summary>
	/// Single throws when no item, or more than one, has the text, so a missing or duplicated menu
	/// entry fails the test.
	/// </summary>
	private static ToolStripMenuItem Item(TrayContext tray, string text) =>
		Field<ContextMenuStrip>(tray, "trayMenu").Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);

	/// <summary>
	/// Polls every 50 ms and pumps the message loop with DoEvents, so work queued for the UI thread
	/// runs meanwhile; the last call to condition counts even at the deadline, giving about 100
	/// polls for 5 seconds.
	/// </summary>
	private static bool WaitFor(Func<bool> condition, int seconds = 30)
	{
		var until = DateTime.Now.AddSeconds(seconds);
		while (!condition() && DateTime.Now < until)
		{
			Application.DoEvents();
			Thread.Sleep(50);
		}
		return condition();
	}

	private static bool Alive(int pid)
	{
		// In /proc/<pid>/stat the state letter follows the ")" closing the command name, so a
		// zombie counts as dead; a vanished /proc entry throws an IOException and also yields
		// false.
		try { return !File.ReadAllText($"/proc/{pid}/stat").Contains(") Z"); }
		catch (IOException) { return false; }
	}

	/// <summary>Checks a service's item and returns its output buffer, which outlives its entry.</summary>
	private static StringBuilder Start(TrayContext tray, string name)
	{
		Item(tray, name).PerformClick();
		// The indexer throws KeyNotFoundException if the click added no buffer for that name.
		return Field<Dictionary<string, StringBuilder>>(tray, "processOutputs")[name];
	}

	[Fact]
	public void Job1_MenuListsServicesInOrderThenFixedItems()
	{
		var fixedItems = new List<string> { "-", "查看输出" };
		// The restart-as-admin entry is expected only when not elevated, so the expected list is
		// built to match.
		if (!TrayContext.IsRunAsAdmin())
			fixedItems.Add("以管理员身份重启");
		fixedItems.AddRange(new[] { "开机自启", "打开配置文件", "退出" });

		var tray = Tray(Script("web", "exit"), Script("db", "exit"));
		Assert.Equal(new[] { "web", "db" }.Concat(fixedItems), Texts(tray));

		Assert.Equal(fixedItems, Texts(Tray(null)));
	}

	[Fact]
	public void Job2_StartsCmdThroughPwshAndExeDirectly_BothStreamsReachTheBuffer()
	{
		var tray = Tray(
			new ServiceConfig { type = "cmd", target = "Write-Output 'cmd out'; [Console]::Error.WriteLine('cmd err')", name = "cmd" },
			Script("exe", "echo exe out; echo exe err >&2"));
		var cmd = Start(tray, "cmd");
		var exe = Start(tray, "exe");
		Assert.True(WaitFor(() => cmd.ToString().Contains("cmd out") && cmd.ToString().Contains("cmd err")), cmd.ToString());
		Assert.True(WaitFor(() => exe.ToString().Contains("exe out") && exe.ToString().Contains("exe err")), exe.ToString());

		// Both streams at once lose no line; a target that can't be started is unchecked again.
		tray = Tray(Script("both", "seq 20000 & seq 20000 >&2; wait"), new ServiceConfig { target = "/nonexistent", name = "none" });
		var both = Start(tray, "both");
		// The lock guards against appends from the output readers. There are 20000 lines on each
		// stream, each ending in "\n", so Split returns 40000 lines plus one empty tail, 40001
		// pieces.
		Assert.True(WaitFor(() => { lock (both) return both.ToString().Split('\n').Length == 40001; }, 10));
		Item(tray, "none").PerformClick();
		// Clicking tries to start /nonexistent, and the item must end up unchecked.
		Assert.False(Item(tray, "none").Checked);
	}

	[Fact]
	public void Job3_UncheckEndsServiceAndChild_ByCtrlCOrElseByKill()
	{
		// The child prints its pid, then becomes a sleep. A trapped INT shows the Ctrl+C path.
		var tray = Tray(
			Script("polite", "trap 'echo interrupted; exit' INT\nsh -c 'echo $$; exec sleep 60'"),
			Script("stubborn", "trap '' INT\nsh -c 'echo $$; exec sleep 60'"));
		foreach (var name in new[] { "polite", "stubborn" })
		{
			var output = Start(tray, name);
			int pid = Field<Dictionary<string, Process>>(tray, "runningProcesses")[name].Id;
			Assert.True(WaitFor(() => output.Length > 0));
			// The child echoes $$ and then execs sleep, so the printed pid is that of the sleep
			// itself.
			int child = int.Parse(output.ToString().Trim());

			Item(tray, name).PerformClick();

			// Both the script and its sleeping child must be gone within 5 seconds; zombies count
			// as gone.
			Assert.True(WaitFor(() => !Alive(pid) && !Alive(child), 5));
			Assert.False(Field<Dictionary<string, Process>>(tray, "runningProcesses").ContainsKey(name));
			// Only "polite" traps INT with an echo. "stubborn" ignores INT, so it must have been
			// ended by kill with no "interrupted" line.
			Assert.Equal(name == "polite", WaitFor(() => output.ToString().Contains("interrupted"), 2));
		}
	}

	[Fact]
	public void Job4_ServiceThatExitsIsUncheckedAndForgotten()
	{
		var tray = Tray(Script("once", "echo done"));
		Start(tray, "once");
		var process = Field<Dictionary<string, Process>>(tray, "runningProcesses")["once"];
		// Its Exited handler leaves the item to the UI thread, which here runs in WaitFor.
		Assert.True(SpinWait.SpinUntil(() => process.HasExited, 10000));
		// SpinUntil pumps no messages, so after this pause the item is still checked; only the
		// DoEvents inside WaitFor lets the UI-thread update run.
		Thread.Sleep(500);
		Assert.True(Item(tray, "once").Checked);
		Assert.True(WaitFor(() => !Item(tray, "once").Checked));
		Assert.Empty(Field<Dictionary<string, Process>>(tray, "runningProcesses"));
		Assert.Empty(Field<Dictionary<string, StringBuilder>>(tray, "processOutputs"));
	}

	[Fact]
	public void Job5_OutputWindowShowsRunningServicesOnly()
	{
		var tray = Tray(Script("runs", "echo still here; exec sleep 20"), Script("ends", "echo gone"));
		Start(tray, "runs");
		Start(tray, "ends");
		// Waiting until "ends" is unchecked ensures it has been forgotten before the window opens.
		Assert.True(WaitFor(() => !Item(tray, "ends").Checked));

		Item(tray, "查看输出").PerformClick();
		var form = Application.OpenForms.Cast<Form>().Single(f => f.Text == "运行输出");
		var box = form.Controls.OfType<TextBox>().Single();
		try
		{
			// Each running service appears under a "===== name =====" header followed by its
			// output.
			Assert.True(WaitFor(() => box.Text.Contains("===== runs =====" + Environment.NewLine + "still here")), box.Text);
			Assert.DoesNotContain("ends", box.Text);
		}
		finally
		{
			// Closing in finally keeps a failed assertion from leaving the window open for later
			// tests.
			form.Close();
		}
	}

	[Fact]
	public void Job6_RestartAsAdminItemOnlyWhenNotAdmin()
	{
		Assert.Equal(Environment.UserName == "root", TrayContext.IsRunAsAdmin());
		Assert.Equal(!TrayContext.IsRunAsAdmin(), Texts(Tray(null)).Contains("以管理员身份重启"));
	}

	[Fact]
	public void Job7_AutoStartWritesAndDeletesRunValue()
	{
		const string runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
		object? Value()
		{
			// OpenSubKey returns null when the key is absent, and the ?. then makes Value return
			// null.
			using var key = Registry.CurrentUser.OpenSubKey(runKey);
			return key?.GetValue("ServiceTrayTool");
		}
		try
		{
			var tray = Tray(null);
			Assert.False(Item(tray, "开机自启").Checked);
			Item(tray, "开机自启").PerformClick();
			Assert.Equal(Application.ExecutablePath, Value());
			// A fresh TrayContext shows the checked state it reads from the registry.
			Assert.True(Item(Tray(null), "开机自启").Checked);

			Item(tray, "开机自启").PerformClick();
			Assert.Null(Value());
		}
		finally
		{
			using var key = Registry.CurrentUser.CreateSubKey(runKey);
			// Passing false stops DeleteValue from throwing when the value is already gone.
			key.DeleteValue("ServiceTrayTool", false);
		}
	}

	[Fact]
	public void Job8_OpenConfigWritesEmptyArrayWhenMissing()
	{
		var tray = Tray(null);
		// Mono's shell-execute then refuses to hand the file on; that is the runtime's.
		Record.Exception(() => Item(tray, "打开配置文件").PerformClick());
		Assert.Equal("[]", File.ReadAllText(ConfigPath));
		// Deleting the file returns the shared config to the missing state.
		File.Delete(ConfigPath);
	}

	[Fact]
	public void Job9_ExitEndsEveryServiceAndHidesIcon()
	{
		// "one" execs so sleep replaces the script, while "two" keeps the shell as parent of a
		// separate sleep.
		var tray = Tray(Script("one", "exec sleep 60"), Script("two", "sleep 60"));
		Start(tray, "one");
		Start(tray, "two");
		// Copying the Process objects before the click keeps them available whatever Exit does to
		// the dictionary.
		var processes = Field<Dictionary<string, Process>>(tray, "runningProcesses").Values.ToList();

		Item(tray, "退出").PerformClick();

		Assert.True(WaitFor(() => processes.All(p => p.HasExited), 5));
		Assert.False(Field<NotifyIcon>(tray, "trayIcon").Visible);
	}
}
