using System;
using System.Collections.Specialized;

namespace CommandLineEmailer
{
	public class CommandLineParser
	{
		private StringDictionary _switches;

		public CommandLineParser(string sCommandLine)
		{
			_switches = new StringDictionary();

			// Splitting only where a '/' starts an argument, after a space or an opening quote,
			// keeps values that contain '/', such as paths or dates, whole.
			string[] arrCommandLineArguments = sCommandLine.Split(new string[]{" /", " \"/"}, StringSplitOptions.None);

			foreach (string sArg in arrCommandLineArguments)
			{
				string sTrim = sArg.Trim();
				if (sTrim != "")
				{
					int iColon = sTrim.IndexOf(":");
					// Only a colon after at least one character starts a value; a chunk without
					// one becomes a flag with an empty value.
					if (iColon > 0)
					{
						string sKey = sTrim.Substring(0, iColon);
						string sValue = sTrim.Substring(iColon + 1);
						// All double quotes are stripped from the value, so quoted values with
						// spaces keep their spaces but lose the quotes.
						_switches.Add(sKey.Trim(), sValue.Trim().Replace("\"",""));
					}
					else
					{
						// StringDictionary.Add throws on a repeated key, so giving the same switch
						// twice fails the whole parse; keys are compared without regard to case.
						_switches.Add(sTrim, "");
					}
				}
			}
		}

		public bool HasSwitch(string sSwitch)
		{
			return _switches.ContainsKey(sSwitch);
		}

		public string SwitchValue(string sSwitch)
		{
			if (HasSwitch(sSwitch))
			{
				return _switches[sSwitch];
			}
			else
			{
				return null;
			}
		}

		public StringDictionary AllSwitches
		{
			// Return all command switches
			get {return _switches;}
		}
	}
}
