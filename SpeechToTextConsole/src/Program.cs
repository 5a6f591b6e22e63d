/*
 * Runs an interactive console that passes recognised speech to a Telnet endpoint and lets the user
 * control both sides with typed commands. Main creates the two service objects, applies an
 * optional semicolon-separated startup argument, tries to connect, and then always enters the
 * prompt loop. Each typed line is split into a command word and a value and dispatched;
 * unrecognised words are sent to the Telnet side. Two event handlers carry text the other way:
 * recognised text is forwarded to Telnet, and "start", "stop" or "exit" arriving over Telnet run
 * the same commands as typed ones. All state sits in static fields that these paths share.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace SpeechToTextConsole
{
    class Program
    {
        /// <summary>
        /// Key file path passed to the speech object by StartCommand. It is replaced by the key
        /// command or by the first startup field.
        /// </summary>
        private static string _Key = @"D:\Projects\Tordenex\SpeechToText\Keys\My First Project-KEY_ID.json";
        private static string _Host = "localhost";
        private static int _Port = 10000;
        private static bool _Trace = false;
        /// <summary>
        /// Passed unchanged to TextToTelnet.Connect as its timeout argument.
        /// </summary>
        private const int TELNET_TIMEOUT = 10000;
        /// <summary>
        /// Created in Initialise. StatusCommand and every handler that touches these needs
        /// Initialise to have run first.
        /// </summary>
        private static SpeechToText.SpeechToText _Speech;
        private static SpeechToText.TextToTelnet _Telnet;

        public static void Main(string[] args)
        {
            try
            {
                SetTitle();
                Welcome();
                // Must come before StatusCommand, which queries both objects and would fail on
                // null references.
                Initialise();
                //
                StatusCommand();
                HelpCommand();
                //
                if (CommandLines(args)) ConnectCommand();
            }
            catch (Exception EX)
            {
                // Setup failures land here, such as a non-numeric startup port or a failed
                // connect. Because of the finally block, the prompt loop still starts afterwards.
                WriteError(EX);
            }
            finally
            {
                AwaitCommand();
            }
        }

        /// <summary>
        /// Interim results are switched on, so GoogleReceivedText fires for partial phrases as well
        /// as final ones.
        /// </summary>
        private static void Initialise()
        {
            _Speech = new SpeechToText.SpeechToText();
            _Speech.InterimResults = true;
            _Speech.ReceivedText += GoogleReceivedText;
            //
            _Telnet = new SpeechToText.TextToTelnet();
            _Telnet.ReceivedText += TelnetReceivedText;
        }

        private static void SetTitle()
        {
            FileVersionInfo VERSION_INFO = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            Console.Title = VERSION_INFO.ProductName + " " + VERSION_INFO.ProductMajorPart + "." + VERSION_INFO.ProductMinorPart + "." + VERSION_INFO.ProductBuildPart;
        }

        private static void Welcome()
        {
            ClearCommand();
            WriteText("Welcome to Tordenex Console" + Environment.NewLine);
        }

        /// <summary>
        /// The single argument holds "key;host;port". For example, "k.json;;23" sets the key and
        /// port and keeps the current host, because each command ignores an empty value. Split
        /// always returns at least one element, so the first field is always applied.
        /// </summary>
        private static bool CommandLines(string[] args)
        {
            if (args.Length > 0)
            {
                string[] LINE = args[0].Split(';');
                //
                if (LINE.Length >= 1) KeyCommand(LINE[0]);
                if (LINE.Length >= 2) HostCommand(LINE[1]);
                if (LINE.Length >= 3) PortCommand(LINE[2]);
            }
            // _Host starts as "localhost", and HostCommand only ever assigns non-empty values. So
            // this returns true and Main attempts a connection even when no arguments are given.
            return (!string.IsNullOrEmpty(_Host));
        }

        /// <summary>
        /// The loop condition compares "exit" case-sensitively. In practice, "exit" in any case
        /// reaches ExitCommand, which ends the process before the loop is checked again. The loop
        /// only falls through when that command throws first.
        /// </summary>
        private static void AwaitCommand()
        {
            string LINE = "";
            //
            while (LINE != "exit")
            {
                try
                {
                    WriteCommand();
                    // The end of input closes the console as "exit" does.
                    LINE = Console.ReadLine() ?? "exit";
                    ProcessCommand(LINE);
                }
                catch (Exception EX)
                {
                    // Errors from a single command, such as int.Parse rejecting a port, are
                    // printed and the prompt returns.
                    WriteError(EX);
                }
            }
        }

        /// <summary>
        /// The command is the text before the first space, and the value is the trimmed remainder
        /// with its inner spaces kept. For example, "key C:\my keys\k.json" gives "key" and "C:\my
        /// keys\k.json". With a leading space, the first token is empty, so the whole line becomes
        /// the value and is ignored.
        /// </summary>
        private static void ProcessCommand(string Line)
        {
            string COMMAND = "";
            string VALUE = "";
            string[] LINE = Line.Split(' ');
            //
            if (LINE.Length >= 1) COMMAND = LINE[0];
            VALUE = Line.Substring(COMMAND.Length).Trim();
            //
            ExecuteCommand(COMMAND, VALUE);
        }

        private static void ExecuteCommand(string Command, string Value)
        {
            // Commands match in any letter case.
            switch (Command.ToLower())
            {
                case "key":
                    KeyCommand(Value);
                    break;
                case "host":
                    HostCommand(Value);
                    break;
                case "port":
                    PortCommand(Value);
                    break;
                case "connect":
                    ConnectCommand();
                    break;
                case "disconnect":
                    DisconnectCommand();
                    break;
                case "start":
                    StartCommand();
                    break;
                case "stop":
                    StopCommand();
                    break;
                case "clear":
                    ClearCommand();
                    break;
                case "exit":
                    ExitCommand();
                    break;
                case "status":
                    StatusCommand();
                    break;
                case "trace":
                    TraceCommand(Value);
                    break;
                case "help":
                    HelpCommand();
                    break;
                case "?":
                    HelpCommand();
                    break;
                default:
                    // Only the first word is forwarded. Typing "hello there" sends "hello" and
                    // drops the rest held in Value.
                    if (!string.IsNullOrEmpty(Command)) WriteTelnet(Command);
                    break;
            }
        }

        private static void KeyCommand(string Value)
        {
            if (!string.IsNullOrEmpty(Value)) _Key = Value;
            WriteText("Key file is " + _Key + "." + Environment.NewLine);
        }

        private static void HostCommand(string Value)
        {
            if (!string.IsNullOrEmpty(Value)) _Host = Value;
            WriteText("Telnet host is " + _Host + "." + Environment.NewLine);
        }

        private static void PortCommand(string Value)
        {
            // A non-numeric or out-of-range value throws before _Port changes, so the old port
            // remains.
            if (!string.IsNullOrEmpty(Value)) _Port = int.Parse(Value);

            WriteText("Telnet port is " + _Port + "." + Environment.NewLine);
        }

        private static void ConnectCommand()
        {
            // The greeting is written without waiting for it to finish. The three-second sleep
            // then blocks the calling thread before the prompt returns.
            _Telnet.Connect(_Host, _Port, TELNET_TIMEOUT);
            WriteTelnet("Hello!");
            //
            WriteText("Connected to " + _Host + ".");
            System.Threading.Thread.Sleep(3000);
        }

        private static void DisconnectCommand()
        {
            WriteTelnet("Bye!");
            _Telnet.Disconnect();
            WriteText("Disconnected from " + _Host + "." + Environment.NewLine);
        }

        private static void StartCommand()
        {
            // The key is applied on every start, so a key changed with the key command takes
            // effect at the next start.
            _Speech.SetKey(_Key);
            //
            if (!_Telnet.IsConnected()) ConnectCommand();
            // Wait blocks until the start task finishes. Any failure arrives as an
            // AggregateException, and WriteError prints its inner message.
            _Speech.Start().Wait();
            WriteText("Service started." + Environment.NewLine);
        }

        private static void StopCommand()
        {
            _Speech.Stop();
            WriteText("Service stopped." + Environment.NewLine);
        }

        private static void ClearCommand()
        {
            Console.Clear();
        }

        /// <summary>
        /// The order is to say goodbye and disconnect, then stop recognition, then exit with code
        /// 0. If an earlier step throws, the later steps do not run.
        /// </summary>
        private static void ExitCommand()
        {
            DisconnectCommand();
            StopCommand();
            WriteText("Exiting...");
            Environment.Exit(0);
        }

        private static void StatusCommand()
        {
            WriteText("Status" + Environment.NewLine +
                "Key:               " + _Key + Environment.NewLine +
                "Host:              " + _Host + Environment.NewLine +
                "Port:              " + _Port + Environment.NewLine +
                "Trace:             " + GetOnOrOff(_Trace) + Environment.NewLine +
                "Telnet Active:     " + GetYesOrNo(_Telnet.IsConnected()) + Environment.NewLine +
                "Google API Active: " + GetYesOrNo(_Speech.IsStarted()) + Environment.NewLine);
        }

        /// <summary>
        /// With no value, this only reports the current state.
        /// </summary>
        private static void TraceCommand(string Value)
        {
            if (!string.IsNullOrEmpty(Value))
            {
                // "on" and "off" are matched case-insensitively. Any other value leaves the trace
                // state unchanged.
                switch (Value.ToLower())
                {
                    case "on":
                        _Trace = true;
                        WriteText("Trace is " + GetOnOrOff(_Trace) + "." + Environment.NewLine);
                        break;
                    case "off":
                        _Trace = false;
                        WriteText("Trace is " + GetOnOrOff(_Trace) + "." + Environment.NewLine);
                        break;
                    default:
                        WriteText("Invalid value." + Environment.NewLine);
                        break;
                }
            }
            else WriteText("Trace is " + GetOnOrOff(_Trace) + Environment.NewLine);
        }

        private static void HelpCommand()
        {
            WriteText("Commands" + Environment.NewLine +
                "Status             Show the current console status" + Environment.NewLine +
                "Key <filename>     Set the Google API key file" + Environment.NewLine +
                "Host <url>         Set the Telnet host IP or URL address" + Environment.NewLine +
                "Port <number>      Set the Telnet port number" + Environment.NewLine +
                "Trace <On|Off>     Set the trace state" + Environment.NewLine +
                "Connect            Connect to Telnet device" + Environment.NewLine +
                "Disconnect         Disconnect from Telnet device" + Environment.NewLine +
                "Start              Start the Google service" + Environment.NewLine +
                "Stop               Stop the Google service" + Environment.NewLine +
                "Clear              Clear the console" + Environment.NewLine +
                "Exit               Close the console" + Environment.NewLine +
                Environment.NewLine +
                "Startup" + Environment.NewLine +
                "Console \"<filename>;<host>;<port>\"" + Environment.NewLine);
        }

        private static string GetYesOrNo(bool Value)
        {
            if (Value) return "Yes";
            else return "No";
        }

        private static string GetOnOrOff(bool Value)
        {
            if (Value) return "On";
            else return "Off";
        }

        /// <summary>
        /// Only carriage returns are removed before matching, so "Stop\r" matches "stop" but a
        /// message with a trailing "\n" falls to the default case. A blank line moves output off
        /// the pending prompt, and the prompt is redrawn afterwards because the user may still be
        /// typing at it.
        /// </summary>
        private static void TelnetReceivedText(string Text)
        {
            try
            {
                if (!string.IsNullOrEmpty(Text))
                {
                    switch (Text.Replace("\r", "").ToLower())
                    {
                        case "start":
                            WriteText("");
                            StartCommand();
                            WriteCommand();
                            break;
                        case "stop":
                            WriteText("");
                            StopCommand();
                            WriteCommand();
                            break;
                        case "exit":
                            // No prompt is redrawn here, since ExitCommand ends the process.
                            WriteText("");
                            ExitCommand();
                            break;
                        default:
                            WriteText(Environment.NewLine + Text + Environment.NewLine);
                            break;
                    }
                }
            }
            catch (Exception EX)
            {
                WriteError(EX);
            }
        }

        /// <summary>
        /// Every non-empty result, interim ones included, goes to Telnet with a newline. The
        /// console echo appears only when trace is on and the phrase is final, so partial phrases
        /// are not shown twice.
        /// </summary>
        private static void GoogleReceivedText(string Text, bool IsFinal)
        {
            try
            {
                if (!string.IsNullOrEmpty(Text))
                {
                    WriteTelnet(Text + Environment.NewLine);
                    if (_Trace && IsFinal)
                    {
                        WriteSpeech(Environment.NewLine + Text + Environment.NewLine + Environment.NewLine);
                        WriteCommand();
                    }
                }
            }
            catch (Exception EX)
            {
                WriteError(EX);
            }
        }

        /// <summary>
        /// A newline is always appended. The colour is reset to white rather than to the colour
        /// used before.
        /// </summary>
        private static void WriteText(string Text)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.Write(Text + Environment.NewLine);
            Console.ForegroundColor = ConsoleColor.White;
        }

        private static void WriteCommand()
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.Write("Command: ");
            Console.ForegroundColor = ConsoleColor.White;
        }

        private static void WriteSpeech(string Text)
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write(Environment.NewLine + Text);
        }

        /// <summary>
        /// The method is async void, so callers continue without waiting for the write, and its
        /// errors do not reach their try blocks.
        /// </summary>
        private async static void WriteTelnet(string Text)
        {
            await _Telnet.Write(Text);
        }

        /// <summary>
        /// Only one level of nesting is unwrapped. The inner message is printed without the period
        /// that a top-level message gets.
        /// </summary>
        private static void WriteError(Exception e)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            if (e.InnerException == null) Console.Write(e.Message + "." + Environment.NewLine + Environment.NewLine);
            else Console.Write(e.InnerException.Message + Environment.NewLine + Environment.NewLine);
            Console.ForegroundColor = ConsoleColor.White;
        }
    }
}
