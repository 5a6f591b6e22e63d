/*
 * Connects to a telnet server, passes each text read from it to ReceivedText, and sends lines to
 * it. Connect replaces any previous client and starts a background loop that reads until _Stopped
 * is set. Disconnect sets that flag and disposes the client, and Write sends only while the flag
 * is clear.
 */
using PrimS.Telnet;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace SpeechToText
{
    public class TextToTelnet
    {
        public delegate void ReceivedEvent(string Text);
        public ReceivedEvent ReceivedText;

        private Client _TelnetClient;
        private int _Timeout;
        private Task ListenTask;
        private bool _Stopped;

        public TextToTelnet()
        {
            _Stopped = true;
        }

        public void Connect(string Host, int Port, int Timeout)
        {
            Client PreviousClient = _TelnetClient;
            _TelnetClient = new Client(Host, Port, CancellationToken.None);
            PreviousClient?.Dispose();
            _Timeout = Timeout;
            _Stopped = false;

            ListenTask = Task.Run(async () =>
            {
                try
                {
                    while (!_Stopped)
                    {
                        // Timeout is taken as milliseconds, so a value of 500 gives each read a
                        // half-second window, and the text of each read is passed on.
                        var Response = await _TelnetClient.ReadAsync(new TimeSpan(0, 0, 0, 0, _Timeout));

                        ReceivedText(Response);
                    }
                }
                catch (Exception ex)
                {
                    // An error ends the loop and marks the connection stopped, so IsConnected
                    // returns false and Write sends nothing.
                    _Stopped = true;
                    ReceivedText(ex.Message);
                }
            });
        }

        public void Disconnect()
        {
            _Stopped = true;
            _TelnetClient?.Dispose();
        }

        public bool IsConnected()
        {
            return !_Stopped;
        }

        public async Task Write(string Text)
        {
            if (!_Stopped)
            {
                // Each text is sent with a "\n" line ending.
                await _TelnetClient.WriteLine(Text, "\n");
            }
        }
    }
}
