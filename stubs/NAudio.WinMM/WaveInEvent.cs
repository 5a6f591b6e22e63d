// Stands in for the microphone off Windows (NAudio.WinMM's WaveInEvent needs winmm.dll): it plays
// the WAV file named by MICROPHONE_WAV in real time, then silence. Only what SpeechToText calls.
using System;
using System.Threading;

namespace NAudio.Wave
{
    public class WaveInEvent
    {
        public int DeviceNumber { get; set; }
        public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);
        public event EventHandler<WaveInEventArgs> DataAvailable;

        private volatile bool _Recording;

        /// <summary>
        /// Every 100 ms raises DataAvailable with the next 100 ms of the file, padded with silence
        /// once the file has ended, or from the start when MICROPHONE_WAV is unset.
        /// </summary>
        public void StartRecording()
        {
            string PATH = Environment.GetEnvironmentVariable("MICROPHONE_WAV");
            WaveFileReader READER = string.IsNullOrEmpty(PATH) ? null : new WaveFileReader(PATH);
            byte[] BUFFER = new byte[WaveFormat.AverageBytesPerSecond / 10];
            //
            _Recording = true;
            new Thread(() =>
            {
                while (_Recording)
                {
                    int COUNT = READER?.Read(BUFFER, 0, BUFFER.Length) ?? 0;
                    Array.Clear(BUFFER, COUNT, BUFFER.Length - COUNT);
                    DataAvailable?.Invoke(this, new WaveInEventArgs(BUFFER, BUFFER.Length));
                    Thread.Sleep(100);
                }
                READER?.Dispose();
            }) { IsBackground = true }.Start();
        }

        public void StopRecording()
        {
            _Recording = false;
        }
    }
}
