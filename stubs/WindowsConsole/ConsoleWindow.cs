// Stand-in for the server console window pair (namespace Windows: ConsoleWindow, ConsoleInput): replacement.
// In batch mode the process already runs in a terminal, which is the window: while it is open the engine leaves the
// main thread's log lines to the game's own handler, which writes them there. The input collects lines
// from standard input and raises OnInputText on the main thread from Update: piped input is read on a background
// thread; a terminal is polled key by key from Update (a blocked reader would stall the terminal's cursor queries),
// echoing the line being typed.
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;

namespace Windows {
    public class ConsoleWindow {
        public string title;

        public void Initialize() { UnityEngine.Debug.consoleWindow = true; }
        public void SetTitle(string title) { this.title = title; }
        public void Shutdown() { UnityEngine.Debug.consoleWindow = false; }
    }

    public class ConsoleInput {
        public event Action<string> OnInputText;
        readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        readonly StringBuilder typed = new StringBuilder();
        readonly bool terminal = !Console.IsInputRedirected;

        public ConsoleInput() {
            if (!terminal) new Thread(Read) { IsBackground = true, Name = "ConsoleInput" }.Start();
        }

        void Read() {
            try {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Enqueue(line);
            } catch (Exception) {
                // Standard input closed or unreadable: no more lines.
            }
        }

        // Erases the partly typed line from the terminal (before a log line is written over it).
        public void ClearLine() {
            if (terminal && typed.Length > 0) Console.Write("\r" + new string(' ', typed.Length) + "\r");
        }

        // Writes the partly typed line again (after a log line).
        public void RedrawInputLine() {
            if (terminal && typed.Length > 0) Console.Write(typed.ToString());
        }

        public void Update() {
            if (terminal) ReadKeys();
            while (lines.TryDequeue(out string line)) {
                if (OnInputText != null) OnInputText(line);
            }
        }

        void ReadKeys() {
            try {
                while (Console.KeyAvailable) {
                    ConsoleKeyInfo key = Console.ReadKey(true);
                    if (key.Key == ConsoleKey.Enter) {
                        Console.WriteLine();
                        lines.Enqueue(typed.ToString());
                        typed.Clear();
                    } else if (key.Key == ConsoleKey.Backspace) {
                        if (typed.Length > 0) {
                            typed.Length--;
                            Console.Write("\b \b");
                        }
                    } else if (!char.IsControl(key.KeyChar)) {
                        typed.Append(key.KeyChar);
                        Console.Write(key.KeyChar);
                    }
                }
            } catch (InvalidOperationException) {
                // No usable terminal.
            }
        }
    }
}
