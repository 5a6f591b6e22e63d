/*
 * Starts the built console as a child process against a loopback TcpListener acting as the device,
 * while background pumps copy the console's standard output and the bytes the device receives into
 * two StringBuilders. Tests type into standard input or send from the device, then wait for
 * expected text. Each wait searches only past the previous match on that stream, so expectations
 * must follow the order in which the text appears.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit.Sdk;

namespace SpeechToTextConsole.Tests
{
    /// <summary>
    /// Runs the built console as its users do, with the argument "KEYFILE;localhost;PORT" and a
    /// TcpListener on a loopback port as the device. Waits read each stream onwards from the end
    /// of the last match.
    /// </summary>
    sealed class ConsoleRun : IDisposable
    {
        /// <summary>
        /// Limits each text wait, DeviceClosed and WaitForExit.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// GetTempFileName creates the file empty, so the key path exists; Dispose deletes it.
        /// </summary>
        public readonly string KeyFile = Path.GetTempFileName();
        public readonly int Port;
        private readonly TcpListener _Device = new TcpListener(IPAddress.Loopback, 0);
        private readonly Process _Console;
        private readonly StringBuilder _Output = new StringBuilder();
        private readonly StringBuilder _Received = new StringBuilder();
        private int _OutputSeen, _ReceivedSeen;
        private NetworkStream _DeviceStream;
        private readonly Task _Listening;

        public ConsoleRun(bool DeviceListens = true, string Microphone = null)
        {
            // Port 0 lets the system pick a free port, which LocalEndpoint reports once the
            // listener has started.
            _Device.Start();
            Port = ((IPEndPoint)_Device.LocalEndpoint).Port;
            // Without a device the port is freed again, so the console's connect is refused;
            // _Listening then stays null, so DeviceClosed must not be called.
            if (DeviceListens) _Listening = ListenAsync();
            else _Device.Stop();
            //
            ProcessStartInfo INFO = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            INFO.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SpeechToTextConsole.dll"));
            INFO.ArgumentList.Add(KeyFile + ";localhost;" + Port);
            if (Microphone != null) INFO.Environment["MICROPHONE_WAV"] = Microphone;
            _Console = Process.Start(INFO);
            _ = PumpAsync(_Console.StandardOutput, _Output);
        }

        public void Type(string Line) => _Console.StandardInput.WriteLine(Line);

        public void EndInput() => _Console.StandardInput.Close();

        /// <summary>
        /// _DeviceStream is null until ListenAsync accepts the console, so wait for the connection
        /// before sending.
        /// </summary>
        public void Send(string Text) => _DeviceStream.Write(Encoding.UTF8.GetBytes(Text));

        public void WaitForOutput(string Text) => WaitFor(_Output, ref _OutputSeen, Text);

        public void WaitForDevice(string Text) => WaitFor(_Received, ref _ReceivedSeen, Text);

        /// <summary>
        /// The listen task ends once the console closes the connection and the pump reads end of
        /// stream.
        /// </summary>
        public bool DeviceClosed() => _Listening.Wait(Timeout);

        public string DeviceText()
        {
            lock (_Received) return _Received.ToString();
        }

        public int WaitForExit()
        {
            if (!_Console.WaitForExit(Timeout)) throw new XunitException("The console did not end.");
            return _Console.ExitCode;
        }

        public int Exit()
        {
            Type("exit");
            return WaitForExit();
        }

        public void Dispose()
        {
            if (!_Console.HasExited)
            {
                // Type throws once standard input is closed, as after EndInput; Kill(true) ends
                // the whole process tree.
                try { Type("exit"); } catch (Exception) { }
                if (!_Console.WaitForExit(TimeSpan.FromSeconds(10))) _Console.Kill(true);
            }
            _Device.Stop();
            File.Delete(KeyFile);
        }

        private async Task ListenAsync()
        {
            using TcpClient CLIENT = await _Device.AcceptTcpClientAsync();
            _DeviceStream = CLIENT.GetStream();
            await PumpAsync(new StreamReader(_DeviceStream), _Received);
        }

        private static async Task PumpAsync(TextReader Reader, StringBuilder Into)
        {
            char[] BUFFER = new char[4096];
            int COUNT;
            // A read of 0 means end of stream; each append takes the same lock as the readers.
            while ((COUNT = await Reader.ReadAsync(BUFFER)) > 0)
            {
                lock (Into) Into.Append(BUFFER, 0, COUNT);
            }
        }

        private static void WaitFor(StringBuilder Text, ref int Seen, string Expected)
        {
            Stopwatch CLOCK = Stopwatch.StartNew();
            while (true)
            {
                string TEXT;
                lock (Text) TEXT = Text.ToString();
                int AT = TEXT.IndexOf(Expected, Seen, StringComparison.Ordinal);
                if (AT >= 0)
                {
                    // For example, with output "ab ab", a wait for "ab" sets Seen to 2, and a
                    // second wait matches at 3 and sets Seen to 5, so one occurrence never
                    // satisfies two waits.
                    Seen = AT + Expected.Length;
                    return;
                }
                if (CLOCK.Elapsed > Timeout) throw new XunitException("'" + Expected + "' not seen after:" + Environment.NewLine + TEXT.Substring(Seen));
                Thread.Sleep(50);
            }
        }
    }
}
