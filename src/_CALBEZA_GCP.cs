using System;
using System.IO;
using System.Linq;
using Google.Cloud.Speech.V1;
using Google.Cloud.Storage.V1;

namespace GoogleSpeech2
{
    /// <summary>
    /// Wraps the Google Cloud Storage and Speech-to-Text calls that Form1 makes. Every method
    /// returns 0 on success, and -1 with the error's message in LastStatusStr on failure.
    /// </summary>
    public class _CALBEZA_GCP
    {
        public enum EncodingTypes
        {
            Flac,
            Linear16
        }

        private string _ProjectId = "";
        private string _LanguageCode = "en-US";
        private EncodingTypes _Encoding = EncodingTypes.Linear16;
        /// <summary>
        /// Set only when a recognition succeeds, so after a failure it still holds the previous
        /// run's count.
        /// </summary>
        private int _WordCount;
        /// <summary>
        /// Written only by Fail and never cleared, so after a success it may still hold an older
        /// error.
        /// </summary>
        private string _LastStatusStr = "";
        //-------------------------------------------------      
        #region Properties

        public string LanguageCode
        {
            get { return _LanguageCode; }
            set { _LanguageCode = value; }
        }

        public EncodingTypes Encoding
        {
            get { return _Encoding; }
            set { _Encoding = value; }
        }

        public int WordCount
        {
            get { return _WordCount; }
        }

        public string LastStatusStr
        {
            get { return _LastStatusStr; }
        }
        #endregion Properties
        //-------------------------------------------------      
        #region Constructors

        public _CALBEZA_GCP(string projectId)
        {
            _ProjectId = projectId;
        }
        #endregion Constructors
        //-------------------------------------------------      
        #region Functions

        public int UploadFile(string file, string bucket, string subfolder, string objectName)
        {
            try
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    // The object name joins subfolder and objectName with a slash: "sub/dir" and
                    // "a.wav" give "sub/dir/a.wav", while an empty subfolder gives "/a.wav". The
                    // using block closes the file even when the upload throws.
                    CreateStorageClient().UploadObject(bucket, subfolder + "/" + objectName, null, stream);
                }
                return 0;
            }
            catch (Exception ex)
            {
                return Fail(ex);
            }
        }

        public int DeleteFile(string bucket, string subfolder, string objectName)
        {
            try
            {
                // Builds the name exactly as UploadFile does, so the same three arguments reach
                // the same object.
                CreateStorageClient().DeleteObject(bucket, subfolder + "/" + objectName);
                return 0;
            }
            catch (Exception ex)
            {
                return Fail(ex);
            }
        }

        public int DoAsyncRecognize(string gcsUri, ref string transcript)
        {
            try
            {
                // PollUntilCompleted blocks this thread until the operation ends, and reading
                // Result then throws if it failed, which the catch turns into -1.
                var operation = SpeechClient.Create().LongRunningRecognize(CreateConfig(), RecognitionAudio.FromStorageUri(gcsUri)).PollUntilCompleted();
                transcript = JoinTranscript(operation.Result.Results);
                return 0;
            }
            catch (Exception ex)
            {
                return Fail(ex);
            }
        }

        public int DoSyncRecognize(string file, ref string transcript)
        {
            try
            {
                // The file's bytes travel with the request itself rather than by storage URI.
                var response = SpeechClient.Create().Recognize(CreateConfig(), RecognitionAudio.FromFile(file));
                transcript = JoinTranscript(response.Results);
                return 0;
            }
            catch (Exception ex)
            {
                return Fail(ex);
            }
        }

        private static StorageClient CreateStorageClient()
        {
            // STORAGE_EMULATOR_HOST, when set, points the client at an emulator instead of Google.
            return new StorageClientBuilder { EmulatorDetection = Google.Api.Gax.EmulatorDetection.EmulatorOrProduction }.Build();
        }

        private RecognitionConfig CreateConfig()
        {
            // Anything but Flac maps to Linear16, and no sample rate is set.
            return new RecognitionConfig
            {
                Encoding = _Encoding == EncodingTypes.Flac ? RecognitionConfig.Types.AudioEncoding.Flac : RecognitionConfig.Types.AudioEncoding.Linear16,
                LanguageCode = _LanguageCode,
            };
        }

        /// <summary>
        /// Joins the top alternative of each result with a space, and counts its words.
        /// </summary>
        private string JoinTranscript(System.Collections.Generic.IEnumerable<SpeechRecognitionResult> results)
        {
            // Results without alternatives are skipped and the rest are trimmed before joining: "
            // hello world " and "this is" give "hello world this is".
            string transcript = string.Join(" ", results.Where(r => r.Alternatives.Count > 0).Select(r => r.Alternatives[0].Transcript.Trim()));
            // Splitting on spaces and dropping empty pieces gives 4 for that example and 0 for an
            // empty transcript.
            _WordCount = transcript.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
            return transcript;
        }

        private int Fail(Exception ex)
        {
            _LastStatusStr = ex.Message;
            return -1;
        }
        #endregion Functions
    }
}
