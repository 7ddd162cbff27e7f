/*
 * Drives the passkey mode of the program end to end and checks its query parsing directly. Run
 * starts the program with a mode switch and a query, requires the given exit code and reads the
 * one JSON object it prints, and Decode turns base64url fields of that object back into text. The
 * integration test keeps one Home for all its calls, so the sign-in and the later refusals depend
 * on the credential that the first registration stored there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class PasskeyTests
{
    private const string Register = "rpId=example.com&userId=dXNlcjE&userName=anna&challenge=Y2hhbGxlbmdl&origin=https%3A%2F%2Fapp.example.com";

    // The one JSON line of the program, read as an object.
    private static Dictionary<string, object> Run(Home home, string mode, string query, int exitCode)
    {
        using (Process process = home.Start(mode, query))
        {
            // All output is read before WaitForExit, so a full output pipe cannot hold the child
            // while the test waits for it to end.
            string line = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(exitCode, process.ExitCode);
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line);
        }
    }

    private static string Decode(object base64Url)
    {
        // Maps base64url to base64 and restores the padding it drops: a length of 7 gets (4 - 3) %
        // 4 = 1 "=", while a length of 8 gets (4 - 0) % 4 = 0 and stays as it is.
        string s = ((string)base64Url).Replace('-', '+').Replace('_', '/');
        return Encoding.UTF8.GetString(Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')));
    }

    [Fact]
    public void RegisterThenSignIn()
    {
        using (Home home = new Home())
        {
            Dictionary<string, object> created = Run(home, "--passkey", Register, 0);
            Assert.Equal(true, created["ok"]);
            // The origin was sent percent-encoded in Register and comes back decoded in
            // clientDataJSON, while the challenge is kept exactly as sent.
            Assert.Equal("{\"type\":\"webauthn.create\",\"challenge\":\"Y2hhbGxlbmdl\",\"origin\":\"https://app.example.com\",\"crossOrigin\":false}",
                Decode(created["clientDataJSON"]));
            Assert.Equal(new object[] { "internal" }, ((System.Collections.ArrayList)created["transports"]).ToArray());

            // This query carries no userId, so the userHandle it returns can only come from the
            // credential stored by the registration above.
            Dictionary<string, object> signedIn = Run(home, "--passkey-get", "rpId=example.com&challenge=c2lnbg&origin=https://example.com", 0);
            Assert.Equal("user1", Decode(signedIn["userHandle"]));
            string id = (string)signedIn["credentialId"];
            Assert.NotEmpty(id);

            // Listing the new credential id among the excluded ones, next to an unrelated id,
            // makes a second registration fail with exists and exit code 1.
            Assert.Equal("exists", Run(home, "--passkey", Register + "&exclude=AAAA," + id, 1)["error"]);
            // Nothing was registered for other.org, so a sign-in there ends as cancelled.
            Assert.Equal("cancelled", Run(home, "--passkey-get", "rpId=other.org&challenge=c2lnbg&origin=https://other.org", 1)["error"]);
            Assert.Equal("invalid", Run(home, "--passkey", Register.Replace("https", "http"), 1)["error"]);
        }
    }

    /// <summary>
    /// Rows: no userId, an empty userId, a plain http origin, an origin whose host only ends in the
    /// rpId text without being a subdomain of it, a challenge of 5 characters (no valid base64url
    /// leaves a remainder of 1 when its length is divided by 4), and a one-character userId.
    /// </summary>
    [Theory]
    [InlineData("rpId=example.com&userName=anna&challenge=Y2hhbGxlbmdl&origin=https://example.com")]
    [InlineData("rpId=example.com&userId=&userName=anna&challenge=Y2hhbGxlbmdl&origin=https://example.com")]
    [InlineData("rpId=example.com&userId=dXNlcjE&userName=anna&challenge=Y2hhbGxlbmdl&origin=http://example.com")]
    [InlineData("rpId=example.com&userId=dXNlcjE&userName=anna&challenge=Y2hhbGxlbmdl&origin=https://badexample.com")]
    [InlineData("rpId=example.com&userId=dXNlcjE&userName=anna&challenge=Y2hhb&origin=https://example.com")]
    [InlineData("rpId=example.com&userId=d&userName=anna&challenge=Y2hhbGxlbmdl&origin=https://example.com")]
    public void ParseRefusesABadRegistration(string query)
    {
        Assert.Null(Passkey.Parse(query));
    }

    [Fact]
    public void ParseGetChecksTheSignIn()
    {
        // The rpId differs in case from the origin's host and is still accepted; challenge is
        // given twice and the result holds the later value.
        Dictionary<string, string> o = Passkey.ParseGet("rpId=Example.com&challenge=a+b&challenge=Y2g&origin=https://app.example.com");
        Assert.Equal("Y2g", o["challenge"]);
        // Refused: a missing challenge, a challenge of 4097 characters, and an origin outside the
        // rpId.
        Assert.Null(Passkey.ParseGet("rpId=example.com&origin=https://example.com"));
        Assert.Null(Passkey.ParseGet("rpId=example.com&challenge=" + new string('A', 4097) + "&origin=https://example.com"));
        Assert.Null(Passkey.ParseGet("rpId=example.com&challenge=Y2g&origin=https://example.org"));
    }
}
