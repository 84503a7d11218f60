using System;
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
		readonly string home = Path.Combine(Path.GetTempPath(), "thunderstor-" + Guid.NewGuid().ToString("N"));
		readonly string oldDir = Environment.CurrentDirectory;

		public Form1Tests()
		{
			Directory.CreateDirectory(home);
			Environment.CurrentDirectory = home;
			Environment.SetEnvironmentVariable("APPDATA", Path.Combine(home, "AppData"));
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = oldDir;
			Directory.Delete(home, true);
		}

		static T Find<T>(Form form, string name) where T : Control
		{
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
			string seen = null;
			int ticks = 0;
			Timer click = new Timer(), answer = new Timer();
			click.Tick += delegate
			{
				click.Stop();
				answer.Start();
				// The message loop hands an exception from a click to Application.OnThreadException.
				try { Find<Button>(Application.OpenForms[0], "button1").PerformClick(); }
				catch (Exception e) { Application.OnThreadException(e); }
			};
			answer.Tick += delegate
			{
				foreach (Form f in Application.OpenForms)
					if (!(f is Form1))
					{
						seen = f.Text;
						f.DialogResult = DialogResult.Abort;
						return;
					}
				if (++ticks > 50)
					Application.Exit();
			};
			click.Start();
			typeof(Form1).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			Assert.Equal("Application Error", seen);
		}
	}
}
