using System.Collections.Generic;

namespace Ed.Common
{
	/// <summary>
	/// One overload offered by signature help; the label reads "name(parameters)".
	/// </summary>
	public class SignatureHelpItem
	{
		public string label { get; set; }
		public string description { get; set; }
		public List<ParameterInformation> parameters { get; set; }
	}

	public class ParameterInformation
	{
		public string label { get; set; }
		public string documentation { get; set; }
	}
}
