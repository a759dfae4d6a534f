using System;
using System.Collections.Generic;

namespace PeldeBex.Core
{
    // Deciding whether to apply another player's request to change a setting,
    // free of Valheim so the rules can be tested.

    // Which value a request changes; a request names one explicitly.
    internal enum SetScope
    {
        World,
        Server,
        ClearWorld
    }

    // The names of the scopes as they are sent and typed.
    internal static class SetScopeText
    {
        public const string World = "World";
        public const string Server = "Server";
        public const string ClearWorld = "ClearWorld";

        public static string Name(SetScope scope)
        {
            switch (scope)
            {
                case SetScope.World: return World;
                case SetScope.Server: return Server;
                // Any value outside the three, not just ClearWorld, yields "ClearWorld".
                default: return ClearWorld;
            }
        }

        // A name another client typed, so anything may arrive and case does
        // not matter.
        public static bool TryParse(string text, out SetScope scope)
        {
            // On failure scope is left at World, so callers must check the return value and not
            // the scope.
            scope = SetScope.World;
            if (text == null) return false;
            // Surrounding spaces and case are ignored: " SERVER " parses as Server.
            switch (text.Trim().ToLowerInvariant())
            {
                case "world": scope = SetScope.World; return true;
                case "server": scope = SetScope.Server; return true;
                case "clearworld": scope = SetScope.ClearWorld; return true;
                default: return false;
            }
        }
    }

    // Everything the decision needs, gathered by the caller.
    internal sealed class SetRequestFacts
    {
        public bool HandshakeValidated;
        public bool IsHostOrAdmin;
        public bool RateLimited;

        public bool ScopeKnown;
        public SetScope Scope;

        public bool KeyKnown;
        public string Key;          // what the request said, for the bad-key line

        public bool ValueTextSafe;  // SetRequestRules.IsSafeValueText

        public bool WorldLoaded;
        public bool ValueAccepted;
        public string ValueError;   // its reason, shown when it did not parse
    }

    internal sealed class SetDecision
    {
        public bool Accepted { get; private set; }
        public string Reason { get; private set; }

        public SetDecision(bool accepted, string reason)
        {
            Accepted = accepted;
            Reason = reason ?? "";
        }

        public override string ToString()
        {
            return Accepted ? "accepted" : "refused: " + Reason;
        }
    }

    internal static class SetRequestRules
    {
        // A change is one line typed into the console or dialog, so anything
        // longer is a mistake or abuse; neither needs more than a kilobyte.
        public const int MaxValueChars = 1024;

        // A key is typed too, so it is bounded the same way.
        public const int MaxKeyChars = 200;

        public const string NotValidated = "this mod's version does not match the server's.";
        public const string RateLimited = "too many changes too quickly; wait a moment.";
        public const string NotAdmin = "only the host or an admin can change this.";
        public const string BadScope = "the scope must be World, Server, or ClearWorld.";
        public const string NoWorld = "no world is loaded, so there is nowhere to keep a world setting.";
        public const string BadValueText = "the value is too long or has line breaks.";

        public static string UnknownKey(string key)
        {
            // A null key shows as '' rather than failing.
            return "this mod has no synced setting named '" + Clip(key) + "'.";
        }

        // Checked in order: the peer is validated, not flooding and allowed;
        // then the scope, the key, the value text, a loaded world where one is
        // needed, and finally the value itself.
        public static SetDecision Decide(SetRequestFacts f)
        {
            if (!f.HandshakeValidated) return new SetDecision(false, NotValidated);
            // Checked before the admin check, so a flooding peer is told about the rate even if it
            // could not change settings anyway.
            if (f.RateLimited) return new SetDecision(false, RateLimited);
            if (!f.IsHostOrAdmin) return new SetDecision(false, NotAdmin);
            if (!f.ScopeKnown) return new SetDecision(false, BadScope);
            if (!f.KeyKnown) return new SetDecision(false, UnknownKey(f.Key));
            // ClearWorld carries no value, so its text is never checked.
            if (f.Scope != SetScope.ClearWorld && !f.ValueTextSafe)
                return new SetDecision(false, BadValueText);
            // Only Server scope can be applied without a loaded world; World and ClearWorld both
            // need one.
            if (f.Scope != SetScope.Server && !f.WorldLoaded) return new SetDecision(false, NoWorld);
            if (f.Scope != SetScope.ClearWorld && !f.ValueAccepted)
                return new SetDecision(false, string.IsNullOrEmpty(f.ValueError) ? "the value is not valid for this setting." : f.ValueError);
            return new SetDecision(true, "");
        }

