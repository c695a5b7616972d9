using System;
using System.IO;
using System.Linq;
using netDumbster.smtp;
using Xunit;

namespace EXE_P2V.Tests
{
	/// <summary>
	/// The drill report mail, with setting.ini in the test's folder and an SMTP server on localhost.
	/// </summary>
	public class MailTests : IDisposable
	{
		/// <summary>
		/// The server picks its own port, and WriteSettings puts that port into setting.ini.
		/// </summary>
		private SimpleSmtpServer m_Server = SimpleSmtpServer.Start();

		public MailTests()
		{
			TestFolder.Enter();
			WriteSettings("p2v@localhost");
			// The body is static, so lines from earlier tests must be cleared.
			MCS_VerifyHelper.m_EmailBody = "";
		}

		public void Dispose()
		{
			m_Server.Dispose();
		}

		private void WriteSettings(string vAccount)
		{
			// The keys are lower case, and one has spaces around '='. The reads below show both
			// are accepted.
			File.WriteAllText("setting.ini", "[Email]\nAC = " + vAccount + "\npd=terces\nserver=localhost\nport=" + m_Server.Configuration.Port + "\n");
		}

		private static string ReadSetting(string vKey)
		{
			return MCS_VerifyHelper.GetIniKeyValue("email", vKey, "none", 128, Environment.CurrentDirectory + "\\setting.ini");
		}

		[Fact]
		public void ReadsSettingsThroughKernel32()
		{
			Assert.Equal("p2v@localhost", ReadSetting("ac"));
			Assert.Equal(m_Server.Configuration.Port.ToString(), ReadSetting("port"));
			// A blank key gives the default.
			Assert.Equal("none", ReadSetting(" "));
			Assert.Equal("none", ReadSetting("missing"));
		}

		[Fact]
		public void SendsReportToEachAddress()
		{
			MCS_VerifyHelper.m_RegisterEmail = "owner@example.com";
			MCS_VerifyHelper.AddToEmailBody("Start VM on DrillVM: requested");
			MCS_VerifyHelper.AddToEmailBody("Read disk on disk.img: 5000 bytes");
			Assert.True(MCS_VerifyHelper.SendEmail(new string[] { "a@localhost", "b@localhost" }));
			Assert.True(MCS_VerifyHelper.SendEmail(new string[] { "a@localhost" }));

			Assert.Equal(new string[] { "a@localhost", "a@localhost", "b@localhost" },
				m_Server.ReceivedEmail.Select(m => m.ToAddresses[0].Address).OrderBy(a => a));
			foreach (SmtpMessage tMail in m_Server.ReceivedEmail)
			{
				string tBody = tMail.MessageParts[0].BodyData;
				Assert.Contains("owner@example.com", tMail.Subject);
				Assert.Matches("(?s)^Dear Customer,.*\nStart VM on DrillVM: requested\nRead disk on disk.img: 5000 bytes\nIf you have", tBody);
				// Sending twice must not repeat the closing.
				Assert.Equal(tBody.IndexOf("Best Regards"), tBody.LastIndexOf("Best Regards"));
			}
		}

		[Fact]
		public void NoServerGivesFalse()
		{
			m_Server.Stop();
			Assert.False(MCS_VerifyHelper.SendEmail(new string[] { "a@localhost" }));
		}

		[Fact]
		public void AccountWithoutAtGivesFalse()
		{
			WriteSettings("p2v");
			Assert.False(MCS_VerifyHelper.SendEmail(new string[] { "a@localhost" }));
			// An account without '@' gives false before any mail is sent.
			Assert.Equal(0, m_Server.ReceivedEmailCount);
		}
	}
}
