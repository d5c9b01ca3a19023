/*
 * Reads the script file named by the first argument one line at a time, skips blank lines and
 * lines starting with #, echoes the rest with "> " and hands each to Run. Run either changes a
 * Broker setting or passes the line to Desktop.Run. An exception from one line is printed and the
 * script goes on with the next. The Broker is started before the first line and stopped after the
 * last, and meanwhile its sub-brokers report back through the ISubBrokerEvents methods, which only
 * print.
 */
using System;
using System.IO;
using System.Threading;
using Ace;
using Interop.Ace;
using Interop.UIAutomation;

namespace Host
{
    // Plays the screen reader: starts Ace.Broker, prints each call of its sub-brokers, and reads a script whose
    // lines are the reader's settings or the user's and applications' doings on the Desktop.
    class Program : ISubBrokerEvents
    {
        static void Main(string[] args)
        {
            var broker = new Broker(new Program());
            broker.Start();
            // Lines are read lazily, so each line is run before the next one is read.
            foreach (string line in File.ReadLines(args[0]))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                Console.WriteLine("> " + line);
                try
                {
                    // Words are split on single spaces, so "cursor  jaws" with two spaces gives an
                    // empty second word, and Cursor throws unknown cursor.
                    Run(broker, line.Split(' '), line);
                }
                catch (Exception e)
                {
                    // A setting word given alone, such as "cursor", throws
                    // IndexOutOfRangeException in Run and also lands here.
                    Console.WriteLine("  skipped: " + e.Message);
                }
                // the sub-brokers answer on other threads
                Thread.Sleep(200);
            }
            Console.WriteLine("> stop");
            broker.Stop();
        }

        static void Run(Broker broker, string[] words, string line)
        {
            // Only the four setting words are handled here; any other first word, even a misspelt
            // setting, sends the whole line unchanged to Desktop.Run.
            switch (words[0])
            {
                case "cursor":
                    broker.CursorType = Cursor(words[1]);
                    break;
                case "classes":
                    // For example, "classes Edit,Pane" passes {"Edit", "Pane"}; a space after a
                    // comma splits the line, so only the part before it is passed.
                    broker.ClassesForGenericUIA(words[1].Split(','));
                    break;
                case "cortana":
                    if (IsOn(words[1]))
                        broker.EnableOutOfProcCortanaEdgeEditSupport();
                    else
                        broker.DisableOutOfProcCortanaEdgeEditSupport();
                    break;
                case "virtualuia":
                    broker.AllowVirtualUIA = IsOn(words[1]);
                    break;
                default:
                    Desktop.Run(line);
                    break;
            }
        }

        /// <summary>
        /// Maps a script word to a cursor type. "plain" gives default(Ace_CursorTypes), which is 0
        /// and names no member because the enum starts at 1, yet Edge and EdgeEdit accept it as
        /// they accept the virtual cursor.
        /// </summary>
        static Ace_CursorTypes Cursor(string name)
        {
            switch (name)
            {
                case "plain":
                    return default(Ace_CursorTypes);
                case "virtual":
                    return Ace_CursorTypes.Ace_CursorVirtualUIA;
                case "jaws":
                    return Ace_CursorTypes.Ace_CursorJawsUIA;
                case "invisible":
                    return Ace_CursorTypes.Ace_CursorInvisibleUIA;
                default:
                    throw new ArgumentException("unknown cursor: " + name);
            }
        }

        /// <summary>
        /// Case matters: "On" or "ON" throws rather than counting as on.
        /// </summary>
        static bool IsOn(string word)
        {
            if (word != "on" && word != "off")
                throw new ArgumentException("expected on or off: " + word);
            return word == "on";
        }

        /// <summary>
        /// Prints the sub-broker and the area's runtime type; only a GenericUIA.Area also shows its
        /// cursor type and caret, with "none" when CaretPosition has no value.
        /// </summary>
        public void FocusInAceArea(IAceArea area, SubBrokerID ID)
        {
            var genericArea = area as GenericUIA.Area;
            if (genericArea == null)
            {
                Console.WriteLine("  {0}: FocusInAceArea {1}", ID, area.GetType());
                return;
            }
            Console.WriteLine("  {0}: FocusInAceArea {1} {2} caret {3}", ID, area.GetType(), genericArea.CursorType,
                genericArea.CaretPosition.HasValue ? genericArea.CaretPosition.ToString() : "none");
        }

        public void FocusNotInAceArea(SubBrokerID ID)
        {
            Console.WriteLine("  {0}: FocusNotInAceArea", ID);
        }

        public void UIAFocusEventsStarted()
        {
            Console.WriteLine("  UIA: UIAFocusEventsStarted");
        }

        public void UIAFocusEventsStopped()
        {
            Console.WriteLine("  UIA: UIAFocusEventsStopped");
        }
    }
}
