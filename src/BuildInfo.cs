namespace BraroNix.WebSetup
{
    static class BuildInfo
    {
        /// <summary>
        /// The feed keys Feed.Verify trusts: { keyId, modulus base64, exponent base64 }. The one
        /// key here is the public half of the stand-in feed's key (stubs/feed/key.xml).
        /// </summary>
        public static readonly string[][] Keys =
        {
            new[]
            {
                "standin-1",
                "u8USVKK4kovNaorjzmC909zxxVYcHki+d5dEFiZyQ4v64ysX4pwnbqifQVuWZF7jTyYbNrEUq94Ylu+k4SSsdUbF1qqOxa27YJ8OnjJYQXLw/wrkovFpl1XM2QFj3yOAKeKww2OicBMzfQfv3RsrQpsOKuwV03gh/el0MpquiXOokeApQGp957GzfuHNTzOY0mm1qQW56QEA3xsxolnPGl5MOgJ+ThZ/UN2NpyGCLhTh/wJAyEZGMoOn516kmLzceOgO9TrpbGgZt1Yw5WcgtaEcE+m4pYnnCVRJb6LquqE0yZylrKH0RAAFmgLUfRUa310H0X5TNTOFhhmi/iE7ZQ==",
                "AQAB"
            }
        };
    }
}
