/*
 * Checks how the program hands documents to the sender: a --send run copies PDFs into the inbox
 * beside bin, an Open-with run with a file that is no PDF warns and exits with 1, and the helpers
 * DesktopSend.Files and DesktopSend.Quote split the arguments and escape each path for a new
 * command line.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class SendTests
{
    private static string Write(Home home, string name, string content)
    {
        string path = Path.Combine(home.Root, "docs", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void SendTakesThePdfsIntoTheInbox()
    {
        using (Home home = new Home())
        {
            string a = Write(home, "a.pdf", "%PDF-1.4 a");
            // A name with a space checks that the path reaches the sender as one argument.
            string b = Write(home, "b c.pdf", "%PDF-1.4 b");
            Assert.Equal(0, home.Run("--send", "--origin", "sendto", a, b));
            Assert.Equal("%PDF-1.4 b", File.ReadAllText(Path.Combine(home.Bin, "inbox", "b c.pdf")));
            Assert.True(File.Exists(Path.Combine(home.Bin, "inbox", "a.pdf")));
        }
    }

    [Fact]
    public void OpenWithAFileThatIsNoPdfWarnsAndFails()
    {
        using (Home home = new Home())
        using (Process send = home.Start(Write(home, "notes.pdf", "just text")))
        {
            // The warning dialog waits for OK.
            Home.Confirm(send, "Nicht alles");
            Assert.Equal(1, send.ExitCode);
            // The only file was refused, so no inbox folder is created at all.
            Assert.False(Directory.Exists(Path.Combine(home.Bin, "inbox")));
        }
    }

    [Fact]
    public void FilesKeepsTheOriginAndDropsTheSwitches()
    {
        string origin;
        // Files drops --send and the --origin pair and keeps the remaining arguments in their
        // order.
        Assert.Equal(new[] { "a.pdf", "b.pdf" }, DesktopSend.Files(new[] { "--send", "--origin", "sendto", "a.pdf", "b.pdf" }, out origin));
        Assert.Equal("sendto", origin);
        // A trailing --origin without a value is skipped.
        Assert.Equal(new[] { "a.pdf" }, DesktopSend.Files(new[] { "a.pdf", "--origin" }, out origin));
        // Without an --origin value the origin falls back to explorer.
        Assert.Equal("explorer", origin);
        // With no file left, Files gives null rather than an empty array.
        Assert.Null(DesktopSend.Files(new[] { "--send", "--origin", "sendto" }, out origin));
    }

    /// <summary>
    /// Rows: a path without spaces stays bare; a space wraps it in quotes; a quote becomes \" and
    /// the backslash before it is doubled; a trailing backslash is doubled so it cannot escape the
    /// closing quote; an empty argument becomes a pair of quotes.
    /// </summary>
    [Theory]
    [InlineData(@"C:\a.pdf", @"C:\a.pdf")]
    [InlineData(@"C:\a b.pdf", @"""C:\a b.pdf""")]
    [InlineData(@"a\""b", @"""a\\\""b""")]
    [InlineData(@"C:\a b\", @"""C:\a b\\""")]
    [InlineData("", @"""""")]
    public void QuoteEscapesForTheCommandLine(string arg, string quoted)
    {
        Assert.Equal(quoted, DesktopSend.Quote(arg));
    }
}
