/*
 * These are pure handshake decisions. A version validates only on an exact match with a non-null
 * remote string, and only a Validated outcome sends config. ClientMismatchLine returns null on a
 * match; otherwise it returns the line to show, adding a sentence when an optional mod lets the
 * join proceed.
 */
namespace PeldeBex.Core
{
    // The rules the handshake applies, free of Valheim.
    internal static class HandshakeRules
    {
        public static bool Validates(string theirs, string mine)
        {
            return theirs != null && theirs == mine;
        }

        public static JoinOutcome Decide(bool optional, bool validated)
        {
            if (validated) return JoinOutcome.Validated;
            return optional ? JoinOutcome.JoinsWithoutMod : JoinOutcome.Refused;
        }

        public static bool SendsConfig(JoinOutcome outcome)
        {
            return outcome == JoinOutcome.Validated;
        }

        public static bool AcceptsSetRequest(bool optional, bool validated)
        {
            // A required mod accepts a set request whatever validated says; an optional one
            // accepts only from validated peers.
            return !optional || validated;
        }

        public static string ClientMismatchLine(bool optional, string modName, string server, string mine)
        {
            if (Validates(server, mine)) return null;
            if (!optional) return modName + ": the server runs version " + server + ", you have " + mine + ".";
            return modName + ": the server runs version " + server + ", you have " + mine +
                   ". Joining without the server's part of the mod.";
        }
    }
}
