/*
 * Reads one settings entry for a version and category given on the command line, optionally
 * writing a new value and saving first, then prints the value read back. Exit code 0 means
 * success, 1 a failed set or lookup, and 2 bad arguments.
 */
using System;
using PcdmisSettings;

namespace Example
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Usage: Example <version> <CURRENT_USER|LOCAL_MACHINE|LICENSE> <section> <entry> [new value]");
                return 2;
            }

            int category;
            switch (args[1])
            {
                case "CURRENT_USER": category = SettingsHandler.CURRENT_USER; break;
                case "LOCAL_MACHINE": category = SettingsHandler.LOCAL_MACHINE; break;
                case "LICENSE": category = SettingsHandler.LICENSE; break;
                default:
                    Console.Error.WriteLine("Unknown category: " + args[1]);
                    return 2;
            }

            SettingsHandler handler = new SettingsHandler(args[0]);
            // A fifth argument selects write mode; the write and save come before the read, so the
            // printed value is the one read back after saving.
            if (args.Length > 4)
            {
                if (!handler.SetValue(category, args[2], args[3], args[4]))
                {
                    Console.Error.WriteLine("Could not set " + args[2] + " " + args[3]);
                    return 1;
                }
                SettingsHandler.SaveUpdatedSettings();
            }

            // GetValue fills value through ref, and it is printed only when GetValue returns true.
            string value = null;
            if (!handler.GetValue(category, args[2], args[3], ref value))
            {
                Console.Error.WriteLine("Not found: " + args[2] + " " + args[3]);
                return 1;
            }
            Console.WriteLine(value);
            return 0;
        }
    }
}
