/*
 * Builds a temporary workspace once. espeak-ng speaks a sentence to speech.wav, sox converts it to
 * SPEECH.FLAC, bucket folders "bucket" and "kept" are made under root, and the storage server
 * starts on a free loopback port. Every process the tests start runs in that folder with
 * STORAGE_EMULATOR_HOST naming the server, so GoogleSpeech2.exe, run under mono, talks to it. Each
 * test runs the program with command-line options and checks the JSON it prints.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace GoogleSpeech2.Tests;

/// <summary>
/// Makes the speech and starts the Cloud Storage stand-in once for all the jobs' tests.
/// </summary>
public sealed class Workspace : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("speech").FullName;
    public readonly string Storage;
    private readonly Process _server;

    public Workspace()
    {
        Run("espeak-ng", "-w speech.wav \"hello world this is a test\"");
        Run("sox", "speech.wav SPEECH.FLAC");
        Directory.CreateDirectory(Path.Combine(Folder, "root", "bucket"));
        Directory.CreateDirectory(Path.Combine(Folder, "root", "kept"));
        // Binding port 0 lets the system pick a free port, and the probe stops again so the server
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Storage = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The relative "root" resolves against the working directory that Run sets, and wait is
        // false because the server runs until Dispose kills it.
        _server = Run("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "StorageServer.dll")}\" {Storage} root", wait: false);
        // The server prints its "Listening on" line only after it starts listening, so reading
        // that line keeps tests from connecting too early.
        _server.StandardOutput.ReadLine();
    }

    public Process Run(string tool, string arguments, bool wait = true)
    {
        var info = new ProcessStartInfo(tool, arguments) { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["STORAGE_EMULATOR_HOST"] = Storage;
        Process process = Process.Start(info)!;
        if (wait)
        {
            // The wait ends after two minutes even if the process is still running, and
            // Transcribe's HasExited check then fails the test.
            process.WaitForExit(120000);
        }
        return process;
    }

    public void Dispose()
    {
        _server.Kill();
        Directory.Delete(Folder, true);
    }
}

public class JobTests(Workspace workspace) : IClassFixture<Workspace>
{
    // tests/bin/CONFIG/net10.0/ -> src/bin/CONFIG/net48/GoogleSpeech2.exe
    private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin",
        Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')))!, "net48/GoogleSpeech2.exe"));

    private JsonElement Transcribe(string arguments)
    {
        Process program = workspace.Run("mono", $"\"{Exe}\" {arguments}");
        string output = program.StandardOutput.ReadToEnd().Trim();
        Assert.True(program.HasExited, "the window did not close by itself");
        return JsonDocument.Parse(output).RootElement;
    }

    private static void AssertTranscribed(JsonElement result)
    {
        Assert.Equal("OK", result.GetProperty("statusstr").GetString());
        Assert.Equal(0, result.GetProperty("status").GetInt32());
        string transcript = result.GetProperty("transcript").GetString()!;
        Assert.NotEmpty(transcript);
        // The reported word count must equal the number of space-separated tokens in the
        // transcript.
        Assert.Equal(transcript.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length, result.GetProperty("words").GetInt32());
    }

    private static void AssertFailed(JsonElement result, string message)
    {
        Assert.Equal(-1, result.GetProperty("status").GetInt32());
        Assert.StartsWith(message, result.GetProperty("statusstr").GetString());
    }

    [Fact]
    public void WithoutFileTheWindowStaysOpen()
    {
        // The test passes only if the program is still running after eight seconds. It is then
        // killed, and its error output serves as the failure message.
        Process program = workspace.Run("mono", $"\"{Exe}\" --file \"\"", wait: false);
        bool exited = program.WaitForExit(8000);
        if (!exited)
        {
            program.Kill();
        }
        Assert.False(exited, program.StandardError.ReadToEnd());
    }

    [Fact]
    public void ShortFlacIsRecognisedDirectly()
    {
        AssertTranscribed(Transcribe("--short -f SPEECH.FLAC"));
    }

    [Fact]
    public void ShortMissingFileFails()
    {
        AssertFailed(Transcribe("--short -f missing.wav"), "Synchronous Recognition Error!");
    }

    [Fact]
    public void ShortFailsForLanguageWithoutModel()
    {
        AssertFailed(Transcribe("--short -p proj -l xx-YY -f speech.wav"), "Synchronous Recognition Error!");
    }

    [Fact]
    public void LongWavIsUploadedRecognisedAndDeleted()
    {
        AssertTranscribed(Transcribe("-b bucket -s sub/dir -p proj -f speech.wav"));
        // An empty bucket folder afterwards shows that the uploaded object was deleted again.
        Assert.Empty(Directory.GetFiles(Path.Combine(workspace.Folder, "root", "bucket")));
    }

    [Fact]
    public void LongFailsWithoutBucket()
    {
        // No folder named nobucket exists under root, so the server answers the upload with 404.
        AssertFailed(Transcribe("-b nobucket -p proj -f speech.wav"), "Error uploading file!");
    }

    [Fact]
    public void LongFailsForLanguageWithoutModel()
    {
        // A bucket of its own keeps whatever this failing run leaves behind away from the
        // empty-bucket check in LongWavIsUploadedRecognisedAndDeleted.
        AssertFailed(Transcribe("-b kept -s sub -p proj -l xx-YY -f speech.wav"), "Asynchronous Recognition Error!");
    }
}
