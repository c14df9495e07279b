// Stand-in for Google's Speech-to-Text client library (Google.Cloud.Speech.V1), which the package
// registry does not serve. It holds only the members this program calls, and recognises speech on
// this machine: sox decodes the audio to 16 kHz mono 16-bit WAV, and Debian's
// pocketsphinx_continuous transcribes it with the model for the config's language.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Api.Gax;
using Google.Cloud.Storage.V1;
using Google.Protobuf;
using Grpc.Core;

namespace Google.Cloud.Speech.V1
{
    public sealed class SpeechClient
    {
        private const string ModelRoot = "/usr/share/pocketsphinx/model";

        public static SpeechClient Create() => new SpeechClient();

        public RecognizeResponse Recognize(RecognitionConfig config, RecognitionAudio audio)
        {
            RecognizeResponse response = new RecognizeResponse();
            response.Results.AddRange(Transcribe(config, audio.Read()));
            return response;
        }

        /// <summary>
        /// Where the real call starts an operation on the service, this stub runs the recognition
        /// on a thread-pool task right away, and PollUntilCompleted only waits for that task.
        /// </summary>
        public LongRunningRecognizeOperation LongRunningRecognize(RecognitionConfig config, RecognitionAudio audio) =>
            new LongRunningRecognizeOperation(Task.Run(() => Recognize(config, audio)));

        public StreamingRecognizeStream StreamingRecognize() => new StreamingRecognizeStream();

        internal static List<SpeechRecognitionResult> Transcribe(RecognitionConfig config, byte[] audio)
        {
            string language = (config.LanguageCode ?? "").ToLowerInvariant();
            string model = Path.Combine(ModelRoot, language);
            if (!File.Exists(Path.Combine(model, language + ".lm.bin")))
            {
                // The real service reports an unsupported language as an RPC error, while this
                // stub throws InvalidOperationException instead.
                throw new InvalidOperationException("No speech model for language '" + config.LanguageCode + "'.");
            }
            // SampleRateHertz is never read here, unlike the real service, because sox always
            // resamples to 16 kHz.
            string type = config.Encoding == RecognitionConfig.Types.AudioEncoding.Flac ? "flac" : "wav";
            string input = Path.GetTempFileName();
            string wav = input + ".wav";
            try
            {
                File.WriteAllBytes(input, audio);
                Run("sox", $"-t {type} \"{input}\" -r 16000 -c 1 -b 16 \"{wav}\"", "The audio could not be decoded as " + type);
                string text = Run("pocketsphinx_continuous",
                    $"-infile \"{wav}\" -hmm \"{model}/{language}\" -lm \"{model}/{language}.lm.bin\" -dict \"{model}/cmudict-{language}.dict\" -logfn /dev/null",
                    "pocketsphinx_continuous failed");
                List<SpeechRecognitionResult> results = new List<SpeechRecognitionResult>();
                foreach (string line in text.Split('\n'))
                {
                    if (line.Trim().Length > 0)
                    {
                        SpeechRecognitionResult result = new SpeechRecognitionResult();
                        // Each alternative carries only a transcript, without the confidence or
                        // word details the service gives, and each non-empty output line becomes
                        // its own result.
                        result.Alternatives.Add(new SpeechRecognitionAlternative { Transcript = line.Trim() });
                        results.Add(result);
                    }
                }
                return results;
            }
            finally
            {
                File.Delete(input);
                File.Delete(wav);
            }
        }