        // Cheap enough to run on a value before parsing it, and independent of
        // Valheim. Line breaks and NUL characters are refused, because the
        // value ends up in a console line and in chat.
        public static bool IsSafeValueText(string text)
        {
            // The empty string passes; 1024 characters pass, 1025 do not. Tabs are allowed.
            if (text == null || text.Length > MaxValueChars) return false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\r' || c == '\n' || c == '\0') return false;
            }
            return true;
        }

        // For a key typed by hand: no control characters, bounded length.
        public static bool IsSafeKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length > MaxKeyChars) return false;
            // Below 32 covers tab, CR, LF and NUL; an empty key is refused.
            for (int i = 0; i < key.Length; i++) if (key[i] < 32) return false;
            return true;
        }

        static string Clip(string text)
        {
            if (text == null) return "";
            // Example: a 200-character key shows as its first 60 characters followed by "...".
            return text.Length > 60 ? text.Substring(0, 60) + "..." : text;
        }
    }

    // A per-peer token bucket, kept in a pure type for the tests. It takes no
    // lock of its own; every caller serialises access.
    internal sealed class RateLimiter
    {
        readonly double _capacity;
        readonly double _refillPerSecond;
        readonly Dictionary<long, Bucket> _buckets = new Dictionary<long, Bucket>();

        public RateLimiter(double capacity, double refillPerSecond)
        {
            // Capacity of at least one guarantees a new peer's first request always passes.
            if (capacity < 1) throw new ArgumentOutOfRangeException("capacity");
            // A refill of zero is allowed: each peer then gets capacity requests in total until
            // Forget or Clear.
            if (refillPerSecond < 0) throw new ArgumentOutOfRangeException("refillPerSecond");
            _capacity = capacity;
            _refillPerSecond = refillPerSecond;
        }

        // A peer's first request starts with a full bucket.
        public bool TryTake(long sender, double now)
        {
            Bucket bucket;
            if (!_buckets.TryGetValue(sender, out bucket))
            {
                bucket = new Bucket { Tokens = _capacity, At = now };
                _buckets[sender] = bucket;
            }
            // Refill for the time since the last request, up to capacity.
            double elapsed = now - bucket.At;
            // Example: capacity 3, refill 0.5 per second: three quick requests pass, the fourth is
            // refused, and two seconds later one more passes. Zero elapsed time changes nothing.
            if (elapsed > 0) { bucket.Tokens = Math.Min(_capacity, bucket.Tokens + elapsed * _refillPerSecond); bucket.At = now; }
            // The clock moved backwards: take the new time as the reference
            // rather than refilling for a negative span.
            else if (elapsed < 0) bucket.At = now;
            // Tokens are fractional, so a partly refilled bucket below one still refuses.
            if (bucket.Tokens < 1) return false;
            bucket.Tokens -= 1;
            return true;
        }

        // For a peer the game forgot, so a long session does not keep one entry
        // per machine that ever connected.
        public void Forget(long sender) { _buckets.Remove(sender); }

        // For a world going away, so no peer's balance survives into the next.
        public void Clear() { _buckets.Clear(); }

        public int Tracked { get { return _buckets.Count; } }

        sealed class Bucket
        {
            public double Tokens;
            public double At;
        }
    }
}
