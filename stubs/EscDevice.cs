// Stand-in for the ESC device, read through the controller's MFC card. Its state is a text file:
// first line the MFC revision, then a line NAME=AB per signal (channels A and B, 1 closed, 0 open).
using System;
using System.IO;

namespace BelneVel.Devices
{
	public class EscDevice
	{
		private string file;
		public int MfcRevision;

		public EscDevice(string file)
		{
			this.file = file;
			MfcRevision = int.Parse(File.ReadAllLines(file)[0]);
		}

		public string[] Read()
		{
			return Array.FindAll(File.ReadAllLines(file), delegate(string line) { return line.Contains("="); });
		}
	}
}
