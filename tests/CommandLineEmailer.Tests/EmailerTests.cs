/*
 * Tests the command-line emailer end to end by running the built executable in a fresh temporary
 * directory and reading back what the local SMTP receiver got. xUnit builds a new instance of the
 * class for each test, so each test gets its own receiver and directory, and Dispose removes both.
 * A test writes any input files with Write, calls Run with switches, and then reads the captured
 * program output or parses the single received message with SingleMail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MimeKit;
using netDumbster.smtp;
using Xunit;

namespace CommandLineEmailer.Tests
{
	// Runs the built program under mono, as a user does, against an SMTP receiver on port 25.
	// All tests stay in this one class so that they never contend for the port.
	public class EmailerTests : IDisposable
	{
		private readonly SimpleSmtpServer _server = SimpleSmtpServer.Start(25);
		/// <summary>
		/// Used as the program's working directory, so relative names in switches and parameter
		/// files resolve here.
		/// </summary>
		private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
		/// <summary>
		/// Static, so the executable is located once for all tests.
		/// </summary>
		private static readonly string Exe = FindExe();

		public void Dispose()
		{
			_server.Dispose();
			Directory.Delete(_dir, true);
		}

		private static string FindExe()
		{
			var dir = new DirectoryInfo(AppContext.BaseDirectory);
			// Walks upward from the test output directory until it reaches the one holding
			// src/CommandLineEmailer.csproj, and throws once it passes the filesystem root.
			while (!File.Exists(Path.Combine(dir.FullName, "src", "CommandLineEmailer.csproj")))
			{
				dir = dir.Parent ?? throw new FileNotFoundException("project root not found");
			}
			// Searches every build output under src/bin and takes the first match; First throws if
			// no build exists.
			return Directory.GetFiles(Path.Combine(dir.FullName, "src", "bin"), "CommandLineEmailer.exe", SearchOption.AllDirectories).First();
		}

		private string Run(params string[] args)
		{
			// Only standard output is captured, so every assertion on output depends on what the
			// program writes there.
			var psi = new ProcessStartInfo("mono") { WorkingDirectory = _dir, RedirectStandardOutput = true, UseShellExecute = false };
			// ArgumentList passes each value as one argument, so "/s:Report 12/14/2026" arrives
			// with its spaces intact and needs no quoting.
			psi.ArgumentList.Add(Exe);
			foreach (var a in args) psi.ArgumentList.Add(a);
			using var p = Process.Start(psi)!;
			// Reading to the end before WaitForExit keeps the child from blocking on a full output
			// pipe.
			string output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return output;
		}

		private void Write(string name, string contents) => File.WriteAllText(Path.Combine(_dir, name), contents);

		private MimeMessage SingleMail()
		{
			// Asserts exactly one message arrived, then reparses its raw DATA text with MimeKit.
			Assert.Equal(1, _server.ReceivedEmailCount);
			using var data = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(_server.ReceivedEmail[0].Data));
			return MimeMessage.Load(data);
		}

		/// <summary>
		/// Normalises CRLF so expected bodies can be written with \n.
		/// </summary>
		private static string Body(MimeMessage m) => m.TextBody.Replace("\r\n", "\n");

		[Fact]
		public void HelpPrintsUsageAndSendsNothing()
		{
			Assert.Contains("Usage:", Run());
			Assert.Contains("Usage:", Run("/?"));
			Assert.Equal(0, _server.ReceivedEmailCount);
		}

		[Fact]
		public void SendsFromSwitches()
		{
			string output = Run("/smtp:127.0.0.1", "/f:sender@example.com", "/to:one@example.com;two@example.com",
				"/cc:copy@example.com", "/bcc:hidden@example.com", "/s:Report 12/14/2026", "/b:First line");

			Assert.Contains("Mail sent.", output);
			MimeMessage m = SingleMail();
			Assert.Equal("sender@example.com", m.From.Mailboxes.Single().Address);
			Assert.Equal(new[] { "one@example.com", "two@example.com" }, m.To.Mailboxes.Select(a => a.Address));
			Assert.Equal("copy@example.com", m.Cc.Mailboxes.Single().Address);
			// Bcc is checked on the receiver's recorded recipients, not on the parsed headers.
			Assert.Equal("hidden@example.com", _server.ReceivedEmail[0].BccAddresses.Single().Address);
			Assert.Equal("Report 12/14/2026", m.Subject);
			Assert.StartsWith("First line\n", Body(m));
		}

		[Fact]
		public void SendsFromParameterFileWithSwitchesOverridingAndAdding()
		{
			// Covers mixed key casing, spaces around '=', a value that contains '=', a repeated
			// body key and an unknown colour key, which must not stop sending.
			Write("params.txt", "SmtpServer = 127.0.0.1\r\nFROM=sender@example.com\r\nto = one@example.com\r\n" +
				"Subject = from the file\r\nbody = a=b\r\nBody = second line\r\ncolour = red\r\n");

			Assert.Contains("Mail sent.", Run("/p:params.txt", "/s:Switch subject", "/b:third line"));
			MimeMessage m = SingleMail();
			Assert.Equal("sender@example.com", m.From.Mailboxes.Single().Address);
			Assert.Equal("one@example.com", m.To.Mailboxes.Single().Address);
			Assert.Equal("Switch subject", m.Subject);
			// File body lines come first in file order, and the /b text follows; the switch
			// subject replaces the file's.
			Assert.StartsWith("a=b\nsecond line\nthird line\n", Body(m));
		}

		[Fact]
		public void InsertsTextFilesAndMarksAMissingOne()
		{
			Write("byswitch.txt", "text from the switch");
			Write("byfile.txt", "text from the file");
			Write("params.txt", "insertfile=byfile.txt\ninsertfile=missing.txt\n");

			Assert.Contains("Mail sent.", Run("/smtp:127.0.0.1", "/f:sender@example.com", "/to:one@example.com", "/p:params.txt", "/i:byswitch.txt"));
			string body = Body(SingleMail());
			// A missing insert file becomes an inline error marker and sending continues.
			Assert.StartsWith("text from the file\n<Error inserting text file missing.txt: ", body);
			Assert.Contains(">\ntext from the switch\n", body);
		}

		[Fact]
		public void AttachesFilesAndMarksAMissingOne()
		{
			Write("note.txt", "a note");
			// Zero, 255, LF and CR bytes would be altered by any text conversion, so a byte-exact
			// match proves binary handling.
			File.WriteAllBytes(Path.Combine(_dir, "data.bin"), new byte[] { 0, 1, 2, 255, 10, 13 });
			Write("params.txt", "attachment=data.bin\nattachment=missing.bin\n");

			Assert.Contains("Mail sent.", Run("/smtp:127.0.0.1", "/f:sender@example.com", "/to:one@example.com", "/p:params.txt", "/a:note.txt"));
			MimeMessage m = SingleMail();
			Assert.Contains("<Error attaching file missing.bin: ", Body(m));
			// Decodes each part's transfer encoding and keys the bytes by file name.
			var attached = m.Attachments.OfType<MimePart>().ToDictionary(a => a.FileName, a =>
			{
				var decoded = new MemoryStream();
				a.Content.DecodeTo(decoded);
				return decoded.ToArray();
			});
			Assert.Equal(new[] { "data.bin", "note.txt" }, attached.Keys.OrderBy(k => k));
			Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "data.bin")), attached["data.bin"]);
			Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "note.txt")), attached["note.txt"]);
		}

		[Fact]
		public void RequiredValuesAreReportedAndNothingIsSent()
		{
			// Each run omits one required value.
			Assert.Contains("SmtpServer is required", Run("/f:sender@example.com", "/to:one@example.com"));
			Assert.Contains("From is required", Run("/smtp:127.0.0.1", "/to:one@example.com"));
			Assert.Contains("To is required", Run("/smtp:127.0.0.1", "/f:sender@example.com"));
			Assert.Equal(0, _server.ReceivedEmailCount);
		}

		[Fact]
		public void FailuresPrintTheExceptionAndSendNothing()
		{
			string[] outputs =
			{
				Run("/p:missing.txt", "/smtp:127.0.0.1", "/f:sender@example.com", "/to:one@example.com"),
				Run("/smtp:127.0.0.1", "/f:sender@example.com", "/to:one@example.com", "/b:one", "/b:two"),
				Run("/smtp:nosuchhost.invalid", "/f:sender@example.com", "/to:one@example.com"),
			};
			Assert.Contains("FileNotFoundException", outputs[0]);
			Assert.Contains("ArgumentException", outputs[1]);
			Assert.Contains("nosuchhost.invalid", outputs[2]);
			Assert.All(outputs, o => Assert.DoesNotContain("Mail sent.", o));
			Assert.Equal(0, _server.ReceivedEmailCount);
		}
	}
}
