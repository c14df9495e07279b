/*
 * Turns an audio file into a transcript using Google Cloud Speech, driven by command-line options
 * or by the form's controls. Form1_Load parses the arguments into the private fields; if a file
 * was given, it runs DoJob at once and closes the form, and otherwise it shows usage help and
 * waits for Start. DoJob picks one of two routes from the checkbox. The long route uploads the
 * file to a bucket, runs asynchronous recognition and deletes the upload; the short route
 * recognizes the local file directly. Either way, the outcome is serialized as a GoogleResult into
 * the JSON exposed by JsonOutput.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Google.Protobuf;
using Grpc.Core;
using System.Net.Http;
using Google.Api.Gax.Grpc;
using Newtonsoft.Json;

namespace GoogleSpeech2
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Filled from command-line options in Form1_Load and read by DoJob; the empty defaults
        /// stay in place when an option is not supplied.
        /// </summary>
        private string _Bucket = "";
        private string _Subfolder = "";
        private string _ProjectId = "";
        private string _CredentialFile = "";
        private string _LanguageCode = "en-US";
        private string _BasicAuthentication = "";
        private string _AudioFile = "";
        /// <summary>
        /// Starts true, so the upload-and-async route is the default unless --short is passed or
        /// the checkbox is cleared by hand.
        /// </summary>
        private bool _LongFile = true;

        /// <summary>
        /// Set only for command-line runs with a file; while true, DoJob shows no message boxes, so
        /// an automatic run finishes without user input.
        /// </summary>
        private bool _ExitAutomatically;
        /// <summary>
        /// Holds the serialized GoogleResult of the most recent DoJob run; it stays empty until a
        /// run completes or fails.
        /// </summary>
        private string _JsonOutput = "";
        //-------------------------------------------------      
        //-------------------------------------------------      
        //-------------------------------------------------      
        //-------------------------------------------------      
        //-------------------------------------------------      
        #region Properties

        public string JsonOutput
        {
            get
            {
                return _JsonOutput;
            }
        }
        #endregion Properties
        //-------------------------------------------------      
        #region Constructors

        public Form1()
        {
            InitializeComponent();
        }
        #endregion Constructors
        //-------------------------------------------------      
        //-------------------------------------------------      
        #region Events

        private void Form1_Load(object sender, EventArgs e)
        {
            textBoxFile.Text = "";     // clear it until next time

            // Element 0 of this array is the executable path, which is why the loop below starts
            // at 1.
            string[] args = Environment.GetCommandLineArgs();

            if (args.Length > 1)
            {
                // Each recognized flag takes the next argument as its value, and i++ skips that
                // value so it is not read as a flag. Unknown arguments are ignored, and a repeated
                // flag overwrites the earlier value. For example, "-f a.wav -l fr-FR" sets
                // _AudioFile to "a.wav" and _LanguageCode to "fr-FR".
                for (int i = 1; i < args.Length; i++)
                {
                    if (args[i].Equals("--bucket") || args[i].Equals("-b"))
                    {
                        _Bucket = args[i + 1];
                        i++;
                    }
                    else if (args[i].Equals("--subdir") || args[i].Equals("-s"))
                    {
                        _Subfolder = args[i + 1];
                        i++;
                    }
                    else if (args[i].Equals("--projectid") || args[i].Equals("-p"))
                    {
                        _ProjectId = args[i + 1];
                        i++;
                    }
                    else if (args[i].Equals("--credentialfile") || args[i].Equals("-c"))
                    {
                        _CredentialFile = args[i + 1];
                        i++;
                    }
                    else if (args[i].Equals("--language") || args[i].Equals("-l"))
                    {
                        _LanguageCode = args[i + 1];
                        i++;
                    }
                    else if (args[i].Equals("--file") || args[i].Equals("-f"))
                    {
                        _AudioFile = args[i + 1];
                        i++;
                    }
                    else if (args[i].Equals("--authentication") || args[i].Equals("-a"))
                    {
                        _BasicAuthentication = args[i + 1];
                        i++;
                    }
                    else if (args[i].Equals("--short"))
                    {
                        _LongFile = false;
                    }
                }
            }

            if (_AudioFile.Length > 0)
            {
                textBoxFile.Text = _AudioFile;
            }

            // Start stays enabled only when the authentication argument equals this exact literal;
            // any other value disables it.
            if (_BasicAuthentication != "YOUR_AUTHENTICATION_KEY")
            {
                buttonStart.Enabled = false;
            }

            // The variable is set only when the named file exists; otherwise any value already in
            // the process environment is left as it is.
            if (File.Exists(_CredentialFile))
            {
                System.Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", _CredentialFile); // this is a the Project Service Account you downloaded
            }

            // Copies the parsed option into the checkbox, because DoJob reads the checkbox and not
            // _LongFile to choose the route.
            checkBoxGreaterThanMin.Checked = _LongFile;
            // Supplying a file switches to unattended mode: the job runs inside Load and the form
            // is closed straight after, so the window is not left open for input.
            if (_AudioFile.Length > 0)
            {
                _ExitAutomatically = true;
                DoJob();
                Close();
            }
            else
            {
                string help = "Command line parameters required:\n\n";
                help += "--credentialfile \"C:\\my\\googlecredentials.json\" --bucket \"mybucketname\" --projectid \"my-google-project-id\" [--subdir \"my/folder\"] --authentication \"xxxxxxxxxxxxxxxxxxxxxxxxxxxxx\" --file \"C:\\my\\audiofile.wav\" --language \"en-US\"\n\n" +
                        "      OR\n\n" +
                        "-c \"C:\\my\\googlecredentials.json\" -b \"mybucketname\" -p \"my-google-project-id\" [-s \"my/folder\"] -a \"xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx\" -f \"C:\\my\\audiofile.flac\" -l \"en-CA\"\n" + 
                        "\n\n" + 
                        "Include --short if file is less than 1 minute long.";

                richTextBoxResults.Text = help;
            }
        }

        /// <summary>
        /// Runs the same job as an unattended run, but _ExitAutomatically stays false, so errors
        /// and the final result appear in message boxes.
        /// </summary>
        private void buttonStart_Click(object sender, EventArgs e)
        {
            DoJob();
        }
        #endregion Events
        //-------------------------------------------------      
        #region Functions

        private void DoJob()
        {
            // Both routes use the text box contents, which Form1_Load fills from --file or the
            // user types or browses to.
            string aFile = textBoxFile.Text;
            if (checkBoxGreaterThanMin.Checked)
            {
                _CALBEZA_GCP gcp = new _CALBEZA_GCP(_ProjectId);
                gcp.LanguageCode = _LanguageCode;
                // The extension test ignores case, so "TALK.FLAC" selects Flac; any other
                // extension, such as ".wav", falls back to Linear16.
                if (aFile.ToLower().EndsWith(".flac"))
                {
                    gcp.Encoding = _CALBEZA_GCP.EncodingTypes.Flac;
                }
                else
                {
                    gcp.Encoding = _CALBEZA_GCP.EncodingTypes.Linear16;
                }
                // A return value of 0 means success from UploadFile, DoAsyncRecognize and
                // DeleteFile alike; the object is named after the local file name without its
                // folder.
                if (gcp.UploadFile(aFile, _Bucket, _Subfolder, Path.GetFileName(aFile)) == 0)
                {
                    string gcs_uri = "gs://" + _Bucket + "/" + _Subfolder + "/" + Path.GetFileName(aFile);
                    string strOutput = "";
                    if (gcp.DoAsyncRecognize(gcs_uri, ref strOutput) == 0)
                    {
                        // The upload is removed only after recognition succeeds. A failed delete
                        // is reported as an error even though a transcript was produced, and the
                        // early return skips the "Done" box.
                        if (gcp.DeleteFile(_Bucket, _Subfolder, Path.GetFileName(aFile)) != 0)
                        {
                            GoogleResult r1 = new GoogleResult();
                            r1.status = -1;
                            r1.statusstr = "Error deleting file! " + gcp.LastStatusStr;
                            r1.words = 0;
                            r1.transcript = "";
                            _JsonOutput = JsonConvert.SerializeObject(r1);
                            if (!_ExitAutomatically)
                            {
                                MessageBox.Show("Error deleting file!\n\n" + gcp.LastStatusStr, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            return;
                        }
                        // WordCount is read from the same gcp object just after recognition, so it
                        // describes this run.
                        richTextBoxResults.Text = strOutput; 
                        GoogleResult r2 = new GoogleResult();
                        r2.status = 0;
                        r2.statusstr = "OK";
                        r2.words = gcp.WordCount;
                        r2.transcript = strOutput;
                        _JsonOutput = JsonConvert.SerializeObject(r2);
                    }
                    else
                    {
                        // After an asynchronous failure there is no separate error box; execution
                        // falls through to the final "Done" box, which shows the error JSON.
                        GoogleResult r1 = new GoogleResult();
                        r1.status = -1;
                        r1.statusstr = "Asynchronous Recognition Error! " + gcp.LastStatusStr;
                        r1.words = 0;
                        r1.transcript = "";
                        _JsonOutput = JsonConvert.SerializeObject(r1);
                    }
                }
                else
                {
                    GoogleResult r1 = new GoogleResult();
                    r1.status = -1;
                    r1.statusstr = "Error uploading file! " + gcp.LastStatusStr;
                    r1.words = 0;
                    r1.transcript = "";
                    _JsonOutput = JsonConvert.SerializeObject(r1);
                    if (!_ExitAutomatically)
                    {
                        MessageBox.Show("Error uploading file!\n\n" + gcp.LastStatusStr, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    // Returns before the "Done" box, since the error box above has already been
                    // shown.
                    return;
                }
            }
            else
            {
                _CALBEZA_GCP gcp = new _CALBEZA_GCP(_ProjectId);
                gcp.LanguageCode = _LanguageCode;
                // The short route skips the bucket entirely and sends the local file path straight
                // to synchronous recognition.
                if (textBoxFile.Text.ToLower().EndsWith(".flac"))
                {
                    gcp.Encoding = _CALBEZA_GCP.EncodingTypes.Flac;
                }
                else
                {
                    gcp.Encoding = _CALBEZA_GCP.EncodingTypes.Linear16;
                }
                string strOutput = "";
                if (gcp.DoSyncRecognize(textBoxFile.Text, ref strOutput) == 0)
                {
                    GoogleResult r1 = new GoogleResult();
                    r1.status = 0;
                    r1.statusstr = "OK";
                    r1.words = gcp.WordCount;
                    r1.transcript = strOutput;
                    _JsonOutput = JsonConvert.SerializeObject(r1);
                    richTextBoxResults.Text = strOutput;
                }
                else
                {
                    GoogleResult r1 = new GoogleResult();
                    r1.status = -1;
                    r1.statusstr = "Synchronous Recognition Error! " + gcp.LastStatusStr;
                    r1.words = 0;
                    r1.transcript = "";
                    _JsonOutput = JsonConvert.SerializeObject(r1);
                }
            }
            // Reached after success or recognition failure, but not after upload or delete
            // failures, which return earlier.
            if (!_ExitAutomatically)
            {
                MessageBox.Show("Done.\n\n" + _JsonOutput);
            }
        }

        /// <summary>
        /// Streams a local file to Speech over a single bidirectional call. The first request
        /// carries only the configuration and every later request carries raw audio, with the
        /// encoding, a 16000 Hz sample rate and the language fixed here rather than taken from the
        /// fields.
        /// </summary>
        private async Task<object> StreamingRecognizeAsync(string filePath)
        {
            var speech = Google.Cloud.Speech.V1.SpeechClient.Create();
            var streamingCall = speech.StreamingRecognize();
            // Write the initial request with the config.
            await streamingCall.WriteAsync(
                new Google.Cloud.Speech.V1.StreamingRecognizeRequest()
                {
                    StreamingConfig = new Google.Cloud.Speech.V1.StreamingRecognitionConfig()
                    {
                        Config = new Google.Cloud.Speech.V1.RecognitionConfig()
                        {
                            Encoding =
                        Google.Cloud.Speech.V1.RecognitionConfig.Types.AudioEncoding.Linear16,
                            SampleRateHertz = 16000,
                            LanguageCode = "en",
                        },
                        InterimResults = true,
                    }
                });
            // Print responses as they arrive.
            Task printResponses = Task.Run(async () =>
            {
                // The reader runs as its own task so that responses are consumed while audio is
                // still being written. InterimResults is on, so partial transcripts are appended
                // as well as final ones.
                while (await streamingCall.ResponseStream.MoveNext(
                    default(System.Threading.CancellationToken)))
                {
                    foreach (var result in streamingCall.ResponseStream
                        .Current.Results)
                    {
                        foreach (var alternative in result.Alternatives)
                        {
                            richTextBoxResults.Text += alternative.Transcript + " ";                           
                        }
                    }
                }
            });
            // Read the file and send its contents.
            const int BytesPerPacket = 32768;
            // Each 32768-byte packet is followed by a 500 ms pause. A 327680-byte file therefore
            // goes out as 10 packets and takes about 5 seconds to send.
            const int MillisecondsPerPacket = 500;
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open))
            {
                byte[] buffer = new byte[BytesPerPacket];
                int bytesRead;
                // The final read can return fewer bytes than the buffer holds, so only bytesRead
                // bytes are copied into each request.
                while ((bytesRead = await fileStream.ReadAsync(buffer, 0, buffer.Length)) > 0 )
                {
                    await streamingCall.WriteAsync(
                        new Google.Cloud.Speech.V1.StreamingRecognizeRequest()
                        {
                            AudioContent = Google.Protobuf.ByteString
                                .CopyFrom(buffer, 0, bytesRead),
                        });
                    // Slow down to simulate real-time feed (not required).
                    await Task.Delay(MillisecondsPerPacket);
                }
            }
            // Signals the end of the audio so the service can finish its last results; awaiting
            // the reader afterwards makes the method return only after every response has been
            // appended.
            await streamingCall.WriteCompleteAsync();
            await printResponses;
            return 0;
        }

        #endregion Functions
        //-------------------------------------------------      
        //-------------------------------------------------      

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            // The dialog opens in this folder; the text box changes only when the user confirms
            // with OK.
            openFileDialog1.InitialDirectory = @"C:\temp";

            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                textBoxFile.Text = openFileDialog1.FileName;
            }
        }

    }
}
