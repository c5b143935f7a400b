/*
 * Checks the local clock against network time servers using the NTP packet format over UDP port
 * 123, and fails validation when the difference exceeds AllowedDifference seconds. Listed
 * addresses are tried in order, or a built-in list when none are set, and the first server that
 * answers decides. The timestamps are written and read as big-endian NTP fields (seconds since
 * 1900 plus a 32-bit fraction). Settings and addresses round-trip through XML.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	[Serializable()]
	internal class TimeServerLimit : Limit
	{
		#region Properties

		public override string Description
		{ get { return LicenseLog.GetMessage("M_TimeServerLimitDescription"); } }

		public override string Name
		{ get { return "TimeServer"; } }

		/// <summary>
		/// In seconds, at least 5; the default 1200 is also the value left out of the XML.
		/// </summary>
		public int AllowedDifference
		{
			get { return _allowedDifference; }
			set
			{
				EnsureWritable();
				ArgumentGuard.AtLeast(value, 5, "AllowedDifference");
				if (_allowedDifference != value)
				{
					_allowedDifference = value;
					RaisePropertyChanged("AllowedDifference");
				}
			}
		}

		public StringCollection Addresses
		{ get { return _addresses; } }
		#endregion

		#region Members

		#region Vars
		private int _allowedDifference = 1200; // allowed to be 20 min off
		private StringCollection _addresses = new StringCollection();
		#endregion

		#region Constructors
		public TimeServerLimit() : base() { }
		#endregion

		#region Public functions

		private static readonly string[] _ntpServers = new string[]
		{
			"time-a.nist.gov", "time-b.nist.gov", "time-a.timefreq.bldrdoc.gov", "time-b.timefreq.bldrdoc.gov",
			"time-c.timefreq.bldrdoc.gov", "utcnist.colorado.edu", "time.nist.gov", "time-nw.nist.gov",
			"nist1.datum.com", "nist1.dc.glassey.com", "nist1.ny.glassey.com", "nist1.sj.glassey.com",
			"nist1.aol-ca.trutime.com", "nist1.aol-va.truetime.com"
		};
		#endregion

		#region Validation

		/// <summary>
		/// A clock difference above the allowance fails with E_ClockWrong; if no server answers,
		/// the difference is int.MaxValue, so validation fails too.
		/// </summary>
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (GetClockDifference(context) > AllowedDifference)
				return context.RaiseMessage("E_ClockWrong", this);

			return base.Validate(context);
		}

		/// <summary>
		/// Each server is resolved and queried with the local test time as the transmit timestamp;
		/// the reply replaces the buffer. Only the first failure is logged. The result is the
		/// absolute whole-second offset, floored before Abs, so -1.5 s gives 2.
		/// </summary>
		protected int GetClockDifference(SecureLicenseContext c)
		{
			IEnumerable serversToTry;
			if (_addresses.Count != 0)
				serversToTry = _addresses;
			else
			{
				serversToTry = _ntpServers;
			}

			byte[] ntpData = new byte[52];
			// First header byte of an NTP client request, per the NTP packet format.
			ntpData[0] = 0x1B;

			bool exceptionLogged = false;
			foreach (string serverName in serversToTry)
			{
				UdpClient udp = new UdpClient();
				try
				{
					IPHostEntry hostEntry = Dns.Resolve(serverName);
					// Only the first resolved address is tried for each host.
					IPEndPoint ipEndpoint = new IPEndPoint(hostEntry.AddressList[0], 123);
					udp.Connect(ipEndpoint);

					Array.Clear(ntpData, 0, ntpData.Length);
					ntpData[0] = 0x1B;

					DateTime localTime1 = c.TestDate;
					SetDate(ntpData, 40, localTime1);

					udp.Send(ntpData, ntpData.Length);
					ntpData = udp.Receive(ref ipEndpoint);
					udp.Close();

					DateTime localTime2 = c.TestDate;

					double serverTime = GetDate(ntpData, 40);
					double sendTime = GetDate(ntpData, 32);
					double receiveTime = GetDate(ntpData, 24);

					// This formula isn't entirely correct, but it is trying.
					// (T1 + T4 - (T3 - T2)) / 2
					//    T1 = localTime1, T2 = receiveTime, T3 = sendTime, T4 = localTime2
					double timeDiff = serverTime - receiveTime -
						 ((localTime2 - localTime1).TotalMilliseconds - (serverTime - sendTime)) / 2.0d;

					int timeDiffSeconds = (int)Math.Abs(Math.Floor(timeDiff / 1000.0d));

					return timeDiffSeconds;
				}
				catch (Exception ex)
				{
					if (!exceptionLogged && LicenseChecker.LogMessage(ex, c))
						exceptionLogged = true;
				}
				finally
				{
					udp.Close();
				}
			}

			return int.MaxValue;
		}

		/// <summary>
		/// Converts the date to milliseconds since 1900-01-01 and writes whole seconds, then the
		/// fraction scaled to 2^32, both big-endian. For 1500 ms the seconds are 1 and the fraction
		/// 500*2^32/1000 = 0x80000000, so bytes 4 to 7 become 80 00 00 00.
		/// </summary>
		private static void SetDate(byte[] buffer, int offset, DateTime date)
		{
			double intpart;
			double fractpart;

			double milliSec = (date - new DateTime(1900, 1, 1)).TotalMilliseconds;

			intpart = milliSec / 1000;
			fractpart = ((milliSec % 1000) * 0x100000000L / 1000);

			ulong temp = (ulong)intpart;

			// be sure data is in correct order (BIG ENDIAN)
			buffer[offset + 3] = (byte)(temp);
			temp >>= 8;
			buffer[offset + 2] = (byte)(temp);
			temp >>= 8;
			buffer[offset + 1] = (byte)(temp);
			temp >>= 8;
			buffer[offset + 0] = (byte)(temp);


			temp = (ulong)fractpart;

			buffer[offset + 7] = (byte)(temp);
			temp >>= 8;
			buffer[offset + 6] = (byte)(temp);
			temp >>= 8;
			buffer[offset + 5] = (byte)(temp);
			temp >>= 8;
			buffer[offset + 4] = (byte)(temp);
		}

		/// <summary>
		/// Reverses SetDate into milliseconds: seconds*1000 plus fraction*1000/2^32 in integer
		/// math, so 1 and 0x80000000 give 1500.
		/// </summary>
		private static double GetDate(byte[] buffer, int offset)
		{
			ulong intpart = (uint)((buffer[offset] << 24) | (buffer[offset + 1] << 16) |
										(buffer[offset + 2] << 8) | (buffer[offset + 3]));
			ulong fractpart = (uint)((buffer[offset + 4] << 24) | (buffer[offset + 5] << 16) |
				  (buffer[offset + 6] << 8) | (buffer[offset + 7]));

			return ((double)(((ulong)intpart * 1000) + ((ulong)fractpart * 1000) / 0x100000000L));
		}

		public override PeekResult Peek(SecureLicenseContext context)
		{
			// This is a time helper only. It should never be evaluated on its own.
			return PeekResult.Unknown;
		}
		#endregion

		#region Serialization

		/// <summary>
		/// The default 1200 is not written; ReadFromXml restores it when the attribute is missing.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, LicenseXml signing)
		{
			if (_allowedDifference != 1200)
				writer.WriteAttributeString("allowedDifference", _allowedDifference.ToString());

			foreach (string address in (IEnumerable)_addresses)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", LicenseChecker.URLEncode(address));
				writer.WriteEndElement();
			}

			return true;
		}

		/// <summary>
		/// Addresses are cleared first, so a read replaces the list. The parsed allowedDifference
		/// is stored without the minimum check the property setter applies. Child handling matches
		/// TimeLimit: Server needs an address, Limit goes to ReadChildLimit, and other elements are
		/// skipped.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			_addresses.Clear();
			string value = reader.GetAttribute("allowedDifference");
			if (value != null)
				_allowedDifference = LicenseChecker.ParseInt32(value);
			else
				_allowedDifference = 1200;

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			reader.Read();
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Server":
							value = reader.GetAttribute("address");
							if (value == null) return false;
							break;
						case "Limit":
							if (!ReadChildLimit(reader)) return false; continue;
						default:
							reader.Skip(); continue;
					}

					_addresses.Add(LicenseChecker.URLDecode(value));
					reader.Read();
				}
				else
				{
					reader.Read();
					break;
				}
			}
			return true;
		}
		#endregion

		#endregion
	}
}
