/*
 * Streams microphone audio to Google Cloud Speech-to-Text and reports transcripts through the
 * ReceivedText callback. Start opens a streaming recognize call and sends the recognition config
 * first. It then starts a background task that reads responses, and begins NAudio capture whose
 * DataAvailable handler writes each buffer as an audio request. The handler and Stop share
 * _WriteLock and _WriteMore, so no audio is written once stopping begins. Stop completes the
 * request stream and waits for the reader before cancelling and disposing the call.
 */
using Google.Cloud.Speech.V1;
using NAudio.Wave;
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;

namespace SpeechToText
{
    public class SpeechToText
    {
        public delegate void ConvertedTextEvent(string Text, bool IsFinal);

        public bool InterimResults = false;
        public ConvertedTextEvent ReceivedText;

        private bool _Started = false;
        private WaveInEvent _WaveIn;
        private bool _WriteMore;
        private object _WriteLock;
        private CancellationTokenSource _CancelToken;
        private SpeechClient.StreamingRecognizeStream _StreamingCall;
        private Task _ResponseReaderTask;

        /// <summary>
        /// The variable is set for the whole process and must be set before Start, because
        /// SpeechClient.Create there reads the default credentials.
        /// </summary>
        public void SetKey(string CredentialPath)
        {
            Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", CredentialPath);
        }

        public async Task<object> Start()
        {
            var speech = SpeechClient.Create();
            var StreamingCall = speech.StreamingRecognize();

            // The config request has to be the first write on the stream, and its 16000 Hz
            // Linear16 setting matches the 16000 Hz mono capture format set below.
            await StreamingCall.WriteAsync(new StreamingRecognizeRequest()
            {
                StreamingConfig = new StreamingRecognitionConfig()
                {
                    Config = new RecognitionConfig()
                    {
                        Encoding = RecognitionConfig.Types.AudioEncoding.Linear16,
                        SampleRateHertz = 16000,
                        LanguageCode = "en",
                    },
                    InterimResults = InterimResults,
                    SingleUtterance = false,
                },
            });
            _CancelToken = new CancellationTokenSource();
            // The loop ends when the response stream ends or the token is cancelled.
            Task responseReaderTask = Task.Run(async () =>
            {
                try
                {
                    while (await StreamingCall.ResponseStream.MoveNext(_CancelToken.Token))
                    {
                        foreach (StreamingRecognitionResult response in StreamingCall.ResponseStream.Current.Results)
                        {
                            // Each alternative's transcript is reported, so one result can
                            // give several callbacks.
                            foreach (SpeechRecognitionAlternative alternative in response.Alternatives)
                            {
                                ReceivedText(alternative.Transcript, response.IsFinal);
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Errors, including cancellation, reach subscribers as final text, so IsFinal
                    // alone does not tell them apart from transcripts.
                    ReceivedText(ex.Message, true);
                }
            });
            _WriteLock = new object();
            _WriteMore = true;

            _WaveIn = new WaveInEvent();
            _WaveIn.DeviceNumber = 0;
            _WaveIn.WaveFormat = new WaveFormat(16000, 1);
            _WaveIn.DataAvailable +=
                (object sender, WaveInEventArgs args) =>
                {
                    // The lock keeps writes one at a time, and Wait blocks the capture callback
                    // until the chunk is sent.
                    lock (_WriteLock)
                    {
                        if (!_WriteMore) return;
                        // Only BytesRecorded bytes are copied, because the buffer can hold more
                        // space than the recorded data.
                        StreamingCall.WriteAsync(
                            new StreamingRecognizeRequest()
                            {
                                AudioContent = ByteString.CopyFrom(args.Buffer, 0, args.BytesRecorded)
                            }).Wait();
                    }
                };
            _WaveIn.StartRecording();
            _StreamingCall = StreamingCall;
            _ResponseReaderTask = responseReaderTask;
            _Started = true;

            // The reader task is returned as an object, so awaiting Start yields the running task
            // itself rather than waiting for recognition to end.
            return responseReaderTask;
        }

        public bool IsStarted()
        {
            return _Started;
        }

        public void Stop()
        {
            // Recording is stopped before _WriteMore is cleared under the lock, so a handler
            // already writing finishes first and any later buffer is dropped.
            if (_WaveIn != null)
            {
                _WaveIn.StopRecording();
                lock (_WriteLock)
                {
                    _WriteMore = false;
                }
            }

            // The request stream is completed and the reader waited for, so the results for the
            // last audio are still reported; then the streaming call is released.
            if (_Started)
            {
                _StreamingCall.WriteCompleteAsync().Wait();
                _ResponseReaderTask.Wait();
                _CancelToken.Cancel();
                _StreamingCall.Dispose();
            }


            // Once this is reset, a repeated Stop skips completing and disposing the stream.
            _Started = false;
        }
    }
}
