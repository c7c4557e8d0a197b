/*
 * Runs the built program once per case without the startup hook, so no mouse is present, and
 * checks its exit codes and text for --help, an unknown option and the --strings scan.
 */
using System.Text;
using Xunit;

public class CommandLineTests
{
    [Fact]
    public void HelpPrintsUsageAndAnUnknownOptionExits2()
    {
        var (code, text) = Server.Run(null, "--help");
        Assert.Equal(0, code);
        Assert.Contains("--once KNOCK", text);

        (code, text) = Server.Run(null, "--frobnicate");
        Assert.Equal(2, code);
        Assert.Contains("Unknown option '--frobnicate' (try --help)", text);
    }

    [Fact]
    public void StringsFindsAsciiAndUtf16UrlsInListedFilesAndTakesACustomPattern()
    {
        var dir = Directory.CreateTempSubdirectory("strings-").FullName;
        try
        {
            // The URL sits between non-text bytes in ASCII here and in UTF-16 in data.dat, so both
            // encodings must be found, while photo.png is skipped, as "Scanned 2 file(s)" shows.
            File.WriteAllBytes(Path.Combine(dir, "app.dll"),
                new byte[] { 0, 1, 2 }.Concat(Encoding.ASCII.GetBytes("https://catalog.example/ascii-feed")).Concat(new byte[] { 0, 9 }).ToArray());
            File.WriteAllBytes(Path.Combine(dir, "data.dat"),
                new byte[] { 7, 7 }.Concat(Encoding.Unicode.GetBytes("https://catalog.example/wide-feed")).Concat(new byte[] { 0, 0 }).ToArray());
            File.WriteAllText(Path.Combine(dir, "photo.png"), "https://catalog.example/not-scanned");

            var (code, text) = Server.Run(null, "--strings", dir);
            Assert.Equal(0, code);
            Assert.Contains("  https://catalog.example/ascii-feed", text);
            Assert.Contains("  https://catalog.example/wide-feed", text);
            Assert.DoesNotContain("not-scanned", text);
            Assert.Contains("Scanned 2 file(s). 2 unique match(es)", text);

            (code, text) = Server.Run(null, "--strings", dir, @"wide-\w+");
            Assert.Equal(0, code);
            Assert.Contains("Scanned 2 file(s). 1 unique match(es)", text);
            Assert.Contains("\n  wide-feed", text);
        }
        finally { Directory.Delete(dir, true); }
    }
}
