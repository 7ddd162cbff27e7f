/*
 * Checks the Explorer integration and the choice of language. A background start installs a
 * context-menu verb for PDF files under the current user's registry classes, which --uninstall
 * removes again, and Texts picks German or English from a language file in the roaming application
 * data folder.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class ShellTests
{
    private const string VerbKey = @"Software\Classes\SystemFileAssociations\.pdf\shell\WelvoLorSign";

    [Fact]
    public void StartInstallsTheVerbAndUninstallRemovesIt()
    {
        using (Home home = new Home())
        {
            home.Start("--background").Dispose();
            // Both waits poll, since the background start returns before its work is done.
            Home.WaitFor(delegate { return File.Exists(Path.Combine(home.Bin, "payload.sha256")); });
            Home.WaitFor(delegate
            {
                using (RegistryKey command = Registry.CurrentUser.OpenSubKey(VerbKey + @"\command"))
                {
                    return command != null;
                }
            });
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(VerbKey))
            using (RegistryKey command = key.OpenSubKey("command"))
            {
                Assert.Equal("Mit FastDoc signieren", key.GetValue(""));
                // The verb calls the program itself with --send and origin explorer, quoting both
                // the program path and the file path that Explorer puts in for %1.
                Assert.Equal("\"" + Home.Exe + "\" --send --origin explorer \"%1\"", command.GetValue(""));
            }

            Assert.Equal(0, home.Run("--uninstall"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(VerbKey));
        }
    }

    [Fact]
    public void TextsFollowTheLanguageFile()
    {
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FastDoc", "Praxisbruecke", "language");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        try
        {
            // Without a language file the texts are German.
            Assert.Equal("Beenden", Texts.Get("menu.quit"));
            // Surrounding whitespace and the newline are ignored, and arguments fill the text's
            // placeholder.
            File.WriteAllText(file, " en\n");
            Assert.Equal("Quit", Texts.Get("menu.quit"));
            Assert.Equal("Version 1.0.1 is up to date.", Texts.Get("update.current", "1.0.1"));
            // A language without texts falls back to German.
            File.WriteAllText(file, "fr");
            Assert.Equal("Version 1.0.1 ist aktuell.", Texts.Get("update.current", "1.0.1"));
            // All gives the text in every language, German first.
            Assert.Equal(new[] { "FastDoc (signieren)", "FastDoc (sign)" }, Texts.All("shell.sendTo"));
        }
        finally
        {
            // Deleting the file leaves later tests on the German default.
            File.Delete(file);
        }
    }
}