        private static string Run(string tool, string arguments, string failure)
        {
            ProcessStartInfo info = new ProcessStartInfo(tool, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(info))
            {
                Task<string> errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(failure + ": " + errors.Result.Trim());
                }
                return output;
            }
        }
    }

    public sealed class RecognitionConfig
    {
        public static class Types
        {
            public enum AudioEncoding { EncodingUnspecified, Linear16, Flac }
        }

        public Types.AudioEncoding Encoding { get; set; }
        public int SampleRateHertz { get; set; }
        public string LanguageCode { get; set; } = "";
    }

    public sealed class RecognitionAudio
    {
        private byte[] _content;
        private string _uri;

        public static RecognitionAudio FromFile(string path) => new RecognitionAudio { _content = File.ReadAllBytes(path) };

        public static RecognitionAudio FromStorageUri(string uri) => new RecognitionAudio { _uri = uri };

        /// <summary>
        /// The audio itself, read from Cloud Storage for a gs://bucket/object URI.
        /// </summary>
        internal byte[] Read()
        {
            if (_content != null)
            {
                return _content;
            }
            if (!_uri.StartsWith("gs://"))
            {
                throw new ArgumentException("Not a gs:// URI: " + _uri);
            }
            string path = _uri.Substring(5);
            int slash = path.IndexOf('/');
            MemoryStream stream = new MemoryStream();
            new StorageClientBuilder { EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.Build()
                .DownloadObject(path.Substring(0, slash), path.Substring(slash + 1), stream);
            return stream.ToArray();
        }
    }

    public sealed class SpeechRecognitionAlternative
    {
        public string Transcript { get; set; } = "";
    }

    public sealed class SpeechRecognitionResult
    {
        public List<SpeechRecognitionAlternative> Alternatives { get; } = new List<SpeechRecognitionAlternative>();
    }

    public sealed class RecognizeResponse
    {
        public List<SpeechRecognitionResult> Results { get; } = new List<SpeechRecognitionResult>();
    }

    public sealed class LongRunningRecognizeOperation
    {
        private readonly Task<RecognizeResponse> _work;

        internal LongRunningRecognizeOperation(Task<RecognizeResponse> work)
        {
            _work = work;
        }

        public RecognizeResponse Result => _work.GetAwaiter().GetResult();

        public LongRunningRecognizeOperation PollUntilCompleted()
        {
            ((IAsyncResult)_work).AsyncWaitHandle.WaitOne();
            return this;
        }
    }

    public sealed class StreamingRecognitionConfig
    {
        public RecognitionConfig Config { get; set; }
        public bool InterimResults { get; set; }
    }

    public sealed class StreamingRecognizeRequest
    {
        public StreamingRecognitionConfig StreamingConfig { get; set; }
        public ByteString AudioContent { get; set; }
    }

    public sealed class StreamingRecognizeResponse
    {
        public List<SpeechRecognitionResult> Results { get; } = new List<SpeechRecognitionResult>();
    }

    /// <summary>
    /// Collects the config and audio written to it, and recognises them once writing is complete.
    /// </summary>
    public sealed class StreamingRecognizeStream : IAsyncStreamReader<StreamingRecognizeResponse>
    {
        private readonly TaskCompletionSource<StreamingRecognizeResponse> _response = new TaskCompletionSource<StreamingRecognizeResponse>();
        private readonly MemoryStream _audio = new MemoryStream();
        private RecognitionConfig _config = new RecognitionConfig();
        private bool _read;

        public IAsyncStreamReader<StreamingRecognizeResponse> ResponseStream => this;

        public StreamingRecognizeResponse Current { get; private set; }

        public Task WriteAsync(StreamingRecognizeRequest request)
        {
            if (request.StreamingConfig != null)
            {
                _config = request.StreamingConfig.Config;
            }
            request.AudioContent?.WriteTo(_audio);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The real stream may answer while audio is still arriving, but this one yields a single
        /// response and never interim results.
        /// </summary>
        public Task WriteCompleteAsync() => Task.Run(() =>
        {
            try
            {
                StreamingRecognizeResponse response = new StreamingRecognizeResponse();
                response.Results.AddRange(SpeechClient.Transcribe(_config, _audio.ToArray()));
                _response.SetResult(response);
            }
            catch (Exception ex)
            {
                _response.SetException(ex);
            }
        });

        /// <summary>
        /// The cancellation token is ignored.
        /// </summary>
        public async Task<bool> MoveNext(CancellationToken cancellationToken)
        {
            if (_read)
            {
                return false;
            }
            Current = await _response.Task;
            _read = true;
            return true;
        }
    }
}
