using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace MiddleTierConfig.Tests
{
	// Acts on the dialogs that the code under test shows: each step waits for a visible form
	// with its title, in order, and runs on the UI thread from a WinForms Timer.
	sealed class Gui : IDisposable
	{
		private readonly Queue<KeyValuePair<string, Action<Form>>> steps = new Queue<KeyValuePair<string, Action<Form>>>();
		private readonly Timer timer = new Timer { Interval = 100 };
		private readonly DateTime deadline = DateTime.Now.AddSeconds(30);
		public readonly List<string> Seen = new List<string>();

		public Gui()
		{
			timer.Tick += Tick;
			timer.Start();
		}

		public Gui On(string title, Action<Form> act)
		{
			steps.Enqueue(new KeyValuePair<string, Action<Form>>(title, act));
			return this;
		}

		public static T Find<T>(Form form, string name) where T : Control
		{
			return (T)form.Controls.Find(name, true).Single();
		}

		public static void Click(Form form, string button)
		{
			Find<Button>(form, button).PerformClick();
		}

		// Answers a MessageBox or closes a dialog with the given result.
		public static Action<Form> Answer(DialogResult result)
		{
			return form => form.DialogResult = result;
		}

		private void Tick(object sender, EventArgs e)
		{
			Form[] open = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToArray();
			if (DateTime.Now > deadline)
			{
				// A step that never came: close what is open so that the test ends and fails.
				steps.Clear();
				foreach (Form form in open)
					form.DialogResult = DialogResult.Abort;
				return;
			}
			if (steps.Count == 0)
				return;
			Form match = open.LastOrDefault(f => f.Text == steps.Peek().Key);
			if (match != null)
			{
				Seen.Add(match.Text);
				// Not inside Tick: Mono does not tick a timer again until its handler returns.
				match.BeginInvoke(steps.Dequeue().Value, match);
			}
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}
}
