// Stand-in for the robot controller's HMI that loads the page: start (Host), plug-in frame, model,
// messages, soft keys, language, trace listener.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;

using BelneVel.DataBaseService.Database;
using BelneVel.EscDiag.EscDiagUI;
using BelneVel.KRCModel;
using BelneVel.KRCModel.Commands;
using BelneVel.KRCModel.Messages;

namespace BelneVel.PlugIn
{
	public enum DispPlacement { Submenu }
	public enum DispMode { ShowAlways }
	public enum CmdBarMode { Hide }

	public class PlugInPlacementAttribute : Attribute
	{
		public DispMode DisplayMode;
		public CmdBarMode CommandBarMode;

		public PlugInPlacementAttribute(DispPlacement placement)
		{
		}
	}

	public class CommandItem
	{
		public delegate void CommandDelegate(object[] args);

		public short Id;
		public CommandDelegate Command;

		public CommandItem(short id, CommandDelegate command)
		{
			Id = id;
			Command = command;
		}
	}

	public class PlugInBase : UserControl
	{
		protected Model krcModel = Model.Current;
		public CommandItem[] CommandMap;
		public bool Header;
		public Label SoftKeyBar = new Label();

		public PlugInBase(DispMode dispMode, CmdBarMode commandBarMode)
		{
		}

		protected void SetCommandMap(params CommandItem[] items)
		{
			CommandMap = items;
		}

		protected void SetSoftKeyBar(string name)
		{
			SoftKeyBar.Text = name;
		}

		public virtual void Show(object[] parameter)
		{
			Show();
			Focus();
		}

		protected virtual void OnAccept()
		{
		}

		protected virtual void OnNewLanguage()
		{
		}

		internal void SetLanguage()
		{
			OnNewLanguage();
		}

		protected void OnCancel()
		{
			Hide();
			FindForm().Close();
		}
	}

	public class Host : Form
	{
		public PlugInBase Page;

		public Host(Type pageType)
		{
			Model.Current = new Model(AppDomain.CurrentDomain.BaseDirectory);
			PlugInPlacementAttribute placement = (PlugInPlacementAttribute)Attribute.GetCustomAttribute(pageType, typeof(PlugInPlacementAttribute));
			Page = (PlugInBase)Activator.CreateInstance(pageType, placement.DisplayMode, placement.CommandBarMode);
			Page.SetLanguage();
			Page.Dock = DockStyle.Fill;
			Text = Page.Text;
			Height = 700;

			FlowLayoutPanel keys = new FlowLayoutPanel();
			keys.AutoSize = true;
			foreach (CommandItem item in Page.CommandMap)
			{
				Button key = new Button();
				key.Text = ((EscDiagUi.SoftKeys)item.Id).ToString();
				key.Click += delegate { item.Command(null); };
				keys.Controls.Add(key);
				Model.Current.Commands.Buttons[item.Id] = key;
			}
			ListBox messages = new ListBox();
			messages.DataSource = Model.Current.Messages;
			Page.SoftKeyBar.Dock = DockStyle.Top;
			keys.Dock = DockStyle.Bottom;
			messages.Dock = DockStyle.Bottom;
			Controls.AddRange(new Control[] { Page, Page.SoftKeyBar, keys, messages });
			Shown += delegate { Page.Show(null); };
		}

		[STAThread]
		public static void Main()
		{
			Application.Run(new Host(typeof(EscDiagnosis.EscDiagnosis)));
		}
	}
}

namespace BelneVel.KRCModel
{
	public class Model
	{
		public static Model Current;

		public Database Language;
		public MessageList Messages;
		public CommandList Commands = new CommandList();

		public Model(string folder)
		{
			Language = new Database(folder);
			Messages = new MessageList(Language);
		}
	}
}

namespace BelneVel.KRCModel.Messages
{
	public class MessageData
	{
		public enum MessageTypes { Info }

		public string Text;

		public override string ToString()
		{
			return Text;
		}
	}

	public class MessageList : BindingList<MessageData>
	{
		private Database language;

		public MessageList(Database language)
		{
			this.language = language;
		}

		public MessageData CreateMessage(MessageData.MessageTypes type, string source, int number, string module, string key, params string[] args)
		{
			MessageData message = new MessageData();
			message.Text = language.GetLanguageString(module, key, args);
			return message;
		}
	}
}

namespace BelneVel.KRCModel.Commands
{
	public class EnableModulProcEventArgs : EventArgs
	{
		public short Id;
		public bool Enable;

		public EnableModulProcEventArgs(string module, short id, bool enable)
		{
			Id = id;
			Enable = enable;
		}
	}

	public class CommandList
	{
		public Dictionary<short, Button> Buttons = new Dictionary<short, Button>();

		public void EnableModulProc(object sender, EnableModulProcEventArgs e)
		{
			Buttons[e.Id].Enabled = e.Enable;
		}
	}
}

namespace BelneVel.DataBaseService.Database
{
	// Reads <module>.lang: lines KEY=text.
	public class Database
	{
		private string folder;

		public Database(string folder)
		{
			this.folder = folder;
		}

		public string GetLanguageString(string module, string key, params string[] args)
		{
			foreach (string line in File.ReadAllLines(Path.Combine(folder, module + ".lang")))
			{
				if (line.StartsWith(key + "="))
					return string.Format(line.Substring(key.Length + 1), args);
			}
			return key;
		}
	}
}

namespace BelneVel.KRLCockpit.IWRC
{
	public class IncrementEventArgs : EventArgs
	{
	}
}

namespace BelneVel.PIConfigIO
{
	public class TraceParams
	{
		public bool TraceMode;
		public string TraceServer;
		public int TracePort;
		public bool TraceRetryConnect;
	}
}

namespace BelneVel.Debugging.Trace
{
	public class TraceViewListener : TraceListener
	{
		private string server;
		private int port;
		private StreamWriter writer;

		public TraceViewListener(string server, int port, bool retryConnect)
		{
			this.server = server;
			this.port = port;
			try
			{
				Connect();
			}
			catch (SocketException)
			{
				if (!retryConnect)
					throw;
			}
		}

		private void Connect()
		{
			writer = new StreamWriter(new TcpClient(server, port).GetStream());
			writer.AutoFlush = true;
		}

		public override void Write(string message)
		{
			try
			{
				if (writer == null)
					Connect();
				writer.Write(message);
			}
			catch (Exception)
			{
				writer = null;
			}
		}

		public override void Close()
		{
			if (writer != null)
				writer.Close();
		}

		public override void WriteLine(string message)
		{
			Write(message + Environment.NewLine);
		}
	}
}
