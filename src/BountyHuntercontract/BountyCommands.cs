using System.Collections.Generic;
using System.Text;
using HarmonyLib;

namespace BountyHuntercontract
{
    internal static class BountyCommands
    {
        /// <summary>
        /// Splits on white space; a double-quoted part is one token without its quotes, so player
        /// names with spaces can be given.
        /// </summary>
        internal static List<string> Tokenize(string line)
        {
            List<string> tokens = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            bool pending = false;
            foreach (char character in line ?? string.Empty)
            {
                if (character == '"')
                {
                    quoted = !quoted;
                    pending = true;
                }
                else if (char.IsWhiteSpace(character) && !quoted)
                {
                    if (pending) tokens.Add(current.ToString());
                    current.Clear();
                    pending = false;
                }
                else
                {
                    current.Append(character);
                    pending = true;
                }
            }
            if (pending) tokens.Add(current.ToString());
            return tokens;
        }

        internal static void PrintLocal(string line)
        {
            if (Console.instance != null) Console.instance.Print(line);
            else BountyHuntercontractPlugin.Log.LogInfo(line);
        }

        internal static void Register()
        {
            // The server checks the sender's admin rights, so the command is offered to everyone.
            new Terminal.ConsoleCommand("bhc", "Bounty Hunter Contract admin commands: bhc help", args => BountyClient.RequestAdminCommand(args.FullLine));
        }
    }

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class TerminalBountyCommandsPatch
    {
        private static void Postfix()
        {
            BountyCommands.Register();
        }
    }
}
