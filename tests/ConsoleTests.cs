/*
 * Each test starts a fresh ConsoleRun, drives the console with typed commands or device text, and
 * checks the console's output and the device's received bytes in order. The speech tests point the
 * microphone at a pocketsphinx sample recording and expect its recognised words at the device.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace SpeechToTextConsole.Tests
{
    public class ConsoleTests
    {
        /// <summary>
        /// A pocketsphinx sample of spoken card names; the speech tests expect "eight of spades"
        /// from it, so that package's test data must be installed.
        /// </summary>
        private const string SPOKEN_CARDS = "/usr/share/pocketsphinx/test/data/cards/005.wav";

        [Fact]
        public void StartupConnectsToTheDeviceAndStatusShowsTheArgument()
        {
            using ConsoleRun RUN = new ConsoleRun();
            // The device gets "Hello!" when the console connects.
            RUN.WaitForDevice("Hello!\n");
            RUN.WaitForOutput("Connected to localhost.");
            RUN.Type("status");
            // Status labels are padded to one column, so these spaces must match exactly.
            RUN.WaitForOutput("Key:               " + RUN.KeyFile);
            RUN.WaitForOutput("Host:              localhost");
            RUN.WaitForOutput("Port:              " + RUN.Port);
            RUN.WaitForOutput("Telnet Active:     Yes");
        }

        [Fact]
        public void SettingsCommandsChangeTheStatusAndHarmlessMistakesAreReported()
        {
            using ConsoleRun RUN = new ConsoleRun();
            RUN.WaitForOutput("Connected to localhost.");
            // These lines are typed without waiting, since standard input keeps them in order;
            // each bad value below is reported, and the status afterwards still shows the four
            // valid settings.
            RUN.Type("key other.json");
            RUN.Type("host devicehost");
            RUN.Type("port 2323");
            RUN.Type("trace on");
            RUN.Type("port abc");
            RUN.WaitForOutput("The input string 'abc' was not in a correct format.");
            RUN.Type("trace maybe");
            RUN.WaitForOutput("Invalid value.");
            RUN.Type("status");
            RUN.WaitForOutput("Key:               other.json");
            RUN.WaitForOutput("Host:              devicehost");
            RUN.WaitForOutput("Port:              2323");
            RUN.WaitForOutput("Trace:             On");
        }

        [Fact]
        public void ATypedWordThatIsNoCommandIsSentToTheDevice()
        {
            using ConsoleRun RUN = new ConsoleRun();
            RUN.WaitForDevice("Hello!\n");
            RUN.Type("hello there");
            RUN.Type("disconnect");
            RUN.WaitForDevice("Bye!\n");
            // An exact check, safe because Bye has already arrived: of "hello there" only the
            // first word reaches the device, and "disconnect" is not sent as text.
            Assert.Equal("Hello!\nhello\nBye!\n", RUN.DeviceText());
        }

        [Fact]
        public void DeviceTextIsShownAndDeviceCommandsRun()
        {
            using ConsoleRun RUN = new ConsoleRun();
            RUN.WaitForOutput("Connected to localhost.");
            // Device lines end with a carriage return; a line that is a command, such as stop or
            // exit, is run by the console.
            RUN.Send("hi console\r");
            RUN.WaitForOutput("hi console");
            RUN.Send("stop\r");
            RUN.WaitForOutput("Service stopped.");
            RUN.Send("exit\r");
            Assert.Equal(0, RUN.WaitForExit());
        }

        [Fact]
        public void StartupWithNoDeviceShowsTheErrorAndCommandsStillRun()
        {
            using ConsoleRun RUN = new ConsoleRun(DeviceListens: false);
            // The listener gave up its port, so the connect fails, yet the console still answers
            // commands.
            RUN.WaitForOutput("Connection refused.");
            RUN.Type("status");
            RUN.WaitForOutput("Telnet Active:     No");
        }

        [Fact]
        public void DisconnectSaysByeAndExitEndsTheProcess()
        {
            using ConsoleRun RUN = new ConsoleRun();
            RUN.WaitForOutput("Connected to localhost.");
            RUN.Type("disconnect");
            RUN.WaitForDevice("Bye!\n");
            // True once the console has closed the connection after its Bye.
            Assert.True(RUN.DeviceClosed());
            RUN.Type("status");
            RUN.WaitForOutput("Telnet Active:     No");
            Assert.Equal(0, RUN.Exit());
        }

        [Fact]
        public void EndOfInputExitsTheConsole()
        {
            using ConsoleRun RUN = new ConsoleRun();
            RUN.WaitForOutput("Connected to localhost.");
            // Closing standard input alone ends the console, with exit code 0.
            RUN.EndInput();
            Assert.Equal(0, RUN.WaitForExit());
        }

        [Fact]
        public void StartSendsRecognisedSpeechToTheDeviceAndStopEndsIt()
        {
            using ConsoleRun RUN = new ConsoleRun(Microphone: SPOKEN_CARDS);
            RUN.WaitForOutput("Connected to localhost.");
            // With trace on, the test also expects the recognised words in the console output.
            RUN.Type("trace on");
            RUN.Type("start");
            RUN.WaitForOutput("Service started.");
            // The recognised words follow the greeting on the device's stream.
            RUN.WaitForDevice("Hello!\neight of spades");
            RUN.WaitForOutput("spades");
            RUN.Type("status");
            RUN.WaitForOutput("Google API Active: Yes");
            RUN.Type("stop");
            RUN.WaitForOutput("Service stopped.");
        }

        [Fact]
        public void StopDuringSpeechStillSendsWhatWasSaid()
        {
            using ConsoleRun RUN = new ConsoleRun(Microphone: SPOKEN_CARDS);
            RUN.WaitForOutput("Connected to localhost.");
            RUN.Type("start");
            RUN.WaitForOutput("Service started.");
            // The recording is played in real time in 100 ms chunks, so after 1.5 s only part of
            // it has been fed; the device must still get at least "eight of".
            Thread.Sleep(1500);
            RUN.Type("stop");
            RUN.WaitForOutput("Service stopped.");
            RUN.WaitForDevice("Hello!\neight of");
        }

        [Fact]
        public void StartWithAMissingKeyFileShowsTheError()
        {
            using ConsoleRun RUN = new ConsoleRun();
            // The test never creates this file, so start fails on reading the key and the speech
            // side stays inactive.
            string KEY = Path.Combine(Path.GetTempPath(), "missing-key.json");
            RUN.WaitForOutput("Connected to localhost.");
            RUN.Type("key " + KEY);
            RUN.Type("start");
            RUN.WaitForOutput("Could not find file '" + KEY + "'.");
            RUN.Type("status");
            RUN.WaitForOutput("Google API Active: No");
        }
    }
}
