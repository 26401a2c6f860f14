/*
 * Shows the state of the ESC signals on a WinForms page. Each cycle in OnCycle reads the device's
 * NAME=AB lines into an EscData, appends them to the log while Logging is set, raises ESC_ERROR
 * when a channel error newly appears, redraws the selected window and passes the data to
 * OnNewData. The host must call InitializeComponent2 first to set the folder and Config, then
 * StartEscDataAquisition, which opens the device and runs one cycle; RunAquisition starts or stops
 * the 500 ms timer. Soft keys change the shared window name, which ShowWindow uses as both title
 * key and layout choice.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

using BelneVel.Devices;
using BelneVel.PIConfigIO;

namespace BelneVel.EscDiag.EscDiagUI
{
	public class EscDiagConfig
	{
		public string DeviceFile;
		public string LogFile;
		public TraceParams TraceParams;
	}

	// One data set: each signal's name and channels ("AB", 1 closed, 0 open).
	public class EscData
	{
		public string[] Names;
		public string[] Channels;
		public string Error;

		/// <summary>
		/// Each line must contain '='; the text between the first '=' and any second one becomes
		/// the channel pair. Error keeps the first signal in error: ESTOP=11, ENABLING=10 gives
		/// Error "ENABLING". An empty array gives no signals and no error.
		/// </summary>
		public EscData(string[] lines)
		{
			Names = new string[lines.Length];
			Channels = new string[lines.Length];
			for (int i = 0; i < lines.Length; i++)
			{
				string[] parts = lines[i].Split('=');
				Names[i] = parts[0];
				Channels[i] = parts[1];
				if (Error == null && IsChannelError(i))
					Error = Names[i];
			}
		}

		public bool IsChannelError(int i)
		{
			// Only the first two characters count, and both must exist: "10" and "01" are errors,
			// "11" and "00" are not.
			return Channels[i][0] != Channels[i][1];
		}

		public bool HasError
		{
			get { return Error != null; }
		}
	}

	public class EscDiagUi : UserControl
	{
		public enum SoftKeys { Expert, Reset, LogOn, LogOff, Back, Error, Logging, Data, EscData }
		public enum Messages { RECONFIG_REQUEST, ESC_ERROR }
		public enum AquisitionStateType { INITIALIZING, RUNNING, STOPPED }

		public delegate string GetTranslation(string key);
		public delegate void SetSoftKeyBar(string name);
		public delegate void EnableSoftKey(SoftKeys softKey, bool enable);
		public delegate void OnDataAvailiable(EscData actData);
		public delegate void EscMessageHandler(object sender, EscMsgEventArgs e);

		public class EscMsgEventArgs : EventArgs
		{
			public Messages EscMessageID;
			public string EscMessage;

			public EscMsgEventArgs(Messages id, string message)
			{
				EscMessageID = id;
				EscMessage = message;
			}
		}

		public event EscMessageHandler OnEscSendMessage;

		public EscData ActData;
		public AquisitionStateType AquisitionState;
		public bool ErrorTrigger;
		public bool Logging;
		public bool TimerBlocked;
		public GetTranslation TranslationFunction;
		public SetSoftKeyBar SetSoftKeyBarFunction;
		public EnableSoftKey OnEnableSoftKey;
		public OnDataAvailiable OnNewData;
		public EscDiagConfig Config;
		public int MfcRevision;

		private string folder;
		private EscDevice device;
		private string window = "Status";
		private Label view = new Label();
		private Timer timer = new Timer();

		public EscDiagUi()
		{
			SetStyle(ControlStyles.Selectable, false);
			view.Dock = DockStyle.Fill;
			Controls.Add(view);
			timer.Interval = 500;
			timer.Tick += new EventHandler(OnCycle);
		}

		public void InitializeComponent2(string codeBase)
		{
			// codeBase is a URI; LocalPath turns it into a file path whose directory holds
			// EscDiag.xml and the files named in Config.
			folder = Path.GetDirectoryName(new Uri(codeBase).LocalPath);
			using (StreamReader reader = new StreamReader(Path.Combine(folder, "EscDiag.xml")))
			{
				Config = (EscDiagConfig)new XmlSerializer(typeof(EscDiagConfig)).Deserialize(reader);
			}
		}

		public void StartEscDataAquisition()
		{
			device = new EscDevice(Path.Combine(folder, Config.DeviceFile));
			MfcRevision = device.MfcRevision;
			AquisitionState = AquisitionStateType.RUNNING;
			OnCycle(null, null);
		}

		public void RunAquisition(bool run)
		{
			// AquisitionState starts as INITIALIZING, its default value, so calls before
			// StartEscDataAquisition are ignored while there is no device for OnCycle to read.
			if (AquisitionState == AquisitionStateType.INITIALIZING)
				return;
			AquisitionState = run ? AquisitionStateType.RUNNING : AquisitionStateType.STOPPED;
			timer.Enabled = run;
			if (run)
				OnCycle(null, null);
		}

		private void OnCycle(object sender, EventArgs e)
		{
			// A blocked cycle skips reading, logging and redrawing; nothing is queued for later.
			if (TimerBlocked)
				return;
			string[] lines = device.Read();
			ActData = new EscData(lines);
			if (Logging)
				File.AppendAllText(Path.Combine(folder, Config.LogFile), DateTime.Now + " " + string.Join(" ", lines) + Environment.NewLine);

			// ErrorTrigger holds the previous cycle's HasError, so the message goes out only on
			// the edge into error: for HasError false, true, true, false, true it is raised on the
			// second and fifth cycles. A handler must be attached before the first cycle.
			if (ActData.HasError && !ErrorTrigger)
			{
				Trace.WriteLine("ESC channel error: " + ActData.Error);
				OnEscSendMessage(this, new EscMsgEventArgs(Messages.ESC_ERROR, ActData.Error));
			}
			ErrorTrigger = ActData.HasError;
			ShowWindow();
			OnNewData(ActData);
		}

		public void SoftKeyPressed(SoftKeys key)
		{
			Trace.WriteLine("ESC soft key " + key);
			switch (key)
			{
				case SoftKeys.Expert:
					// Expert cycles Status, Error, Data and back to Status; from any other window,
					// such as Logging, it goes to Status.
					SelectWindow(window == "Status" ? "Error" : window == "Error" ? "Data" : "Status");
					break;
				case SoftKeys.Back:
					SelectWindow("Status");
					break;
				case SoftKeys.Error:
				case SoftKeys.Data:
				case SoftKeys.Logging:
					SelectWindow(key.ToString());
					break;
				case SoftKeys.LogOn:
				case SoftKeys.LogOff:
					Logging = key == SoftKeys.LogOn;
					// Reselecting Logging makes SelectWindow refresh which of LogOn and LogOff is
					// enabled.
					SelectWindow("Logging");
					break;
				case SoftKeys.EscData:
					SetSoftKeyBarFunction("EscData");
					break;
				case SoftKeys.Reset:
					OnEscSendMessage(this, new EscMsgEventArgs(Messages.RECONFIG_REQUEST, null));
					break;
			}
		}

		private void SelectWindow(string name)
		{
			window = name;
			SetSoftKeyBarFunction(name);
			if (name == "Logging")
			{
				OnEnableSoftKey(SoftKeys.LogOn, !Logging);
				OnEnableSoftKey(SoftKeys.LogOff, Logging);
			}
			ShowWindow();
		}

		public void UpdateLanguage()
		{
			ShowWindow();
		}

		private void ShowWindow()
		{
			// ActData must already be set by a cycle before this runs, UpdateLanguage included.
			string text = TranslationFunction(window) + "\n\n";
			for (int i = 0; i < ActData.Names.Length; i++)
			{
				string channels = ActData.Channels[i];
				string line = TranslationFunction(ActData.Names[i]) + ": ";
				// && binds tighter than ||, so Data lists every signal and Error only those in
				// error, e.g. "A=1 B=0". Status shows ON only for "11", so "00" shows OFF. Logging
				// lists no signals.
				if (window == "Status")
					text += line + TranslationFunction(ActData.IsChannelError(i) ? "CHANNEL_ERROR" : channels == "11" ? "ON" : "OFF") + "\n";
				else if (window == "Data" || window == "Error" && ActData.IsChannelError(i))
					text += line + "A=" + channels[0] + " B=" + channels[1] + "\n";
			}
			if (window == "Error" && !ActData.HasError)
				text += TranslationFunction("NO_ERROR");
			if (window == "Logging")
				text += TranslationFunction(Logging ? "LOGGING_ON" : "LOGGING_OFF") + "\n" + Path.Combine(folder, Config.LogFile);
			view.Text = text;
		}
	}
}
