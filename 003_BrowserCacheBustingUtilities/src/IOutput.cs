/*
 * Output sink that FileManager writes its progress and skipped-file messages to.
 */
using System.Text;

namespace BrowserCacheBustingUtilities
{
    public interface IOutput
    {
        void Write(string message);
        void WriteLine(string message);
        void WriteLine();
        StringBuilder Data { get; }
    }
}
