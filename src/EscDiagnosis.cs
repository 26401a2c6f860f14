/*
 * A plug-in page that stacks an ESC diagnosis control and a signal viewer in the same area and
 * switches between them with soft keys. The constructor builds both controls and loads the
 * control's configuration. It may attach a trace listener, hands the control its callbacks for
 * translation, soft keys and new data, starts acquisition, and maps each soft key to a handler.
 * Acquisition then runs only while the page is visible and is stopped on dispose. Incoming data
 * feeds the viewer, and messages raised by the control are posted as info messages to krcModel.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

using BelneVel.DataBaseService.Database;
using BelneVel.Debugging.Trace;
using BelneVel.EscDiag.EscDiagUI;
using BelneVel.KRCModel;
using BelneVel.KRCModel.Commands;
using BelneVel.KRCModel.Messages;
using BelneVel.KRLCockpit.IWRC;
using BelneVel.PIConfigIO;
using BelneVel.PlugIn;

namespace BelneVel.EscDiagnosis
{
	[PlugInPlacement(DispPlacement.Submenu, DisplayMode=DispMode.ShowAlways, CommandBarMode=CmdBarMode.Hide)]
	public class EscDiagnosis : PlugInBase
	{
		private EscDiagUi escDiagUi1;
		private SignalViewer signalViewer1;

		private System.ComponentModel.IContainer components;
		private TraceViewListener tvl;
		public int time;

		public EscDiagnosis(DispMode dispMode, CmdBarMode commandBarMode)
			: base (dispMode, commandBarMode)
		{
			InitializeComponent();
			// Must follow InitializeComponent, which creates escDiagUi1; the trace settings read
			// just below come from this control's Config.
			escDiagUi1.InitializeComponent2(GetType().Assembly.CodeBase);

			if (escDiagUi1.Config.TraceParams.TraceMode)
			{
				// Failures here are swallowed, so the page still opens without tracing; if the
				// listener constructor throws, tvl stays null and Dispose skips the removal.
				try
				{
					tvl = new TraceViewListener(escDiagUi1.Config.TraceParams.TraceServer,escDiagUi1.Config.TraceParams.TracePort, escDiagUi1.Config.TraceParams.TraceRetryConnect);
					Trace.Listeners.Add(tvl);
				}
				catch (Exception)
				{
				}
			}
			
			// All four callbacks are assigned before StartEscDataAquisition is called.
			escDiagUi1.TranslationFunction = new EscDiagUi.GetTranslation(GetLanguageString);
			escDiagUi1.SetSoftKeyBarFunction = new EscDiagUi.SetSoftKeyBar(SetSoftKeys);
			escDiagUi1.OnEnableSoftKey = new EscDiagUi.EnableSoftKey(EnableSoftKey);
			escDiagUi1.OnNewData =   new EscDiagUi.OnDataAvailiable(OnDataAvailiable);
			escDiagUi1.StartEscDataAquisition();
			
			// Each soft key id is cast to short and bound to a handler; most handlers only forward
			// the same key to escDiagUi1, while Back and EscData also swap which stacked control
			// is visible.
			SetCommandMap(
				new CommandItem((short)EscDiagUi.SoftKeys.Expert, new CommandItem.CommandDelegate(SelectNextWindow)),
				new CommandItem((short)EscDiagUi.SoftKeys.Reset, new CommandItem.CommandDelegate(SelectReset)),
				new CommandItem((short)EscDiagUi.SoftKeys.LogOn, new CommandItem.CommandDelegate(SelectLogOn)),
				new CommandItem((short)EscDiagUi.SoftKeys.LogOff, new CommandItem.CommandDelegate(SelectLogOff)),
				new CommandItem((short)EscDiagUi.SoftKeys.Back, new CommandItem.CommandDelegate(SelectBack)),
				new CommandItem((short)EscDiagUi.SoftKeys.Error, new CommandItem.CommandDelegate(SelectError)),
				new CommandItem((short)EscDiagUi.SoftKeys.Logging, new CommandItem.CommandDelegate(SelectLogging)),
                new CommandItem((short)EscDiagUi.SoftKeys.Data, new CommandItem.CommandDelegate(SelectData)),
				new CommandItem((short)EscDiagUi.SoftKeys.EscData, new CommandItem.CommandDelegate(SelectEscData))
				);
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
				// Acquisition is stopped here as well as on hide; the listener is removed from the
				// process-wide Trace.Listeners before it is closed.
				escDiagUi1.RunAquisition(false);
				if(tvl != null)
				{
					Trace.Listeners.Remove(tvl);
					tvl.Close();
				}
			}
			base.Dispose( disposing );
		}

		#region UI Controls
		/// <summary>
		/// Both controls are docked Fill at 568x464 on top of each other; signalViewer1 starts
		/// hidden, so escDiagUi1 is shown first, and the callbacks nulled here are set in the
		/// constructor.
		/// </summary>
		private void InitializeComponent()
		{
			this.escDiagUi1 = new BelneVel.EscDiag.EscDiagUI.EscDiagUi();
			this.signalViewer1 = new BelneVel.EscDiag.EscDiagUI.SignalViewer();

			this.SuspendLayout();

			this.escDiagUi1.ActData = null;
			this.escDiagUi1.AquisitionState = BelneVel.EscDiag.EscDiagUI.EscDiagUi.AquisitionStateType.INITIALIZING;
			this.escDiagUi1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.escDiagUi1.ErrorTrigger = false;
			this.escDiagUi1.Location = new System.Drawing.Point(0, 0);
			this.escDiagUi1.Logging = false;
			this.escDiagUi1.Name = "escDiagUi1";
			this.escDiagUi1.OnEnableSoftKey = null;
			this.escDiagUi1.OnNewData = null;
			this.escDiagUi1.SetSoftKeyBarFunction = null;
			this.escDiagUi1.Size = new System.Drawing.Size(568, 464);
			this.escDiagUi1.TabIndex = 70;
			this.escDiagUi1.TimerBlocked = false;
			this.escDiagUi1.TranslationFunction = null;
			this.escDiagUi1.OnEscSendMessage += new BelneVel.EscDiag.EscDiagUI.EscDiagUi.EscMessageHandler(this.escDiagUi1_OnEscSendMessage);

			this.signalViewer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.signalViewer1.Location = new System.Drawing.Point(0, 0);
			this.signalViewer1.Name = "signalViewer1";
			this.signalViewer1.Size = new System.Drawing.Size(568, 464);
			this.signalViewer1.TabIndex = 71;
			this.signalViewer1.Visible = false;
			this.signalViewer1.WasHidenOnError = false;


			this.Controls.AddRange(new System.Windows.Forms.Control[] {this.escDiagUi1, this.signalViewer1});
			this.Header = false;
			this.Name = "EscDiagnosis";
			this.Size = new System.Drawing.Size(568, 464);

			this.ResumeLayout(false);

		}

		#endregion

		#region HandleSoftKeys

		public void SetSoftKeys(string skBar)
		{
			SetSoftKeyBar(skBar);
		}

		private void SelectNextWindow(object[] args)
		{
			escDiagUi1.SoftKeyPressed(EscDiagUi.SoftKeys.Expert);
		}
		
		private void SelectReset(object[] args)
		{
			escDiagUi1.SoftKeyPressed(EscDiagUi.SoftKeys.Reset);
		}

		/// <summary>
		/// Also called with null args from OnDataAvailiable to leave the viewer when an error
		/// arrives.
		/// </summary>
		private void SelectBack(object[] args)
		{
			escDiagUi1.Visible = true;
			signalViewer1.Visible = false;
			escDiagUi1.SoftKeyPressed(EscDiagUi.SoftKeys.Back);
		}

		private void SelectLogOn(object[] args)
		{
			escDiagUi1.SoftKeyPressed(EscDiagUi.SoftKeys.LogOn);
		}

		private void SelectLogOff(object[] args)
		{
			escDiagUi1.SoftKeyPressed(EscDiagUi.SoftKeys.LogOff);
		}

		private void SelectError(object[] args)
		{
			escDiagUi1.SoftKeyPressed(EscDiagUi.SoftKeys.Error);
		}

		private void SelectData(object[] args)
		{
			escDiagUi1.SoftKeyPressed(EscDiagUi.SoftKeys.Data);
		}

		private void SelectLogging(object[] args)
		{
			escDiagUi1.SoftKeyPressed(EscDiagUi.SoftKeys.Logging);
		}

		private void SelectEscData(object[] args)
		{
			escDiagUi1.Visible = false;
			signalViewer1.Visible = true;
			escDiagUi1.SoftKeyPressed(EscDiagUi.SoftKeys.EscData);
		}
		#endregion

		#region [Visibility and general handlers]

		public override void Show(object[] parameter)
		{
			// Matches the 568-pixel width given to both child controls.
			Parent.Width = 568;
			base.Show (parameter);
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged (e);

			// Ties acquisition to visibility: hiding the page stops it and showing it restarts it.
			escDiagUi1.RunAquisition(Visible);
		}

		protected override void OnGotFocus(EventArgs e)
		{
			// only MFC Rev 160 needs reconfig button on this page
			bool needReconfigButton = (escDiagUi1.MfcRevision == 160);
			// Re-evaluated on every focus gain, so the Reset key follows the current MfcRevision.
			EnableSoftKey(EscDiagUi.SoftKeys.Reset, needReconfigButton);
		}

		protected override void OnAccept()
		{
		}

		private void OnIncParam( object sender, IncrementEventArgs e)
		{
			if (!Visible) return;
		}

		protected override void OnNewLanguage()
		{
			base.OnNewLanguage ();

			this.Text = GetLanguageString("EscDiagnosis");

			UpdateLanguage();
		}

		/// <summary>
		/// Return and Tab are claimed as input keys so they reach this control instead of being
		/// used for dialog navigation.
		/// </summary>
		protected override bool IsInputKey(Keys key)
		{
			if (key == Keys.Return)
				return true;
			if (key == Keys.Tab)	
				return true;
			
			return base.IsInputKey(key);
		}

		#endregion

		#region [Support languages]
		public string GetLanguageString(string strDBKey)
		{
			// With no krcModel the key itself is returned, so "EscDiagnosis" would appear
			// untranslated as the title.
			return (krcModel == null) ? strDBKey : krcModel.Language.GetLanguageString("ESCDiag", strDBKey);
		}

		private string GetLanguageString(string strDBKey, string DBParam)
		{
            return GetLanguageString(strDBKey, new string[1]{DBParam});
		}

		private string GetLanguageString(string strDBKey, string[] DBParams)
		{
			return (krcModel == null) ? strDBKey : krcModel.Language.GetLanguageString("ESCDiag", strDBKey, DBParams);
		}
		#endregion

		#region [Create / Send Info]
		/// <summary>
		/// Silently drops the message when krcModel is null; CreateInfo is only reached once that
		/// check passes.
		/// </summary>
		private void SendInfo(EscDiagUi.Messages id, params string [] parameter)
		{
			if (krcModel != null)
				krcModel.Messages.Add(CreateInfo(id, parameter));
		}

		private MessageData CreateInfo(EscDiagUi.Messages id, params string [] parameter)
		{
			// The enum's integer value becomes the message number and its name becomes the text
			// key.
			return krcModel.Messages.CreateMessage(MessageData.MessageTypes.Info, "ESC", (int)id, "ESCDiag", id.ToString(), parameter);
		}
		#endregion

		#region [EscDiagUi eventhandling]
		private void escDiagUi1_OnEscSendMessage(object sender, EscDiagUi.EscMsgEventArgs e)
		{
			// When the control supplies text, it is translated and passed as the message's single
			// parameter.
			if (e.EscMessage == null)
				SendInfo(e.EscMessageID);
			else
				SendInfo(e.EscMessageID, GetLanguageString(e.EscMessage));

			if (e.EscMessageID == EscDiagUi.Messages.RECONFIG_REQUEST)
                OnCancel(); // close PI
		}

		#endregion

		private void UpdateLanguage()
		{
			escDiagUi1.UpdateLanguage();
		}

		public void EnableSoftKey(EscDiagUi.SoftKeys softKey, bool enable)
		{
			EnableModulProcEventArgs e = new EnableModulProcEventArgs(Name, (short)softKey, enable);
			krcModel.Commands.EnableModulProc(this, e);
		}


		/// <summary>
		/// WasHidenOnError makes an error leave the viewer only once. For example, the viewer is
		/// shown and an error sample arrives: the flag is set, the main view is restored, and that
		/// sample is not displayed. If the user reopens the viewer while errors continue, the flag
		/// is still set, so the error data is shown. The next clean sample clears the flag, and a
		/// later error leaves the viewer again. While the viewer is hidden, errors set the flag and
		/// clean samples do not clear it.
		/// </summary>
		public void OnDataAvailiable(EscData actData)
		{
			if (signalViewer1.Visible)
			{
				if (actData.HasError && signalViewer1.WasHidenOnError == false)
				{
					signalViewer1.WasHidenOnError = true;
					SelectBack(null);
					return;
				}
				if (!actData.HasError)
				{
					signalViewer1.WasHidenOnError = false;
				}
				signalViewer1.SetData(actData);
			}
			else
			{
				if (actData.HasError)
				{
					signalViewer1.WasHidenOnError = true;
				}
			}
		}

	}
	
}
