/*
 * Tests the ThunderStore window and its mailbox archiving, with each case running in a fresh
 * temporary folder that is both the current directory and the APPDATA root, so the
 * Thunderbird-style mailboxes written there are what the program finds. Helpers write mbox text
 * into a Local Folders tree, build messages, and work out where archived .eml files land. Cases
 * drive Form1 in-process by clicking its controls, run the built executable under mono in quiet
 * mode, call private members through reflection, and start a full message loop through Main with
 * timers that answer dialogs. The current directory and the environment are process-wide, so the
 * tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ThunderStore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThunderStore.Tests
{
	public class Form1Tests : IDisposable
	{
		/// <summary>
		/// A unique folder per instance; xUnit builds a new instance for each test, so no case sees
		/// another's mailboxes or output.
		/// </summary>
		readonly string home = Path.Combine(Path.GetTempPath(), "thunderstor-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Captured by the field initializer before the constructor changes it, so Dispose can
		/// restore it.
		/// </summary>
		readonly string oldDir = Environment.CurrentDirectory;

		public Form1Tests()
		{
			Directory.CreateDirectory(home);
			Environment.CurrentDirectory = home;
			// Mailboxes are placed under this APPDATA, and processes started later inherit it.
			Environment.SetEnvironmentVariable("APPDATA", Path.Combine(home, "AppData"));
		}

		public void Dispose()
		{
			// Leaves home before deleting it, since Windows won't remove a folder that is the
			// current directory.
			Environment.CurrentDirectory = oldDir;
			Directory.Delete(home, true);
		}

		string Mail(string mailbox, string text)
		{
			// Returns the full path; a name like Work.sbd/Projects creates the Work.sbd folder
			// with a Projects mailbox inside it.
			string path = Path.Combine(home, "AppData/Thunderbird/Profiles/ab12cd.default/Mail/Local Folders/" + mailbox);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		// Every mailbox starts with a "From - " line, as Thunderbird writes them.
		static string Message(string subject, string date, string body)
		{
			return "From - Tue Mar 05 14:03:07 2002\nSubject: " + subject + "\nDate: " + date + "\n\n" + body + "\n";
		}

		// The fixed output folder c:\ThunderStor\ is an ordinary name in the current folder here.
		string Output(string mailbox)
		{
			return Path.Combine(home, "c:\\ThunderStor\\" + mailbox);
		}

		static T Find<T>(Form form, string name) where T : Control
		{
			// Searches nested controls too; a missing name throws IndexOutOfRangeException rather
			// than returning null.
			return (T)form.Controls.Find(name, true)[0];
		}

		[Fact]
		public void StartOpensSimpleModeWindowWithPlaceholderArt()
		{
			using (Form1 form = new Form1())
			{
				form.Show();
				Assert.Equal("ThunderStor Version Beta 0.5 - Simple Mode ", form.Text);
				Assert.Equal(form.Text, Find<ListBox>(form, "listBox1").Items[0]);
				Assert.NotNull(form.Icon);
				Assert.NotNull(Find<Button>(form, "button1").Image);
				foreach (string plusOnly in new[] { "button2", "button4", "checkBox1" })
					Assert.False(Find<Control>(form, plusOnly).Enabled);
			}
		}

		[Fact]
		public void StoreWithoutProfileShowsApplicationErrorAndAbortExits()
		{
			System.Collections.Generic.List<string> seen = new System.Collections.Generic.List<string>();
			int ticks = 0;
			// Windows Forms timers tick on the UI thread inside the loop that Main starts, 100 ms
			// apart by default.
			Timer click = new Timer(), answer = new Timer();
			click.Tick += delegate
			{
				click.Stop();
				answer.Start();
				// The message loop hands an exception from a click to Application.OnThreadException.
				try { Find<Button>(Application.OpenForms[0], "button1").PerformClick(); }
				catch (Exception e) { Application.OnThreadException(e); }
			};
			// Each tick closes the first window that isn't Form1 with Abort and records its
			// caption. Ticks that find no dialog are counted, and after 50 of them, about five
			// seconds, the loop is ended so the test can't hang.
			answer.Tick += delegate
			{
				foreach (Form f in Application.OpenForms)
					if (!(f is Form1))
					{
						seen.Add(f.Text);
						f.DialogResult = DialogResult.Abort;
						return;
					}
				if (++ticks > 50)
					Application.Exit();
			};
			click.Start();
			// Main is non-public and static; Invoke returns only when its message loop ends.
			typeof(Form1).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			// The missing input folder is first reported in a box with no caption, and the hard
			// coded default is tried before the error dialog.
			Assert.Equal(new[] { "", "Application Error" }, seen);
		}

		[Fact]
		public void QuietRunArchivesEachMessageStampedWithItsDate()
		{
			Mail("Saved", Message("Hello there", "Tue, 05 Mar 2002 14:03:07 +0000", "Grüße, café")
				+ Message("Second", "Wed, 06 Mar 2002 09:15", "Body two"));
			Mail("Saved.msf", "index");
			Mail("Inbox", Message("In", "05 Mar 2002 14:03:07", "in"));
			Mail("Trash", Message("Gone", "05 Mar 2002 14:03:07", "gone"));
			Mail("Work.sbd/Projects", Message("Plan", "07 Apr 2003 08:09:10", "plan"));

			// The executable runs in its own process, with home as its working directory so its
			// output lands there; the test fails if it runs longer than 60 seconds.
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ThunderStore.exe") + "\" -QuietMode");
			start.UseShellExecute = false;
			start.WorkingDirectory = home;
			using (Process run = Process.Start(start))
				Assert.True(run.WaitForExit(60000));

			// The name joins the subject and date header lines, with each space, colon, comma,
			// plus sign and line break turned into an underscore, so "Tue, 05 Mar 2002 14:03:07
			// +0000" becomes Tue__05_Mar_2002_14_03_07__0000.
			string first = Path.Combine(Output("Saved"), "Subject__Hello_there_Date__Tue__05_Mar_2002_14_03_07__0000.eml");
			// The leading From - line is dropped, and the non-ASCII body survives the round trip.
			Assert.Equal("Subject: Hello there\nDate: Tue, 05 Mar 2002 14:03:07 +0000\n\nGrüße, café\n", File.ReadAllText(first));
			// The write time is the header time read as local time; the +0000 offset isn't
			// applied.
			Assert.Equal(new DateTime(2002, 3, 5, 14, 3, 7), File.GetLastWriteTime(first));
			string last = Path.Combine(Output("Saved"), "Subject__Second_Date__Wed__06_Mar_2002_09_15.eml");
			Assert.Equal(new DateTime(2002, 3, 6, 9, 15, 0), File.GetLastWriteTime(last));
			// Mailboxes in a .sbd folder go to a real subfolder under that folder's output.
			string sub = Path.Combine(Output("Work.sbd"), "Projects", "Subject__Plan_Date__07_Apr_2003_08_09_10.eml");
			Assert.Equal(new DateTime(2003, 4, 7, 8, 9, 10), File.GetLastWriteTime(sub));
			// .msf index files are never archived, and Inbox and Trash are skipped by default.
			Assert.False(Directory.Exists(Output("Saved.msf")));
			Assert.False(Directory.Exists(Output("Inbox")));
			Assert.False(Directory.Exists(Output("Trash")));
		}

		[Fact]
		public void IncludeInBoxAndTrashBoxesArchiveThoseMailboxes()
		{
			Mail("Inbox", Message("In", "05 Mar 2002 14:03:07", "in"));
			Mail("Trash", Message("Gone", "05 Mar 2002 14:03:07", "gone"));
			using (Form1 form = new Form1())
			{
				form.Show();
				// These boxes opt Inbox and Trash in; the click archives synchronously, before the
				// form is disposed.
				Find<CheckBox>(form, "checkBox2").Checked = true;
				Find<CheckBox>(form, "checkBox3").Checked = true;
				Find<Button>(form, "button1").PerformClick();
			}
			Assert.True(File.Exists(Path.Combine(Output("Inbox"), "Subject__In_Date__05_Mar_2002_14_03_07.eml")));
			Assert.True(File.Exists(Path.Combine(Output("Trash"), "Subject__Gone_Date__05_Mar_2002_14_03_07.eml")));
		}

		[Fact]
		public void SecondStoreSkipsUnchangedMailboxAndSplitsChangedOneAgain()
		{
			string saved = Mail("Saved", Message("One", "05 Mar 2002 14:03:07", "one"));
			Mail("Kept", Message("Kept", "05 Mar 2002 14:03:07", "kept"));
			string kept = Path.Combine(Output("Kept"), "Subject__Kept_Date__05_Mar_2002_14_03_07.eml");
			using (Form1 form = new Form1())
			{
				form.Show();
				Button store = Find<Button>(form, "button1");
				store.PerformClick();
				// Deleting this output shows whether the second click rewrites Kept.
				File.Delete(kept);
				File.AppendAllText(saved, Message("Two", "06 Mar 2002 14:03:07", "two"));
				// Moves the write time a minute ahead so Saved reads as changed even if the append
				// fell within the first store's timestamp.
				File.SetLastWriteTime(saved, DateTime.Now.AddMinutes(1));
				store.PerformClick();
			}
			Assert.False(File.Exists(kept));
			// Saved is split again, giving exactly one file per message with no second copy of
			// One.
			string[] names = Array.ConvertAll(Directory.GetFiles(Output("Saved"), "Subject*"), Path.GetFileName);
			Array.Sort(names);
			Assert.Equal(new[] { "Subject__One_Date__05_Mar_2002_14_03_07.eml", "Subject__Two_Date__06_Mar_2002_14_03_07.eml" }, names);
		}

		[Fact]
		public void DateHeadersFollowTheMailDateRules()
		{
			MethodInfo parse = typeof(Form1).GetMethod("GetDateStringToInts", BindingFlags.NonPublic | BindingFlags.Instance);
			// An uninitialized Form1 lets the parser run without building the window; the
			// arguments after the header are month, day, year, hour, minute and second, and
			// reflection writes them back into the array.
			Form1 form = (Form1)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(Form1));
			Func<string, DateTime> date = delegate(string header)
			{
				object[] a = { header, 0, 0, 0, 0, 0, 0 };
				parse.Invoke(form, a);
				return new DateTime((int)a[3], (int)a[1], (int)a[2], (int)a[4], (int)a[5], (int)a[6]);
			};
			Assert.Equal(new DateTime(2002, 3, 5, 14, 3, 7), date("Date: Tue, 05 Mar 2002 14:03:07 +0000"));
			Assert.Equal(new DateTime(2002, 3, 5, 14, 3, 7), date("Date: 05 Mar 2002 14:03:07"));
			Assert.Equal(new DateTime(2002, 3, 6, 9, 15, 0), date("Date: Wed, 06 Mar 2002 09:15"));
			Assert.Equal(new DateTime(2002, 3, 6, 9, 15, 0), date("Date: 06 Mar 2002 09:15"));
			// Two-digit years: 49 gives 2049 and 99 gives 1999; the three-digit 102 is counted as
			// years after 1900.
			Assert.Equal(new DateTime(2049, 1, 2, 3, 4, 5), date("Date: 2 Jan 49 03:04:05"));
			Assert.Equal(new DateTime(1999, 1, 2, 3, 4, 5), date("Date: 2 Jan 99 03:04:05"));
			Assert.Equal(new DateTime(2002, 1, 2, 3, 4, 5), date("Date: 2 Jan 102 03:04:05"));
			// Text that can't be parsed falls back to 1 Jan 1980 12:59:59.
			Assert.Equal(new DateTime(1980, 1, 1, 12, 59, 59), date("Date: someday"));
		}

		[Fact]
		public void ExecThroughCmdShellRunsTheCommandThroughComspec()
		{
			// COMSPEC names the shell the command goes through; here it points five folders up
			// from the test binaries, to stubs/cmd.
			Environment.SetEnvironmentVariable("COMSPEC", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/cmd"));
			// Writing to part and then renaming means ran.txt appears only once it is complete, so
			// the wait below can't read it half-written.
			Form1.ExecThroughCmdShell("echo ran > part && mv part ran.txt");
			string ran = Path.Combine(home, "ran.txt");
			// Polls for up to ten seconds, since the call may return before the command finishes;
			// the relative name resolves in home.
			Assert.True(System.Threading.SpinWait.SpinUntil(() => File.Exists(ran), 10000));
			Assert.Equal("ran\n", File.ReadAllText(ran));
		}
	}
}
