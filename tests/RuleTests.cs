/*
 * Covers the failure and end-state branches: encode exit codes and log lines, the progress
 * window's final texts, buttons and timer, each way activation can fail without storing anything,
 * a stored activation whose signature fails, and Lic.Field's reading of JSON strings. It uses
 * Harness from JobTests.cs with the same registry key and temp folders.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The branches and error paths the jobs rest on.
public class RuleTests
{
    [Fact]
    public void EncodeFailuresAreLoggedWithExitCodesAndFramesKept()
    {
        string dir = Harness.TempDir();
        try
        {
            // An empty folder gives exit 1 and a no frames log line.
            Assert.Equal(1, Harness.Main("encode", "--frames", dir, "--out", Path.Combine(dir, "x.mp4")));
            Assert.Contains("failed: no frames", Harness.Log(dir));
            Harness.Frames(dir, 2);
            // Each log is deleted before the next run so each Contains sees only that run's lines.
            File.Delete(Path.Combine(dir, "encode.log"));
            Assert.Equal(2, Harness.Main("encode", "--frames", dir, "--out", Path.Combine(dir, "x.mkv"), "--format", "mkv"));
            Assert.Contains("failed: unknown format mkv", Harness.Log(dir));
            File.Delete(Path.Combine(dir, "encode.log"));
            // Leaving out --out also fails with exit 2.
            Assert.Equal(2, Harness.Main("encode", "--frames", dir));
            Assert.Contains("failed:", Harness.Log(dir));
            // None of the failed runs removed the two frames.
            Assert.Equal(2, Directory.GetFiles(dir, "f_*.bmp").Length);
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Each row writes an end state into progress.txt and the log, then checks the label prefix,
    /// whether Open video shows and whether the poll timer still runs; Stop is disabled in every
    /// row. The last row is finished with only a start line in the log, so the form is expected to
    /// keep polling for the encode result.
    /// </summary>
    [Theory]
    [InlineData("finished", "12:00:00 done in 1.0 s", "Video ready: ", true, false)]
    [InlineData("finished", "12:00:00 failed: ffmpeg failed (1)", "Encoding failed - see ", false, false)]
    [InlineData("stopped", "", "Stopped. View and settings restored.", false, false)]
    [InlineData("finished", "12:00:00 encode 3 frames", "Frames done. Encoding the video...", false, true)]
    public void ProgressEndStates(string progress, string log, string text, bool open, bool polling)
    {
        string dir = Harness.TempDir();
        try
        {
            File.WriteAllText(Path.Combine(dir, "progress.txt"), progress + "\n");
            File.WriteAllText(Path.Combine(dir, "encode.log"), log);
            using (ProgressForm f = new ProgressForm(dir, Path.Combine(dir, "out.mp4")))
            {
                Assert.True(Harness.Pump(f, () => Harness.Find<Label>(f, l => l.Text.StartsWith(text)) != null));
                Assert.Equal(open, Harness.Find<Button>(f, b => b.Text == "Open video").Visible);
                Assert.False(Harness.Find<Button>(f, b => b.Text == "Stop").Enabled);
                // The private timer field is read by reflection; Timer here is the WinForms one,
                // from the usings.
                Timer t = (Timer)typeof(ProgressForm).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                Assert.Equal(polling, t.Enabled);
            }
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Rows cover a 403 with its own message, a 500 with a non-JSON body, no listener at all, a
    /// refusal without a message, and an ok reply whose signature must fail. MACHINE becomes this
    /// machine's id so product and machine match and only the signature is left to reject it.
    /// </summary>
    [Theory]
    [InlineData(403, "{\"message\":\"This code is blocked.\"}", "This code is blocked.")]
    [InlineData(500, "Internal error", "tallaVex could not reach the pelvoDex USA activation service.")]
    [InlineData(0, "", "tallaVex could not reach the pelvoDex USA activation service.")]
    [InlineData(200, "{\"status\":\"refused\"}", "The unlock code was not accepted.")]
    [InlineData(200, "{\"status\":\"ok\",\"activation\":\"{\\\"product\\\":\\\"tallavex\\\",\\\"machine\\\":\\\"MACHINE\\\"}\",\"signature\":\"AAAA\"}",
        "The activation reply could not be verified.")]
    public void ActivateFailures(int status, string reply, string message)
    {
        Harness.Unregister();
        Assert.StartsWith(message, Harness.Activate("ABCDE-12345", status, reply.Replace("MACHINE", Lic.MachineId())));
        // No failure may leave the key behind.
        Assert.False(Harness.Stored());
    }

    [Fact]
    public void StoredActivationWithABadSignatureStaysUnregistered()
    {
        try
        {
            // Both values are written by hand for this machine, so only the signature decides;
            // finally removes the key again.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Harness.RegKey))
            {
                k.SetValue("Activation", "{\"product\":\"tallavex\",\"machine\":\"" + Lic.MachineId() + "\"}");
                k.SetValue("Signature", "AAAA");
            }
            Assert.False(Lic.IsRegistered());
            // The status command agrees, exiting 1.
            Assert.Equal(1, Harness.Main("status"));
        }
        finally { Harness.Unregister(); }
    }

    [Fact]
    public void FieldReadsEscapedStringsAndMissingFields()
    {
        string json = "{\"status\" : \"ok\",\"message\":\"a \\\"b\\\" c\\\\d\\n\\u00e9\\/\",\"count\":3}";
        Assert.Equal("ok", Lic.Field(json, "status"));
        Assert.Equal("a \"b\" c\\d\n\u00e9/", Lic.Field(json, "message"));
        // Non-string values, missing keys and null input all come back as an empty string.
        Assert.Equal("", Lic.Field(json, "count"));
        Assert.Equal("", Lic.Field(json, "signature"));
        Assert.Equal("", Lic.Field(null, "status"));
    }
}
