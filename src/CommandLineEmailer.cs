/*
 * Sends one SMTP email built from a key=value parameter file and from command-line switches. Main
 * reads the parameter file first through ProcessParameterFile and ParseLine, then applies the
 * switches. Scalar switches overwrite the file's values, while body text, inserted files and
 * attachments accumulate in static lists. Once the server, sender and recipients are set,
 * SendEmailMessage builds a MailMessage from the shared static fields. Failures to read or attach
 * a file become bracketed notes in the body instead of stopping the send, and any other exception
 * is printed by Main.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Web.Mail;

namespace CommandLineEmailer
{
	class CommandLineEmailer
	{
		/// <summary>
		/// An empty string means "not set". Main checks _smtpserver, _from and _to against ""
		/// before sending, while cc, bcc and subject may stay empty.
		/// </summary>
		private static string _smtpserver = "";
		private static string _from = "";
		private static string _to = "";
		private static string _cc = "";
		private static string _bcc = "";
		private static string _subject = "";
		/// <summary>
		/// Holds the body pieces in the order they are joined: body and insertfile lines from the
		/// parameter file in file order, then /b text, then /i text. _attachments holds the file's
		/// paths in order, followed by /a.
		/// </summary>
		private static ArrayList _textblocks = new ArrayList();
		private static ArrayList _attachments = new ArrayList();

		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				Console.WriteLine("");
				// The parser reads the raw command line rather than args. Its StringDictionary
				// keys are case-insensitive, and a repeated switch makes Add throw, which the
				// outer catch prints. So /b, /a and /i each take only one value on the command
				// line.
				CommandLineParser clp = new CommandLineParser(System.Environment.CommandLine);
				if (args.Length == 0 || clp.HasSwitch("?"))
				{
					// Output help text and return

					Console.WriteLine("Command Line Emailer - Sends SMTP email from the command line");
					Console.WriteLine("");
					Console.WriteLine("Usage:");
					Console.WriteLine("  CommandLineEmailer [/p:parameterFile] [/smtp:smtpserver] [/f:from]");
					Console.WriteLine("                     [/to:recipients] [/cc:courtesyCopies]");
					Console.WriteLine("                     [/bcc:blindCourtesyCopies] [/s:subject] [/b:body]");
					Console.WriteLine("                     [/a:attachment] [/i:insertFile] [/?] ");
					Console.WriteLine("");
					Console.WriteLine("Switches:");
					Console.WriteLine("  /p:     parameter file; file containing message parameters");
					Console.WriteLine("          If a parameter file is not present, then required values must be");
					Console.WriteLine("          indicated through other switches.");
					Console.WriteLine("");
					Console.WriteLine("  /smtp:  Smtp server (overrides smtpserver= value in parameterFile if ");
					Console.WriteLine("          both are present)");
					Console.WriteLine("");
					Console.WriteLine("  /f:     message sender (overrides from= value in parameterFile if both ");
					Console.WriteLine("          are present)");
					Console.WriteLine("");
					Console.WriteLine("  /to:    semicolon-delimited list of message recipients (overrides ");
					Console.WriteLine("          to= value in parameterFile if both are present)");
					Console.WriteLine("");
					Console.WriteLine("  /cc:    semicolon-delimited list of message courtesy-copy recipients ");
					Console.WriteLine("          (overrides cc= value in parameterFile if both are present)");
					Console.WriteLine("");
					Console.WriteLine("  /bcc:   semicolon-delimited list of message blind courtesy-copy recipients");
					Console.WriteLine("          (overrides bcc= value in parameterFile if both are present)");
					Console.WriteLine("");
					Console.WriteLine("  /s:     message subject (overrides subject= value in parameterFile if ");
					Console.WriteLine("          both are present)");
					Console.WriteLine("");
					Console.WriteLine("  /b:     message body (adds to any body= value in parameterFile if both");
					Console.WriteLine("          are present)");
					Console.WriteLine("");
					Console.WriteLine("  /a:     file attachment (adds to any attachment= value in parameterFile if ");
					Console.WriteLine("          both are present)");
					Console.WriteLine("");
					Console.WriteLine("  /i:     insert the supplied text file in the body (adds to any ");
					Console.WriteLine("          insertfile= value in parameterFile if both are present)");
					Console.WriteLine("");
					Console.WriteLine("  /?      display this help text");
					Console.WriteLine("");
					Console.WriteLine("Notes:");
					Console.WriteLine("  The parameter file is a text file with lines in the following format:");
					Console.WriteLine("");
					Console.WriteLine("      key=value");
					Console.WriteLine("");
					Console.WriteLine("  The following example shows how each key may be used.");
					Console.WriteLine("");
					Console.WriteLine("      smtpserver = MySmtpServer.Com");
					Console.WriteLine("      from       = sender@mycompany.com");
					Console.WriteLine("      to         = recipient@mycompany.com; recipient2@mycompany.com");
					Console.WriteLine("      cc         = cc1@mycompany.com");
					Console.WriteLine("      bcc        = bcc1@mycompany.com");
					Console.WriteLine("      subject    = This is the message subject");
					Console.WriteLine("      body       = This is line 1 of the message body");
					Console.WriteLine("      body       = This is line 2 of the message body");
					Console.WriteLine("      attachment = FirstAttachment.doc");
					Console.WriteLine("      attachment = SecondAttachment.doc");
					Console.WriteLine("      insertfile = InsertThisFirstFileIntoBody.txt");
					Console.WriteLine("      insertfile = InsertThisSecondFileIntoBodyAlso.txt");
					Console.WriteLine("");
				}
				else
				{
					// The parameter file must be read before the switches below so that a switch
					// replaces the file's value for the same field.
					if (clp.HasSwitch("p"))
					{
						ProcessParameterFile(clp.SwitchValue("p"));
					}
					if (clp.HasSwitch("smtp"))
					{
						_smtpserver = clp.SwitchValue("smtp");
					}
					if (clp.HasSwitch("f"))
					{
						_from = clp.SwitchValue("f");
					}
					if (clp.HasSwitch("to"))
					{
						_to = clp.SwitchValue("to");
					}
					if (clp.HasSwitch("cc"))
					{
						_cc = clp.SwitchValue("cc");
					}
					if (clp.HasSwitch("bcc"))
					{
						_bcc = clp.SwitchValue("bcc");
					}
					if (clp.HasSwitch("s"))
					{
						_subject = clp.SwitchValue("s");
					}
					if (clp.HasSwitch("b"))
					{
						_textblocks.Add(clp.SwitchValue("b"));
					}
					if (clp.HasSwitch("a"))
					{
						_attachments.Add(clp.SwitchValue("a"));
					}
					if (clp.HasSwitch("i"))
					{
						string f = clp.SwitchValue("i");
						// A failed read does not stop the run; its error message becomes body text
						// instead.
						try
						{
							_textblocks.Add(LoadTextFile(f));
						}
						catch (Exception fEx)
						{
							_textblocks.Add("<Error inserting text file " + f + ": " + fEx.Message + ">");
						}
					}
					// Only the first missing required value is reported, checked in the order
					// server, sender, recipients, and in that case nothing is sent.
					if (_smtpserver == "")
					{
						Console.WriteLine("SmtpServer is required, either in a /p:ParameterFile or /smtp: switch");
					}
					else if (_from == "")
					{
						Console.WriteLine("From is required, either in a /p:ParameterFile or /f: switch");
					}
					else if (_to == "")
					{
						Console.WriteLine("To is required, either in a /p:ParameterFile or /to: switch");
					}
					else
					{
						SendEmailMessage();
						Console.WriteLine("Mail sent.");
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception, such as a missing parameter file or a failed send, ends the run
				// with its full text printed.
				Console.WriteLine("");
				Console.WriteLine(ex.ToString());
				Console.WriteLine("");
			}
		}

		/// <summary>
		/// The whole file is read before any line is parsed, so an unreadable file changes no
		/// fields.
		/// </summary>
		public static void ProcessParameterFile(string parameterFile)
		{
			string parameterFileContents = LoadTextFile(parameterFile);
			foreach (string line in GetLinesFromString(parameterFileContents))
			{
				ParseLine(line);
			}
		}

		public static string[] GetLinesFromString(string contents)
		{
			// Splitting on '\n' alone leaves a trailing '\r' when lines end in CR LF; ParseLine's
			// Trim removes it.
			return contents.Split(new char[]{'\n'});
		}

		public static void ParseLine(string line)
		{
			// Limiting the split to two parts keeps any later '=' inside the value, so "subject =
			// a=b" gives key "subject" and value "a=b".
			string[] tokens = line.Split(new char[]{'='}, 2);
			string key = tokens.Length == 0 ? "" : tokens[0].Trim();
			// A line with no '=' yields one token and an empty value. Blank lines and unknown keys
			// fall to the default case and are ignored.
			string val = tokens.Length == 1 ? "" : tokens[1].Trim();
			// Keys match regardless of case. Scalar keys keep the last value seen in the file,
			// while body, attachment and insertfile accumulate.
			switch (key.ToLower())
			{
				case "smtpserver":
					_smtpserver = val;
					break;
				case "from":
					_from = val;
					break;
				case "to":
					_to = val;
					break;
				case "cc":
					_cc = val;
					break;
				case "bcc":
					_bcc = val;
					break;
				case "subject":
					_subject = val;
					break;
				case "body":
					_textblocks.Add(val);
					break;
				case "attachment":
					_attachments.Add(val);
					break;
				case "insertfile":
					try
					{
						_textblocks.Add(LoadTextFile(val));
					}
					catch (Exception fEx)
					{
						_textblocks.Add("<Error inserting text file " + val + ": " + fEx.Message + ">");
					}
					break;
				default:
					break;
			}

		}

		public static void SendEmailMessage()
		{
			SmtpMail.SmtpServer = _smtpserver;
			MailMessage msg = new MailMessage();
			msg.From = _from;
			msg.To = _to;
			msg.Cc = _cc;
			msg.Bcc = _bcc;
			msg.Subject = _subject;

			// Assemble the body of the message
			StringBuilder sb = new StringBuilder();
			foreach (string textblock in _textblocks)
			{
				sb.Append(textblock + Environment.NewLine);
			}
			// Each block ends with a newline, and one more is added at the end. For example,
			// blocks "A" and "B" give "A", newline, "B", newline, newline.
			msg.Body = sb.ToString() + Environment.NewLine;

			// Attach all attachments requested
			foreach (string attachment in _attachments)
			{
				try
				{
					// Relative attachment paths resolve against the current working directory.
					string fullAttachment = Path.GetFullPath(attachment);
					msg.Attachments.Add(new MailAttachment(fullAttachment));
				}
				catch (Exception atEx)
				{
					// A file that cannot be attached is reported inside the body, after the
					// assembled text, and the message is still sent.
					msg.Body += Environment.NewLine;
					msg.Body += "<Error attaching file " + attachment + ": " + atEx.Message + ">";
					msg.Body += Environment.NewLine;
				}
			}

			// Send the message
			SmtpMail.Send(msg);
		}

		public static string LoadTextFile(string f)
		{
			// Exceptions from opening or reading propagate. Callers inserting text catch them,
			// while an unreadable parameter file reaches Main's handler. StreamReader decodes as
			// UTF-8 unless a byte-order mark indicates otherwise.
			FileStream fs = File.OpenRead(f);
			StreamReader sr = new StreamReader(fs);
			string s = sr.ReadToEnd();
			sr.Close();
			fs.Close();

			return s;
		}


	}
}
