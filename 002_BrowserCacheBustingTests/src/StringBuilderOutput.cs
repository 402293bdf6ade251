/*
 * Implements IOutput by appending every written message to one StringBuilder, which tests read
 * back through Data.
 */
using System.Text;
using BrowserCacheBustingUtilities;

namespace BrowserCacheBustingTests
{
	public class StringBuilderOutput : IOutput
	{
		public void Write(string message)
		{
			Data.Append(message);
		}

		public void WriteLine(string message)
		{
			Data.AppendLine(message);
		}

		public void WriteLine()
		{
			Data.AppendLine();
		}

		/// <summary>
		/// Returns the same builder on every call, so text from all writes accumulates in it.
		/// </summary>
		public StringBuilder Data
		{
			get { return _data; }
		}

		public StringBuilder _data = new StringBuilder();
	}
}
