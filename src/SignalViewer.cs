/*
 * Keeps a history string per signal name and adds one character to each on every SetData call.
 * Histories are trimmed from the front to 40 characters and redrawn as one padded line per signal
 * in a monospaced label.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BelneVel.EscDiag.EscDiagUI
{
	// Shows the last 40 samples of each signal: '-' closed, '_' open, 'X' channel error.
	public class SignalViewer : UserControl
	{
		public bool WasHidenOnError;

		private Dictionary<string, string> traces = new Dictionary<string, string>();
		private Label view = new Label();

		public SignalViewer()
		{
			SetStyle(ControlStyles.Selectable, false);
			view.Dock = DockStyle.Fill;
			view.Font = new Font(FontFamily.GenericMonospace, 10);
			Controls.Add(view);
		}

		public void SetData(EscData data)
		{
			string text = "";
			for (int i = 0; i < data.Names.Length; i++)
			{
				string trace;
				// For a name not seen before, trace stays null, and adding the character gives a
				// one-character string. After the 41st call the oldest character is dropped.
				traces.TryGetValue(data.Names[i], out trace);
				trace += data.IsChannelError(i) ? "X" : data.Channels[i] == "11" ? "-" : "_";
				if (trace.Length > 40)
					trace = trace.Substring(1);
				traces[data.Names[i]] = trace;
				text += data.Names[i].PadRight(20) + trace + "\n";
			}
			view.Text = text;
		}
	}
}
