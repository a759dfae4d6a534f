namespace PeldeBex.Core
{
    // What the server does with a joining peer, as HandshakeRules.Decide says.
    internal enum JoinOutcome
    {
        Validated,          // same version: gets the server's settings
        JoinsWithoutMod,    // optional mod, other or no version: plays without the server's part
        Refused             // required mod, other or no version: turned away
    }
}
