// Stands in for the Google.Cloud.Speech.V1 package, which is not served here, and for Google's
// speech service: recognition is handed on to Debian's pocketsphinx (pocketsphinx_continuous).
// Only the members that SpeechToText uses.
using Google.Protobuf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Cloud.Speech.V1
{
    public class SpeechClient
    {
        /// <summary>
        /// Throws when the credential file named by GOOGLE_APPLICATION_CREDENTIALS can't be read.
        /// Its content is not checked.
        /// </summary>
        public static SpeechClient Create()
        {
            File.ReadAllBytes(Environment.GetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS"));
            return new SpeechClient();
        }

        public StreamingRecognizeStream StreamingRecognize()
        {
            return new StreamingRecognizeStream();
        }

        /// <summary>
        /// One streaming call: one pocketsphinx process, fed the audio on its standard input, that
        /// prints one line per utterance.
        /// </summary>
        public class StreamingRecognizeStream : IDisposable
        {
            private Process _Recogniser;

            public StreamingRecognizeStream ResponseStream => this;
            public StreamingRecognizeResponse Current { get; private set; }

            /// <summary>
            /// The request carrying the config starts the recogniser; audio requests feed it.
            /// </summary>
            public async Task WriteAsync(StreamingRecognizeRequest Request)
            {
                if (Request.StreamingConfig != null)
                {
                    _Recogniser = Process.Start(new ProcessStartInfo("pocketsphinx_continuous",
                        "-infile /dev/stdin -samprate " + Request.StreamingConfig.Config.SampleRateHertz + " -logfn /dev/null")
                    {
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                    });
                }
                else await _Recogniser.StandardInput.BaseStream.WriteAsync(Request.AudioContent.Memory);
            }

            /// <summary>
            /// Ends the audio: the recogniser prints its last utterance and exits.
            /// </summary>
            public Task WriteCompleteAsync()
            {
                _Recogniser.StandardInput.Close();
                return Task.CompletedTask;
            }

            public void Dispose()
            {
                _Recogniser.Dispose();
            }

            /// <summary>
            /// Each non-empty line becomes one final result. Returns false when the output ends;
            /// cancelling ends the recogniser.
            /// </summary>
            public async Task<bool> MoveNext(CancellationToken Token)
            {
                string LINE;
                try
                {
                    do LINE = await _Recogniser.StandardOutput.ReadLineAsync(Token);
                    while (LINE?.Trim() == "");
                }
                catch (OperationCanceledException)
                {
                    _Recogniser.Kill();
                    throw;
                }
                if (LINE == null) return false;
                //
                Current = new StreamingRecognizeResponse();
                Current.Results.Add(new StreamingRecognitionResult() { IsFinal = true });
                Current.Results[0].Alternatives.Add(new SpeechRecognitionAlternative() { Transcript = LINE });
                return true;
            }
        }
    }

    public class StreamingRecognizeRequest
    {
        public StreamingRecognitionConfig StreamingConfig { get; set; }
        public ByteString AudioContent { get; set; }
    }

    public class StreamingRecognitionConfig
    {
        public RecognitionConfig Config { get; set; }
        public bool InterimResults { get; set; }
        public bool SingleUtterance { get; set; }
    }

    public class RecognitionConfig
    {
        public Types.AudioEncoding Encoding { get; set; }
        public int SampleRateHertz { get; set; }
        public string LanguageCode { get; set; }

        public static class Types
        {
            public enum AudioEncoding { EncodingUnspecified, Linear16 }
        }
    }

    public class StreamingRecognizeResponse
    {
        public List<StreamingRecognitionResult> Results { get; } = new List<StreamingRecognitionResult>();
    }

    public class StreamingRecognitionResult
    {
        public List<SpeechRecognitionAlternative> Alternatives { get; } = new List<SpeechRecognitionAlternative>();
        public bool IsFinal { get; set; }

        public override string ToString() => Json.Format(this);
    }

    public class SpeechRecognitionAlternative
    {
        public string Transcript { get; set; }

        public override string ToString() => Json.Format(this);
    }

    /// <summary>
    /// Messages print as JSON, with camel-case names and default values left out.
    /// </summary>
    internal static class Json
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
        };

        public static string Format(object Message) => JsonSerializer.Serialize(Message, Message.GetType(), Options);
    }
}
