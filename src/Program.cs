/*
 * Console test for DmsDiscoverClient: runs one DiscoverAll with optional command-line overrides,
 * prints each server or a not-found message, shows any exception's message, and waits for a key.
 */
using System;
using System.Collections.Generic;

internal static class Program
{
    /// <summary>
    /// Null or non-numeric text gives the fallback, e.g. "abc" as the port gives 8579.
    /// </summary>
    private static int ParseIntOr(string s, int fallback)
    {
        int v;
        return int.TryParse(s, out v) ? v : fallback;
    }

    private static void Main(string[] args)
    {
        // Optional arguments [port] [timeoutMs] [broadcastAddress]; the defaults match
        // DiscoverAll's, and a number that does not parse falls back to its default.
        int port = args.Length > 0 ? ParseIntOr(args[0], 8579) : 8579;
        int timeout = args.Length > 1 ? ParseIntOr(args[1], 5000) : 5000;
        string broadcast = args.Length > 2 ? args[2] : "255.255.255.255";

        Console.WriteLine($"Starte UDP-Discover-Test (port={port}, timeoutMs={timeout}, broadcast={broadcast}) ...");

        // Any exception from DiscoverAll, such as an unparsable broadcast address, is printed
        // instead of ending the program.
        try
        {
            List<DiscoverResponseDto> all = DmsDiscoverClient.DiscoverAll(
                port: port,
                timeoutMs: timeout,
                broadcastAddress: broadcast);

            if (all.Count == 0)
            {
                Console.WriteLine("Keine Server gefunden.");
            }
            else
            {
                Console.WriteLine("Gefundene Server:");
                foreach (var r in all)
                {
                    Console.WriteLine(" - " + r.ToString());
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Fehler beim Discover: " + ex.Message);
        }

        Console.WriteLine("Fertig. Beliebige Taste zum Beenden drücken ...");
        // Keeps the console window open until a key is pressed.
        Console.ReadKey();
    }
}
